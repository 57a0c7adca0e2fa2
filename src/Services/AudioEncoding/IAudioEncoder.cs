namespace CyreMex.Avalonia.Services.AudioEncoding;

/// <summary>
/// An audio encoder: raw frames of the configured frame size to encoded packets.
/// </summary>
public interface IAudioEncoder : IDisposable
{
    Task<bool> InitializeAsync(AudioEncoderSettings settings);
    Task<EncodedAudioFrame?> EncodeFrameAsync(RawAudioFrame frame);
}

public enum AudioCodec
{
    Opus
}

/// <summary>Interleaved little-endian samples: 16-bit, 32-bit integer or 32-bit float.</summary>
public enum AudioSampleFormat
{
    S16,
    S32,
    F32
}
