/*
 * Draws a small preview of an audio mode: a filled spectrum-shaped curve across the control plus a
 * corner icon chosen by ModeIndex. Render samples one of two smooth curve functions (mode 0 or
 * anything else) and then calls one of three static icon painters for modes 0, 1 and 2. Every
 * drawing uses the theme's AccentBrush resource, falling back to DodgerBlue, so redraws follow
 * ModeIndex changes and theme colour.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace CyreMex.Avalonia.Views.Controls;

public class AudioOptimizationPreview : Control
{
    /// <summary>
    /// Defaults to 1, which selects the full-band curve and the music-note icon.
    /// </summary>
    public static readonly StyledProperty<int> ModeIndexProperty =
        AvaloniaProperty.Register<AudioOptimizationPreview, int>(nameof(ModeIndex), 1);

    static AudioOptimizationPreview()
    {
        // Makes any ModeIndex change invalidate the visual so Render runs again.
        AffectsRender<AudioOptimizationPreview>(ModeIndexProperty);
    }

    public int ModeIndex
    {
        get => GetValue(ModeIndexProperty);
        set => SetValue(ModeIndexProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        double width = Bounds.Width, height = Bounds.Height;
        if (!this.TryFindResource("AccentBrush", ActualThemeVariant, out var accObj) || accObj is not IBrush accent)
            accent = Brushes.DodgerBlue;

        const double pad = 4.0;
        double usableW = width - pad * 2, usableH = height - pad * 2, groundY = height - pad;

        // The fill is the accent colour at 20% opacity; a non-solid accent brush has no single
        // colour, so DodgerBlue is used for the fill instead.
        var baseFill = new SolidColorBrush((accent as ISolidColorBrush)?.Color ?? Colors.DodgerBlue, 0.2);
        var outline = new Pen(accent, 1.5);

        // Draw the frequency profile as a filled area curve along the whole width
        var geometry = new StreamGeometry();
        using (var g = geometry.Open())
        {
            // Starting at the bottom-left and closing back along the ground line lets the curve
            // enclose a filled area down to the baseline.
            g.BeginFigure(new Point(pad, groundY), true);
            const int segments = 48;
            // Using <= takes 49 samples, t = 0 to 1, so the last point lands exactly on the right
            // edge at pad + usableW.
            for (int i = 0; i <= segments; i++)
            {
                double t = (double)i / segments;
                // Only 0 chooses the voice curve; 1, 2 and any out-of-range value use the
                // full-band curve.
                double amp = ModeIndex == 0 ? VoiceSpectrum(t) : FullBandSpectrum(t);
                double x = pad + t * usableW;
                // Amplitudes stay below 1, so the peak stays under the top padding; for example,
                // the voice peak of 0.9 in a 48-pixel-high control gives usableH 40 and y = 44 -
                // 36 = 8.
                double y = groundY - amp * usableH;
                g.LineTo(new Point(x, y));
            }
            g.LineTo(new Point(pad + usableW, groundY));
            g.EndFigure(true);
        }
        context.DrawGeometry(baseFill, outline, geometry);

        // The icon is centred 14 pixels in from the right and top edges; values outside 0 to 2
        // draw no icon.
        double cx = width - 14, cy = 14;
        switch (ModeIndex)
        {
            case 0: DrawSpeechBubble(context, accent, cx, cy); break;
            case 1: DrawMusicNote(context, accent, cx, cy); break;
            case 2: DrawBolt(context, accent, cx, cy); break;
        }
    }

    /// <summary>
    /// Returns a height between 0.018 and 0.9.
    /// </summary>
    private static double VoiceSpectrum(double t)
    {
        // Strong energy in low/mid speech band, tapering towards high frequencies
        double primary = Math.Exp(-Math.Pow(t - 0.35, 2) / 0.018);
        // At the main peak t = 0.35 this second bump adds only about 0.02, and the sum is clamped
        // to 1 before scaling.
        double secondary = 0.55 * Math.Exp(-Math.Pow(t - 0.55, 2) / 0.012);
        return Math.Clamp(primary + secondary, 0.02, 1.0) * 0.9;
    }

    private static double FullBandSpectrum(double t)
    {
        // Broad smooth spectrum from low to high, no sharp cutoff
        double low = 0.85 * Math.Exp(-Math.Pow(t - 0.12, 2) / 0.02);
        double mid = 0.7 * Math.Exp(-Math.Pow(t - 0.4, 2) / 0.08);
        double midHigh = 0.45 * Math.Exp(-Math.Pow(t - 0.7, 2) / 0.04);
        double high = 0.2 * Math.Exp(-Math.Pow(t - 0.9, 2) / 0.02);
        // The floor of 0.03 keeps a thin band at the ends, and the result ranges from about 0.026
        // to 0.85.
        return Math.Clamp(low + mid + midHigh + high, 0.03, 1.0) * 0.85;
    }

    private static void DrawSpeechBubble(DrawingContext context, IBrush accent, double cx, double cy)
    {
        var p = new Pen(accent, 1.5);
        // A 20 by 14 bubble with 3-pixel rounded corners, centred on (cx, cy).
        var rect = new Rect(cx - 10, cy - 7, 20, 14);
        context.DrawRectangle(null, p, rect, 3, 3);
        // Tail
        var tail = new StreamGeometry();
        using (var tg = tail.Open())
        {
            // The tail is a filled triangle hanging from the bubble's bottom edge at cy + 7,
            // pointing down and to the left.
            tg.BeginFigure(new Point(cx - 3.5, cy + 7), true);
            tg.LineTo(new Point(cx - 7, cy + 7 + 5));
            tg.LineTo(new Point(cx + 1, cy + 7), true);
            tg.EndFigure(true);
            context.DrawGeometry(accent, null, tail);
            // Tiny dots inside — three small dots
            for (int i = -1; i <= 1; i++)
                context.DrawEllipse(accent, null, new Point(cx + i * 5, cy), 1.3, 1.3);
        }
    }

    private static void DrawMusicNote(DrawingContext context, IBrush accent, double cx, double cy)
    {
        var p = new Pen(accent, 1.5);
        // The note head sits 7 pixels below the icon centre.
        double ox = cx - 1, oy = cy + 7;
        context.DrawEllipse(accent, null, new Point(ox, oy), 3.5, 2.5);
        // The stem lands at cx + 2, just inside the head's right edge at cx + 2.5, and rises to cy
        // - 7.
        double stemX = cx + 3.5 - 1.5;
        context.DrawLine(p, new Point(stemX, oy - 1), new Point(stemX, cy - 7));
        var flag = new StreamGeometry();
        using (var fg = flag.Open())
        {
            double sx = stemX, sy = cy - 7;
            // The flag is an open, stroked curve that bulges right from the stem top and rejoins
            // the stem 10 pixels lower.
            fg.BeginFigure(new Point(sx, sy), false);
            fg.CubicBezierTo(new Point(sx + 7, sy + 3), new Point(sx + 4, sy + 8), new Point(sx, sy + 10));
            fg.EndFigure(false);
            context.DrawGeometry(null, p, flag);
        }
    }

    private static void DrawBolt(DrawingContext context, IBrush accent, double cx, double cy)
    {
        var g = new StreamGeometry();
        using (var bg = g.Open())
        {
            // This six-point zigzag outlines a lightning bolt within cx ± 4.5 and cy ± 7, filled
            // with the accent brush.
            bg.BeginFigure(new Point(cx + 4.5, cy - 7), true);
            bg.LineTo(new Point(cx - 1.485, cy));
            bg.LineTo(new Point(cx + 4.5, cy));
            bg.LineTo(new Point(cx - 4.5, cy + 7));
            bg.LineTo(new Point(cx + 1.485, cy + 1.75));
            bg.LineTo(new Point(cx - 4.5, cy + 1.75));
            bg.EndFigure(true);
            context.DrawGeometry(accent, null, g);
        }
    }
}
