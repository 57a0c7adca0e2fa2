/*
 * Wraps a VideoToolbox compression session that encodes CVPixelBuffer frames from the GPU capture
 * path into H.264 or H.265 and returns them as start-code (Annex B) byte arrays.
 * InitializeEncoderAsync creates and configures the session and registers a static callback whose
 * context pointer is a GCHandle to this instance; InitializeGpuCVPixelBufferAsync must then
 * succeed before EncodeGpuFrameAsync accepts frames. Each encode submits one frame, asks the
 * session to complete frames up to its timestamp, and reads what the callback left in the shared
 * _pendingOutput and _pendingStatus fields. The callback converts length-prefixed NAL units and
 * puts parameter sets ahead of key frames. DisposeEncoder tears down the session and frees the
 * handles, and CPU frame input is rejected.
 */
using System.Runtime.InteropServices;
using System.Buffers.Binary;
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using CyreMex.Avalonia.Services.VideoEncoding;

namespace CyreMex.Avalonia.Services.macOS;

/// <summary>
/// Native Apple VideoToolbox encoder with CVPixelBuffer zero-copy input.
/// Provides GPU-accelerated H.264/H.265 encoding on macOS via direct P/Invoke
/// to VideoToolbox.framework, bypassing the FFmpeg CLI process overhead.
/// </summary>
internal sealed class MacOSVideoToolboxEncoder : VideoEncoderBase, IGpuVideoEncoder
{
    /// <summary>
    /// Session handle owned by this instance; zero means there is no session, and it is released in
    /// DisposeEncoder or on a failed initialization.
    /// </summary>
    nint _session;
    /// <summary>
    /// Set only by InitializeGpuCVPixelBufferAsync and cleared on dispose; EncodeGpuFrameAsync
    /// drops frames while it is false.
    /// </summary>
    bool _gpuEncodingActive;
    /// <summary>
    /// Set by ForceKeyFrame and cleared by the next EncodeGpuFrameAsync, which attaches a
    /// force-key-frame dictionary to that one frame; volatile makes the write visible across
    /// threads.
    /// </summary>
    volatile bool _forceKeyFrame;
    /// <summary>
    /// Incremented before use, so the first frame gets presentation time 1/fps, for example 1/30 s
    /// at 30 fps.
    /// </summary>
    long _frameIndex;

    /// <summary>
    /// Written by HandleEncodedOutput and read by EncodeGpuFrameAsync, which nulls it before each
    /// submit so an earlier frame is never returned twice.
    /// </summary>
    EncodedVideoFrame? _pendingOutput;
    /// <summary>
    /// Last status reported by the callback; reset to 0 before each submit, so a nonzero value
    /// means the callback ran for this frame and failed.
    /// </summary>
    int _pendingStatus;

    /// <summary>
    /// Delegate and handles stay allocated for the session's lifetime and are released together in
    /// CleanupHandles.
    /// </summary>
    VideoToolboxInterop.VTCompressionOutputCallback? _callbackDelegate;
    GCHandle _callbackDelegateHandle;
    GCHandle _selfHandle;

    public MacOSVideoToolboxEncoder(ILogger<MacOSVideoToolboxEncoder>? logger = null)
        : base(logger)
    {
    }

    public override string Name => "VideoToolbox-GPU";

    public override string Description => "Native Apple VideoToolbox with CVPixelBuffer zero-copy input";

    public override bool IsHardwareAccelerated => true;

    public override IReadOnlyList<VideoCodec> SupportedCodecs => new[]
    {
        VideoCodec.H264,
        VideoCodec.H265
    };

    public bool IsGpuEncodingActive => _gpuEncodingActive;

    protected override string? GetHardwareDevice() => "Apple VideoToolbox (native)";

