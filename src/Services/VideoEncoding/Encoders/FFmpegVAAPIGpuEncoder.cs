using System.Diagnostics;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;
using Microsoft.Extensions.Logging;
using static FFmpeg.AutoGen.ffmpeg;

namespace CyreMex.Avalonia.Services.VideoEncoding.Encoders;

/// <summary>
/// VAAPI encoder variant that accepts DMA-BUF frames directly from the capture pipeline.
/// Implements <see cref="IGpuVideoEncoder"/> for Linux zero-copy GPU encoding.
///
/// Byte path: PipeWire → DMA-BUF fd → AVDRMFrameDescriptor → AVFrame → VAAPI encode.
///
/// This encoder assumes the upstream capture layer will provide
/// <see cref="GpuCaptureFrame"/> objects with:
///   <list type="bullet">
///     <item><description><see cref="GpuCaptureFrame.DmaBufFd"/> — valid file descriptor</description></item>
///     <item><description><see cref="GpuCaptureFrame.DmaBufStride"/> — bytes per row</description></item>
///     <item><description><see cref="GpuCaptureFrame.DmaBufOffset"/> — offset within buffer</description></item>
///     <item><description><see cref="GpuCaptureFrame.DrmFormat"/> — DRM fourcc format code</description></item>
///   </list>
/// </summary>
public sealed partial class FFmpegVAAPIGpuEncoder : FFmpegHardwareEncoderBase, IGpuVideoEncoder
{
    /// <summary>
    /// Set only by InitializeGpuDmaBufAsync; EncodeGpuFrameAsync returns null until it is true,
    /// even when the base encoder is initialized.
    /// </summary>
    private bool _gpuEncodingActive;
    private string _renderNodePath = string.Empty;

    /// <summary>
    /// DRM/VA-API flags for av_hwframe_map.
    /// </summary>
    [Flags]
    private enum AV_HWFRAME_MAP
    {
        /// <summary>
        /// Bit values are passed straight to av_hwframe_map as an int, so they must match FFmpeg's
        /// AV_HWFRAME_MAP_* values bit for bit.
        /// </summary>
        READ = 1 << 0,
        WRITE = 1 << 1,
        OVERWRITE = 1 << 2,
        DIRECT = 1 << 3,
    }

    public FFmpegVAAPIGpuEncoder(ILogger<FFmpegVAAPIGpuEncoder>? logger = null)
        : base(logger) { }

    // ── Abstract member implementations ──────────────────────────────────

    public override string Name => "FFmpeg-VAAPI-GPU";
    public override string Description => "FFmpeg VAAPI with DMA-BUF zero-copy input";

    public override IReadOnlyList<VideoCodec> SupportedCodecs =>
        [VideoCodec.H264, VideoCodec.H265, VideoCodec.VP9, VideoCodec.AV1];

    protected override string GetHardwareDevice() => "AMD/Intel GPU (VAAPI DMA-BUF)";

    /// <summary>
    /// Probes by creating and releasing a real VAAPI device; a render node existing is not enough,
    /// and only the H.264 encoder is checked even though four codecs are advertised.
    /// </summary>
    protected override unsafe bool IsHardwareAvailable()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            return false;

        var deviceName = GetDeviceName();
        if (deviceName == null)
            return false;

        // Test VAAPI device context creation
        AVBufferRef* deviceCtx = null;
        var ret = av_hwdevice_ctx_create(
            &deviceCtx,
            GetHardwareDeviceType(),
            deviceName,
            null,
            0);

        if (ret < 0)
            return false;

        // The probe context is released at once; the base class creates its own device context
        // later.
        av_buffer_unref(&deviceCtx);

