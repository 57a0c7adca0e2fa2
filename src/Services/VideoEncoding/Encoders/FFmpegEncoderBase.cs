using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using CyreMex.Avalonia.Services.FFmpeg;
using FFmpeg.AutoGen;
using Microsoft.Extensions.Logging;

namespace CyreMex.Avalonia.Services.VideoEncoding.Encoders;

/// <summary>
/// FFmpeg encoder base class
/// </summary>
public abstract unsafe class FFmpegEncoderBase : VideoEncoderBase
{
    static FFmpegEncoderBase()
    {
        try
        {
            // Null arguments find nothing, so the libraries are looked for in the program's folder
            // until App's call with real paths. A load failure is only written to stderr, so later
            // calls into ffmpeg fail at use time.
            FFmpegNativeLibraryLoader.Initialize(null, null, null);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Failed to initialize FFmpeg: {ex.Message}");
            if (ex.InnerException != null)
            {
                Console.Error.WriteLine($"Inner exception: {ex.InnerException.Message}");
            }
        }
    }
    protected AVCodecContext* _codecContext;
    protected AVFrame* _frame;
    protected AVPacket* _packet;
    protected SwsContext* _swsContext;
    protected bool _initialized;
    protected readonly object _encodeLock = new();

    /// <summary>
    /// Constructor
    /// </summary>
    protected FFmpegEncoderBase(ILogger? logger = null) : base(logger)
    {
    }

    /// <summary>
    /// Initialize encoder
    /// </summary>
    protected override Task<bool> InitializeEncoderAsync(VideoEncoderSettings settings)
    {
        lock (_encodeLock)
        {
            try
            {
                // Get codec
                AVCodecID codecId = GetFFmpegCodecId(settings.Codec);
                string? codecName = GetCodecName(codecId);

                AVCodec* codec = string.IsNullOrEmpty(codecName)
                    ? ffmpeg.avcodec_find_encoder(codecId)
                    : ffmpeg.avcodec_find_encoder_by_name(codecName);

                if (codec == null)
                {
                    _logger?.LogError("Codec {Codec} not found", settings.Codec);
                    return Task.FromResult(false);
                }

                // Create codec context
                _codecContext = ffmpeg.avcodec_alloc_context3(codec);
                if (_codecContext == null)
                {
                    _logger?.LogError("Failed to allocate codec context");
                    return Task.FromResult(false);
                }

                // Set basic parameters
                ConfigureCodecContext(settings);

                // Initialize hardware acceleration if needed
                if (IsHardwareAccelerated)
                {
                    if (!InitializeHardwareContext())
                    {
                        _logger?.LogError("Failed to initialize hardware context");
                        // Cleanup frees whatever was allocated so far and resets _initialized, so
                        // a failed init leaves no native handles behind.
                        Cleanup();
                        return Task.FromResult(false);
                    }
                }

                // Set encoding options
                SetCodecOptions(settings);

                // Open codec
                int ret = ffmpeg.avcodec_open2(_codecContext, codec, null);
                if (ret < 0)
                {
                    _logger?.LogError("Failed to open codec: {Error}", GetErrorMessage(ret));
                    Cleanup();
                    return Task.FromResult(false);
                }

                // Allocate frame
                if (!AllocateFrames(settings))
                {
                    _logger?.LogError("Failed to allocate frames");
                    Cleanup();
                    return Task.FromResult(false);
                }

                // Allocate packet
                _packet = ffmpeg.av_packet_alloc();
                if (_packet == null)
                {
                    _logger?.LogError("Failed to allocate packet");
                    Cleanup();
                    return Task.FromResult(false);
                }

                // Initialize scaler if needed
                InitializeScaler(settings);

                _initialized = true;
                _logger?.LogInformation("{EncoderName} encoder initialized: {Codec} {Width}x{Height}@{FrameRate}fps",
                    Name, settings.Codec, settings.Width, settings.Height, settings.FrameRate);
                return Task.FromResult(true);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to initialize encoder");
                Cleanup();
                return Task.FromResult(false);
            }
        }
    }

    /// <summary>
    /// Configure codec context
    /// </summary>
    protected virtual void ConfigureCodecContext(VideoEncoderSettings settings)
    {
        _codecContext->width = settings.Width;
        _codecContext->height = settings.Height;
        // The time base is one tick per frame, which the pts and duration conversions rely on.
        _codecContext->time_base = new AVRational { num = 1, den = settings.FrameRate };
        _codecContext->framerate = new AVRational { num = settings.FrameRate, den = 1 };
        _codecContext->pix_fmt = GetPixelFormat(settings.Codec);
        _codecContext->bit_rate = settings.Bitrate;
        // The rate-control buffer is half a second at the target bitrate, e.g. 4,000,000 bps gives
        // 2,000,000 bits.
        _codecContext->rc_buffer_size = settings.Bitrate / 2;
        _codecContext->rc_max_rate = settings.Bitrate;
        _codecContext->gop_size = settings.KeyFrameInterval;
        // No B-frames, so packets come out in input order, which keeps latency low for live
        // streaming.
        _codecContext->max_b_frames = 0;
    }

