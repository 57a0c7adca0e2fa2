using FFmpeg.AutoGen;
using Microsoft.Extensions.Logging;
using System.Runtime.InteropServices;
using CyreMex.Avalonia.Models;
using CyreMex.Avalonia.Services.BinaryManagement;

namespace CyreMex.Avalonia.Services.VideoEncoding.Encoders;

public sealed unsafe class FFmpegVAAPIEncoder : FFmpegHardwareEncoderBase
{
    public FFmpegVAAPIEncoder(ILogger<FFmpegVAAPIEncoder>? logger = null)
        : base(logger) { }

    public override string Name => "FFmpeg-VAAPI";
    public override string Description => "FFmpeg with VAAPI hardware acceleration";
    public override IReadOnlyList<VideoCodec> SupportedCodecs => new[]
    {
        VideoCodec.H264,
        VideoCodec.H265,
        VideoCodec.VP9,
        VideoCodec.AV1
    };

    protected override string? GetHardwareDevice() => "AMD/Intel GPU (VAAPI)";

    protected override bool IsHardwareAvailable()
    {
        // VAAPI is Linux-only; on other platforms this encoder is unavailable.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            return false;

        // Verify a working DRM render node exists before trying to open the
        // FFmpeg device — avoids noisy failures on headless / VM environments.
        string? device = GetDeviceName();
        // A null device would let FFmpeg pick its default, so a missing render node is treated as
        // unavailable.
        if (device is null)
            return false;

        AVBufferRef* testCtx = null;
        // The same node that GetDeviceName returns is probed here and later used for the real
        // device context.
        int ret = ffmpeg.av_hwdevice_ctx_create(
            &testCtx,
            AVHWDeviceType.AV_HWDEVICE_TYPE_VAAPI,
            device,
            null,
            0);

        if (ret < 0)
            return false;

        ffmpeg.av_buffer_unref(&testCtx);
        // Only h264_vaapi is checked, so a missing HEVC, VP9 or AV1 VAAPI encoder shows up later
        // as an initialization failure.
        return ffmpeg.avcodec_find_encoder_by_name("h264_vaapi") is not null;
    }

    protected override AVHWDeviceType GetHardwareDeviceType() => AVHWDeviceType.AV_HWDEVICE_TYPE_VAAPI;

    protected override AVPixelFormat GetHardwarePixelFormat() => AVPixelFormat.AV_PIX_FMT_VAAPI;

    protected override string? GetHardwareCodecName(VideoCodec codec) => codec switch
    {
        VideoCodec.H264 => "h264_vaapi",
        VideoCodec.H265 => "hevc_vaapi",
        VideoCodec.VP9  => "vp9_vaapi",
        VideoCodec.AV1  => "av1_vaapi",
        _               => null
    };

    protected override string? GetDeviceName()
    {
        // Let FFmpeg target the confirmed working render node directly.
        // Returns null if no working node was found during probing.
        return PlatformInfo.FindRenderNode();
    }

    protected override void SetCodecOptions(VideoEncoderSettings settings)
    {
        if (_codecContext == null) return;

        // VAAPI "quality" is an integer 1–7:
        //   1 = maximum quality (slowest)
        //   7 = maximum speed   (fastest)
        int quality = settings.Preset switch
        {
            VideoEncoderPreset.UltraFast    => 7,
            VideoEncoderPreset.Fast         => 5,
            VideoEncoderPreset.Balanced     => 4,
            VideoEncoderPreset.Quality      => 2,
            VideoEncoderPreset.UltraQuality => 1,
            _                               => 4
        };
        ffmpeg.av_opt_set_int(_codecContext->priv_data, "quality", quality, 0);
        // The rate control mode is named in uppercase here, unlike the lowercase cbr strings used
        // by the NVENC and QSV encoders.
        ffmpeg.av_opt_set(_codecContext->priv_data, "rc_mode", "CBR", 0);

        // async_depth=1: no burst-queueing, keeps latency minimal.
        ffmpeg.av_opt_set_int(_codecContext->priv_data, "async_depth", 1, 0);
    }
}
