/*
 * Draws a row of mirrored bars resembling a waveform, with finer detail for higher BitrateIndex
 * values. The index sets how many bars there are and how many height steps they snap to, so lower
 * settings look blockier.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace CyreMex.Avalonia.Views.Controls;

public class AudioQualityPreview : Control
{
    public static readonly StyledProperty<int> BitrateIndexProperty =
        AvaloniaProperty.Register<AudioQualityPreview, int>(nameof(BitrateIndex), 1);

    static AudioQualityPreview()
    {
        // A BitrateIndex change redraws the control.
        AffectsRender<AudioQualityPreview>(BitrateIndexProperty);
    }

    public int BitrateIndex
    {
        get => GetValue(BitrateIndexProperty);
        set => SetValue(BitrateIndexProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        double width = Bounds.Width, height = Bounds.Height, midY = height / 2.0;
        if (!this.TryFindResource("AccentBrush", ActualThemeVariant, out var accObj) || accObj is not IBrush accent)
            accent = Brushes.DodgerBlue;

        // Each case pairs a bar count with a number of height steps; any index above 2 or below 0
        // uses the finest setting.
        var (barCount, maxBarH) = BitrateIndex switch
        {
            0 => (7, 3.0),
            1 => (12, 6.0),
            2 => (20, 12.0),
            _ => (36, 24.0),
        };

        const double pad = 4.0;
        // usableH is half the padded height because every bar extends both above and below midY.
        double usableW = width - pad * 2, usableH = (height - pad * 2) / 2.0;
        double slotW = usableW / barCount;
        // The gap is 15% of a slot but at least 0.5 pixels, and each bar is placed centred in its
        // slot.
        double gapW = Math.Max(0.5, slotW * 0.15);
        double barW = slotW - gapW;

        for (int i = 0; i < barCount; i++)
        {
            // t runs from 0 up to but not including 1.
            double t = (double)i / barCount;
            double wave =
                0.7 * Math.Sin(t * Math.PI * 2.5) +
                0.3 * Math.Sin(t * Math.PI * 5) +
                0.15 * Math.Sin(t * Math.PI * 8);
            double raw = Math.Clamp(wave, -1.0, 1.0);
            // This quantises to steps of 1/maxBarH; with maxBarH 3, a raw value of 0.5 gives
            // Math.Round(1.5) = 2 and snaps to 0.667.
            double snapped = Math.Round(raw * maxBarH) / maxBarH;
            double h = Math.Abs(snapped) * usableH;
            // The first bar always has a wave value of 0, so it is drawn as this 2-pixel stub.
            if (h < 1) h = 1; // min stub
            double x = pad + i * slotW + gapW / 2.0;
            var rect = new Rect(x, midY - h, barW, h * 2);
            context.DrawRectangle(accent, null, rect, 1, 1);
        }
    }
}
