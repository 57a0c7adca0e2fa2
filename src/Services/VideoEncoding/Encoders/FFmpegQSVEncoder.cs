using FFmpeg.AutoGen;
using Microsoft.Extensions.Logging;
using System.Runtime.InteropServices;
using CyreMex.Avalonia.Models;

namespace CyreMex.Avalonia.Services.VideoEncoding.Encoders;

public sealed unsafe class FFmpegQSVEncoder : FFmpegHardwareEncoderBase
{
    public FFmpegQSVEncoder(ILogger<FFmpegQSVEncoder>? logger = null)
        : base(logger) { }

    public override string Name => "FFmpeg-QSV";
    public override string Description => "FFmpeg with Intel QuickSync hardware acceleration";
    public override IReadOnlyList<VideoCodec> SupportedCodecs => new[]
    {
        VideoCodec.H264,
        VideoCodec.H265,
        VideoCodec.VP9,
        VideoCodec.AV1
    };

    protected override string? GetHardwareDevice() => "Intel GPU (QSV)";

    protected override bool IsHardwareAvailable()
    {
        // Intel QSV won't initialize on AMD GPUs or any non-Intel hardware.
        // On Linux we check for Intel drm nodes before attempting FFmpeg init,
        // which prevents noisy failures when running on AMD/NVIDIA-only systems.
        if (!(RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ||
              RuntimeInformation.IsOSPlatform(OSPlatform.Windows)))
            return false;

        // Reading the vendor files under sysfs avoids calling FFmpeg QSV init on machines without
        // an Intel GPU.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            // Only attempt QSV if there's an Intel GPU present.
            // Intel vendor ID is 0x8086.
            if (Directory.Exists("/sys/class/drm"))
            {
                foreach (var card in Directory.GetDirectories("/sys/class/drm", "card*"))
                {
                    var vendorFile = Path.Combine(card, "device/vendor");
                    // Returns on the first Intel card found; only the H.264 QSV encoder is checked
                    // for in the loaded build.
                    if (File.Exists(vendorFile) && File.ReadAllText(vendorFile).Trim() == "0x8086")
                        return ffmpeg.avcodec_find_encoder_by_name("h264_qsv") is not null;
                }
            }

            return false; // no Intel GPU → skip QSV
        }

        return ffmpeg.avcodec_find_encoder_by_name("h264_qsv") is not null;
    }

    protected override AVHWDeviceType GetHardwareDeviceType() => AVHWDeviceType.AV_HWDEVICE_TYPE_QSV;

    protected override AVPixelFormat GetHardwarePixelFormat() => AVPixelFormat.AV_PIX_FMT_QSV;

    protected override string? GetHardwareCodecName(VideoCodec codec) => codec switch
    {
        VideoCodec.H264 => "h264_qsv",
        VideoCodec.H265 => "hevc_qsv",
        VideoCodec.VP9  => "vp9_qsv",
        VideoCodec.AV1  => "av1_qsv",
        _               => null
    };

    protected override string? GetDeviceName()
    {
        // On Linux, point FFmpeg at the confirmed Intel render node so QSV
        // targets the right GPU on multi-GPU systems.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            // May return null, in which case FFmpeg chooses the device itself.
            return CyreMex.Avalonia.Services.BinaryManagement.PlatformInfo.FindRenderNode();
        }

        return null;
    }

    protected override void SetCodecOptions(VideoEncoderSettings settings)
    {
        if (_codecContext == null) return;

        string preset = settings.Preset switch
        {
            VideoEncoderPreset.UltraFast    => "veryfast",
            VideoEncoderPreset.Fast         => "fast",
            VideoEncoderPreset.Balanced     => "medium",
            VideoEncoderPreset.Quality      => "slow",
            VideoEncoderPreset.UltraQuality => "veryslow",
            _                               => "medium"
        };
        ffmpeg.av_opt_set(_codecContext->priv_data, "preset", preset, 0);
        // low_latency with look_ahead off and async_depth 1 stops frames from being buffered, in
        // line with the one-packet-per-call encode path.
        ffmpeg.av_opt_set_int(_codecContext->priv_data, "low_latency", 1, 0);
        ffmpeg.av_opt_set(_codecContext->priv_data, "ratecontrol", "cbr", 0);
        ffmpeg.av_opt_set_int(_codecContext->priv_data, "look_ahead", 0, 0);

        // async_depth: how many frames are kept in flight inside the QSV pipeline.
        ffmpeg.av_opt_set_int(_codecContext->priv_data, "async_depth", 1, 0);

        // gpucopy is set to on so frame copies to and from QSV surfaces use the GPU copy path.
        ffmpeg.av_opt_set(_codecContext->priv_data, "gpucopy", "on", 0);
    }
}
