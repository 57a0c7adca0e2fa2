using System;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;

namespace CyreMex.Avalonia.Services.VideoEncoding.Encoders;

/// <summary>
/// FFmpeg encoder utility methods
/// </summary>
public static unsafe class FFmpegEncoderUtils
{
    /// <summary>
    /// Get FFmpeg error message
    /// </summary>
    public static string GetErrorMessage(int errorCode)
    {
        // The 1024-byte buffer holds the NUL-terminated message from av_strerror.
        var buffer = new byte[1024];
        fixed (byte* bufferPtr = buffer)
        {
            ffmpeg.av_strerror(errorCode, bufferPtr, (ulong)buffer.Length);
            // Decoded up to the first NUL. Null falls back to a fixed text.
            return Marshal.PtrToStringAnsi((IntPtr)bufferPtr) ?? "Unknown error";
        }
    }

    /// <summary>
    /// Convert VideoCodec to FFmpeg codec ID
    /// </summary>
    public static AVCodecID GetFFmpegCodecId(VideoCodec codec)
    {
        return codec switch
        {
            VideoCodec.H264 => AVCodecID.AV_CODEC_ID_H264,
            VideoCodec.H265 => AVCodecID.AV_CODEC_ID_HEVC,
            VideoCodec.VP8 => AVCodecID.AV_CODEC_ID_VP8,
            VideoCodec.VP9 => AVCodecID.AV_CODEC_ID_VP9,
            VideoCodec.AV1 => AVCodecID.AV_CODEC_ID_AV1,
            _ => throw new NotSupportedException($"Codec {codec} not supported")
        };
    }

    /// <summary>
    /// Convert VideoPixelFormat to FFmpeg pixel format
    /// </summary>
    public static AVPixelFormat MapPixelFormat(VideoPixelFormat format)
    {
        return format switch
        {
            VideoPixelFormat.I420 => AVPixelFormat.AV_PIX_FMT_YUV420P,
            VideoPixelFormat.NV12 => AVPixelFormat.AV_PIX_FMT_NV12,
            VideoPixelFormat.YV12 => AVPixelFormat.AV_PIX_FMT_YUV420P, // YV12 similar to YUV420P but UV planes swapped
            VideoPixelFormat.RGB24 => AVPixelFormat.AV_PIX_FMT_RGB24,
            VideoPixelFormat.BGRA32 => AVPixelFormat.AV_PIX_FMT_BGRA,
            _ => AVPixelFormat.AV_PIX_FMT_YUV420P // Default YUV420P
        };
    }
}