    protected override Task<bool> InitializeEncoderAsync(VideoEncoderSettings settings)
    {
        VideoToolboxInterop.EnsureInitialized();

        // An unsupported codec throws here, before any handle is allocated, so there is nothing to
        // clean up.
        uint codecType = settings.Codec switch
        {
            VideoCodec.H264 => VideoToolboxInterop.kCMVideoCodecType_H264,
            VideoCodec.H265 => VideoToolboxInterop.kCMVideoCodecType_HEVC,
            _ => throw new NotSupportedException($"Codec {settings.Codec} not supported by VideoToolbox")
        };

        // Pin `this` as GCHandle for the C callback
        _selfHandle = GCHandle.Alloc(this);

        // Pin the delegate to prevent GC collection
        _callbackDelegate = OnCompressionOutput;
        // Keeps the delegate reachable so the function pointer handed to native code stays valid
        // while the session exists.
        _callbackDelegateHandle = GCHandle.Alloc(_callbackDelegate);

        // Zero pointers leave the allocators, encoder specification and source buffer attributes
        // at their defaults; the self handle becomes the context pointer that OnCompressionOutput
        // turns back into this instance.
        int status = VideoToolboxInterop.VTCompressionSessionCreate(
            IntPtr.Zero, // allocator (default)
            settings.Width,
            settings.Height,
            codecType,
            IntPtr.Zero, // encoderSpecification
            IntPtr.Zero, // sourceImageBufferAttributes
            IntPtr.Zero, // compressedDataAllocator
            _callbackDelegate,
            GCHandle.ToIntPtr(_selfHandle),
            out _session);

        // Both the status and the returned handle are checked; no session exists here, so only the
        // GCHandles need freeing.
        if (status != VideoToolboxInterop.kVTSuccess || _session == IntPtr.Zero)
        {
            _logger?.LogError("VTCompressionSessionCreate failed with status {Status}", status);
            CleanupHandles();
            return Task.FromResult(false);
        }

        // Properties must be set before PrepareToEncodeFrames; the status of each individual
        // property set is not checked.
        SetSessionProperties(settings);

        status = VideoToolboxInterop.VTCompressionSessionPrepareToEncodeFrames(_session);
        if (status != VideoToolboxInterop.kVTSuccess)
        {
            _logger?.LogError("VTCompressionSessionPrepareToEncodeFrames failed with status {Status}", status);
            // The session is invalidated, released and zeroed so that a later DisposeEncoder does
            // not release it a second time.
            VideoToolboxInterop.VTCompressionSessionInvalidate(_session);
            ObjCInterop.CFRelease(_session);
            _session = IntPtr.Zero;
            CleanupHandles();
            return Task.FromResult(false);
        }

        _logger?.LogInformation(
            "VideoToolbox native encoder initialized: {Width}x{Height} {Codec}",
            settings.Width, settings.Height, settings.Codec);

        return Task.FromResult(true);
    }

    /// <summary>
    /// Real-time mode with frame reordering off keeps each output tied to the frame just submitted,
    /// while temporal compression still allows predicted frames.
    /// </summary>
    void SetSessionProperties(VideoEncoderSettings settings)
    {
        SetBooleanProperty(VideoToolboxInterop.kVTCompressionPropertyKey_RealTime, true);
        SetBooleanProperty(VideoToolboxInterop.kVTCompressionPropertyKey_AllowFrameReordering, false);
        SetBooleanProperty(VideoToolboxInterop.kVTCompressionPropertyKey_AllowTemporalCompression, true);

        // A bitrate of zero or less leaves the encoder default; the CFNumber is released after the
        // set because the session keeps its own reference.
        if (settings.Bitrate > 0)
        {
            IntPtr bitrateRef = VideoToolboxInterop.CreateCFNumberInt32(settings.Bitrate);
            if (bitrateRef != IntPtr.Zero)
            {
                VideoToolboxInterop.VTSessionSetProperty(_session,
                    VideoToolboxInterop.kVTCompressionPropertyKey_AverageBitRate, bitrateRef);
                ObjCInterop.CFRelease(bitrateRef);
            }
        }

        // KeyFrameInterval counts frames; zero or less leaves the encoder default.
        if (settings.KeyFrameInterval > 0)
        {
            IntPtr gopRef = VideoToolboxInterop.CreateCFNumberInt32(settings.KeyFrameInterval);
            if (gopRef != IntPtr.Zero)
            {
                VideoToolboxInterop.VTSessionSetProperty(_session,
                    VideoToolboxInterop.kVTCompressionPropertyKey_MaxKeyFrameInterval, gopRef);
                ObjCInterop.CFRelease(gopRef);
            }
        }

        // Main profile with automatic level; any other codec leaves the profile property unset.
        IntPtr profileLevel = settings.Codec switch
        {
            VideoCodec.H264 => VideoToolboxInterop.kVTProfileLevel_H264_Main_AutoLevel,
            VideoCodec.H265 => VideoToolboxInterop.kVTProfileLevel_HEVC_Main_AutoLevel,
            _ => IntPtr.Zero
        };

        if (profileLevel != IntPtr.Zero)
        {
            VideoToolboxInterop.VTSessionSetProperty(_session,
                VideoToolboxInterop.kVTCompressionPropertyKey_ProfileLevel, profileLevel);
        }
    }

