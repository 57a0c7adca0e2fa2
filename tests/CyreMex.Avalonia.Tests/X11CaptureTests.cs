/*
 * Exercises the Linux capture services against a live X server. The tests cover listing displays
 * and windows with thumbnails, combining xrandr monitors into one source, capturing frames,
 * switching sources through StreamingCoordinator, and coping with windows that disappear during
 * enumeration. Each test instance opens its own connection to the server in DISPLAY, maps a
 * 200x150 red window at (100,120) and owns a LinuxCaptureService; Dispose stops that capture,
 * destroys the window and closes the connection. NextFrameAsync turns the FrameCaptured event into
 * an awaitable frame, and Pixel reads that frame's BGRA bytes for comparison with the window's
 * colour.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using CyreMex.Avalonia.Models;
using CyreMex.Avalonia.Services;
using CyreMex.Avalonia.Services.Linux;
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SkiaSharp;
using Xunit;

namespace CyreMex.Avalonia.Tests;

/// <summary>
/// Capture on the X server in DISPLAY (Xvfb, 1920x1080x24, no window manager). A red window of known
/// size is drawn first, so what is captured can be compared with what the screen shows.
/// </summary>
[Collection("X11")]
public sealed class X11CaptureTests : IDisposable
{
    private const string WindowName = "cyremex-test-window";
    /// <summary>
    /// XOpenDisplay with null connects to the display named by DISPLAY.
    /// </summary>
    private readonly nint _display = XOpenDisplay(null);
    private readonly nint _window;
    private readonly LinuxCaptureService _capture = new(NullLogger<LinuxCaptureService>.Instance);

    public X11CaptureTests()
    {
        // On the 24-bit TrueColor screen, pixel value 0xFF0000 is pure red.
        _window = ShowWindow(_display, WindowName, 100, 120, 200, 150, 0xFF0000);
    }

    /// <summary>Maps a named top-level window filled with one colour and waits until it shows.</summary>
    internal static nint ShowWindow(nint display, string name, int x, int y, uint width, uint height, ulong colour)
    {
        Assert.NotEqual(nint.Zero, display);
        // With no window manager, the window keeps the requested position and size, so captured
        // coordinates can be predicted.
        var window = XCreateSimpleWindow(display, XDefaultRootWindow(display), x, y, width, height, 0, 0, colour);
        XStoreName(display, window, name);
        XMapWindow(display, window);
        XSync(display, false); // returns once the server has mapped the window and painted its background
        return window;
    }

    public void Dispose()
    {
        // Starting StopCaptureAsync on a pool thread means its awaits do not resume on the calling
        // thread, which Wait blocks.
        Task.Run(_capture.StopCaptureAsync).Wait();
        XDestroyWindow(_display, _window);
        XCloseDisplay(_display);
    }

    [AvaloniaFact]
    public async Task ListsDisplaysSeparatorAndWindowsWithThumbnails()
    {
        var sources = (await _capture.GetCaptureSourcesAsync(includeThumbnails: true)).ToList();

        var display = Assert.Single(sources, s => s.Type == CaptureSourceType.Display);
        Assert.Equal((1920, 1080, 0, 0), (display.ScreenWidth, display.ScreenHeight, display.X, display.Y));
        Assert.Equal(48, display.Thumbnail!.PixelSize.Width);
        Assert.Contains(sources, s => s is { Type: CaptureSourceType.Separator, Name: "Windows" });
        var window = Assert.Single(sources, s => s.Name == WindowName);
        Assert.Equal(CaptureSourceType.Window, window.Type);
        Assert.NotNull(window.Thumbnail);

        using var thumbnail = SKBitmap.Decode(_capture.CaptureWindowThumbnailPng(_window, 48, 36));
        // The centre of the 48x36 thumbnail falls inside the red window once scaled down.
        Assert.Equal(new SKColor(255, 0, 0), thumbnail.GetPixel(24, 18));
    }

    [Fact]
    public async Task TwoMonitorsAddTheCombinedSourceFirst()
    {
        // The left half takes over Xvfb's one output, so exactly these two monitors are listed.
        Xrandr("--setmonitor", "cyremex-left", "960/254x1080/286+0+0", "screen");
        Xrandr("--setmonitor", "cyremex-right", "960/254x1080/286+960+0", "none");
        try
        {
            var multi = new LinuxMultiDisplayCaptureService(
                NullLogger<LinuxMultiDisplayCaptureService>.Instance, _capture, new ConfigurationService(Path.GetTempPath(), TempFile()));
            var sources = (await multi.GetCaptureSourcesAsync(includeThumbnails: false)).ToList();

            // The combined source is listed first and spans both halves: 960+960 by 1080.
            Assert.Equal(("all_displays", CaptureSourceType.MultiDisplay, 1920, 1080),
                (sources[0].Id, sources[0].Type, sources[0].ScreenWidth, sources[0].ScreenHeight));
            // Order makes the check independent of the order in which displays are listed.
            Assert.Equal(new int?[] { 0, 960 }, sources.Where(s => s.Type == CaptureSourceType.Display).Select(s => s.X).Order());

            await multi.StartCaptureAsync(sources[0]);
            var frame = await NextFrameAsync(multi);
            Assert.Equal((1920, 1080, 2), (frame.Width, frame.Height, multi.CurrentLayout!.DisplayCount));
            // The shared segments holding the screen are this user's alone (mode 600).
            var modes = File.ReadLines("/proc/sysvipc/shm").Skip(1).Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                .Where(f => f[4] == $"{Environment.ProcessId}").Select(f => f[2][^3..]);
            // Distinct must equal exactly ["600"], so at least one segment must exist and none may
            // have another mode.
            Assert.Equal(["600"], modes.Distinct());
            await multi.StopCaptureAsync();
        }
        finally
        {
            // Removing both monitors restores Xvfb's single screen for later tests.
            Xrandr("--delmonitor", "cyremex-left");
            Xrandr("--delmonitor", "cyremex-right");
        }
    }

    [Fact]
    public async Task CapturesTheDisplayAsTheScreenShowsIt()
    {
        var display = (await _capture.GetCaptureSourcesAsync(false)).First(s => s.Type == CaptureSourceType.Display);
        await _capture.StartCaptureAsync(display);
        var frame = await NextFrameAsync(_capture);

        // A stride of exactly 1920*4 = 7680 means the rows carry no padding.
        Assert.Equal((1920, 1080, 1920 * 4), (frame.Width, frame.Height, frame.Stride));
        // (150,150) lies inside the window, which covers x 100 to 299 and y 120 to 269; (50,50)
        // lies outside it.
        Assert.Equal(Red, Pixel(frame, 150, 150));
        Assert.NotEqual(Red, Pixel(frame, 50, 50));
    }

    [AvaloniaFact]
    public async Task SelectingAnotherSourceCapturesTheNewOne()
    {
        var coordinator = new StreamingCoordinator(_capture, null!, new ConfigurationService(Path.GetTempPath(), TempFile()),
            NullLogger<StreamingCoordinator>.Instance);
        var sources = await coordinator.GetCaptureSourcesAsync();

        await coordinator.SelectSourceAsync(sources.First(s => s.Type == CaptureSourceType.Display).Id);
        await coordinator.SelectSourceAsync(sources.First(s => s.Name == WindowName).Id);
        var frame = await NextFrameAsync(_capture);

        // The frame now matches the window's size, and (199,149) is its bottom-right pixel.
        Assert.Equal((200, 150), (frame.Width, frame.Height));
        Assert.Equal(Red, Pixel(frame, 199, 149));
        // Both the separator's id and an unknown id are rejected.
        await Assert.ThrowsAsync<ArgumentException>(() => coordinator.SelectSourceAsync("separator_windows"));
        await Assert.ThrowsAsync<ArgumentException>(() => coordinator.SelectSourceAsync("no-such-source"));
    }

    [AvaloniaFact]
    public async Task WindowsDestroyedDuringTheWalkAreSkipped()
    {
        // Destroyed as the walk logs it, so its thumbnail, children and position are read from a window that is gone.
        var gone = ShowWindow(_display, "cyremex-gone-window", 0, 0, 50, 50, 0);
        var capture = new LinuxCaptureService(new LogHook<LinuxCaptureService>(message =>
        {
            // XSync makes the destroy take effect before the walk goes on to query that window.
            if (message.Contains("cyremex-gone-window")) { XDestroyWindow(_display, gone); XSync(_display, false); }
        }));
        Assert.Contains(await capture.GetCaptureSourcesAsync(includeThumbnails: true), s => s.Name == WindowName);

        // Windows closed one a millisecond, from the top, while the XWayland list walks up to them.
        var windows = Enumerable.Range(0, 150).Select(i => ShowWindow(_display, $"cyremex-closing-{i}", i, 0, 20, 20, 0)).ToList();
        // The walk runs on a pool thread while windows are closed underneath it.
        var walk = Task.Run(X11WindowEnumerator.EnumerateWindows);
        // Reverse destroys the most recently mapped windows first; without a window manager these
        // sit at the top of the stacking order.
        foreach (var window in Enumerable.Reverse(windows)) { XDestroyWindow(_display, window); XSync(_display, false); Thread.Sleep(1); }
        Assert.Contains(await walk, s => s.Name == WindowName);
    }

    /// <summary>Hands each logged message to onLog, on the thread that logs it.</summary>
    internal sealed class LogHook<T>(Action<string> onLog) : ILogger<T>
    {
        /// <summary>
        /// Formats the message with the supplied delegate and hands it over synchronously.
        /// </summary>
        public void Log<TState>(LogLevel level, EventId id, TState state, Exception? error, Func<TState, Exception?, string> format) => onLog(format(state, error));
        public bool IsEnabled(LogLevel level) => true;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
    }

    /// <summary>
    /// Captured frames are BGRA, so red reads as B 0, G 0, R 255.
    /// </summary>
    private static readonly (byte B, byte G, byte R) Red = (0, 0, 255);

    private static (byte B, byte G, byte R) Pixel(CaptureFrame frame, int x, int y)
    {
        // For (150,150) in a 1920-wide frame, i = 150*7680+600 = 1152600.
        var i = y * frame.Stride + x * 4;
        return (frame.Data[i], frame.Data[i + 1], frame.Data[i + 2]);
    }

    internal static async Task<CaptureFrame> NextFrameAsync(ICaptureService service)
    {
        // RunContinuationsAsynchronously keeps the awaiting test off the capture thread that
        // raises the event, and TrySetResult ignores every frame after the first.
        var next = new TaskCompletionSource<CaptureFrame>(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler<FrameCapturedEventArgs> handler = (_, e) => next.TrySetResult(e.Frame);
        service.FrameCaptured += handler;
        // WaitAsync throws TimeoutException after ten seconds, and the finally block detaches the
        // handler either way.
        try { return await next.Task.WaitAsync(TimeSpan.FromSeconds(10)); }
        finally { service.FrameCaptured -= handler; }
    }

    internal static string TempFile() => Path.Combine(Path.GetTempPath(), $"cyremex-{Guid.NewGuid():N}.json");

    private static void Xrandr(params string[] args)
    {
        // The arguments go to xrandr directly without a shell, and a non-zero exit code fails the
        // test.
        using var process = Process.Start("xrandr", args);
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }

    /// <summary>
    /// Xlib entry points, where nint carries Display pointers and window ids.
    /// </summary>
    [DllImport("libX11.so.6")] internal static extern nint XOpenDisplay(string? name);
    [DllImport("libX11.so.6")] internal static extern int XCloseDisplay(nint display);
    [DllImport("libX11.so.6")] internal static extern nint XDefaultRootWindow(nint display);
    [DllImport("libX11.so.6")] internal static extern nint XCreateSimpleWindow(nint display, nint parent, int x, int y, uint width, uint height, uint borderWidth, ulong border, ulong background);
    [DllImport("libX11.so.6")] internal static extern int XStoreName(nint display, nint window, string name);
    [DllImport("libX11.so.6")] internal static extern int XMapWindow(nint display, nint window);
    [DllImport("libX11.so.6")] internal static extern int XDestroyWindow(nint display, nint window);
    [DllImport("libX11.so.6")] internal static extern int XSync(nint display, bool discard);
    [DllImport("libX11.so.6")] internal static extern int XResizeWindow(nint display, nint window, uint width, uint height);
}
