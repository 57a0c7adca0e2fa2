using CyreMex.Avalonia.Services.VideoEncoding.Encoders;
using FFmpeg.AutoGen;

namespace CyreMex.Avalonia.Services.VideoEncoding;

/// <summary>
/// Converts and scales frames in one pass through FFmpeg's libswscale. The constructor throws when
/// libswscale can't be loaded.
/// </summary>
public sealed unsafe class NativePixelFormatConverter : IDisposable
{
    private SwsContext* _context;

    public NativePixelFormatConverter()
    {
        // Resolving any swscale function loads the library, or throws NotSupportedException.
        ffmpeg.swscale_version();
    }

    /// <summary>
    /// Converts <paramref name="source"/> to <paramref name="targetFormat"/> at the target size, into a
    /// new buffer whose planes follow each other without row padding.
    /// </summary>
    public byte[] Convert(byte[] source, int sourceWidth, int sourceHeight, int sourceStride,
        VideoPixelFormat sourceFormat, VideoPixelFormat targetFormat, int targetWidth, int targetHeight)
    {
        var targetPixelFormat = FFmpegEncoderUtils.MapPixelFormat(targetFormat);
        // The context is kept while sizes and formats stay the same.
        _context = ffmpeg.sws_getCachedContext(_context, sourceWidth, sourceHeight,
            FFmpegEncoderUtils.MapPixelFormat(sourceFormat), targetWidth, targetHeight, targetPixelFormat,
            ffmpeg.SWS_BILINEAR, null, null, null);
        if (_context == null)
            throw new InvalidOperationException($"No scaler for {sourceWidth}x{sourceHeight} {sourceFormat} -> {targetWidth}x{targetHeight} {targetFormat}");

        var result = new byte[ffmpeg.av_image_get_buffer_size(targetPixelFormat, targetWidth, targetHeight, 1)];
        fixed (byte* sourcePtr = source, resultPtr = result)
        {
            var targetData = new byte_ptrArray4();
            var targetLinesize = new int_array4();
            ffmpeg.av_image_fill_arrays(ref targetData, ref targetLinesize, resultPtr, targetPixelFormat, targetWidth, targetHeight, 1);
            ffmpeg.sws_scale(_context, [sourcePtr], [sourceStride], 0, sourceHeight, targetData, targetLinesize);
        }
        return result;
    }

    /// <summary>
    /// BGRA to I420 at the same size.
    /// </summary>
    public byte[] ConvertBGRAToI420(byte[] source, int width, int height, int stride) =>
        Convert(source, width, height, stride, VideoPixelFormat.BGRA32, VideoPixelFormat.I420, width, height);

    public void Dispose()
    {
        ffmpeg.sws_freeContext(_context);
        _context = null;
    }
}