    void SetBooleanProperty(IntPtr key, bool value)
    {
        // Skips the set when the key or the boolean constant is zero, for example when a symbol
        // could not be resolved.
        if (key == IntPtr.Zero) return;
        IntPtr val = value ? VideoToolboxInterop.kCFBooleanTrue : VideoToolboxInterop.kCFBooleanFalse;
        if (val != IntPtr.Zero)
            VideoToolboxInterop.VTSessionSetProperty(_session, key, val);
    }

    // --- IGpuVideoEncoder implementation ---

    public Task<bool> InitializeGpuAsync(VideoEncoderSettings settings, IntPtr d3d11Device)
    {
        // D3D11 device pointer is Windows-only; not applicable on macOS
        return Task.FromResult(false);
    }

    public Task<bool> InitializeGpuDmaBufAsync(VideoEncoderSettings settings, string renderNodePath)
    {
        // DMA-BUF is Linux-only; not applicable on macOS
        return Task.FromResult(false);
    }

    /// <summary>
    /// Needs a live session and an initialized base encoder; it only raises the flag and does no
    /// further setup.
    /// </summary>
    public Task<bool> InitializeGpuCVPixelBufferAsync(VideoEncoderSettings settings)
    {
        if (_session == IntPtr.Zero || !IsInitialized)
            return Task.FromResult(false);

        _gpuEncodingActive = true;
        _logger?.LogInformation("CVPixelBuffer GPU zero-copy path activated for VideoToolbox");
        return Task.FromResult(true);
    }

    public Task<EncodedVideoFrame?> EncodeGpuFrameAsync(GpuCaptureFrame gpuFrame)
    {
        if (_session == IntPtr.Zero || !_gpuEncodingActive)
        {
            // The finally block below does not cover this early return, so the frame is released
            // here.
            gpuFrame.Release();
            RecordFrameDropped();
            return Task.FromResult<EncodedVideoFrame?>(null);
        }

        var stopwatch = Stopwatch.StartNew();

        try
        {
            // Interlocked gives each call a distinct index; index 90 at 30 fps yields a timestamp
            // of 3 s.
            long timevalue = Interlocked.Increment(ref _frameIndex);
            // Falls back to 30 fps when there are no current settings.
            int fps = CurrentSettings?.FrameRate ?? 30;

            var presentationTimeStamp = ObjCInterop.CMTime.Make(timevalue, fps);
            var duration = ObjCInterop.CMTime.Make(1, fps);

            // Build frame properties dictionary (for force key frame if needed)
            IntPtr frameProperties = IntPtr.Zero;
            if (_forceKeyFrame)
            {
                // Cleared before the dictionary is built, so one request affects only one frame.
                _forceKeyFrame = false;
                frameProperties = VideoToolboxInterop.CreateForceKeyFrameDictionary();
            }

            // Reset pending output before encoding
            _pendingOutput = null;
            // Clearing both fields lets the checks below tell whether the callback ran during this
            // encode.
            _pendingStatus = 0;

            int status = VideoToolboxInterop.VTCompressionSessionEncodeFrame(
                _session,
                gpuFrame.CVPixelBufferPtr,
                presentationTimeStamp,
                duration,
                frameProperties,
                IntPtr.Zero,
                out _);

            // Release frame properties dictionary
            if (frameProperties != IntPtr.Zero)
                ObjCInterop.CFRelease(frameProperties);

            // The properties dictionary is already released; the frame counts as dropped and the
            // finally block releases it.
            if (status != VideoToolboxInterop.kVTSuccess)
            {
                _logger?.LogWarning("VTCompressionSessionEncodeFrame failed with status {Status}", status);
                RecordFrameDropped();
                return Task.FromResult<EncodedVideoFrame?>(null);
            }

            // Force-complete the frame so the callback fires synchronously.
            // Without this, frames are fed into VideoToolbox's internal queue but
            // the callback may fire asynchronously, causing the frame to be lost
            // or delivered out of sync with capture.
            if (_pendingOutput == null && _pendingStatus == 0)
                VideoToolboxInterop.VTCompressionSessionCompleteFrames(_session, presentationTimeStamp);

            if (_pendingOutput != null)
            {
                stopwatch.Stop();
                // Elapsed time covers the submit, the forced completion and the callback's
                // conversion work.
                RecordFrameEncoded(_pendingOutput.Data.Length, stopwatch.ElapsedMilliseconds);
                return Task.FromResult<EncodedVideoFrame?>(_pendingOutput);
            }

            // Frame was queued but output callback hasn't fired asynchronously yet
            RecordFrameDropped();
            return Task.FromResult<EncodedVideoFrame?>(null);
        }
        catch (Exception ex)
        {
            // Exceptions are turned into a dropped frame with a null result instead of propagating
            // to the caller.
            _logger?.LogError(ex, "Error encoding GPU frame via VideoToolbox");
            RecordFrameDropped();
            return Task.FromResult<EncodedVideoFrame?>(null);
        }
        finally
        {
            // Runs on every path past the early guard, including success and exceptions.
            gpuFrame.Release();
        }
    }

