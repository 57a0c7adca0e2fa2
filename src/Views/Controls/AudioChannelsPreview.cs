/*
 * Draws a speaker icon in the accent colour: one centred speaker, or two speakers facing away from
 * each other when ChannelIndex is 1. Render takes the centre of the control's bounds and looks up
 * "AccentBrush" in the theme resources, using DodgerBlue if it is missing. It then calls
 * DrawSpeaker once per speaker. DrawSpeaker paints a filled box, a filled flaring cone and two
 * stroked arcs, with a direction sign flipping every horizontal offset.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using System;

namespace CyreMex.Avalonia.Views.Controls;

/// <summary>
/// Vector artwork: a speaker in mono, two mirrored speakers in stereo.
/// </summary>
public class AudioChannelsPreview : Control
{
    public static readonly StyledProperty<int> ChannelIndexProperty =
        AvaloniaProperty.Register<AudioChannelsPreview, int>(nameof(ChannelIndex));

    static AudioChannelsPreview()
    {
        // Without this registration, changing ChannelIndex would not cause Render to run again.
        AffectsRender<AudioChannelsPreview>(ChannelIndexProperty);
    }

    public int ChannelIndex
    {
        get => GetValue(ChannelIndexProperty);
        set => SetValue(ChannelIndexProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        double w = Bounds.Width, h = Bounds.Height;
        double cx = w / 2, cy = h / 2;

        var accent = this.TryFindResource("AccentBrush", ActualThemeVariant, out var res)
            && res is IBrush brush ? brush : Brushes.DodgerBlue;

        // Only the value 1 selects stereo; 0, 2 and negative values all draw the mono icon.
        if (ChannelIndex == 1)
        {
            // Stereo: two mirrored speakers
            DrawSpeaker(context, accent, cx - 22, cy, mirrored: true);
            DrawSpeaker(context, accent, cx + 22, cy, mirrored: false);
        }
        else
        {
            // Mono: one centred speaker
            DrawSpeaker(context, accent, cx, cy, mirrored: false);
        }
    }

    private static void DrawSpeaker(DrawingContext context, IBrush accent, double x, double y, bool mirrored)
    {
        const double boxW = 5, boxH = 10;
        const double coneW = 7, coneH = 18;
        double dir = mirrored ? -1 : 1;

        // Speaker box
        var box = new Rect(x - boxW / 2, y - boxH / 2, boxW, boxH);
        context.DrawRectangle(accent, null, box);

        // Speaker cone (filled, flares outward)
        var cone = new StreamGeometry();
        using (var ctx = cone.Open())
        {
            // With x = 100 and no mirroring, baseX = 102.5 and tipX = 109.5; when mirrored, they
            // are 97.5 and 90.5.
            double baseX = x + boxW / 2 * dir;
            double tipX = baseX + coneW * dir;
            ctx.BeginFigure(new Point(baseX, y - boxH / 2), true);
            ctx.LineTo(new Point(tipX, y - coneH / 2));
            ctx.LineTo(new Point(tipX, y + coneH / 2));
            ctx.LineTo(new Point(baseX, y + boxH / 2));
            ctx.EndFigure(true);
        }
        context.DrawGeometry(accent, null, cone);

        // Sound waves (2 concentric arcs)
        var wavePen = new Pen(accent, 1.2);
        // The arcs are centred on the cone's tip, which is 109.5 in the example above.
        double originX = x + (boxW / 2 + coneW) * dir;
        for (int i = 1; i <= 2; i++)
        {
            // This gives radii of 9.5 and 14.
            double r = 5 + i * 4.5;

            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                const double fromDeg = -35, toDeg = 35;
                var startRad = fromDeg * Math.PI / 180;
                var endRad = toDeg * Math.PI / 180;

                double sx, sy, ex, ey;
                if (!mirrored)
                {
                    sx = originX + r * Math.Cos(startRad);
                    // Y is subtracted because screen y grows downward, so the -35° start point
                    // lands below the centre line and the end point above it.
                    sy = y - r * Math.Sin(startRad);
                    ex = originX + r * Math.Cos(endRad);
                    ey = y - r * Math.Sin(endRad);
                }
                else
                {
                    sx = originX - r * Math.Cos(startRad);
                    sy = y - r * Math.Sin(startRad);
                    ex = originX - r * Math.Cos(endRad);
                    ey = y - r * Math.Sin(endRad);
                }

                ctx.BeginFigure(new Point(sx, sy), false);
                ctx.ArcTo(new Point(ex, ey), new Size(r, r), 0, false,
                    mirrored ? SweepDirection.Clockwise : SweepDirection.CounterClockwise);
                ctx.EndFigure(false);
                // Each arc is stroked with no fill, since the figures are left open.
                context.DrawGeometry(null, wavePen, geo);
            }
        }
    }
}
