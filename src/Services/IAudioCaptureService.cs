using CyreMex.Avalonia.Services.AudioEncoding;

namespace CyreMex.Avalonia.Services;

/// <summary>
/// A platform's audio capture: lists sources and raises each captured fragment as a raw frame.
/// </summary>
public interface IAudioCaptureService
{
    event EventHandler<RawAudioFrame>? AudioFrameCaptured;

    Task<IEnumerable<AudioDevice>> GetAudioDevicesAsync();
    Task StartCaptureAsync(AudioDevice device, AudioCaptureSettings settings);
    Task StopCaptureAsync();
}

public enum AudioDeviceType
{
    Input,
    Loopback
}

/// <summary>A capture source; Id is what the platform opens (on Linux a PulseAudio source name).</summary>
public class AudioDevice
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public AudioDeviceType Type { get; init; }
    public bool IsDefault { get; init; }
}

public class AudioCaptureSettings
{
    public int SampleRate { get; init; } = 48000;
    public int Channels { get; init; } = 2;
    public AudioSampleFormat Format { get; init; } = AudioSampleFormat.F32;

    /// <summary>Samples per channel in one fragment the platform delivers (a latency hint).</summary>
    public int BufferSize { get; init; } = 960;
}
