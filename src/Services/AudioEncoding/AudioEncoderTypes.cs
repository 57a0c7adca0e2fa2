using CyreMex.Avalonia.Models.Configuration;

namespace CyreMex.Avalonia.Services.AudioEncoding;

/// <summary>
/// Settings for audio encoder initialization.
/// </summary>
public class AudioEncoderSettings
{
    public int SampleRate { get; init; } = 48000;
    public int Channels { get; init; } = 2;
    public int Bitrate { get; init; } = 64000; // 64kbps default for Opus
    /// <summary>
    /// At 48000 Hz a 960-sample frame is 960 / 48000 = 0.02 s. The encoder passes
    /// RawAudioFrame.Samples as the frame size, so capture frames should match this value.
    /// </summary>
    public int FrameSize { get; init; } = 960; // 20ms at 48kHz
    public AudioCodec Codec { get; init; } = AudioCodec.Opus;
    public int Complexity { get; init; } = 8; // 0-10, higher = better quality/more CPU
    public bool EnableDtx { get; init; } = true; // Discontinuous transmission for silence
    public bool EnableFec { get; init; } = false; // In-band FEC for packet loss recovery
    public OpusApplicationMode ApplicationMode { get; init; } = OpusApplicationMode.Audio;
}

/// <summary>
/// Raw audio frame captured from system or microphone.
/// </summary>
public class RawAudioFrame
{
    public required byte[] Data { get; init; }
    /// <summary>
    /// Samples is counted per channel. The encoder reads Samples * Channels values from Data, e.g.
    /// 960 * 2 = 1920 floats (7680 bytes) for F32.
    /// </summary>
    public required int Samples { get; init; }
    public required int SampleRate { get; init; }
    public required int Channels { get; init; }
    public required AudioSampleFormat Format { get; init; }
    public long TimestampUs { get; init; }
}

/// <summary>
/// Encoded audio frame ready for transmission or playback.
/// </summary>
public class EncodedAudioFrame
{
    public required byte[] Data { get; init; }
    /// <summary>
    /// As produced by OpusAudioEncoder, Size equals Data.Length.
    /// </summary>
    public required int Size { get; init; }
    public required long TimestampUs { get; init; }
    public required long DurationUs { get; init; }
    public required AudioCodec Codec { get; init; }
}

/// <summary>
/// Audio encoder performance statistics.
/// </summary>
public class AudioEncoderStats
{
    public long FramesEncoded { get; init; }
    public long BytesEncoded { get; init; }
    public double AverageEncodeTimeMs { get; init; }
    /// <summary>
    /// Averaged since the encoder's stopwatch started, not over recent frames.
    /// </summary>
    public int CurrentBitrate { get; init; }
}
