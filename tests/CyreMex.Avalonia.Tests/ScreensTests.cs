/*
 * Drives the main window through Avalonia's headless platform over a real StreamingCoordinator,
 * LibDataChannelService and view models. These are fed by a MockCaptureService and a configuration
 * in the temp directory. xUnit builds a fresh instance, and so a fresh stack, for every test. The
 * constructor records each notification into _shown, and Dispose tears down the WebRTC service and
 * capture. Keys and clicks go to the window, and tests wait on view-model and coordinator state,
 * since loading and selection finish asynchronously. Other tests compare the QR dialog's pixels
 * with a QRCoder matrix, read the licence dialog's text and check that each audio preview index
 * draws a distinct picture in the accent colour.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CyreMex.Avalonia.Services;
using CyreMex.Avalonia.Services.FFmpeg;
using CyreMex.Avalonia.Services.WebRTC;
using CyreMex.Avalonia.ViewModels;
using CyreMex.Avalonia.Views;
using CyreMex.Avalonia.Views.Controls;
using Microsoft.Extensions.Logging.Abstractions;
using QRCoder;
using Xunit;

namespace CyreMex.Avalonia.Tests;

/// <summary>
/// The main window's keyboard shortcuts over the program's StreamingCoordinator with MockCaptureService
/// (in the X11 collection, as DebugPageTests, for the libdatachannel stand-in), the QR code, the licence
/// dialog and the audio preview controls.
/// </summary>
[Collection("X11")]
public sealed class ScreensTests : IDisposable
{
    private readonly MockCaptureService _capture = new("test");
    private readonly LibDataChannelService _webRtc;
    private readonly StreamingCoordinator _coordinator;
    private readonly MainContentViewModel _page;
    private readonly MainWindow _window;
    /// <summary>
    /// Notifications in the order they were raised; tests read the latest one with _shown[^1].
    /// </summary>
    private readonly List<NotificationEventArgs> _shown = [];

    public ScreensTests()
    {
        var config = new ConfigurationService(Path.GetTempPath(), X11CaptureTests.TempFile());
        _webRtc = new LibDataChannelService(_capture, config, NullLogger<LibDataChannelService>.Instance);
        _coordinator = new StreamingCoordinator(_capture, _webRtc, config, NullLogger<StreamingCoordinator>.Instance);
        var notifications = new NotificationService(config);
        notifications.NotificationRequested += (_, e) => _shown.Add(e);
        _page = new MainContentViewModel(_coordinator, _webRtc, _capture, config, notifications, NullLogger<MainContentViewModel>.Instance);
        _window = new MainWindow { DataContext = new MainWindowViewModel(_page, notifications) };
        FFmpegNativeLibraryLoader.Initialize(null, config.Configuration.Advanced.FFmpegPath, null);
    }

    /// <summary>
    /// Dispose is synchronous, so the asynchronous cleanup runs on the thread pool, off the calling
    /// thread's synchronization context, and is waited for; the WebRTC service is disposed before
    /// capture stops.
    /// </summary>
    public void Dispose() => Task.Run(async () =>
    {
        await _webRtc.DisposeAsync();
        await _capture.StopCaptureAsync();
    }).Wait();

    /// <summary>
    /// Sends a press of the physical key, mapped through a QWERTY layout, to the main window with
    /// the given modifiers.
    /// </summary>
    private void Press(PhysicalKey key, RawInputModifiers modifiers = RawInputModifiers.None) => _window.KeyPressQwerty(key, modifiers);

    [AvaloniaFact]
    public async Task AltArrowsF5AndF9ReachTheDebugPageCommands()
    {
        _window.Show();
        // Source loading starts only once initialization is allowed, after which the page must
        // list four sources and stop loading.
        _page.AllowInitialization();
        await DebugPageTests.WaitUntil(() => _page.CaptureSources.Count == 4 && !_page.IsLoading);

        // Each Alt+Arrow press is awaited until the coordinator's selected source matches, because
        // selection completes asynchronously: right twice, then left back to the display.
        foreach (var (key, id) in new[] { (PhysicalKey.ArrowRight, "mock_display_1"), (PhysicalKey.ArrowRight, "mock_window_1"), (PhysicalKey.ArrowLeft, "mock_display_1") })
        {
            Press(key, RawInputModifiers.Alt);
            await DebugPageTests.WaitUntil(() => _coordinator.SelectedSource?.Id == id);
        }
        // Emptying the list first means that a count of 4 after F5 proves the refresh reloaded it.
        _page.CaptureSources.Clear();
        Press(PhysicalKey.F5);
        await DebugPageTests.WaitUntil(() => _page.CaptureSources.Count == 4);

        // With a server URL set, F9 must bring the page to the streaming state.
        _webRtc.ServerUrl = "https://127.0.0.1:8585/";
        Press(PhysicalKey.F9);
        await DebugPageTests.WaitUntil(() => _page.IsStreaming);
        _window.Close();
    }

    [AvaloniaFact]
    public async Task F7ShowsTheStreamUrlAsAQRCodeFullScreenAndEscapeClosesIt()
    {
        _window.Show();
        // Without a server URL, F7 opens no dialog and raises a notification instead.
        Press(PhysicalKey.F7);
        Assert.Empty(_window.OwnedWindows);
        Assert.Equal("The stream has no address yet.", _shown[^1].Message);

        const string url = "https://192.168.1.20:8585/";
        _webRtc.ServerUrl = url;
        await _coordinator.SelectSourceAsync("mock_display_1");
        await _coordinator.StartStreamingAsync();
        Press(PhysicalKey.F7);
        var dialog = Assert.IsType<QRCodeDialog>(Assert.Single(_window.OwnedWindows));
        var screen = _window.Screens.ScreenFromWindow(_window)!;
        // Screen bounds are in physical pixels, so the expected width is divided by the scaling: a
        // 1920-pixel screen at scaling 1.5 gives 1280.
        Assert.Equal((screen.Bounds.Position, screen.Bounds.Width / screen.Scaling), (dialog.Position, dialog.Width));

        var bitmap = (Bitmap)dialog.QRCodeImage.Source!;
        var pixels = new int[bitmap.PixelSize.Width * bitmap.PixelSize.Height];
        // The array is pinned so CopyPixels can write through its address; the stride is width × 4
        // bytes and the buffer size pixels.Length × 4 bytes.
        var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        bitmap.CopyPixels(new PixelRect(bitmap.PixelSize), handle.AddrOfPinnedObject(), pixels.Length * 4, bitmap.PixelSize.Width * 4);
        handle.Free();
        // The same text and error-correction level M are used here, so the generated matrix must
        // agree with the dialog's picture module for module.
        var modules = new QRCodeGenerator().CreateQrCode(url, QRCodeGenerator.ECCLevel.M).ModuleMatrix;
        var size = bitmap.PixelSize.Width / modules.Count;
        // Each module spans size pixels per side, and its centre pixel is sampled. On
        // little-endian, the int's lowest byte is that pixel's first colour byte, and a value
        // below 128 counts as dark and must match a set module.
        for (var y = 0; y < modules.Count; y++)
            for (var x = 0; x < modules.Count; x++)
                Assert.Equal(modules[y][x], (pixels[(y * size + size / 2) * bitmap.PixelSize.Width + x * size + size / 2] & 0xFF) < 128);

        // Escape sent to the dialog itself must close it, leaving the main window with no owned
        // windows.
        dialog.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        Assert.Empty(_window.OwnedWindows);
        await _coordinator.StopStreamingAsync();
        _window.Close();
    }

    [AvaloniaFact]
    public void F1ShowsTheShortcutsAndEscapeOrTheirCloseButtonHidesThem()
    {
        _window.Show();
        Press(PhysicalKey.F1);
        Assert.True(_window.ShortcutsOverlay.IsVisible);
        Press(PhysicalKey.Escape);
        Assert.False(_window.ShortcutsOverlay.IsVisible);

        Press(PhysicalKey.F1);
        // Layout must run once the overlay is visible, so that the button's Bounds are real before
        // they are translated into window coordinates.
        _window.UpdateLayout();
        var close = _window.ShortcutsOverlay.FindControl<Button>("CloseButton")!;
        var centre = close.TranslatePoint(new Point(close.Bounds.Width / 2, close.Bounds.Height / 2), _window)!.Value;
        // A down and an up at the button's centre make a click, which must hide the overlay.
        _window.MouseDown(centre, MouseButton.Left);
        _window.MouseUp(centre, MouseButton.Left);
        Assert.False(_window.ShortcutsOverlay.IsVisible);
        _window.Close();
    }

    [AvaloniaFact]
    public void TheLicenceDialogShowsLicenseMdOrSaysItIsMissing()
    {
        // The dialog is expected to show LICENSE.md from the application's base directory, the
        // file read here for comparison.
        var path = Path.Combine(AppContext.BaseDirectory, "LICENSE.md");
        var dialog = new LicenseDialog();
        dialog.Show();
        Assert.Equal(File.ReadAllText(path), dialog.FindControl<Markdown>("MarkdownContent")!.Text);
        dialog.Close();

        // Moving the file aside must make the dialog show the missing-file text; finally moves it
        // back even if the assertion fails, so later tests still find it.
        File.Move(path, path + ".moved");
        try
        {
            dialog = new LicenseDialog();
            dialog.Show();
            Assert.Equal("License file not found.", dialog.FindControl<Markdown>("MarkdownContent")!.Text);
            dialog.Close();
        }
        finally
        {
            File.Move(path + ".moved", path);
        }
    }

    /// <summary>Each index draws its own picture in the theme's accent colour.</summary>
    [AvaloniaFact]
    public void EachAudioPreviewDrawsEachOfItsIndexesInTheAccentColour()
    {
        // The accent colour is looked up under the current theme variant, the one the controls
        // render with.
        var accent = (ISolidColorBrush)Application.Current!.FindResource(Application.Current.ActualThemeVariant, "AccentBrush")!;
        foreach (var (control, property, count) in new (Control, AvaloniaProperty, int)[]
        {
            (new AudioChannelsPreview(), AudioChannelsPreview.ChannelIndexProperty, 2),
            (new AudioOptimizationPreview(), AudioOptimizationPreview.ModeIndexProperty, 3),
            (new AudioQualityPreview(), AudioQualityPreview.BitrateIndexProperty, 4),
        })
        {
            // Each control gets its own 200×100 window so that a rendered frame can be captured
            // for it.
            var window = new Window { Width = 200, Height = 100, Content = control };
            window.Show();
            var frames = new HashSet<string>();
            for (var index = 0; index < count; index++)
            {
                control.SetValue(property, index);
                using var frame = window.CaptureRenderedFrame()!;
                using var buffer = frame.Lock();
                // Rows may be padded beyond the visible width, so the whole buffer, height ×
                // RowBytes bytes, is copied as ints.
                var pixels = new int[buffer.Size.Height * buffer.RowBytes / 4];
                Marshal.Copy(buffer.Address, pixels, 0, pixels.Length);
                // The accent colour, packed as R, G, B, 255 in memory order, must appear in at
                // least one pixel.
                Assert.Contains(BitConverter.ToInt32([accent.Color.R, accent.Color.G, accent.Color.B, 255]), pixels); // RGBA
                // HashSet.Add returns false for a frame already seen, so two indexes that draw the
                // same picture fail the test.
                Assert.True(frames.Add(Convert.ToBase64String(MemoryMarshal.AsBytes(pixels.AsSpan()))));
            }
            window.Close();
        }
    }
}