    /// <summary>
    /// Initialize hardware context (implemented by subclasses)
    /// </summary>
    protected virtual bool InitializeHardwareContext()
    {
        return true;
    }

    /// <summary>
    /// Set codec options (implemented by subclasses)
    /// </summary>
    protected abstract void SetCodecOptions(VideoEncoderSettings settings);

    /// <summary>
    /// Allocate frame buffer
    /// </summary>
    protected virtual bool AllocateFrames(VideoEncoderSettings settings)
    {
        _frame = ffmpeg.av_frame_alloc();
        if (_frame == null)
        {
            return false;
        }

        _frame->format = (int)_codecContext->pix_fmt;
        _frame->width = _codecContext->width;
        _frame->height = _codecContext->height;

        // Alignment 0 lets FFmpeg pick the alignment, so the line size can exceed the width.
        int ret = ffmpeg.av_frame_get_buffer(_frame, 0);
        if (ret < 0)
        {
            _logger?.LogError("Failed to allocate frame buffer: {Error}", GetErrorMessage(ret));
            return false;
        }

        return true;
    }

    /// <summary>
    /// Initialize pixel format converter
    /// </summary>
    protected virtual void InitializeScaler(VideoEncoderSettings settings)
    {
        // Create converter from input format (usually YUV420P) to codec required format
        _swsContext = ffmpeg.sws_getContext(
            settings.Width, settings.Height, AVPixelFormat.AV_PIX_FMT_YUV420P,
            settings.Width, settings.Height, _codecContext->pix_fmt,
            ffmpeg.SWS_BICUBIC, null, null, null);
    }

    /// <summary>
    /// Encode single frame
    /// </summary>
    protected override Task<EncodedVideoFrame?> EncodeFrameInternalAsync(RawVideoFrame frame, bool forceKeyFrame)
    {
        // One lock guards init, encode, flush and dispose, because the native context is not
        // shared across concurrent calls.
        lock (_encodeLock)
        {
            // This is checked inside the lock, so calls made before init or after Cleanup return
            // null instead of touching freed pointers.
            if (!_initialized || _codecContext == null || _frame == null || _packet == null)
            {
                _logger?.LogError("Encoder not initialized");
                return Task.FromResult<EncodedVideoFrame?>(null);
            }

            try
            {
                // Prepare frame - returns false to skip
                if (!PrepareFrame(frame, forceKeyFrame))
                {
                    return Task.FromResult<EncodedVideoFrame?>(null);
                }


                int ret = ffmpeg.avcodec_send_frame(_codecContext, _frame);
                if (ret < 0)
                {
                    _logger?.LogError("Failed to send frame: {Error}", GetErrorMessage(ret));
                    return Task.FromResult<EncodedVideoFrame?>(null);
                }

                // Receive encoded data
                ret = ffmpeg.avcodec_receive_packet(_codecContext, _packet);
                if (ret == ffmpeg.AVERROR(ffmpeg.EAGAIN) || ret == ffmpeg.AVERROR_EOF)
                {
                    return Task.FromResult<EncodedVideoFrame?>(null);
                }
                else if (ret < 0)
                {
                    _logger?.LogError("Failed to receive packet: {Error}", GetErrorMessage(ret));
                    return Task.FromResult<EncodedVideoFrame?>(null);
                }


                var encodedFrame = CreateEncodedFrame(_packet);
                // Unref after copying so the packet can be reused for the next receive call.
                ffmpeg.av_packet_unref(_packet);

                return Task.FromResult<EncodedVideoFrame?>(encodedFrame);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error encoding frame");
                return Task.FromResult<EncodedVideoFrame?>(null);
            }
        }
    }