    // --- VideoEncoderBase abstract implementation ---

    protected override Task<EncodedVideoFrame?> EncodeFrameInternalAsync(RawVideoFrame frame, bool forceKeyFrame)
    {
        // CPU frames always yield null and log a warning on each call.
        _logger?.LogWarning("VideoToolbox-GPU encoder does not support CPU frame input; use ffmpeg-videotoolbox fallback");
        return Task.FromResult<EncodedVideoFrame?>(null);
    }

    /// <summary>
    /// Declared with new, so the flag is set only when this method is called through this type; a
    /// call through a base-typed reference runs only the base method.
    /// </summary>
    public new void ForceKeyFrame()
    {
        _forceKeyFrame = true;
        base.ForceKeyFrame();
    }

    // --- Compression output callback ---

    static void OnCompressionOutput(
        IntPtr outputCallbackRefCon,
        IntPtr sourceFrameRefCon,
        int status,
        uint infoFlags,
        IntPtr sampleBuffer)
    {
        if (outputCallbackRefCon == IntPtr.Zero) return;

        MacOSVideoToolboxEncoder? self;
        try
        {
            // The as cast gives null for any other target type, and the null-conditional call
            // below skips it.
            self = GCHandle.FromIntPtr(outputCallbackRefCon).Target as MacOSVideoToolboxEncoder;
        }
        catch
        {
            return; // GCHandle may have been freed
        }

        self?.HandleEncodedOutput(status, infoFlags, sampleBuffer);
    }