        // Check H.264 VAAPI encoder availability
        var encoder = avcodec_find_encoder_by_name("h264_vaapi");
        return encoder != null;
    }

    protected override AVHWDeviceType GetHardwareDeviceType() => AVHWDeviceType.AV_HWDEVICE_TYPE_VAAPI;

    protected override AVPixelFormat GetHardwarePixelFormat() => AVPixelFormat.AV_PIX_FMT_VAAPI;

    protected override string? GetHardwareCodecName(VideoCodec codec) => codec switch
    {
        VideoCodec.H264 => "h264_vaapi",
        VideoCodec.H265 => "hevc_vaapi",
        VideoCodec.VP9 => "vp9_vaapi",
        VideoCodec.AV1 => "av1_vaapi",
        _ => null
    };

    protected override string? GetDeviceName() =>
        CyreMex.Avalonia.Services.BinaryManagement.PlatformInfo.FindRenderNode();

    protected override unsafe void SetCodecOptions(VideoEncoderSettings settings)
    {
        if (_codecContext == null)
            return;

        // Set VAAPI quality options based on preset
        var quality = settings.Preset switch
        {
            VideoEncoderPreset.UltraFast => 7,
            VideoEncoderPreset.Fast => 5,
            VideoEncoderPreset.Balanced => 4,
            VideoEncoderPreset.Quality => 2,
            VideoEncoderPreset.UltraQuality => 1,
            _ => 4
        };

        // Lower quality numbers favour quality over speed, so UltraFast maps to 7 and UltraQuality
        // to 1; unknown presets fall back to the Balanced value 4.
        av_opt_set_int(_codecContext->priv_data, "quality", quality, 0);
        av_opt_set(_codecContext->priv_data, "rc_mode", "CBR", 0);
        // One frame in flight per encode call matches the one-send, one-receive pattern in
        // EncodeGpuFrameInternal.
        av_opt_set_int(_codecContext->priv_data, "async_depth", 1, 0);
    }

    // ── IGpuVideoEncoder implementation (DMA-BUF zero-copy) ──────────────

    public bool IsGpuEncodingActive => _gpuEncodingActive;

    /// <summary>
    /// Not supported on Linux — D3D11 is Windows-only.
    /// Use <see cref="InitializeGpuDmaBufAsync"/> instead.
    /// </summary>
    public Task<bool> InitializeGpuAsync(VideoEncoderSettings settings, nint d3d11Device)
    {
        // This method exists to satisfy the interface but is not the right
        // path on Linux. The caller should check RuntimeInformation and call
        // InitializeGpuDmaBufAsync instead.
        return Task.FromResult(false);
    }

    /// <summary>
    /// Activate the DMA-BUF zero-copy GPU encoding path after verifying
    /// that the VAAPI render node exists.
    ///
    /// This must be called after the base class's InitializeAsync(settings)
    /// has set up the codec context and hardware device context.
    /// </summary>
    /// <param name="settings">Video encoder settings (codec, resolution, fps, bitrate).</param>
    /// <param name="renderNodePath">
    /// Absolute path to the VAAPI render node (e.g. "/dev/dri/renderD128").
    /// Obtained from <see cref="CyreMex.Avalonia.Services.BinaryManagement.PlatformInfo.FindRenderNode"/>.
    /// </param>
    public unsafe Task<bool> InitializeGpuDmaBufAsync(VideoEncoderSettings settings, string renderNodePath)
    {
        // Only records state and checks the path; nothing here opens the render node or touches
        // the codec context.
        try
        {
            // Encoder must already be initialized via base class InitializeAsync
            if (!_initialized || _hwDeviceContext == null || _codecContext == null)
            {
                _logger?.LogWarning("VAAPI encoder not initialized, cannot activate DMA-BUF GPU path");
                return Task.FromResult(false);
            }

            // Verify render node exists
            if (!File.Exists(renderNodePath))
            {
                _logger?.LogWarning("Render node {Path} not found", renderNodePath);
                return Task.FromResult(false);
            }

            // The stored path is not read anywhere in this class; mapping goes through
            // _hwFramesContext from the base class.
            _renderNodePath = renderNodePath;
            _gpuEncodingActive = true;

            _logger?.LogInformation(
                "DMA-BUF → VAAPI zero-copy GPU encoding activated (render node: {Path})",
                renderNodePath);

            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to initialize DMA-BUF GPU encoding path");
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// Encode a <see cref="GpuCaptureFrame"/> (DMA-BUF) via the VAAPI hardware encoder:
    ///   1. Allocate AVDRMFrameDescriptor matching the DMA-BUF layout
    ///   2. Wrap it in AVFrame with data[0] pointing to the descriptor
    ///   3. Create AVBufferRef governing its lifetime
    ///   4. av_hwframe_map (READ | DIRECT) to map into VAAPI frame
    ///   5. Send mapped frame to encoder
    ///   6. Receive encoded packet
    /// Like the other GPU encoders it releases the frame (closes its fd) once used or dropped.
    /// </summary>
    public unsafe Task<EncodedVideoFrame?> EncodeGpuFrameAsync(GpuCaptureFrame gpuFrame)
    {
        // Shares _encodeLock with the base class so the GPU path and the software path never drive
        // _codecContext and _packet at the same time, and a Cleanup cannot free them between the
        // check below and their use.
        lock (_encodeLock)
        {
            // A null result means "not encoded here"; callers cannot tell a not-ready encoder from a
            // non-DMA-BUF frame.
            if (!_gpuEncodingActive || !_initialized || _codecContext == null
                || _packet == null || _hwFramesContext == null)
            {
                gpuFrame.Release();
                return Task.FromResult<EncodedVideoFrame?>(null);
            }

            if (!gpuFrame.IsDmaBuf)
            {
                // Not a DMA-BUF frame, fall back to software path
                return Task.FromResult<EncodedVideoFrame?>(null);
            }

            try
            {
                return Task.FromResult(EncodeGpuFrameInternal(gpuFrame));
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error in DMA-BUF GPU encoding");
                // Any exception counts as one dropped frame, and the failure is never passed on to
                // the caller.
                RecordFrameDropped();
                return Task.FromResult<EncodedVideoFrame?>(null);
            }
            finally
            {
                // The mapped VAAPI surface holds its own reference to the buffer, so the fd can go.
                gpuFrame.Release();
            }
        }
    }

    /// <summary>
    /// Core DMA-BUF encoding logic.
    /// </summary>
    private unsafe EncodedVideoFrame? EncodeGpuFrameInternal(GpuCaptureFrame gpuFrame)
    {
        var stopwatch = Stopwatch.StartNew();

        // Create source AVFrame with DRM_PRIME format for DMA-BUF
        var sourceFrame = av_frame_alloc();
        if (sourceFrame == null)
        {
            RecordFrameDropped();
            return null;
        }

        try
        {
            // DRM_PRIME tells av_hwframe_map that data[0] holds an AVDRMFrameDescriptor, not pixel
            // data.
            sourceFrame->format = (int)AVPixelFormat.AV_PIX_FMT_DRM_PRIME;
            sourceFrame->width = gpuFrame.Width;
            sourceFrame->height = gpuFrame.Height;

            // Allocate AVDRMFrameDescriptor
            var drmSize = (ulong)sizeof(AVDRMFrameDescriptor);
            // Zeroed allocation leaves unused entries in objects, layers and planes at zero, which
            // the count fields then ignore.
            var drmDesc = av_mallocz(drmSize);
            if (drmDesc == null)
            {
                RecordFrameDropped();
                return null;
            }

            // This struct layout must match libavutil's hwcontext_drm.h field for field, or FFmpeg
            // will read the wrong fd, pitch or offset.
            ref var drm = ref *(AVDRMFrameDescriptor*)drmDesc;
            drm.nb_objects = 1;
            drm.objects[0].fd = gpuFrame.DmaBufFd;
            // Size assumes one plane of stride × height bytes, for example 7680 × 1080 = 8,294,400
            // for a 1920-wide 4-byte format; it leaves out DmaBufOffset and any extra planes.
            drm.objects[0].size = (uint)(gpuFrame.DmaBufStride * gpuFrame.Height);
            // A zero modifier declares a linear buffer; tiled or compressed buffers from capture
            // would be read wrongly.
            drm.objects[0].format_modifier = 0; // Linear layout

            drm.nb_layers = 1;
            drm.layers[0].format = gpuFrame.DrmFormat;
            drm.layers[0].nb_planes = 1;
            drm.layers[0].planes[0].object_index = 0;
            drm.layers[0].planes[0].offset = (nint)gpuFrame.DmaBufOffset;
            drm.layers[0].planes[0].pitch = (nint)gpuFrame.DmaBufStride;

            // Point source frame at our descriptor
            sourceFrame->data[0] = (byte*)drmDesc;

            // Create buffer ref for the descriptor's lifetime
            var descBuf = av_buffer_create(
                (byte*)drmDesc,
                drmSize,
                (av_buffer_create_free)null, // default free releases drmDesc
                null,
                0);

            // If av_buffer_create fails, buf[0] stays null and drmDesc is never freed.
            if (descBuf != null)
            {
                // The frame now owns the descriptor, so av_frame_free on sourceFrame releases it
                // through the default free.
                sourceFrame->buf[0] = descBuf;
            }

            // Create destination AVFrame with VAAPI format for mapping
            var destFrame = av_frame_alloc();
            if (destFrame == null)
            {
                RecordFrameDropped();
                return null;
            }

            try
            {
                destFrame->format = (int)GetHardwarePixelFormat();
                // Mapping requires the destination to carry the encoder's frames context;
                // av_frame_free on destFrame drops this extra reference.
                destFrame->hw_frames_ctx = av_buffer_ref(_hwFramesContext);

                // Map DMA-BUF to VAAPI (zero-copy)
                var mapRet = av_hwframe_map(
                    destFrame,
                    sourceFrame,
                    (int)(AV_HWFRAME_MAP.READ | AV_HWFRAME_MAP.DIRECT));

                // On early returns in this block, the outer finally still frees sourceFrame and
                // its descriptor.
                if (mapRet < 0)
                {
                    _logger?.LogWarning("av_hwframe_map failed: {Error}", GetErrorMessage(mapRet));
                    av_frame_free(&destFrame);
                    RecordFrameDropped();
                    return null;
                }

                // Microseconds become frame ticks in the 1/fps time base, as in PrepareFrame; for
                // example 2,500,000 µs at 30 fps gives pts 75.
                destFrame->pts = gpuFrame.TimestampUs * _codecContext->framerate.num / _codecContext->framerate.den / 1000000;

                // Send mapped frame to encoder
                var sendRet = avcodec_send_frame(_codecContext, destFrame);
                if (sendRet < 0)
                {
                    _logger?.LogError("Error sending DMA-BUF frame to encoder: {Error}", GetErrorMessage(sendRet));
                    av_frame_free(&destFrame);
                    RecordFrameDropped();
                    return null;
                }

                // Freeing the mapped frame after send is allowed because the encoder keeps its own
                // reference to the surface.
                av_frame_free(&destFrame);
            }
            catch
            {
                av_frame_free(&destFrame);
                throw;
            }

            // Receive encoded packet
            var recvRet = avcodec_receive_packet(_codecContext, _packet);
            // With async_depth 1 the encoder may still hold this frame; EAGAIN is not a drop, as
            // its packet can come out on a later call.
            if (recvRet == ffmpeg.AVERROR(ffmpeg.EAGAIN) || recvRet == ffmpeg.AVERROR_EOF)
            {
                return null;
            }

            if (recvRet < 0)
            {
                _logger?.LogError("Error receiving packet: {Error}", GetErrorMessage(recvRet));
                RecordFrameDropped();
                return null;
            }

            // Copies into managed memory before av_packet_unref and converts pts back to µs
            var result = CreateEncodedFrame(_packet);

            av_packet_unref(_packet);

            stopwatch.Stop();
            RecordFrameEncoded(result.Data.Length, stopwatch.ElapsedMilliseconds);

            return result;
        }
        finally
        {
            // sourceFrame data pointers are freed through the descriptor's buffer ref
            // Just free the frame container itself
            av_frame_free(&sourceFrame);
        }
    }

    // ── DRM frame descriptor layout (libavutil hwcontext_drm.h) ──────────

    private struct AVDRMFrameDescriptor
    {
        public int nb_objects;
        /// <summary>
        /// Fixed four-entry arrays mirror AV_DRM_MAX_PLANES in the C header, keeping the struct
        /// size and offsets the same as libavutil's.
        /// </summary>
        public AVDRMObjectDescriptorArray4 objects;
        public int nb_layers;
        public AVDRMLayerDescriptorArray4 layers;
    }

    private struct AVDRMLayerDescriptor
    {
        public uint format;
        public int nb_planes;
        public AVDRMPlaneDescriptorArray4 planes;
    }

    private partial struct AVDRMLayerDescriptorArray4
    {
        public AVDRMLayerDescriptor e0;
        public AVDRMLayerDescriptor e1;
        public AVDRMLayerDescriptor e2;
        public AVDRMLayerDescriptor e3;
    }

    private struct AVDRMObjectDescriptor
    {
        public int fd;
        /// <summary>
        /// nuint and nint match size_t and ptrdiff_t in the C struct, so the layout follows the
        /// process's pointer width.
        /// </summary>
        public nuint size;
        public ulong format_modifier;
    }

    private partial struct AVDRMObjectDescriptorArray4
    {
        public AVDRMObjectDescriptor e0;
        public AVDRMObjectDescriptor e1;
        public AVDRMObjectDescriptor e2;
        public AVDRMObjectDescriptor e3;
    }

    private struct AVDRMPlaneDescriptor
    {
        public int object_index;
        public nint offset;
        public nint pitch;
    }

    private partial struct AVDRMPlaneDescriptorArray4
    {
        public AVDRMPlaneDescriptor e0;
        public AVDRMPlaneDescriptor e1;
        public AVDRMPlaneDescriptor e2;
        public AVDRMPlaneDescriptor e3;
    }
}
