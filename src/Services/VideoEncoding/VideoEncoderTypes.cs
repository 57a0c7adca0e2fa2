/*
 * Defines the values that pass through IVideoEncoder: settings go into InitializeAsync or
 * ReinitializeAsync, a RawVideoFrame goes into EncodeFrameAsync, which returns an
 * EncodedVideoFrame or null, and GetStats and the two events carry VideoEncoderStats and error
 * details. VideoPixelFormat is also the input and output format of NativePixelFormatConverter,
 * which maps it to FFmpeg formats.
 */
namespace CyreMex.Avalonia.Services.VideoEncoding;

/// <summary>None is the zero value: an encoder without codecs reports it.</summary>
public enum VideoCodec
{
    None,
    H264,
    H265,
    VP8,
    VP9,
    AV1
}

public enum VideoPixelFormat
{
    /// <summary>
    /// I420, NV12 and YV12 are all 4:2:0, so GetExpectedSize gives them one size with chroma
    /// dimensions rounded up: 1920x1080 gives 2073600 + 2*960*540 = 3110400 bytes, and 5x3 gives 15
    /// + 2*3*2 = 27.
    /// </summary>
    I420,
    NV12,
    YV12,
    RGB24,
    /// <summary>
    /// GetExpectedSize counts 4 bytes per pixel for this format and for any value outside the other
    /// four.
    /// </summary>
    BGRA32
}

public enum VideoEncoderPreset
{
    UltraFast,
    Fast,
    Balanced,
    Quality,
    UltraQuality
}

public class HardwareAccelerationOptions
{
    public bool Enabled { get; init; }
}

public class VideoEncoderSettings
{
    public VideoCodec Codec { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public int FrameRate { get; init; }

    /// <summary>Bits per second.</summary>
    public int Bitrate { get; init; }
    public int KeyFrameInterval { get; init; }
    public VideoEncoderPreset Preset { get; init; }
    /// <summary>
    /// Starts as a fresh instance, so Enabled is false unless the caller sets it.
    /// </summary>
    public HardwareAccelerationOptions HardwareAcceleration { get; init; } = new();
}

/// <summary>A frame in system memory on its way to an encoder.</summary>
public class RawVideoFrame
{
    /// <summary>
    /// Settable, unlike the other members, so the buffer can be replaced on an existing frame.
    /// </summary>
    public byte[] Data { get; set; } = [];
    public int Width { get; init; }
    public int Height { get; init; }

    /// <summary>Bytes per row of the first plane.</summary>
    public int Stride { get; init; }
    /// <summary>
    /// Chooses which size formula GetExpectedSize applies.
    /// </summary>
    public VideoPixelFormat PixelFormat { get; init; }
    public long TimestampUs { get; init; }

    /// <summary>Bytes a tightly packed frame of this size and format takes.</summary>
    public int GetExpectedSize() => PixelFormat switch
    {
        VideoPixelFormat.I420 or VideoPixelFormat.NV12 or VideoPixelFormat.YV12
            => Width * Height + 2 * ((Width + 1) / 2) * ((Height + 1) / 2),
        VideoPixelFormat.RGB24 => Width * Height * 3,
        _ => Width * Height * 4
    };
}

/// <summary>One encoded access unit (Annex-B for H.264/H.265).</summary>
public class EncodedVideoFrame
{
    public byte[] Data { get; init; } = [];
    public long TimestampUs { get; init; }
    public long DurationUs { get; init; }
    public bool IsKeyFrame { get; init; }
    public VideoCodec Codec { get; init; }
    public Dictionary<string, object>? Metadata { get; init; }
}

public class VideoEncoderStats
{
    public long EncodedFrames { get; init; }
    public long DroppedFrames { get; init; }
    public double FrameRate { get; init; }

    /// <summary>Bits per second.</summary>
    public double Bitrate { get; init; }
    public long TotalBytesEncoded { get; init; }
    public TimeSpan AverageEncodeTime { get; init; }
    public TimeSpan LastEncodeTime { get; init; }
    public double CpuUsage { get; init; }
    public long MemoryUsage { get; init; }
    public bool IsHardwareAccelerated { get; init; }
    public string? HardwareDevice { get; init; }
}

public class VideoEncoderErrorEventArgs : EventArgs
{
    /// <summary>
    /// Required, so error args cannot be built without a message.
    /// </summary>
    public required string Error { get; init; }
    public Exception? Exception { get; init; }
    public bool IsRecoverable { get; init; }
}

public class VideoEncoderStatsEventArgs : EventArgs
{
    /// <summary>
    /// Required, so the event args cannot be built without a stats snapshot.
    /// </summary>
    public required VideoEncoderStats Stats { get; init; }
}