    /// <summary>
    /// Prepare frame for encoding
    /// </summary>
    protected virtual bool PrepareFrame(RawVideoFrame frame, bool forceKeyFrame)
    {
        // Ensure frame is writable
        int ret = ffmpeg.av_frame_make_writable(_frame);
        if (ret < 0)
        {
            _logger?.LogError("Failed to make frame writable: {Error}", GetErrorMessage(ret));
            return false;
        }

        // Convert pixel format
        ConvertPixelFormat(frame);

        // Set timestamp - convert microseconds to time_base (1/fps)
        var fps = _codecContext->framerate.num / _codecContext->framerate.den;
        // Microseconds become frame ticks in the 1/fps time base, e.g. 2,500,000 us at 30 fps
        // gives pts 75. The multiply comes before the divide so whole-second truncation does not
        // drop sub-second precision.
        _frame->pts = frame.TimestampUs * fps / 1000000;

        // Set key frame
        if (forceKeyFrame)
        {
            _frame->pict_type = AVPictureType.AV_PICTURE_TYPE_I;
            _frame->flags |= ffmpeg.AV_FRAME_FLAG_KEY;
        }
        else
        {
            // NONE lets the encoder choose the picture type for frames that are not forced.
            _frame->pict_type = AVPictureType.AV_PICTURE_TYPE_NONE;
            _frame->flags &= ~ffmpeg.AV_FRAME_FLAG_KEY;
        }

        return true;
    }

    /// <summary>
    /// Convert pixel format
    /// </summary>
    protected virtual void ConvertPixelFormat(RawVideoFrame frame)
    {
        // Default implementation: direct copy of YUV420P data
        if (frame.PixelFormat == VideoPixelFormat.I420)
        {
            CopyI420ToFrame(frame.Data, _frame);
        }
        else if (_swsContext != null)
        {
            // Other formats are converted by swscale from their own layout; the cached context is
            // rebuilt when the source format is not the one it was made for. YV12 is I420 with the
            // chroma planes the other way round.
            var srcFormat = FFmpegEncoderUtils.MapPixelFormat(frame.PixelFormat);
            _swsContext = ffmpeg.sws_getCachedContext(_swsContext,
                frame.Width, frame.Height, srcFormat,
                _frame->width, _frame->height, (AVPixelFormat)_frame->format,
                ffmpeg.SWS_BICUBIC, null, null, null);
            fixed (byte* pFrameData = frame.Data)
            {
                byte_ptrArray4 srcData = default;
                int_array4 srcLinesize = default;
                ffmpeg.av_image_fill_arrays(ref srcData, ref srcLinesize, pFrameData, srcFormat, frame.Width, frame.Height, 1);
                if (frame.PixelFormat == VideoPixelFormat.YV12)
                {
                    var vPlane = srcData[1];
                    srcData[1] = srcData[2];
                    srcData[2] = vPlane;
                }
                ffmpeg.sws_scale(_swsContext, srcData, srcLinesize, 0, frame.Height, _frame->data, _frame->linesize);
            }
        }
        else
        {
            // No conversion needed
            CopyI420ToFrame(frame.Data, _frame);
        }
    }

    /// <summary>
    /// Copy I420 format data to FFmpeg frame
    /// </summary>
    protected void CopyI420ToFrame(byte[] data, AVFrame* frame)
    {
        // This is the tight I420 layout: a full-size Y plane, then U and V planes of half width
        // and height (rounded up). For example, 1920x1080 gives Y 2,073,600, U and V 518,400 each.
        int width = frame->width, height = frame->height;
        int chromaWidth = (width + 1) / 2, chromaHeight = (height + 1) / 2;
        int yPlaneSize = width * height;
        int uvPlaneSize = chromaWidth * chromaHeight;
        int expectedSize = yPlaneSize + uvPlaneSize * 2;

        // A short buffer throws rather than copying partial planes. EncodeFrameInternalAsync
        // catches the exception and returns null.
        if (data.Length < expectedSize)
        {
            _logger?.LogError("Input buffer too small: expected {ExpectedSize} bytes, got {ActualSize} bytes",
                expectedSize, data.Length);
            throw new ArgumentException($"Input buffer too small for I420 frame: expected {expectedSize} bytes, got {data.Length} bytes", nameof(data));
        }

        // Rows are copied one by one, because FFmpeg pads each row of a plane to its linesize.
        CopyPlane(data, 0, width, height, frame->data[0], frame->linesize[0]);
        CopyPlane(data, yPlaneSize, chromaWidth, chromaHeight, frame->data[1], frame->linesize[1]);
        CopyPlane(data, yPlaneSize + uvPlaneSize, chromaWidth, chromaHeight, frame->data[2], frame->linesize[2]);
    }

    private static void CopyPlane(byte[] data, int offset, int width, int height, byte* destination, int linesize)
    {
        for (int row = 0; row < height; row++)
            Marshal.Copy(data, offset + row * width, (nint)(destination + (long)row * linesize), width);
    }

