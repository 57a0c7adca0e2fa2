/*
 * Wraps an FFmpeg hardware encoder. Initialization builds a GPU device context, a pool of GPU
 * surfaces at the target size with NV12 layout, and an opened codec context. Subclasses supply the
 * device type, surface format, codec name, device path and private options. Each encode scales the
 * caller's frame into a CPU-side NV12 frame, uploads it to a fresh pool surface, sends it, and
 * tries to read one packet back, all under the shared _encodeLock. Every setup failure calls
 * Cleanup, which releases the hardware objects before the base does its own teardown.
 */
using FFmpeg.AutoGen;
using Microsoft.Extensions.Logging;
using CyreMex.Avalonia.Models;

namespace CyreMex.Avalonia.Services.VideoEncoding.Encoders;

/// <summary>
/// Base class for hardware-accelerated FFmpeg encoders (NVENC, QSV, VAAPI).
/// </summary>
public abstract unsafe class FFmpegHardwareEncoderBase : FFmpegEncoderBase
{
    /// <summary>
    /// GPU surface handed to the encoder; it is replaced by a fresh pool surface on each encode and
    /// freed in Cleanup.
    /// </summary>
    protected AVFrame* _hwFrame;
    /// <summary>
    /// This class's own reference to the GPU device; the codec context and the frames pool each
    /// hold separate references.
    /// </summary>
    protected AVBufferRef* _hwDeviceContext;
    /// <summary>
    /// Pool of GPU surfaces sized to the target resolution, with NV12 as their content layout.
    /// </summary>
    protected AVBufferRef* _hwFramesContext;

    /// <summary>
    /// Source width, height and format the cached scaler was built for; a change in any of the
    /// three rebuilds it.
    /// </summary>
    private int _swsSrcWidth;
    private int _swsSrcHeight;
    private AVPixelFormat _swsSrcFormat;

    public sealed override bool IsHardwareAccelerated => true;

    protected abstract bool IsHardwareAvailable();
    protected abstract AVHWDeviceType GetHardwareDeviceType();
    protected abstract AVPixelFormat GetHardwarePixelFormat();
    protected abstract string? GetHardwareCodecName(VideoCodec codec);

    /// <summary>
    /// Return the device path to use (e.g. "/dev/dri/renderD128").
    /// Override in subclasses that need a specific device; null = let FFmpeg decide.
    /// </summary>
    protected virtual string? GetDeviceName() => null;

    protected FFmpegHardwareEncoderBase(ILogger? logger = null) : base(logger) { }

