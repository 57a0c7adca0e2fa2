using Microsoft.Extensions.Logging;
using CyreMex.Avalonia.Services.AudioEncoding;

namespace CyreMex.Avalonia.Services;

/// <summary>
/// State and helpers shared by the platform audio capture services.
/// </summary>
public abstract class AudioCaptureServiceBase : IAudioCaptureService
{
    protected readonly ILogger? _logger;
    protected readonly object _lock = new();
    protected volatile bool _isCapturing;

    protected AudioCaptureServiceBase(ILogger? logger = null)
    {
        _logger = logger;
    }

    public event EventHandler<RawAudioFrame>? AudioFrameCaptured;

    public abstract Task<IEnumerable<AudioDevice>> GetAudioDevicesAsync();
    public abstract Task StartCaptureAsync(AudioDevice device, AudioCaptureSettings settings);
    public abstract Task StopCaptureAsync();

    /// <summary>Frees the platform's capture handles.</summary>
    protected abstract void CleanupResources();

    protected void RaiseAudioFrameCaptured(RawAudioFrame frame) => AudioFrameCaptured?.Invoke(this, frame);

    /// <summary>Wall-clock microseconds since the Unix epoch, as video frames are stamped.</summary>
    protected static long CreateTimestampUs() => (DateTimeOffset.UtcNow - DateTimeOffset.UnixEpoch).Ticks / 10;

    internal static int GetBytesPerSample(AudioSampleFormat format) => format == AudioSampleFormat.S16 ? 2 : 4;
}