    /// <summary>
    /// Create encoded frame
    /// </summary>
    protected EncodedVideoFrame CreateEncodedFrame(AVPacket* packet)
    {
        // The packet bytes go through a pooled buffer into an exact-size array. Rented arrays can
        // be longer than requested, so the result must not keep the pooled one.
        var data = BufferPool.Rent(packet->size);
        Marshal.Copy((nint)packet->data, data, 0, packet->size);

        // The returned Data is owned by the caller and outlives the packet that is unreffed right
        // after this call.
        byte[] result = new byte[packet->size];
        Array.Copy(data, 0, result, 0, packet->size);
        BufferPool.Return(data, false);

        // Calculate timestamp and duration
        // Convert packet->pts from time_base units to microseconds
        int frameRate = CurrentSettings?.FrameRate ?? 30;

        // This reverses the pts conversion in PrepareFrame, e.g. pts 75 at 30 fps gives 2,500,000
        // us. With no current settings it assumes 30 fps.
        long timestampUs = packet->pts * 1000000L / frameRate;

        // A zero or unset packet duration falls back to one frame period, e.g. 1,000,000 / 30 =
        // 33,333 us.
        long durationUs = packet->duration > 0
            ? (packet->duration * 1000000L / frameRate)
            : (1000000 / frameRate);

        return new EncodedVideoFrame
        {
            Data = result,
            TimestampUs = timestampUs,
            DurationUs = durationUs,
            IsKeyFrame = (packet->flags & ffmpeg.AV_PKT_FLAG_KEY) != 0,
            Codec = CurrentSettings?.Codec ?? VideoCodec.H264
        };
    }

    /// <summary>
    /// Flush encoder (ensure all buffered frames are processed)
    /// </summary>
    public override Task FlushAsync()
    {
        if (!_initialized || _codecContext == null || _packet == null)
        {
            return Task.CompletedTask;
        }

        lock (_encodeLock)
        {
            try
            {
                // Send empty frame to flush encoder
                int ret = ffmpeg.avcodec_send_frame(_codecContext, null);
                if (ret < 0)
                {
                    _logger?.LogError("Failed to flush encoder: {Error}", GetErrorMessage(ret));
                    return Task.CompletedTask;
                }

                // Receive all remaining packets
                while (true)
                {
                    ret = ffmpeg.avcodec_receive_packet(_codecContext, _packet);
                    if (ret == ffmpeg.AVERROR(ffmpeg.EAGAIN) || ret == ffmpeg.AVERROR_EOF)
                    {
                        break;
                    }
                    else if (ret < 0)
                    {
                        _logger?.LogError("Error during flush: {Error}", GetErrorMessage(ret));
                        break;
                    }

                    // Drained packets are discarded, not returned to the caller.
                    ffmpeg.av_packet_unref(_packet);
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error flushing encoder");
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Dispose encoder
    /// </summary>
    protected override void DisposeEncoder()
    {
        lock (_encodeLock)
        {
            Cleanup();
        }
    }

    /// <summary>
    /// Clean up resources
    /// </summary>
    protected virtual void Cleanup()
    {
        if (_swsContext != null)
        {
            try
            {
                ffmpeg.sws_freeContext(_swsContext);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Failed to free sws context");
            }
            _swsContext = null;
        }

        if (_packet != null)
        {
            try
            {
                // The free functions take a pointer-to-pointer and null out the local copy. The
                // field is cleared separately below.
                AVPacket* packet = _packet;
                ffmpeg.av_packet_free(&packet);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Failed to free packet");
            }
            _packet = null;
        }

        if (_frame != null)
        {
            try
            {
                AVFrame* frame = _frame;
                ffmpeg.av_frame_free(&frame);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Failed to free frame");
            }
            _frame = null;
        }

        // The codec context is freed last, after the frame and packet that were set up from it.
        if (_codecContext != null)
        {
            try
            {
                AVCodecContext* ctx = _codecContext;
                ffmpeg.avcodec_free_context(&ctx);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Failed to free codec context");
            }
            _codecContext = null;
        }

        _initialized = false;
    }

    /// <summary>
    /// Get FFmpeg error message
    /// </summary>
    protected static string GetErrorMessage(int errorCode)
    {
        return FFmpegEncoderUtils.GetErrorMessage(errorCode);
    }

    /// <summary>
    /// Get FFmpeg codec ID
    /// </summary>
    protected AVCodecID GetFFmpegCodecId(VideoCodec codec)
    {
        return FFmpegEncoderUtils.GetFFmpegCodecId(codec);
    }

    /// <summary>
    /// Get appropriate pixel format for codec
    /// </summary>
    protected virtual AVPixelFormat GetPixelFormat(VideoCodec codec)
    {
        return AVPixelFormat.AV_PIX_FMT_YUV420P; // Default YUV420P
    }

    /// <summary>
    /// Get specific codec name (e.g. libx264, h264_nvenc)
    /// </summary>
    protected virtual string? GetCodecName(AVCodecID codecId)
    {
        // Null means the encoder is looked up by codec ID instead of by name.
        return null; // Let subclasses override to provide specific codec names
    }
}