    /// <summary>
    /// Order matters: the device context must exist before the pool is allocated from it, and the
    /// pool must be initialized and attached before avcodec_open2. The CPU frame and the first
    /// surface come only after the codec opens. Any failure returns false, with partial state
    /// released by Cleanup. The work is synchronous and the Task is already completed.
    /// </summary>
    protected sealed override Task<bool> InitializeEncoderAsync(VideoEncoderSettings settings)
    {
        try
        {
            // Nothing has been allocated yet, so no Cleanup is needed on this path.
            if (!IsHardwareAvailable())
            {
                _logger?.LogWarning("{EncoderName} not available — hardware or drivers not found", Name);
                return Task.FromResult(false);
            }

            // Create hardware device context
            int ret;
            // fixed pins the field so FFmpeg writes the new context pointer straight into it.
            fixed (AVBufferRef** deviceContext = &_hwDeviceContext)
            {
                ret = ffmpeg.av_hwdevice_ctx_create(
                    deviceContext,
                    GetHardwareDeviceType(),
                    GetDeviceName(), // e.g. "/dev/dri/renderD128" for VAAPI/QSV on Linux, null for default
                    null,
                    0);
            }

            if (ret < 0)
            {
                _logger?.LogError("Failed to create hardware device context: {Error}", GetErrorMessage(ret));
                return Task.FromResult(false);
            }

            // Get hardware encoder
            var codecName = GetHardwareCodecName(settings.Codec);
            // A codec the subclass does not map yields null, e.g. VP9 on NVENC.
            if (codecName == null)
            {
                _logger?.LogWarning("No {EncoderName} encoder for codec {Codec}", Name, settings.Codec);
                Cleanup();
                return Task.FromResult(false);
            }

            var codec = ffmpeg.avcodec_find_encoder_by_name(codecName);
            if (codec == null)
            {
                _logger?.LogError("{EncoderName} codec {CodecName} not found", Name, codecName);
                Cleanup();
                return Task.FromResult(false);
            }

            _codecContext = ffmpeg.avcodec_alloc_context3(codec);
            if (_codecContext == null)
            {
                _logger?.LogError("Failed to allocate codec context");
                Cleanup();
                return Task.FromResult(false);
            }

            // Base settings are applied first; the lines below then override the pixel formats for
            // hardware input.
            ConfigureCodecContext(settings);

            // pix_fmt tells the encoder it receives GPU surfaces, while sw_pix_fmt gives their
            // NV12 content, matching the pool and the staging frame.
            _codecContext->pix_fmt = GetHardwarePixelFormat();
            _codecContext->sw_pix_fmt = AVPixelFormat.AV_PIX_FMT_NV12;
            // A separate reference, so the codec context can release the device independently of
            // _hwDeviceContext.
            _codecContext->hw_device_ctx = ffmpeg.av_buffer_ref(_hwDeviceContext);

            // Setup hardware frames context
            _hwFramesContext = ffmpeg.av_hwframe_ctx_alloc(_hwDeviceContext);
            if (_hwFramesContext == null)
            {
                _logger?.LogError("Failed to allocate hardware frames context");
                Cleanup();
                return Task.FromResult(false);
            }

            // The pool's data buffer holds the AVHWFramesContext to fill in before
            // av_hwframe_ctx_init. The size is the target size, not the source size, because
            // scaling happens before upload.
            var framesCtx = (AVHWFramesContext*)_hwFramesContext->data;
            framesCtx->format = GetHardwarePixelFormat();
            framesCtx->sw_format = AVPixelFormat.AV_PIX_FMT_NV12;
            framesCtx->width = settings.Width;
            framesCtx->height = settings.Height;
            framesCtx->initial_pool_size = 4;

            ret = ffmpeg.av_hwframe_ctx_init(_hwFramesContext);
            if (ret < 0)
            {
                _logger?.LogError("Failed to initialize hardware frames context: {Error}", GetErrorMessage(ret));
                Cleanup();
                return Task.FromResult(false);
            }

            // Attached only after a successful init, so the encoder never sees an uninitialized
            // pool.
            _codecContext->hw_frames_ctx = ffmpeg.av_buffer_ref(_hwFramesContext);

            // Subclass options go into priv_data now, because they must be set before
            // avcodec_open2.
            SetCodecOptions(settings);

            ret = ffmpeg.avcodec_open2(_codecContext, codec, null);
            if (ret < 0)
            {
                _logger?.LogError("Failed to open {EncoderName} codec: {Error}", Name, GetErrorMessage(ret));
                Cleanup();
                return Task.FromResult(false);
            }

            // _frame is the CPU NV12 staging frame, _hwFrame receives pool surfaces, and _packet
            // is reused for every output.
            _frame = ffmpeg.av_frame_alloc();
            _hwFrame = ffmpeg.av_frame_alloc();
            _packet = ffmpeg.av_packet_alloc();

            if (_frame == null || _hwFrame == null || _packet == null)
            {
                _logger?.LogError("Failed to allocate frames/packet");
                Cleanup();
                return Task.FromResult(false);
            }

            _frame->format = (int)AVPixelFormat.AV_PIX_FMT_NV12;
            _frame->width = settings.Width;
            _frame->height = settings.Height;

            // Alignment 0 lets FFmpeg choose the plane alignment, so linesizes may exceed the
            // width; sws_scale writes using those linesizes.
            ret = ffmpeg.av_frame_get_buffer(_frame, 0);
            if (ret < 0)
            {
                _logger?.LogError("Failed to allocate frame buffer: {Error}", GetErrorMessage(ret));
                Cleanup();
                return Task.FromResult(false);
            }

            // A first surface is taken from the pool here; each encode takes a fresh one.
            ret = ffmpeg.av_hwframe_get_buffer(_codecContext->hw_frames_ctx, _hwFrame, 0);
            if (ret < 0)
            {
                _logger?.LogError("Failed to get hardware frame buffer: {Error}", GetErrorMessage(ret));
                Cleanup();
                return Task.FromResult(false);
            }

            // Set before _initialized, so ConvertPixelFormat has the target size once encoding can
            // start.
            CurrentSettings = settings;
            _initialized = true;

            _logger?.LogInformation(
                "{EncoderName} encoder initialized: {Codec} {Width}x{Height}@{FrameRate}fps",
                Name, settings.Codec, settings.Width, settings.Height, settings.FrameRate);

            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to initialize {EncoderName} encoder", Name);
            Cleanup();
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// At most one packet comes back per call. Null means a failure, no output yet (EAGAIN), or end
    /// of stream. A packet the encoder finishes after later input is returned by a later call.
    /// </summary>
    protected sealed override Task<EncodedVideoFrame?> EncodeFrameInternalAsync(RawVideoFrame frame, bool forceKeyFrame)
    {
        lock (_encodeLock)
        {
            // Checked inside the lock, so a Cleanup on another thread cannot free the pointers
            // between this check and their use.
            if (!_initialized || _codecContext == null || _frame == null || _hwFrame == null || _packet == null)
                return Task.FromResult<EncodedVideoFrame?>(null);

            try
            {
                // Scales and converts the input into _frame at the target size.
                ConvertPixelFormat(frame);

                // Each frame goes to a surface of its own from the pool: an encoder that holds
                // frames back (lookahead, B-frames, async depth) keeps its reference to the
                // surfaces it was sent, and they are not overwritten.
                ffmpeg.av_frame_unref(_hwFrame);
                int ret = ffmpeg.av_hwframe_get_buffer(_codecContext->hw_frames_ctx, _hwFrame, 0);
                if (ret < 0)
                {
                    _logger?.LogError("Failed to get hardware frame buffer: {Error}", GetErrorMessage(ret));
                    return Task.FromResult<EncodedVideoFrame?>(null);
                }

                // Copies the staging NV12 planes into the GPU surface.
                ret = ffmpeg.av_hwframe_transfer_data(_hwFrame, _frame, 0);
                if (ret < 0)
                {
                    _logger?.LogError("Failed to upload frame to GPU: {Error}", GetErrorMessage(ret));
                    return Task.FromResult<EncodedVideoFrame?>(null);
                }

                // Microseconds become frame ticks in the 1/fps time base, as in PrepareFrame; for
                // example 2,500,000 µs at 30 fps gives pts 75. CreateEncodedFrame converts back.
                _hwFrame->pts = frame.TimestampUs * _codecContext->framerate.num / _codecContext->framerate.den / 1000000;

                if (forceKeyFrame)
                {
                    _hwFrame->pict_type = AVPictureType.AV_PICTURE_TYPE_I;
                    _hwFrame->flags |= ffmpeg.AV_FRAME_FLAG_KEY;
                }
                else
                {
                    // The encoder chooses the picture type of a frame that is not forced.
                    _hwFrame->pict_type = AVPictureType.AV_PICTURE_TYPE_NONE;
                    _hwFrame->flags &= ~ffmpeg.AV_FRAME_FLAG_KEY;
                }

                ret = ffmpeg.avcodec_send_frame(_codecContext, _hwFrame);
                if (ret < 0)
                {
                    _logger?.LogError("Error sending frame to encoder: {Error}", GetErrorMessage(ret));
                    return Task.FromResult<EncodedVideoFrame?>(null);
                }

                // Only one receive follows each send.
                ret = ffmpeg.avcodec_receive_packet(_codecContext, _packet);
                // EAGAIN means the encoder needs more input first, and EOF means it has been
                // drained. Neither is logged as an error.
                if (ret == ffmpeg.AVERROR(ffmpeg.EAGAIN) || ret == ffmpeg.AVERROR_EOF)
                    return Task.FromResult<EncodedVideoFrame?>(null);

                if (ret < 0)
                {
                    _logger?.LogError("Error receiving packet from encoder: {Error}", GetErrorMessage(ret));
                    return Task.FromResult<EncodedVideoFrame?>(null);
                }

                // Built before the unref below, because the unref releases the packet's data.
                var encodedFrame = CreateEncodedFrame(_packet);

                // Empties _packet so the next receive can reuse it.
                ffmpeg.av_packet_unref(_packet);
                return Task.FromResult<EncodedVideoFrame?>(encodedFrame);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error in {EncoderName} encoding", Name);
                return Task.FromResult<EncodedVideoFrame?>(null);
            }
        }
    }

    /// <summary>
    /// Caches one sws scaler keyed on source width, height and format. The output is always NV12 at
    /// the CurrentSettings size; e.g. a 1920x1080 input with 1280x720 settings is scaled bilinearly
    /// down to 1280x720.
    /// </summary>
    protected sealed override unsafe void ConvertPixelFormat(RawVideoFrame frame)
    {
        // Before initialization there is no target size, so no scaler is built.
        if (CurrentSettings != null)
        {
            var srcFormat = FFmpegEncoderUtils.MapPixelFormat(frame.PixelFormat);

            if (_swsContext == null || _swsSrcWidth != frame.Width ||
                _swsSrcHeight != frame.Height || _swsSrcFormat != srcFormat)
            {
                if (_swsContext != null)
                    ffmpeg.sws_freeContext(_swsContext);

                // sws_getContext returns null for an unsupported conversion. _swsContext then
                // stays null, scaling is skipped, and the next frame tries to build it again.
                _swsContext = ffmpeg.sws_getContext(
                    frame.Width, frame.Height, srcFormat,
                    CurrentSettings.Width, CurrentSettings.Height, AVPixelFormat.AV_PIX_FMT_NV12,
                    ffmpeg.SWS_BILINEAR,
                    null, null, null);

                _swsSrcWidth  = frame.Width;
                _swsSrcHeight = frame.Height;
                _swsSrcFormat = srcFormat;
            }
        }

        // Without a scaler or staging frame, _frame is left as it was.
        if (_swsContext != null && _frame != null)
        {
            // Every plane of the tight input layout is passed, e.g. Y, U and V for I420.
            fixed (byte* pFrameData = frame.Data)
            {
                byte_ptrArray4 srcData   = default;
                int_array4    srcLinesize = default;

                // Alignment 1 packs rows with no padding, so the plane offsets follow from width
                // and height alone. For example, I420 at 640x480 gives a 307,200-byte Y plane,
                // then U and V of 76,800 bytes each.
                ffmpeg.av_image_fill_arrays(ref srcData, ref srcLinesize, pFrameData, _swsSrcFormat, frame.Width, frame.Height, 1);

                // The whole source height is converted as a single slice.
                ffmpeg.sws_scale(
                    _swsContext,
                    srcData, srcLinesize, 0, frame.Height,
                    _frame->data, _frame->linesize);
            }
        }
    }

    /// <summary>
    /// Frees the surface, then the pool, then the device, and nulls each pointer so a repeated call
    /// does nothing. Each free has its own try, so one failure does not stop the rest. Only this
    /// class's references are dropped here; the codec context keeps its own references until the
    /// base releases it.
    /// </summary>
    protected sealed override void Cleanup()
    {
        if (_hwFrame != null)
        {
            try { AVFrame* f = _hwFrame; ffmpeg.av_frame_free(&f); }
            catch (Exception ex) { _logger?.LogWarning(ex, "Failed to free hw frame"); }
            _hwFrame = null;
        }

        if (_hwFramesContext != null)
        {
            try { AVBufferRef* c = _hwFramesContext; ffmpeg.av_buffer_unref(&c); }
            catch (Exception ex) { _logger?.LogWarning(ex, "Failed to free hw frames context"); }
            _hwFramesContext = null;
        }

        if (_hwDeviceContext != null)
        {
            try { AVBufferRef* d = _hwDeviceContext; ffmpeg.av_buffer_unref(&d); }
            catch (Exception ex) { _logger?.LogWarning(ex, "Failed to free hw device context"); }
            _hwDeviceContext = null;
        }

        // The base then releases the codec context, frames, packet and scaler it owns.
        base.Cleanup();
    }
}
