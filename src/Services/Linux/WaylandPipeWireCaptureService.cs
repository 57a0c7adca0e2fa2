/*
 * Implements ICaptureService on Wayland by two routes. Window-type sources are delegated to an
 * injected LinuxCaptureService, whose frames are re-raised. Every other source goes through a
 * ScreenCastPortal session, whose node id and PipeWire fd start a PipeWireStreamConsumer. That
 * consumer produces CPU frames, which are cached as the latest frame and raised as FrameCaptured,
 * and DMA-BUF frames, which are wrapped and raised as GpuFrameCaptured. _isCapturing gates the
 * handlers and start/stop, and CleanupCaptureResourcesAsync tears down both routes after stop,
 * cancel or failure. The portal restore token is loaded from configuration at construction and
 * saved whenever the portal returns a new one.
 */
using Microsoft.Extensions.Logging;
using CyreMex.Avalonia.Models;
using CyreMex.Avalonia.Services;

namespace CyreMex.Avalonia.Services.Linux;

/// <summary>
/// Capture service for Wayland using xdg-desktop-portal ScreenCast + PipeWire.
/// Shows the native GNOME/KDE picker dialog for screen/window selection.
/// </summary>
public class WaylandPipeWireCaptureService : ICaptureService, IAsyncDisposable, IDisposable
{
    private readonly ILogger<WaylandPipeWireCaptureService> _logger;
    /// <summary>
    /// Set only after a route has fully started. While it is false, PipeWire handlers drop frames
    /// and the X11 forwarder raises nothing.
    /// </summary>
    private volatile bool _isCapturing;
    /// <summary>
    /// Once true, StartCaptureAsync throws and both dispose methods return immediately.
    /// </summary>
    private volatile bool _disposed;

    // Latest frame — only one thread writes, multiple read
    private volatile CaptureFrame? _latestFrame;

    // Portal session
    private ScreenCastPortal? _portal;
    /// <summary>
    /// Created for each portal capture and disposed and cleared in CleanupCaptureResourcesAsync.
    /// </summary>
    private PipeWireStreamConsumer? _consumer;

    // Restore token — persisted so the user doesn't need to re-approve the picker
    private string? _restoreToken;

    // Settings-persisted configuration
    private readonly IConfigurationService? _configService;

    // XWayland windows listed beside the picker are X11 windows, grabbed by the X11 path
    private readonly LinuxCaptureService _xwaylandCapture;

    // DMA-BUF GPU acceleration state
    private bool _dmaBufAvailable;
    /// <summary>
    /// Filled lazily by GetRenderNodePath.
    /// </summary>
    private string? _renderNodePath;

    public string CaptureMethodName => "PipeWire (Wayland)";
    public bool IsCapturing => _isCapturing;
    /// <summary>
    /// False until the first DMA-BUF frame arrives; nothing in this class sets it back to false.
    /// </summary>
    public bool SupportsGpuFrames => _dmaBufAvailable;

    public event EventHandler<FrameCapturedEventArgs>? FrameCaptured;
    public event EventHandler<GpuFrameCapturedEventArgs>? GpuFrameCaptured;

    public WaylandPipeWireCaptureService(ILogger<WaylandPipeWireCaptureService> logger, LinuxCaptureService xwaylandCapture, IConfigurationService? configService = null)
    {
        _logger = logger;
        _xwaylandCapture = xwaylandCapture;
        _configService = configService;
        // Loading here lets the first StartCaptureAsync pass a stored token to the portal.
        LoadRestoreToken();
    }

    public Task<IEnumerable<CaptureSource>> GetCaptureSourcesAsync(bool includeThumbnails = true)
    {
        // The picker entry is always listed first; the actual screen or window is chosen in the
        // portal dialog when capture starts.
        var sources = new List<CaptureSource>
        {
            new()
            {
                // Because its type is Display, StartCaptureAsync sends this entry down the portal
                // route.
                Id = "portal_picker",
                Name = "Choose Screen or Window...",
                Type = CaptureSourceType.Display,
                IsPrimary = true
            }
        };

        // Also enumerate XWayland windows as fallback
        if (LinuxSessionDetector.IsXWaylandAvailable())
        {
            try
            {
                var xwaylandWindows = X11WindowEnumerator.EnumerateWindows();
                // The separator is added only when at least one XWayland window exists.
                if (xwaylandWindows.Count > 0)
                {
                    sources.Add(new CaptureSource
                    {
                        Id = "separator_xwayland",
                        Name = "── XWayland Windows ──",
                        Type = CaptureSourceType.Separator
                    });
                    sources.AddRange(xwaylandWindows);
                }
            }
            catch (Exception ex)
            {
                // An enumeration failure leaves just the picker entry in the list.
                _logger.LogDebug(ex, "Could not enumerate XWayland windows");
            }
        }

        return Task.FromResult<IEnumerable<CaptureSource>>(sources);
    }

