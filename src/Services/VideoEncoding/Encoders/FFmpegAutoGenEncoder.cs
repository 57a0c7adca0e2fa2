/*
 * Maps the app's encoder presets onto libavcodec private options for a software FFmpeg encoder,
 * building on FFmpegEncoderBase, which owns the codec context. SetCodecOptions picks the set of
 * options by codec and reads the preset through three static lookup tables.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace CyreMex.Avalonia.Services.VideoEncoding.Encoders;

/// <summary>
/// FFmpeg video encoder with cpu-used option for VP8/VP9.
/// </summary>
public sealed class FFmpegAutoGenEncoder : FFmpegEncoderBase
{
    public FFmpegAutoGenEncoder(ILogger<FFmpegAutoGenEncoder>? logger = null)
        : base(logger)
    {
        // Records the FFmpeg.AutoGen native library root when the encoder is constructed; with a
        // null logger nothing is written.
        _logger?.LogInformation("FFmpegAutoGenEncoder constructor called, FFmpeg root path: {RootPath}",
            global::FFmpeg.AutoGen.ffmpeg.RootPath);
    }

    public override string Name => "FFmpeg";
    public override string Description => "FFmpeg video encoder (software)";
    public override bool IsHardwareAccelerated => false;

    /// <summary>
    /// A new array is built on each read. H265 and AV1 are listed, but SetCodecOptions sets no
    /// private options for them.
    /// </summary>
    public override IReadOnlyList<VideoCodec> SupportedCodecs =>
        new[] { VideoCodec.H264, VideoCodec.H265, VideoCodec.VP8, VideoCodec.VP9, VideoCodec.AV1 };

    protected override unsafe void SetCodecOptions(VideoEncoderSettings settings)
    {
        // Returns without doing anything when the base has no codec context, so no option is
        // written through a null pointer.
        if (_codecContext == null)
            return;

        var codec = settings.Codec;

        if (codec == VideoCodec.H264)
        {
            // Options go to priv_data, the codec's own option object. A search flag of 0 limits
            // the lookup to that object and does not search its children.
            global::FFmpeg.AutoGen.ffmpeg.av_opt_set(
                _codecContext->priv_data, "preset",
                GetX264Preset(settings.Preset), 0);
            // zerolatency is applied for every H264 preset.
            global::FFmpeg.AutoGen.ffmpeg.av_opt_set(
                _codecContext->priv_data, "tune", "zerolatency", 0);
            global::FFmpeg.AutoGen.ffmpeg.av_opt_set(
                _codecContext->priv_data, "profile",
                GetX264Profile(settings.Preset), 0);
        }
        else if (codec == VideoCodec.VP8 || codec == VideoCodec.VP9)
        {
            // Example: Balanced gives cpu-used 3. In libvpx, lower values spend more CPU per
            // frame.
            global::FFmpeg.AutoGen.ffmpeg.av_opt_set_int(
                _codecContext->priv_data, "cpu-used",
                GetVpxCpuUsed(settings.Preset), 0);
            global::FFmpeg.AutoGen.ffmpeg.av_opt_set_int(
                _codecContext->priv_data, "deadline", 1, 0); // realtime mode
        }
    }

    /// <summary>
    /// Preset values not listed here fall back to superfast, the same as Fast.
    /// </summary>
    private static string GetX264Preset(VideoEncoderPreset preset) =>
        preset switch
        {
            VideoEncoderPreset.UltraFast => "ultrafast",
            VideoEncoderPreset.Fast => "superfast",
            VideoEncoderPreset.Balanced => "medium",
            VideoEncoderPreset.Quality => "slow",
            VideoEncoderPreset.UltraQuality => "slower",
            _ => "superfast"
        };

    /// <summary>
    /// Quality, UltraQuality and any unlisted value all reach the default arm and get high.
    /// </summary>
    private static string GetX264Profile(VideoEncoderPreset preset) =>
        preset switch
        {
            VideoEncoderPreset.UltraFast or VideoEncoderPreset.Fast => "baseline",
            VideoEncoderPreset.Balanced => "main",
            _ => "high"
        };

    /// <summary>
    /// Values not listed here get 3, the same as Balanced.
    /// </summary>
    private static int GetVpxCpuUsed(VideoEncoderPreset preset) =>
        preset switch
        {
            VideoEncoderPreset.UltraFast => 8,
            VideoEncoderPreset.Fast => 5,
            VideoEncoderPreset.Balanced => 3,
            VideoEncoderPreset.Quality => 1,
            VideoEncoderPreset.UltraQuality => 0,
            _ => 3
        };
}
