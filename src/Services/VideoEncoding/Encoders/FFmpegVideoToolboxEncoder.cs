/*
 * Fills in the macOS VideoToolbox details for FFmpegHardwareEncoderBase: the device type, pixel
 * format, codec names, private encoder options and a hardware probe. The probe runs in two steps.
 * It must be able to create a VideoToolbox device context, which it then releases at once, and an
 * h264_videotoolbox encoder must be present.
 */
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;
using Microsoft.Extensions.Logging;
using static FFmpeg.AutoGen.ffmpeg;

namespace CyreMex.Avalonia.Services.VideoEncoding.Encoders;

/// <summary>
/// VideoToolbox encoder implementation for macOS
/// </summary>
public sealed class FFmpegVideoToolboxEncoder : FFmpegHardwareEncoderBase
{
    public FFmpegVideoToolboxEncoder(ILogger<FFmpegVideoToolboxEncoder>? logger = null)
        : base(logger) { }

    public override string Name => "FFmpeg-VideoToolbox";
    public override string Description => "FFmpeg with Apple VideoToolbox hardware acceleration";

    public override IReadOnlyList<VideoCodec> SupportedCodecs =>
        [VideoCodec.H264, VideoCodec.H265];

    protected override string GetHardwareDevice() => "Apple VideoToolbox";

    protected override unsafe bool IsHardwareAvailable()
    {
        // VideoToolbox is only available on macOS
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            return false;

        // Test VideoToolbox device context creation
        AVBufferRef* deviceCtx = null;
        // The device name is null because VideoToolbox takes none, which matches GetDeviceName.
        // The context exists only to show that creation succeeds.
        var ret = av_hwdevice_ctx_create(&deviceCtx, GetHardwareDeviceType(),
            null, null, 0);

        if (ret < 0)
            return false;

        av_buffer_unref(&deviceCtx);

        // Check H.264 VideoToolbox encoder availability
        var encoder = avcodec_find_encoder_by_name("h264_videotoolbox");
        // Only H.264 is probed, so a true result does not prove hevc_videotoolbox exists.
        return encoder != null;
    }

    protected override AVHWDeviceType GetHardwareDeviceType() => AVHWDeviceType.AV_HWDEVICE_TYPE_VIDEOTOOLBOX;

    protected override AVPixelFormat GetHardwarePixelFormat() => AVPixelFormat.AV_PIX_FMT_VIDEOTOOLBOX;

    /// <summary>
    /// Every codec other than H.264 and H.265 maps to null.
    /// </summary>
    protected override string? GetHardwareCodecName(VideoCodec codec) => codec switch
    {
        VideoCodec.H264 => "h264_videotoolbox",
        VideoCodec.H265 => "hevc_videotoolbox",
        _ => null
    };

    protected override string? GetDeviceName() => null; // VideoToolbox doesn't use device names

    protected override unsafe void SetCodecOptions(VideoEncoderSettings settings)
    {
        // The options are written to priv_data, the encoder's private option set, so they need an
        // open codec context.
        if (_codecContext == null)
            return;

        // VideoToolbox-specific options
        av_opt_set_int(_codecContext->priv_data, "realtime", 1, 0);
        // With allow_sw at 0 the encoder cannot fall back to software encoding.
        av_opt_set_int(_codecContext->priv_data, "allow_sw", 0, 0); // Force hardware encoding
        // Setting bf to 0 turns off B-frames, so packets come out in input order without
        // reordering delay.
        av_opt_set_int(_codecContext->priv_data, "bf", 0, 0);       // Low latency
    }
}
