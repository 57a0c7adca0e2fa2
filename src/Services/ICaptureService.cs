using CyreMex.Avalonia.Models;

namespace CyreMex.Avalonia.Services;

/// <summary>
/// A platform's screen and window capture. Members that not every service declares have default bodies.
/// </summary>
public interface ICaptureService
{
    string CaptureMethodName { get; }
    bool IsCapturing { get; }

    event EventHandler<FrameCapturedEventArgs>? FrameCaptured;

    /// <summary>Lists displays, a separator and windows; thumbnails are grabbed when asked for.</summary>
    Task<IEnumerable<CaptureSource>> GetCaptureSourcesAsync(bool includeThumbnails = true);

    Task StartCaptureAsync(CaptureSource source);
    Task StopCaptureAsync();
    Task<CaptureFrame?> CaptureFrameAsync();

    bool SupportsGpuFrames => false;

    event EventHandler<GpuFrameCapturedEventArgs>? GpuFrameCaptured { add { } remove { } }

    /// <summary>The D3D11 device GPU frames live on (Windows only).</summary>
    nint GetD3D11DevicePtr() => nint.Zero;

    /// <summary>The DRM render node DMA-BUF frames come from (Wayland only).</summary>
    string? GetRenderNodePath() => null;
}
