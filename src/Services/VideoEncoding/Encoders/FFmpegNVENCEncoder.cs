/*
 * Drives NVIDIA NVENC through the hardware base. It probes for a CUDA device and the h264_nvenc
 * encoder, and maps H264, H265 and AV1 to NVENC encoder names. Before the codec opens, it sets
 * low-latency, constant-bitrate private options.
 */
using FFmpeg.AutoGen;
using Microsoft.Extensions.Logging;
using System.Runtime.InteropServices;
using CyreMex.Avalonia.Models;

namespace CyreMex.Avalonia.Services.VideoEncoding.Encoders;

public sealed unsafe class FFmpegNVENCEncoder : FFmpegHardwareEncoderBase
{
    public FFmpegNVENCEncoder(ILogger<FFmpegNVENCEncoder>? logger = null)
        : base(logger) { }

    public override string Name => "FFmpeg-NVENC";
    public override string Description => "FFmpeg with NVIDIA NVENC hardware acceleration";
    /// <summary>
    /// A new array is built on each access.
    /// </summary>
    public override IReadOnlyList<VideoCodec> SupportedCodecs => new[]
    {
        VideoCodec.H264,
        VideoCodec.H265,
        VideoCodec.AV1
    };

    protected override string? GetHardwareDevice() => "NVIDIA GPU (NVENC)";

    /// <summary>
    /// Probes by creating and freeing a CUDA device context. The encoder check covers H264 only, so
    /// a missing hevc_nvenc or av1_nvenc shows up later as a failed initialization.
    /// </summary>
    protected override bool IsHardwareAvailable()
    {
        // NVENC is only supported on Linux and Windows.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux) &&
            !RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return false;

        // Try to create a device context
        AVBufferRef* testCtx = null;
        int ret = ffmpeg.av_hwdevice_ctx_create(
            &testCtx,
            AVHWDeviceType.AV_HWDEVICE_TYPE_CUDA,
            null,
            null,
            0);

        // A failed probe leaves nothing to free.
        if (ret < 0)
            return false;

        // The probe context is released at once; initialization creates its own.
        ffmpeg.av_buffer_unref(&testCtx);

        // Check if the encoder actually exists in the loaded codec build
        var codec = ffmpeg.avcodec_find_encoder_by_name("h264_nvenc");
        return codec != null;
    }

    protected override AVHWDeviceType GetHardwareDeviceType() => AVHWDeviceType.AV_HWDEVICE_TYPE_CUDA;

    protected override AVPixelFormat GetHardwarePixelFormat() => AVPixelFormat.AV_PIX_FMT_CUDA;

    /// <summary>
    /// Any codec not listed, such as VP9, gives null, and initialization then fails.
    /// </summary>
    protected override string? GetHardwareCodecName(VideoCodec codec) => codec switch
    {
        VideoCodec.H264 => "h264_nvenc",
        VideoCodec.H265 => "hevc_nvenc",
        VideoCodec.AV1  => "av1_nvenc",
        _               => null
    };

    /// <summary>
    /// Called from initialization before avcodec_open2, so these priv_data options apply when the
    /// encoder opens. Any preset not listed falls back to p4, the same as Balanced.
    /// </summary>
    protected override void SetCodecOptions(VideoEncoderSettings settings)
    {
        if (_codecContext == null) return;

        // Preset p1–p7 (maps NVENC p-values for real-time streaming)
        string preset = settings.Preset switch
        {
            VideoEncoderPreset.UltraFast => "p1", // fastest, lowest quality
            VideoEncoderPreset.Fast      => "p3",
            VideoEncoderPreset.Balanced  => "p4",
            VideoEncoderPreset.Quality   => "p5",
            VideoEncoderPreset.UltraQuality => "p7",
            _ => "p4"
        };
        ffmpeg.av_opt_set(_codecContext->priv_data, "preset", preset, 0);

        // ultra-low-latency tune
        ffmpeg.av_opt_set(_codecContext->priv_data, "tune", "ull", 0);
        ffmpeg.av_opt_set(_codecContext->priv_data, "rc", "cbr", 0);
        ffmpeg.av_opt_set_int(_codecContext->priv_data, "temporal-aq", 1, 0);
        // No B-frames, so frames are not reordered and packets come out in input order.
        ffmpeg.av_opt_set_int(_codecContext->priv_data, "bf", 0, 0);
        // Selects GPU index 0.
        ffmpeg.av_opt_set_int(_codecContext->priv_data, "gpu", 0, 0);
        ffmpeg.av_opt_set(_codecContext->priv_data, "multipass", "disabled", 0);
        ffmpeg.av_opt_set_int(_codecContext->priv_data, "zerolatency", 1, 0);
    }
}
