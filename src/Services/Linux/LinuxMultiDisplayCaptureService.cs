/*
 * Wraps a LinuxCaptureService and adds one extra capture source, "all_displays", which covers the
 * bounding box of every display by reading that rectangle from the X11 root window. Per-display
 * sources, thumbnails and single-screen PNGs go straight to the wrapped service.
 * _multiDisplayActive decides which path each property, event and frame request takes.
 * StartMultiDisplayCaptureAsync works out the virtual bounds and the layout, then starts a
 * background loop. The loop opens its own X connection, optionally sets up a MIT-SHM segment,
 * publishes frames through _latestFrame and FrameCaptured, and frees those resources in its
 * finally block. StopMultiDisplayCaptureAsync clears the flag, cancels the loop and waits for it.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using CyreMex.Avalonia.Models;
using CyreMex.Avalonia.Services.VideoEncoding;
using Microsoft.Extensions.Logging;

namespace CyreMex.Avalonia.Services.Linux;

/// <summary>
/// Linux multi-display capture service. Composites all displays into a single virtual
/// screen image using X11 root window capture. The X11 root window always spans the
/// full virtual screen in Xinerama mode, so a single XGetImage/XShmGetImage call
/// captures everything — no per-display capture or horizontal composition needed.
/// </summary>
public class LinuxMultiDisplayCaptureService : ICaptureService, IAsyncDisposable
{
    private readonly ILogger<LinuxMultiDisplayCaptureService> _logger;
    private readonly LinuxCaptureService _primary;
    private readonly IConfigurationService _configurationService;
    /// <summary>
    /// Volatile because the capture loop thread reads it on every iteration while callers on other
    /// threads set and clear it.
    /// </summary>
    private volatile bool _multiDisplayActive;
    private CancellationTokenSource? _captureLoopCts;
    private Task? _captureLoopTask;
    /// <summary>
    /// Written by the loop thread after each successful capture and read by CaptureFrameAsync, so
    /// callers get the most recent composite without triggering a capture.
    /// </summary>
    private volatile CaptureFrame? _latestFrame;
    /// <summary>
    /// Gives a frame interval of 1000 / 30 = 33.33 ms. It is also the count of consecutive failed
    /// captures (about one second at this rate) that triggers a warning.
    /// </summary>
    private const int TargetFrameRate = 30;

    // Virtual screen bounds (matches X11 root window dimensions in Xinerama mode)
    private int _virtualX;
    /// <summary>
    /// Assigned only in StartMultiDisplayCaptureAsync, before the loop task is started, so the loop
    /// reads values that are already set; CaptureVirtualScreenPng reads them as well.
    /// </summary>
    private int _virtualY;
    private int _virtualWidth;
    private int _virtualHeight;

    // ICaptureService events & properties

    public event EventHandler<FrameCapturedEventArgs>? FrameCaptured;
#pragma warning disable CS0067 // Event is never used
    public event EventHandler<GpuFrameCapturedEventArgs>? GpuFrameCaptured;
#pragma warning restore CS0067

    public bool IsMultiDisplayActive => _multiDisplayActive;
    public DisplayLayout? CurrentLayout { get; private set; }

    public string CaptureMethodName => _multiDisplayActive
        ? "X11 (Multi-Display)"
        : _primary.CaptureMethodName;

    /// <summary>
    /// In multi-display mode this is true only while the loop task is running. If the loop exits
    /// early, for example when the X display cannot be opened, this reports false even though the
    /// flag is still set.
    /// </summary>
    public bool IsCapturing => _multiDisplayActive
        ? _captureLoopTask is { IsCompleted: false }
        : _primary.IsCapturing;

    /// <summary>
    /// Composite frames are CPU BGRA byte arrays, so GPU frames are reported only while the wrapped
    /// service is the active path.
    /// </summary>
    public bool SupportsGpuFrames => !_multiDisplayActive && _primary.SupportsGpuFrames;

    public LinuxMultiDisplayCaptureService(
        ILogger<LinuxMultiDisplayCaptureService> logger,
        LinuxCaptureService primary,
        IConfigurationService configurationService)
    {
        _logger = logger;
        _primary = primary;
        _configurationService = configurationService;
        // Subscribed for the lifetime of this object and removed first thing in DisposeAsync.
        _primary.FrameCaptured += OnPrimaryFrameCaptured;
    }

    // Inner service events

    private void OnPrimaryFrameCaptured(object? sender, FrameCapturedEventArgs e)
    {
        // While the composite loop runs, frames from the wrapped service are dropped so
        // subscribers see only composite frames.
        if (!_multiDisplayActive)
            FrameCaptured?.Invoke(this, e);
    }

    public byte[]? CaptureWindowThumbnailPng(nint windowHandle, int targetWidth, int targetHeight)
        => _primary.CaptureWindowThumbnailPng(windowHandle, targetWidth, targetHeight);

    public byte[]? CaptureScreenPng(nint hMonitor, int targetWidth, int targetHeight)
        => _primary.CaptureScreenPng(hMonitor, targetWidth, targetHeight);

    /// <summary>
    /// Lightweight PNG capture of the full virtual screen (all displays composited).
    /// Returns null when multi-display capture is not active.
    /// </summary>
    public byte[]? CaptureVirtualScreenPng(int targetWidth, int targetHeight)
    {
        // The virtual bounds are valid only after a multi-display start, so no capture is
        // attempted without them.
        if (!_multiDisplayActive)
            return null;

        nint display = IntPtr.Zero;
        try
        {
            // Uses a short-lived connection of its own, separate from the loop's, and closes it in
            // the finally block even when the capture throws.
            display = X11Interop.XOpenDisplay(null);
            if (display == IntPtr.Zero) return null;

            nint rootWindow = X11Interop.XDefaultRootWindow(display);
            // Passes the whole virtual rectangle to the wrapped service's XImage-to-PNG routine,
            // which scales it to the target size.
            return _primary.CaptureXImageToPng(display, rootWindow,
                _virtualX, _virtualY, (uint)_virtualWidth, (uint)_virtualHeight,
                targetWidth, targetHeight);
        }
        catch (DllNotFoundException) { return null; }
        finally
        {
            if (display != IntPtr.Zero) X11Interop.XCloseDisplay(display);
        }
    }

    public async Task<IEnumerable<CaptureSource>> GetCaptureSourcesAsync(bool includeThumbnails = true)
    {
        // The enumeration also returns non-display sources; only Display entries feed the combined
        // bounds, and all sources are kept in the result.
        var allSources = (await _primary.GetCaptureSourcesAsync(includeThumbnails)).ToList();
        var displays = allSources.Where(s => s.Type == CaptureSourceType.Display).ToList();

        if (displays.Count >= 2)
        {
            // A bounding box over all displays, with missing coordinates treated as 0. Example:
            // 1920x1080 at (0,0) and 2560x1440 at (1920,0) give minX 0, maxX 4480, minY 0, maxY
            // 1440, so the source is 4480x1440.
            int minX = displays.Min(d => d.X ?? 0);
            int minY = displays.Min(d => d.Y ?? 0);
            int maxX = displays.Max(d => (d.X ?? 0) + (d.ScreenWidth ?? 0));
            int maxY = displays.Max(d => (d.Y ?? 0) + (d.ScreenHeight ?? 0));
            int width = maxX - minX;
            int height = maxY - minY;

            // Displays that report no size would give an empty box; in that case no combined
            // source is offered.
            if (width > 0 && height > 0)
            {
                // The Id must match the string StartCaptureAsync checks. X and Y are 0 here
                // whatever minX and minY are.
                var virtualDisplay = new CaptureSource
                {
                    Id = "all_displays",
                    Name = $"All Displays (Combined) ({width}x{height})",
                    Type = CaptureSourceType.MultiDisplay,
                    ScreenWidth = width,
                    ScreenHeight = height,
                    IsPrimary = false,
                    X = 0,
                    Y = 0
                };
                // Inserted at index 0 so the combined source comes first in the list.
                allSources.Insert(0, virtualDisplay);
            }
        }

        return allSources;
    }

    public async Task StartCaptureAsync(CaptureSource source)
    {
        // A second start request for the combined source while it is already running is ignored.
        if (source.Id == "all_displays")
        {
            if (_multiDisplayActive) return;
            await StartMultiDisplayCaptureAsync();
        }
        else
        {
            // Switching from the combined source to a single source stops the loop first, so only
            // one capture path is ever running.
            if (_multiDisplayActive)
                await StopMultiDisplayCaptureAsync();
            await _primary.StartCaptureAsync(source);
        }
    }

    public async Task StopCaptureAsync()
    {
        if (_multiDisplayActive)
        {
            await StopMultiDisplayCaptureAsync();
        }
        else
        {
            await _primary.StopCaptureAsync();
        }
    }

    public Task<CaptureFrame?> CaptureFrameAsync()
    {
        // Returns whatever the loop last stored. This is null before the first frame and after a
        // stop, and the same frame object can be returned more than once if callers poll faster
        // than 30 fps.
        if (_multiDisplayActive)
            return Task.FromResult(_latestFrame);

        return _primary.CaptureFrameAsync();
    }

    // Multi-display capture lifecycle

    private async Task StartMultiDisplayCaptureAsync()
    {
        // Stops whichever capture is running before the new layout is computed. When reached from
        // StartCaptureAsync, only the wrapped-service branch can apply.
        if (_multiDisplayActive)
            await StopMultiDisplayCaptureAsync();
        else if (_primary.IsCapturing)
            await _primary.StopCaptureAsync();

        // Enumerates again, without thumbnails, so the layout reflects the displays present now
        // rather than when sources were listed.
        var allDisplays = (await _primary.GetCaptureSourcesAsync(false))
            .Where(s => s.Type == CaptureSourceType.Display)
            .ToList();

        // If this throws, the flag stays false, but any capture the wrapped service was running
        // has already been stopped.
        if (allDisplays.Count < 2)
        {
            _logger.LogWarning("Multi-display capture requires 2+ displays, found {Count}", allDisplays.Count);
            throw new InvalidOperationException("Multi-display capture requires at least 2 displays");
        }

        // Apply configured display order
        var configuredOrder = _configurationService.Configuration.Capture.DisplayOrder;
        List<CaptureSource> displays;
        // The order only affects the order of Displays in the layout. The bounds below come from
        // min and max and are the same for any order.
        if (configuredOrder.Length > 0)
        {
            displays = OrderByConfig(allDisplays, configuredOrder);
        }
        else
        {
            // With no configured order, displays are listed left to right by X.
            displays = allDisplays.OrderBy(d => d.X ?? 0).ToList();
        }

        int minX = displays.Min(d => d.X ?? 0);
        int minY = displays.Min(d => d.Y ?? 0);
        int maxX = displays.Max(d => (d.X ?? 0) + (d.ScreenWidth ?? 0));
        int maxY = displays.Max(d => (d.Y ?? 0) + (d.ScreenHeight ?? 0));

        _virtualX = minX;
        _virtualY = minY;
        _virtualWidth = maxX - minX;
        _virtualHeight = maxY - minY;

        // Offsets are relative to the virtual origin. Example: a display at X=-1280 and one at X=0
        // give minX -1280, so their OffsetX values are 0 and 1280.
        CurrentLayout = new DisplayLayout
        {
            TotalWidth = _virtualWidth,
            TotalHeight = _virtualHeight,
            DisplayCount = displays.Count,
            Displays = displays.Select((d, i) => new DisplayRegion
            {
                Id = d.Id,
                Name = d.Name,
                OffsetX = (d.X ?? 0) - minX,
                OffsetY = (d.Y ?? 0) - minY,
                Width = d.ScreenWidth ?? 0,
                Height = d.ScreenHeight ?? 0,
                NativeWidth = d.ScreenWidth ?? 0,
                NativeHeight = d.ScreenHeight ?? 0,
                IsPrimary = d.IsPrimary ?? false
            }).ToList()
        };

        _logger.LogInformation(
            "Starting multi-display capture: {Count} displays, composite {Width}x{Height}",
            displays.Count, _virtualWidth, _virtualHeight);

        // Start persistent capture loop (captures root window at 30fps)
        _captureLoopCts = new CancellationTokenSource();
        var ct = _captureLoopCts.Token;

        // Set before Task.Run because the loop's while condition checks this flag. If the task
        // started first, it could see false and exit at once.
        _multiDisplayActive = true;
        // Passing the token to Task.Run means the delegate never runs if cancellation was already
        // requested.
        _captureLoopTask = Task.Run(() => CaptureLoop(ct), ct);

        _logger.LogInformation("Multi-display capture started (X11 root window compositing)");
    }

    // Persistent capture loop

    private void CaptureLoop(CancellationToken ct)
    {
        var frameInterval = TimeSpan.FromMilliseconds(1000.0 / TargetFrameRate);
        var sw = Stopwatch.StartNew();
        int frameCount = 0;
        int consecutiveNulls = 0;

        nint display = IntPtr.Zero;
        nint rootWindow = IntPtr.Zero;
        bool useSHM = false;
        bool loopShmAttached = false;
        var shmInfo = new LinuxCaptureService.XShmSegmentInfo();
        // These SHM handles belong only to this loop thread and are passed by ref so the init and
        // cleanup helpers can update them.
        nint shmImage = IntPtr.Zero;
        int shmWidth = 0;
        int shmHeight = 0;

        try
        {
            // The loop opens its own connection instead of sharing the one CaptureVirtualScreenPng
            // opens per call.
            display = X11Interop.XOpenDisplay(null);
            if (display == IntPtr.Zero)
            {
                _logger.LogError("Multi-display capture loop: failed to open X11 display");
                // Returning here ends the task with no frames, and the finally block has nothing
                // to release.
                return;
            }

            rootWindow = X11Interop.XDefaultRootWindow(display);

            // Probe SHM availability
            try
            {
                // A missing libXext shows up as DllNotFoundException; in that case useSHM stays
                // false and every frame uses XGetImage.
                useSHM = LinuxCaptureService.XShmQueryExtension(display) != 0;
                _logger.LogDebug("Multi-display capture loop: MIT-SHM available={Available}", useSHM);
            }
            catch (DllNotFoundException)
            {
                _logger.LogDebug("Multi-display capture loop: libXext not found, SHM unavailable");
            }

            // Pre-allocate SHM for the full virtual screen
            if (useSHM)
            {
                // The segment is sized once for the virtual bounds fixed at start, so it matches
                // every frame this loop captures.
                loopShmAttached = TryInitializeLoopShm(
                    display, rootWindow,
                    _virtualWidth, _virtualHeight,
                    ref shmInfo, ref shmImage, ref shmWidth, ref shmHeight);
            }

            _logger.LogDebug(
                "Multi-display capture loop started, target interval: {Interval}ms, SHM={Shm}",
                frameInterval.TotalMilliseconds, loopShmAttached);

            // The loop ends on cancellation or when the flag is cleared, whichever the next
            // iteration sees first.
            while (!ct.IsCancellationRequested && _multiDisplayActive)
            {
                var frameStart = sw.Elapsed;

                // Passes loopShmAttached, not useSHM, so when SHM is available but setup failed,
                // frames still come through the XGetImage path.
                var frame = CaptureCompositeFrame(display, rootWindow, loopShmAttached,
                    ref shmInfo, shmImage);

                if (frame != null)
                {
                    consecutiveNulls = 0;
                    _latestFrame = frame;
                    frameCount++;

                    // Handlers run synchronously on the loop thread, so a slow subscriber delays
                    // the next capture.
                    FrameCaptured?.Invoke(this, new FrameCapturedEventArgs { Frame = frame });

                    // Logs frames 1 to 3 and then every 300th frame, which is about every 10
                    // seconds at 30 fps.
                    if (frameCount <= 3 || frameCount % 300 == 0)
                    {
                        _logger.LogDebug("Multi-display frame #{Count}: {Width}x{Height}",
                            frameCount, frame.Width, frame.Height);
                    }
                }
                else
                {
                    consecutiveNulls++;
                    // Equality rather than >= means the warning appears once per run of failures;
                    // a successful frame resets the counter.
                    if (consecutiveNulls == TargetFrameRate)
                    {
                        _logger.LogWarning("Multi-display capture: 30 consecutive null frames");
                    }
                }

                // Frame rate timing
                var elapsed = sw.Elapsed - frameStart;
                // Sleeps only for the rest of the interval. Example: a 20 ms capture leaves 13.33
                // ms to sleep, while a 40 ms capture gives no sleep at all.
                var sleepTime = frameInterval - elapsed;
                if (sleepTime > TimeSpan.Zero)
                    Thread.Sleep(sleepTime);
            }

            _logger.LogDebug("Multi-display capture loop ended after {Count} frames", frameCount);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Multi-display capture loop crashed");
        }
        finally
        {
            // SHM is released while the connection is still open, because the detach call needs
            // the display.
            if (loopShmAttached)
                CleanupLoopShm(display, ref shmInfo, ref shmImage);
            if (display != IntPtr.Zero)
                X11Interop.XCloseDisplay(display);
        }
    }

    /// <summary>
    /// Captures the full virtual screen from the X11 root window as a single CaptureFrame.
    /// Uses SHM when available, falls back to XGetImage. The data format is Z_PIXMAP
    /// (BGRA on little-endian).
    /// </summary>
    private unsafe CaptureFrame? CaptureCompositeFrame(
        nint display, nint rootWindow,
        bool useSHM, ref LinuxCaptureService.XShmSegmentInfo shmInfo, nint shmImage)
    {
        try
        {
            if (useSHM && shmImage != IntPtr.Zero)
            {
                // XShmGetImage fills the shared segment directly. A zero result skips to the
                // XGetImage path below for this frame only.
                if (LinuxCaptureService.XShmGetImage(display, rootWindow, shmImage,
                    _virtualX, _virtualY, 0xFFFFFFFFul) != 0)
                {
                    var xi = Marshal.PtrToStructure<X11Interop.XImage>(shmImage);
                    // Assumes 4 bytes per pixel. If the server pads rows, each row is copied
                    // separately and the padding is dropped. Example: width 1000 gives rowBytes
                    // 4000; with bytes_per_line 4096, 4000 bytes are copied from each 4096-byte
                    // row.
                    int rowBytes = xi.width * 4;
                    int totalSize = rowBytes * xi.height;
                    byte[] buffer = BufferPool.Rent(totalSize);

                    // Reads from the segment address, the same memory TryInitializeLoopShm wrote
                    // into the image's data field.
                    byte* src = (byte*)shmInfo.shmaddr;
                    fixed (byte* dst = buffer)
                    {
                        if (xi.bytes_per_line == rowBytes)
                            Buffer.MemoryCopy(src, dst, totalSize, totalSize);
                        else
                            for (int y = 0; y < xi.height; y++)
                                Buffer.MemoryCopy(src + y * xi.bytes_per_line, dst + y * rowBytes, rowBytes, rowBytes);
                    }

                    // The buffer comes from BufferPool.Rent and is marked IsPooled. The timestamp
                    // is milliseconds times 1000, so its precision is milliseconds.
                    return new CaptureFrame
                    {
                        Data = buffer,
                        Width = xi.width,
                        Height = xi.height,
                        Stride = rowBytes,
                        PixelFormat = CapturePixelFormat.BGRA,
                        IsPooled = true,
                        TimestampUs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1000
                    };
                }
                // SHM failed — fall through to XGetImage
            }

            // XGetImage fallback path
            nint imagePtr = X11Interop.XGetImage(display, rootWindow,
                _virtualX, _virtualY, (uint)_virtualWidth, (uint)_virtualHeight,
                0xFFFFFFFF, X11Interop.ZPixmap);

            // A null image means the request failed; the loop counts it as a null frame.
            if (imagePtr == IntPtr.Zero) return null;

            try
            {
                var xi = Marshal.PtrToStructure<X11Interop.XImage>(imagePtr);
                int rowBytes = xi.width * 4;
                int totalSize = rowBytes * xi.height;
                byte[] buffer = BufferPool.Rent(totalSize);

                byte* src = (byte*)xi.data.ToPointer();
                fixed (byte* dst = buffer)
                {
                    if (xi.bytes_per_line == rowBytes)
                        Buffer.MemoryCopy(src, dst, totalSize, totalSize);
                    else
                        for (int y = 0; y < xi.height; y++)
                            Buffer.MemoryCopy(src + y * xi.bytes_per_line, dst + y * rowBytes, rowBytes, rowBytes);
                }

                return new CaptureFrame
                {
                    Data = buffer,
                    Width = xi.width,
                    Height = xi.height,
                    Stride = rowBytes,
                    PixelFormat = CapturePixelFormat.BGRA,
                    IsPooled = true,
                    TimestampUs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1000
                };
            }
            finally
            {
                // The finally block destroys the per-frame image even when the copy throws; by
                // then the pixels have already been copied into the pooled buffer.
                X11Interop.XDestroyImage(imagePtr);
            }
        }
        catch (Exception ex)
        {
            // Any failure becomes a null frame, so a single bad capture does not end the loop.
            _logger.LogDebug(ex, "Failed to capture composite frame");
            return null;
        }
    }

    /// <summary>
    /// Pre-initializes SHM segment for the capture loop (avoids per-frame allocation).
    /// </summary>
    private bool TryInitializeLoopShm(
        nint display, nint rootWindow,
        int width, int height,
        ref LinuxCaptureService.XShmSegmentInfo shmInfo,
        ref nint shmImage,
        ref int shmWidth,
        ref int shmHeight)
    {
        try
        {
            var attrs = new X11Interop.XWindowAttributes();
            // The root window's visual and depth are read so the shared image has the same pixel
            // format as the screen.
            if (X11Interop.XGetWindowAttributes(display, rootWindow, ref attrs) == 0)
                return false;

            shmInfo = new LinuxCaptureService.XShmSegmentInfo();
            // The image is created with no data pointer; the shared memory is attached to it in
            // the steps below.
            shmImage = LinuxCaptureService.XShmCreateImage(
                display, attrs.visual,
                (uint)attrs.depth, X11Interop.ZPixmap,
                IntPtr.Zero, ref shmInfo,
                (uint)width, (uint)height);

            if (shmImage == IntPtr.Zero)
            {
                _logger.LogDebug("Loop SHM: XShmCreateImage failed");
                return false;
            }

            var xi = Marshal.PtrToStructure<X11Interop.XImage>(shmImage);
            // The size uses bytes_per_line, not width*4, so padded rows fit in the segment.
            nuint segSize = (nuint)(xi.bytes_per_line * height);

            shmInfo.shmid = LinuxCaptureService.shmget(LinuxCaptureService.IPC_PRIVATE, segSize, LinuxCaptureService.IPC_CREAT | 0x180);
            if (shmInfo.shmid < 0)
            {
                _logger.LogDebug("Loop SHM: shmget failed");
                X11Interop.XDestroyImage(shmImage);
                shmImage = IntPtr.Zero;
                return false;
            }

            shmInfo.shmaddr = LinuxCaptureService.shmat(shmInfo.shmid, IntPtr.Zero, 0);
            // shmat reports failure as (void*)-1, not null. Each failure branch undoes the earlier
            // steps in reverse order.
            if (shmInfo.shmaddr == new IntPtr(-1))
            {
                _logger.LogDebug("Loop SHM: shmat failed");
                LinuxCaptureService.shmctl(shmInfo.shmid, LinuxCaptureService.IPC_RMID, IntPtr.Zero);
                X11Interop.XDestroyImage(shmImage);
                shmImage = IntPtr.Zero;
                return false;
            }

            shmInfo.readOnly = 0;
            int dataOffset = Marshal.OffsetOf<X11Interop.XImage>("data").ToInt32();
            // Points the XImage's data field at the shared segment so the image's pixels are the
            // segment's memory.
            Marshal.WriteIntPtr(shmImage, dataOffset, shmInfo.shmaddr);

            if (LinuxCaptureService.XShmAttach(display, ref shmInfo) == 0)
            {
                _logger.LogDebug("Loop SHM: XShmAttach failed");
                LinuxCaptureService.shmdt(shmInfo.shmaddr);
                LinuxCaptureService.shmctl(shmInfo.shmid, LinuxCaptureService.IPC_RMID, IntPtr.Zero);
                X11Interop.XDestroyImage(shmImage);
                shmImage = IntPtr.Zero;
                return false;
            }

            // Marked for removal once attached, so the kernel frees the segment after the last
            // detach, even if this process ends without cleanup.
            LinuxCaptureService.shmctl(shmInfo.shmid, LinuxCaptureService.IPC_RMID, IntPtr.Zero);
            shmWidth = width;
            shmHeight = height;

            _logger.LogDebug("Loop SHM initialized: {Width}x{Height}", width, height);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Loop SHM initialization failed");
            return false;
        }
    }

    /// <summary>
    /// Releases the persistent loop SHM segment.
    /// </summary>
    private void CleanupLoopShm(nint display, ref LinuxCaptureService.XShmSegmentInfo shmInfo, ref nint shmImage)
    {
        try
        {
            // The X server is detached from the segment first, while the image and mapping still
            // exist.
            if (display != IntPtr.Zero)
                LinuxCaptureService.XShmDetach(display, ref shmInfo);

            if (shmImage != IntPtr.Zero)
            {
                int dataOffset = Marshal.OffsetOf<X11Interop.XImage>("data").ToInt32();
                // The data field is cleared so XDestroyImage does not try to free the shared
                // mapping, which is released with shmdt below.
                Marshal.WriteIntPtr(shmImage, dataOffset, IntPtr.Zero);
                X11Interop.XDestroyImage(shmImage);
                shmImage = IntPtr.Zero;
            }

            // Skips detaching when the address was never set or shmat failed.
            if (shmInfo.shmaddr != IntPtr.Zero && shmInfo.shmaddr != new IntPtr(-1))
                LinuxCaptureService.shmdt(shmInfo.shmaddr);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Loop SHM cleanup error");
        }
        // The struct is reset even when a step above threw, so stale ids and addresses are not
        // reused.
        shmInfo = new LinuxCaptureService.XShmSegmentInfo();
    }

    /// <summary>
    /// Configured ids come first, in configured order, and ids with no matching display are
    /// skipped; any remaining displays follow in their original order. Example: displays A, B, C
    /// with order [C, A] give C, A, B.
    /// </summary>
    private static List<CaptureSource> OrderByConfig(List<CaptureSource> displays, string[] order)
    {
        var result = new List<CaptureSource>();
        foreach (var id in order)
        {
            var found = displays.FirstOrDefault(d => d.Id == id);
            if (found != null) result.Add(found);
        }
        foreach (var d in displays)
        {
            if (!result.Contains(d)) result.Add(d);
        }
        return result;
    }

    private async Task StopMultiDisplayCaptureAsync()
    {
        // Cleared before cancelling so the loop's condition fails and every property switches to
        // the wrapped service straight away.
        _multiDisplayActive = false;
        CurrentLayout = null;

        if (_captureLoopCts != null)
        {
            await _captureLoopCts.CancelAsync();

            if (_captureLoopTask != null)
            {
                try
                {
                    // The loop checks for cancellation only between frames, so stopping can take
                    // up to one capture plus one sleep. After 3 seconds a warning is logged and
                    // teardown continues.
                    await _captureLoopTask.WaitAsync(TimeSpan.FromSeconds(3));
                }
                catch (OperationCanceledException) { }
                catch (TimeoutException)
                {
                    _logger.LogWarning("Multi-display capture loop did not stop within 3 seconds");
                }
            }

            _captureLoopCts.Dispose();
            _captureLoopCts = null;
            _captureLoopTask = null;
        }

        // Cleared so a later multi-display start cannot return a frame from the previous run.
        _latestFrame = null;
        _logger.LogInformation("Multi-display capture stopped");
    }

    public async ValueTask DisposeAsync()
    {
        // Unsubscribed first so no primary frames are forwarded while shutdown is in progress.
        _primary.FrameCaptured -= OnPrimaryFrameCaptured;

        if (_multiDisplayActive)
            await StopMultiDisplayCaptureAsync();

        // This class disposes the wrapped service as well, so that service's lifetime ends with
        // this one.
        await _primary.DisposeAsync();
        GC.SuppressFinalize(this);
    }
}