    public async Task StartCaptureAsync(CaptureSource source)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(WaylandPipeWireCaptureService));

        // A second start while running only logs a warning; the existing session is left
        // untouched.
        if (_isCapturing)
        {
            _logger.LogWarning("Capture already in progress");
            return;
        }

        try
        {
            // Window-type sources, which are the XWayland entries, never touch the portal.
            if (source.Type == CaptureSourceType.Window)
            {
                // The handler is subscribed before the X11 capture starts; cleanup removes it on
                // every exit path.
                _xwaylandCapture.FrameCaptured += OnXWaylandFrameCaptured;
                await _xwaylandCapture.StartCaptureAsync(source).ConfigureAwait(false);
                _isCapturing = true;
                _logger.LogInformation("XWayland window capture started: {Window}", source.Name);
                return;
            }

            // Create portal session (handles D-Bus + picker UI)
            _portal = new ScreenCastPortal(_logger);

            // This awaits the user's choice in the picker, which Start allows up to 5 minutes.
            var result = await _portal.StartScreenCastAsync(_restoreToken).ConfigureAwait(false);

            _logger.LogInformation("Portal returned node_id={NodeId}, size={Width}x{Height}, token={HasToken}",
                result.PipeWireNodeId, result.Width, result.Height, result.RestoreToken != null);

            // Save restore token for next time
            if (result.RestoreToken != null)
            {
                // The stored token is replaced only when the portal issues a new one; otherwise
                // the previous token is kept.
                _restoreToken = result.RestoreToken;
                SaveRestoreToken();
            }

            // Get PipeWire fd
            var pwFd = await _portal.OpenPipeWireRemoteAsync().ConfigureAwait(false);

            // Start PipeWire consumer
            _consumer = new PipeWireStreamConsumer(_logger);
            // Handlers are attached before Start so the first frames reach them. Until
            // _isCapturing is set below, the handlers still discard those frames.
            _consumer.FrameReceived += OnPipeWireFrameReceived;
            _consumer.DmaBufFrameReceived += OnPipeWireDmaBufFrameReceived;
            _consumer.StateChanged += OnPipeWireStateChanged;
            _consumer.Start(pwFd, result.PipeWireNodeId);

            // Set last, so a failure at any earlier step leaves it false.
            _isCapturing = true;
            _logger.LogInformation("Wayland PipeWire capture started");
        }
        catch (OperationCanceledException)
        {
            // Cancellation is not rethrown: the caller sees a normal return with IsCapturing still
            // false.
            _logger.LogInformation("User cancelled the portal picker");
            await CleanupCaptureResourcesAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start Wayland capture");
            await CleanupCaptureResourcesAsync().ConfigureAwait(false);
            // Other failures are rethrown only after cleanup has released the portal and consumer.
            throw;
        }
    }

    public async Task StopCaptureAsync()
    {
        if (!_isCapturing) return;

        // Cleared before cleanup so frames arriving during teardown are dropped by the handlers.
        _isCapturing = false;
        _logger.LogInformation("Stopping Wayland PipeWire capture");

        await CleanupCaptureResourcesAsync().ConfigureAwait(false);
    }

    public Task<CaptureFrame?> CaptureFrameAsync()
    {
        // While the X11 route runs, the frame is pulled from it. Otherwise this returns the cached
        // PipeWire frame, which is null before the first frame and after cleanup.
        return _xwaylandCapture.IsCapturing ? _xwaylandCapture.CaptureFrameAsync() : Task.FromResult(_latestFrame);
    }

    public string? GetRenderNodePath()
    {
        // Because of ??=, the lookup is repeated on each call until it returns a non-null path.
        return _renderNodePath ??= CyreMex.Avalonia.Services.BinaryManagement.PlatformInfo.FindRenderNode();
    }

    private void OnPipeWireFrameReceived(object? sender, PipeWireFrameEventArgs e)
    {
        if (!_isCapturing) return;

        // The timestamp is wall-clock milliseconds scaled to microseconds, so its resolution is 1
        // ms; for example, 5 ms becomes 5000.
        var frame = new CaptureFrame
        {
            Data = e.Data,
            Width = e.Width,
            Height = e.Height,
            Stride = e.Stride,
            PixelFormat = e.PixelFormat,
            IsPooled = e.IsPooled,
            TimestampUs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1000
        };

        // The same frame object is both cached for CaptureFrameAsync and raised in the event.
        _latestFrame = frame;
        FrameCaptured?.Invoke(this, new FrameCapturedEventArgs { Frame = frame });
    }

    private void OnXWaylandFrameCaptured(object? sender, FrameCapturedEventArgs e)
    {
        // XWayland frames are forwarded unchanged, with this service as the sender.
        if (_isCapturing) FrameCaptured?.Invoke(this, e);
    }

    private void OnPipeWireDmaBufFrameReceived(object? sender, PipeWireDmaBufFrameEventArgs e)
    {
        // The duplicated fd is this handler's to close, so a frame dropped here is released too.
        if (!_isCapturing)
        {
            // The frame is built only to call Release on the descriptor.
            new GpuCaptureFrame { DmaBufFd = e.DmaBufFd }.Release();
            return;
        }

        // Mark DMA-BUF as available on first GPU frame
        if (!_dmaBufAvailable)
        {
            _dmaBufAvailable = true;
            _logger.LogInformation("DMA-BUF frames detected — GPU zero-copy path available");
        }

        // DmaBufOffset adds the mapping offset to the chunk offset: MapOffset 0 and ChunkOffset
        // 4096 give 4096.
        var gpuFrame = new GpuCaptureFrame
        {
            // DMA-BUF frames use the DmaBuf* fields instead of D3D texture pointers
            TexturePtr = IntPtr.Zero,
            DevicePtr = IntPtr.Zero,
            ContextPtr = IntPtr.Zero,
            DxgiFormat = 0,

            Width = e.Width,
            Height = e.Height,
            TimestampUs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1000,

            // DMA-BUF fields
            DmaBufFd = e.DmaBufFd,
            DrmFormat = 875713089u, // DRM_FORMAT_ARGB8888 ('AR24')
            DmaBufStride = (uint)e.Stride,
            DmaBufOffset = e.MapOffset + e.ChunkOffset
        };

        // The handler releases the frame; with none, it is released here.
        if (GpuFrameCaptured is { } handler)
            handler(this, new GpuFrameCapturedEventArgs { GpuFrame = gpuFrame });
        else
            gpuFrame.Release();
    }

    private void OnPipeWireStateChanged(object? sender, PipeWireStreamStateEventArgs e)
    {
        // Only the Error state is acted on, and only by logging; capture is not stopped and other
        // states are ignored.
        if (e.State == PwStreamState.Error)
        {
            _logger.LogError("PipeWire stream error: {Error}", e.Error ?? "unknown");
        }
    }

    private async Task CleanupCaptureResourcesAsync()
    {
        // Removing a delegate that was never added is a no-op, so this runs on both routes.
        _xwaylandCapture.FrameCaptured -= OnXWaylandFrameCaptured;
        if (_xwaylandCapture.IsCapturing)
            await _xwaylandCapture.StopCaptureAsync().ConfigureAwait(false);

        // Handlers are detached before Dispose so the consumer cannot call back into this service
        // afterwards.
        if (_consumer != null)
        {
            _consumer.FrameReceived -= OnPipeWireFrameReceived;
            _consumer.DmaBufFrameReceived -= OnPipeWireDmaBufFrameReceived;
            _consumer.StateChanged -= OnPipeWireStateChanged;
            _consumer.Dispose();
            _consumer = null;
        }

        if (_portal != null)
        {
            // Closes the portal session and its D-Bus connection.
            await _portal.DisposeAsync().ConfigureAwait(false);
            _portal = null;
        }

        // Cleared so CaptureFrameAsync returns null rather than a frame from the ended capture.
        _latestFrame = null;
    }

    // -------------------------------------------------------------------------
    // Restore token persistence
    // -------------------------------------------------------------------------

    private void LoadRestoreToken()
    {
        try
        {
            // A null configuration service and an empty stored value both leave _restoreToken
            // null.
            var token = _configService?.GetValue<string>("Wayland:RestoreToken", "");
            if (!string.IsNullOrEmpty(token))
            {
                _restoreToken = token;
                _logger.LogDebug("Loaded portal restore token from settings");
            }
        }
        catch
        {
            // Settings service might not be initialized yet
        }
    }

    private void SaveRestoreToken()
    {
        try
        {
            // Written under the same key that LoadRestoreToken reads.
            _configService?.SetValue("Wayland:RestoreToken", _restoreToken);
            _logger.LogDebug("Saved portal restore token to settings");
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not save portal restore token");
        }
    }

    // -------------------------------------------------------------------------
    // Disposal
    // -------------------------------------------------------------------------

    public async ValueTask DisposeAsync()
    {
        // Makes repeated disposal do nothing.
        if (_disposed) return;
        _disposed = true;

        // StopCaptureAsync does nothing when not capturing; a failed or cancelled start has
        // already run cleanup.
        await StopCaptureAsync().ConfigureAwait(false);
        GC.SuppressFinalize(this);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        // Blocks on the async stop; any exception is logged rather than thrown from Dispose.
        try
        {
            // Best-effort synchronous cleanup
            StopCaptureAsync().GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during synchronous disposal");
        }

        GC.SuppressFinalize(this);
    }
}
