namespace CyreMex.Avalonia.Services.VideoEncoding;

/// <summary>
/// A video encoder: raw frames in system memory to encoded access units.
/// </summary>
public interface IVideoEncoder : IDisposable, IAsyncDisposable
{
    string Name { get; }
    string Description { get; }
    bool IsHardwareAccelerated { get; }
    VideoPixelFormat PreferredInputFormat { get; }
    IReadOnlyList<VideoCodec> SupportedCodecs { get; }
    VideoEncoderSettings? CurrentSettings { get; }
    bool IsInitialized { get; }

    event EventHandler<VideoEncoderErrorEventArgs>? EncodingError;
    event EventHandler<VideoEncoderStatsEventArgs>? StatsUpdated;

    Task<bool> InitializeAsync(VideoEncoderSettings settings);
    Task<bool> ReinitializeAsync(VideoEncoderSettings settings);
    Task<EncodedVideoFrame?> EncodeFrameAsync(RawVideoFrame frame);
    Task FlushAsync();
    void ForceKeyFrame();
    VideoEncoderStats GetStats();
}

/// <summary>
/// An encoder that also takes frames that stay on the GPU. It extends <see cref="IVideoEncoder"/>, so an
/// implementer that hides a base member (ForceKeyFrame) is reached through the interface too.
/// Members that not every encoder has are defaulted.
/// </summary>
public interface IGpuVideoEncoder : IVideoEncoder
{
    bool IsGpuEncodingActive { get; }
    bool SupportsGpuScaling => false;

    Task<bool> InitializeGpuAsync(VideoEncoderSettings settings, nint d3d11Device);
    Task<EncodedVideoFrame?> EncodeGpuFrameAsync(GpuCaptureFrame gpuFrame);

    Task<bool> InitializeGpuWithScalingAsync(VideoEncoderSettings settings, nint d3d11Device, int sourceWidth, int sourceHeight)
        => Task.FromResult(false);

    Task<bool> InitializeGpuDmaBufAsync(VideoEncoderSettings settings, string renderNodePath) => Task.FromResult(false);

    Task<bool> InitializeGpuCVPixelBufferAsync(VideoEncoderSettings settings) => Task.FromResult(false);
}