    void HandleEncodedOutput(int status, uint infoFlags, IntPtr sampleBuffer)
    {
        // The status is recorded first so EncodeGpuFrameAsync sees a failure even though no output
        // is produced.
        _pendingStatus = status;

        if (status != VideoToolboxInterop.kVTSuccess)
        {
            _logger?.LogWarning("VideoToolbox output callback reported error status {Status}", status);
            return;
        }

        // A successful callback without a sample buffer leaves _pendingOutput null, so the encode
        // counts the frame as dropped.
        if (sampleBuffer == IntPtr.Zero) return;

        try
        {
            if (!VideoToolboxInterop.CMSampleBufferDataIsReady(sampleBuffer))
                return;

            // Get format description (for parameter sets) and data buffer
            IntPtr formatDesc = VideoToolboxInterop.CMSampleBufferGetFormatDescription(sampleBuffer);
            IntPtr dataBuffer = VideoToolboxInterop.CMSampleBufferGetDataBuffer(sampleBuffer);
            if (dataBuffer == IntPtr.Zero) return;

            // Reads the data pointer and total length starting at offset 0; the length at that
            // offset is discarded.
            int err = VideoToolboxInterop.CMBlockBufferGetDataPointer(
                dataBuffer, 0, out nuint _, out nuint length, out nint dataPointer);
            var totalLength = (uint)length;

            if (err != 0 || dataPointer == IntPtr.Zero || totalLength == 0)
                return;

            // Key frames are detected from the NAL unit types themselves, not from infoFlags.
            bool isKeyFrame = IsKeyFrame(dataPointer, totalLength);

            // For key frames, prepend SPS/PPS (H.265: VPS/SPS/PPS) from the format description
            // so mpegts muxer can dump valid headers
            byte[] annexBData;
            // Parameter sets are added only to key frames, and only when a format description is
            // present.
            if (isKeyFrame && formatDesc != IntPtr.Zero)
            {
                annexBData = ConvertAvccToAnnexBWithParameterSets(dataPointer, totalLength, formatDesc);
            }
            else
            {
                annexBData = ConvertAvccToAnnexB(dataPointer, totalLength);
            }

            // Timestamps are left at zero; the codec falls back to H.264 when there are no
            // settings.
            _pendingOutput = new EncodedVideoFrame
            {
                Data = annexBData,
                IsKeyFrame = isKeyFrame,
                Codec = CurrentSettings?.Codec ?? VideoCodec.H264,
                TimestampUs = 0,
                DurationUs = 0
            };
        }
        catch (Exception ex)
        {
            // A conversion failure leaves _pendingOutput null, so the caller counts a dropped
            // frame.
            _logger?.LogError(ex, "Error processing VideoToolbox encoded output");
        }
    }

    /// <summary>
    /// Check if any NAL unit in the AVCC-encoded data is an IDR frame.
    /// </summary>
    unsafe bool IsKeyFrame(nint avccData, uint length)
    {
        // Fewer than 5 bytes cannot hold a 4-byte length and a header byte.
        if (length < 5) return false;
        byte* ptr = (byte*)avccData;
        uint offset = 0;

        // Lengths are not checked against the buffer; an oversized length pushes offset past the
        // end and ends the loop.
        while (offset + 4 < length)
        {
            uint nalSize = BinaryPrimitives.ReadUInt32BigEndian(
                new ReadOnlySpan<byte>(ptr + offset, 4));
            offset += 4;
            if (offset >= length) break;

            byte nalHeader = *(ptr + offset);
            byte nalType;

            if (CurrentSettings?.Codec == VideoCodec.H265)
            {
                // H.265: NAL type is bits [9:14] of 2-byte header
                nalType = (byte)((nalHeader >> 1) & 0x3F);
                if (nalType >= 16 && nalType <= 23) // IRAP range (BLA_W_LP .. RSV_IRAP_VCL23)
                    return true;
            }
            else
            {
                nalType = (byte)(nalHeader & 0x1F);
                if (nalType == 5) // IDR slice
                    return true;
            }

            offset += nalSize;
        }
        return false;
    }

    /// <summary>
    /// Convert AVCC (4-byte length prefix) to Annex B (0x00000001 start code) format.
    /// </summary>
    static unsafe byte[] ConvertAvccToAnnexB(nint avccData, uint length)
    {
        var output = new byte[(int)length];
        int pos = 0;
        byte* src = (byte*)avccData;
        uint offset = 0;

        while (offset + 4 <= length)
        {
            uint nalSize = BinaryPrimitives.ReadUInt32BigEndian(
                new ReadOnlySpan<byte>(src + offset, 4));
            offset += 4;

            // A zero or truncated length stops conversion; units already copied are kept and the
            // rest is dropped.
            if (nalSize == 0 || offset + nalSize > length) break;

            output[pos++] = 0;
            output[pos++] = 0;
            output[pos++] = 0;
            output[pos++] = 1;

            new ReadOnlySpan<byte>(src + offset, (int)nalSize).CopyTo(output.AsSpan(pos));
            pos += (int)nalSize;
            offset += nalSize;
        }

        // Trims the unused tail left when conversion stopped early.
        if (pos < output.Length)
            Array.Resize(ref output, pos);

        return output;
    }

