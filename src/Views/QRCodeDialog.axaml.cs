/*
 * Shows a URL as a QR code in a window placed over a given monitor region, and closes on Escape or
 * any pointer press. The constructor sizes the window from the physical pixel bounds and then
 * draws the QR matrix with SkiaSharp. The drawing is encoded as PNG and loaded into an Avalonia
 * bitmap, which the window holds until it closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using QRCoder;
using SkiaSharp;
using System;
using System.IO;

namespace CyreMex.Avalonia.Views;

public partial class QRCodeDialog : Window
{
    private Bitmap? _bitmapSource;

    public QRCodeDialog()
    {
        InitializeComponent();
    }

    /// <summary>Full-screen connector overlay on a specific monitor.</summary>
    public QRCodeDialog(string url, PixelRect screenBounds, double scaling) : this()
    {
        Position = screenBounds.Position;
        // The bounds are in physical pixels, so dividing by scaling gives device-independent
        // units; for example, 3840 px at scaling 2.0 gives a width of 1920.
        Width = screenBounds.Width / scaling;
        Height = screenBounds.Height / scaling;

        GenerateQRCode(url, screenBounds.Width / 2, screenBounds.Height);
    }

    private void GenerateQRCode(string url, int screenWidthPx, int screenHeightPx)
    {
        using var qrGenerator = new QRCodeGenerator();
        var data = qrGenerator.CreateQrCode(url, QRCodeGenerator.ECCLevel.M);

        int modules = data.ModuleMatrix.Count;
        // The 64 px margin is taken off the smaller side; for example, a 1920x1080 monitor gives
        // min(960, 1080) - 64 = 896, so 29 modules get 30 px each and the image is 870 px.
        int availablePx = Math.Min(screenWidthPx, screenHeightPx) - 64;
        // Max keeps at least one pixel per module when there are more modules than available
        // pixels, in which case the image can be larger than that space.
        int pixelsPerModule = Math.Max(1, availablePx / modules);

        using var skBitmap = new SKBitmap(modules * pixelsPerModule, modules * pixelsPerModule, false);
        using (var canvas = new SKCanvas(skBitmap))
        {
            canvas.Clear(SKColors.White);
            using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = false };
            for (int y = 0; y < modules; y++)
            {
                for (int x = 0; x < data.ModuleMatrix[y].Count; x++)
                {
                    if (data.ModuleMatrix[y][x])
                    {
                        canvas.DrawRect(
                            x * pixelsPerModule,
                            y * pixelsPerModule,
                            pixelsPerModule,
                            pixelsPerModule,
                            paint);
                    }
                }
            }

            using var image = SKImage.FromBitmap(skBitmap);
            using var pngData = image.Encode(SKEncodedImageFormat.Png, 100);
            // The PNG round trip turns the Skia pixels into a stream that Avalonia's Bitmap
            // constructor can decode.
            using var stream = new MemoryStream(pngData.ToArray());
            _bitmapSource = new Bitmap(stream);
            QRCodeImage.Source = _bitmapSource;
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
        }
        else
        {
            base.OnKeyDown(e);
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        Close();
        e.Handled = true;
    }

    protected override void OnClosed(EventArgs e)
    {
        // Releases the bitmap created in GenerateQRCode.
        _bitmapSource?.Dispose();
        _bitmapSource = null;
        base.OnClosed(e);
    }
}