    /// <summary>
    /// Prepend VPS (H.265 only), SPS and PPS parameter sets from format description before Annex B
    /// data. Required for mpegts muxer to dump valid codec headers.
    /// </summary>
    byte[] ConvertAvccToAnnexBWithParameterSets(nint avccData, uint length, nint formatDesc)
    {
        // Index 0 is the SPS and index 1 the PPS in the H.264 format description, and H.265 has
        // VPS, SPS and PPS at 0, 1 and 2; any may come back null, and whatever is present is
        // placed ahead of the frame data.
        bool hevc = CurrentSettings?.Codec == VideoCodec.H265;
        byte[]? vps = hevc ? ExtractParameterSet(formatDesc, 0) : null;
        byte[]? sps = ExtractParameterSet(formatDesc, hevc ? 1u : 0u);
        byte[]? pps = ExtractParameterSet(formatDesc, hevc ? 2u : 1u);
        // Frame data is converted separately and copied after the parameter sets.
        byte[] frameData = ConvertAvccToAnnexB(avccData, length);

        // With no parameter sets available, the key frame is returned exactly as the plain
        // conversion produced it.
        if (vps == null && sps == null && pps == null)
            return frameData;

        // Each set costs a 4-byte start code plus its bytes, so a 20-byte SPS and a 4-byte PPS
        // reserve 24 + 8 = 32 bytes ahead of the frame.
        int paramSetSize = 0;
        if (vps != null) paramSetSize += 4 + vps.Length;
        if (sps != null) paramSetSize += 4 + sps.Length;
        if (pps != null) paramSetSize += 4 + pps.Length;

        var result = new byte[paramSetSize + frameData.Length];
        int pos = 0;

        if (vps != null)
        {
            result[pos++] = 0; result[pos++] = 0; result[pos++] = 0; result[pos++] = 1;
            vps.CopyTo(result, pos);
            pos += vps.Length;
        }
        if (sps != null)
        {
            result[pos++] = 0; result[pos++] = 0; result[pos++] = 0; result[pos++] = 1;
            sps.CopyTo(result, pos);
            pos += sps.Length;
        }
        if (pps != null)
        {
            result[pos++] = 0; result[pos++] = 0; result[pos++] = 0; result[pos++] = 1;
            pps.CopyTo(result, pos);
            pos += pps.Length;
        }
        frameData.CopyTo(result, pos);

        return result;
    }

    /// <summary>
    /// Picks the HEVC or H.264 getter from the current codec and copies the bytes into a managed
    /// array, so the result does not depend on native memory after the callback returns.
    /// </summary>
    byte[]? ExtractParameterSet(nint formatDesc, uint index)
    {
        nint paramSetPtr;
        nuint paramSetSize;
        int err = CurrentSettings?.Codec == VideoCodec.H265
            ? VideoToolboxInterop.CMVideoFormatDescriptionGetHEVCParameterSetAtIndex(
                formatDesc, index, out paramSetPtr, out paramSetSize, out _, out _)
            : VideoToolboxInterop.CMVideoFormatDescriptionGetH264ParameterSetAtIndex(
                formatDesc, index, out paramSetPtr, out paramSetSize, out _, out _);

        // An error, a null pointer or a zero size gives null, and the caller then leaves that set
        // out.
        if (err != 0 || paramSetPtr == IntPtr.Zero || paramSetSize == 0)
            return null;

        var data = new byte[(int)paramSetSize];
        Marshal.Copy(paramSetPtr, data, 0, (int)paramSetSize);
        return data;
    }

    /// <summary>
    /// The session is invalidated before it is released, and the field is zeroed even if teardown
    /// throws.
    /// </summary>
    protected override void DisposeEncoder()
    {
        if (_session != IntPtr.Zero)
        {
            try
            {
                VideoToolboxInterop.VTCompressionSessionInvalidate(_session);
                ObjCInterop.CFRelease(_session);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error disposing VideoToolbox session");
            }
            _session = IntPtr.Zero;
        }

        _gpuEncodingActive = false;
        // Handles are freed only after the session is torn down, because the session's callback
        // relies on them.
        CleanupHandles();
    }

    /// <summary>
    /// Called from both initialization failure paths and from DisposeEncoder; the IsAllocated
    /// checks skip handles that are already freed, so repeated calls do nothing extra.
    /// </summary>
    void CleanupHandles()
    {
        if (_callbackDelegateHandle.IsAllocated)
            _callbackDelegateHandle.Free();

        if (_selfHandle.IsAllocated)
            _selfHandle.Free();

        _callbackDelegate = null;
    }
}
