using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;

namespace CyreMex.Avalonia.Services.VideoEncoding.Encoders.MediaFoundation;

/// <summary>
/// Windows Media Foundation H.264 encoder.
/// Provides hardware-accelerated encoding via GPU vendor encoders
/// (NVENC, QuickSync, AMF) exposed through MFT.
/// </summary>
[SupportedOSPlatform("windows")]
public class MediaFoundationEncoder : VideoEncoderBase, IGpuVideoEncoder
{
    private static bool _mfInitialized;
    private static readonly object _initLock = new();

    private IMFTransform? _transform;
    private IMFMediaType? _inputType;
    private IMFMediaType? _outputType;
    private long _frameTimestamp;
    private long _frameDuration;
    private bool _isHardwareAccelerated;
    private string? _hardwareDeviceName;
    private uint _outputBufferSize;
    // Set when the MFT allocates its own output samples, as hardware encoders do.
    private bool _mftProvidesSamples;
    // Set when the encoder took IYUV (planar I420) input after refusing NV12.
    private bool _iyuvInput;

    // An asynchronous (hardware) MFT's event generator, and the METransformNeedInput and
    // METransformHaveOutput events it has sent that no ProcessInput / ProcessOutput has answered.
    private IMFMediaEventGenerator? _asyncEvents;
    private int _asyncNeedInput;
    private int _asyncHaveOutput;

    // Reusable buffer for I420 → NV12 conversion to avoid per-frame allocations
    private byte[]? _nv12ConversionBuffer;

    // GPU zero-copy encoding state
    private IMFDXGIDeviceManager? _dxgiDeviceManager;
    private uint _dxgiResetToken;
    private nint _gpuD3D11Device;
    private nint _gpuD3D11Context;
    private nint[] _encoderTextures = Array.Empty<nint>();
    private int _currentTextureIndex;
    private bool _gpuEncodingActive;
    private const int RingBufferSize = 3;

    // D3D11 Video Processor for GPU-side scaling
    private nint _videoDevice;
    private nint _videoContext;
    private nint _videoProcessor;
    private nint _videoProcessorEnum;
    private nint _scaledTexture;
    private nint _scaledOutputView;
    private bool _gpuScalingActive;

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void GetImmediateContextDelegate(nint self, out nint ppImmediateContext);

    [StructLayout(LayoutKind.Sequential)]
    private struct D3D11_TEXTURE2D_DESC
    {
        public uint Width, Height, MipLevels, ArraySize;
        public uint Format;
        public DXGI_SAMPLE_DESC SampleDesc;
        public uint Usage, BindFlags, CPUAccessFlags, MiscFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DXGI_SAMPLE_DESC
    {
        public uint Count, Quality;
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CreateTexture2DDelegate(
        nint self,
        ref D3D11_TEXTURE2D_DESC pDesc,
        nint pInitialData,
        out nint ppTexture2D);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void CopyResourceDelegate(nint self, nint pDstResource, nint pSrcResource);

    public MediaFoundationEncoder(ILogger<MediaFoundationEncoder>? logger = null)
        : base(logger)
    {
        EnsureMFInitialized();
    }

    public override string Name => "MediaFoundation";

    public override string Description =>
        _isHardwareAccelerated
            ? $"Windows Media Foundation H.264 (Hardware: {_hardwareDeviceName ?? "GPU"})"
            : "Windows Media Foundation H.264 (Software)";

    public override bool IsHardwareAccelerated => _isHardwareAccelerated;

    public override VideoPixelFormat PreferredInputFormat => _iyuvInput ? VideoPixelFormat.I420 : VideoPixelFormat.NV12;

    /// <summary>
    /// H.264 is the only codec this encoder offers.
    /// </summary>
    public override IReadOnlyList<VideoCodec> SupportedCodecs => new[] { VideoCodec.H264 };

    protected override string? GetHardwareDevice()
    {
        return _hardwareDeviceName;
    }

    /// <summary>
    /// Log a diagnostic message at trace level.
    /// </summary>
    private void DiagLog(string msg)
    {
        _logger?.LogTrace("{Message}", msg);
    }

    private void EnsureMFInitialized()
    {
        // The lock makes sure MFStartup runs only once for the whole process, however many
        // encoders are built. There is no matching MFShutdown.
        lock (_initLock)
        {
            if (!_mfInitialized)
            {
                _logger?.LogDebug("[MediaFoundation] Initializing Media Foundation...");
                int hr = MFInterop.MFStartup(0x00020070, 0); // MF_VERSION, MFSTARTUP_FULL
                if (hr != 0)
                {
                    _logger?.LogDebug("[MediaFoundation] MFStartup failed with HRESULT: 0x{HR:X8}", hr);
                    throw new InvalidOperationException($"Failed to initialize Media Foundation: 0x{hr:X8}");
                }
                _logger?.LogDebug("[MediaFoundation] Media Foundation initialized successfully");
                _mfInitialized = true;
            }
        }
    }

    protected override async Task<bool> InitializeEncoderAsync(VideoEncoderSettings settings)
    {
        return await Task.Run(() =>
        {
            try
            {
                _logger?.LogDebug("[MediaFoundation] InitializeEncoderAsync starting: {Width}x{Height}@{FrameRate}fps, HW={HWEnabled}",
                    settings.Width, settings.Height, settings.FrameRate, settings.HardwareAcceleration.Enabled);

                // Find best H.264 encoder
                _logger?.LogDebug("[MediaFoundation] Finding best H.264 encoder...");
                // Passing false enumerates with SortAndFilter only. True adds the Hardware flag,
                // with a software retry if nothing matches.
                _transform = FindBestH264Encoder(settings.HardwareAcceleration.Enabled);
                if (_transform == null)
                {
                    _logger?.LogDebug("[MediaFoundation] ERROR: No H.264 encoder found");
                    _logger?.LogError("No H.264 encoder found");
                    return false;
                }
                _logger?.LogDebug("[MediaFoundation] H.264 encoder found successfully");

                // A hardware MFT is asynchronous: it stays locked until MF_TRANSFORM_ASYNC_UNLOCK is
                // set, and then takes input and gives output only in answer to its events.
                _asyncEvents = null;
                _asyncNeedInput = _asyncHaveOutput = 0;
                if (_transform.GetAttributes(out var asyncAttrs) == 0
                    && asyncAttrs.GetUINT32(MFInterop.MF_TRANSFORM_ASYNC, out var isAsync) == 0 && isAsync != 0)
                {
                    asyncAttrs.SetUINT32(MFInterop.MF_TRANSFORM_ASYNC_UNLOCK, 1);
                    _asyncEvents = (IMFMediaEventGenerator)_transform;
                }

                // Configure low-latency mode for real-time streaming
                try
                {
                    // Low latency is set on the transform attributes before any media type. If it
                    // fails, the encoder still starts without it.
                    if (_transform.GetAttributes(out var attrs) == 0)
                    {
                        attrs.SetUINT32(MFInterop.MF_LOW_LATENCY, 1);
                        _logger?.LogDebug("[MediaFoundation] Low-latency mode enabled");
                    }
                }
                catch (Exception ex)
                {
                    _logger?.LogDebug("[MediaFoundation] Could not enable low-latency mode: {Message}", ex.Message);
                }

                // Configure GOP size (keyframe interval) via ICodecAPI after creating the MFT
                ConfigureGopSize(settings.KeyFrameInterval);

                // Configure output type FIRST (encoder outputs H.264)
                _logger?.LogDebug("[MediaFoundation] Configuring output type (H.264)...");
                ConfigureOutputType(settings);
                _logger?.LogDebug("[MediaFoundation] Output type configured");

                // Configure input type (NV12 or I420)
                _logger?.LogDebug("[MediaFoundation] Configuring input type (NV12/I420)...");
                ConfigureInputType(settings);
                _logger?.LogDebug("[MediaFoundation] Input type configured");

                // The duration is in 100 ns units and uses integer division. At 30 fps that is
                // 10,000,000 / 30 = 333,333, so timestamps fall about 1 unit short every 3 frames.
                // A FrameRate of 0 throws here and init returns false.
                _frameDuration = 10000000 / settings.FrameRate; // 100ns units
                _frameTimestamp = 0;

                // Pre-allocate output buffer
                _logger?.LogDebug("[MediaFoundation] Getting output stream info...");
                int hr = _transform.GetOutputStreamInfo(0, out var outputInfo);
                if (hr != 0)
                {
                    _logger?.LogDebug("[MediaFoundation] GetOutputStreamInfo failed: 0x{HR:X8}", hr);
                }
                // If the encoder reports no size, this falls back to width * height * 2 bytes, for
                // example 1280x720 -> 1,843,200. The value sizes the buffer of each output sample
                // in GetOutputSample.
                _outputBufferSize = outputInfo.cbSize > 0 ? outputInfo.cbSize : (uint)(settings.Width * settings.Height * 2);
                // MFT_OUTPUT_STREAM_PROVIDES_SAMPLES (0x100) or CAN_PROVIDE_SAMPLES (0x200).
                _mftProvidesSamples = (outputInfo.dwFlags & 0x300) != 0;
                _logger?.LogDebug("[MediaFoundation] Output buffer size: {BufferSize}", _outputBufferSize);

                // Send BEGIN_STREAMING message to start the encoder
                _logger?.LogDebug("[MediaFoundation] Sending BEGIN_STREAMING message...");
                // BEGIN_STREAMING and START_OF_STREAM are sent only after both media types are
                // set. A failure makes init return false so the caller can pick another encoder.
                hr = _transform.ProcessMessage(MFT_MESSAGE_TYPE.NOTIFY_BEGIN_STREAMING, nint.Zero);
                if (hr != 0)
                {
                    DiagLog($"BEGIN_STREAMING failed: 0x{hr:X8} — encoder is broken, returning false to trigger fallback");
                    _logger?.LogError("MediaFoundation BEGIN_STREAMING failed: 0x{HR:X8}", hr);
                    return false;
                }

                // Send START_OF_STREAM message
                _logger?.LogDebug("[MediaFoundation] Sending START_OF_STREAM message...");
                hr = _transform.ProcessMessage(MFT_MESSAGE_TYPE.NOTIFY_START_OF_STREAM, nint.Zero);
                if (hr != 0)
                {
                    DiagLog($"START_OF_STREAM failed: 0x{hr:X8} — encoder is broken, returning false to trigger fallback");
                    _logger?.LogError("MediaFoundation START_OF_STREAM failed: 0x{HR:X8}", hr);
                    return false;
                }

                _logger?.LogDebug("[MediaFoundation] Encoder initialized successfully: HW={IsHW}, Device={Device}",
                    _isHardwareAccelerated, _hardwareDeviceName ?? "N/A");
                _logger?.LogInformation("MediaFoundation encoder initialized: {Width}x{Height}@{FrameRate}fps, HW={IsHW}, Device={Device}",
                    settings.Width, settings.Height, settings.FrameRate, _isHardwareAccelerated, _hardwareDeviceName ?? "N/A");

                return true;
            }
            catch (Exception ex)
            {
                _logger?.LogDebug(ex, "[MediaFoundation] Error in InitializeEncoderAsync");
                _logger?.LogError(ex, "Failed to initialize MediaFoundation encoder");
                return false;
            }
        });
    }

    private IMFTransform? FindBestH264Encoder(bool preferHardware)
    {
        var category = MFInterop.MFT_CATEGORY_VIDEO_ENCODER;
        var flags = MFInterop.MFT_ENUM_FLAG.SortAndFilter;

        if (preferHardware)
        {
            flags |= MFInterop.MFT_ENUM_FLAG.Hardware;
        }

        // Create a GCHandle for the output type
        var outputType = new MFInterop.MFT_REGISTER_TYPE_INFO
        {
            guidMajorType = MFInterop.MFMediaType_Video,
            guidSubtype = MFInterop.MFVideoFormat_H264
        };
        // MFTEnumEx reads the struct through a raw pointer, so the struct is pinned to keep the GC
        // from moving it during the call. The handle is freed right after.
        var outputTypeHandle = GCHandle.Alloc(outputType, GCHandleType.Pinned);
        var outputTypePtr = outputTypeHandle.AddrOfPinnedObject();

        _logger?.LogDebug("[MediaFoundation] MFTEnumEx: preferHardware={PreferHW}, flags={Flags}, filtering for H.264",
            preferHardware, flags);

        int hr;
        nint activatesPtr;
        uint count;

        try
        {
            // Use MFTEnumEx with output type filter for H.264 encoders
            hr = MFInterop.MFTEnumEx(
                category,
                flags,
                nint.Zero,  // No input type filter - we want specific hardware encoder
                outputTypePtr,  // Filter for H.264 output
                out activatesPtr,
                out count);
        }
        finally
        {
            outputTypeHandle.Free();
        }

        _logger?.LogDebug("[MediaFoundation] MFTEnumEx result: hr=0x{HR:X8}, count={Count}", hr, count);

        if (hr != 0 || count == 0)
        {
            _logger?.LogDebug("[MediaFoundation] No hardware H.264 encoders found, trying software...");
            // Fallback to software encoder
            _logger?.LogWarning("No hardware encoders found, trying software");
            // SyncMFT without Hardware restricts the retry to synchronous software encoders. Those
            // work with the ProcessInput/ProcessOutput pattern used below.
            flags = MFInterop.MFT_ENUM_FLAG.SyncMFT | MFInterop.MFT_ENUM_FLAG.SortAndFilter;
            // This pins again, because the first handle was already freed in the finally above.
            outputTypeHandle = GCHandle.Alloc(outputType, GCHandleType.Pinned);
            outputTypePtr = outputTypeHandle.AddrOfPinnedObject();
            try
            {
                hr = MFInterop.MFTEnumEx(category, flags, nint.Zero, outputTypePtr, out activatesPtr, out count);
            }
            finally
            {
                outputTypeHandle.Free();
            }
            _logger?.LogDebug("[MediaFoundation] Software MFTEnumEx result: hr=0x{HR:X8}, count={Count}", hr, count);

            if (hr != 0 || count == 0)
            {
                _logger?.LogDebug("[MediaFoundation] ERROR: No H.264 encoders found at all");
                return null;
            }
        }

        try
        {
            _logger?.LogDebug("[MediaFoundation] Getting first encoder from array...");
            // Get the first activator
            // Only the first activator is used. SortAndFilter puts the preferred encoder first, so
            // the order of the array decides which encoder is picked.
            var firstActivatePtr = Marshal.ReadIntPtr(activatesPtr);
            var activate = (IMFActivate?)Marshal.GetObjectForIUnknown(firstActivatePtr);

            // Get friendly name for diagnostics
            try
            {
                activate.GetAllocatedString(
                    new Guid("314ffbae-5b41-4c95-9c19-4e7d586face3"), // MFT_FRIENDLY_NAME_Attribute
                    out var friendlyName,
                    out var _);
                _hardwareDeviceName = friendlyName;
                _logger?.LogDebug("[MediaFoundation] Encoder friendly name: {FriendlyName}", friendlyName);
                _logger?.LogInformation("Using encoder: {FriendlyName}", friendlyName);
            }
            catch (Exception ex)
            {
                _logger?.LogDebug("[MediaFoundation] Could not get friendly name: {Message}", ex.Message);
            }

            // This reflects the flags of the enumeration that produced the activators. After the
            // software retry the Hardware flag is gone, so the encoder reports itself as software.
            _isHardwareAccelerated = flags.HasFlag(MFInterop.MFT_ENUM_FLAG.Hardware);
            _logger?.LogDebug("[MediaFoundation] Is hardware accelerated: {IsHW}", _isHardwareAccelerated);

            _logger?.LogDebug("[MediaFoundation] Activating transform...");
            var iid = typeof(IMFTransform).GUID;
            activate.ActivateObject(iid, out var transformPtr);
            var transform = (IMFTransform)transformPtr;
            _logger?.LogDebug("[MediaFoundation] Transform activated successfully");

            // Release the rest of the activates
            for (uint i = 0; i < count; i++)
            {
                Marshal.Release(Marshal.ReadIntPtr(activatesPtr, (int)(i * IntPtr.Size)));
            }
            Marshal.FreeCoTaskMem(activatesPtr);

            return transform;
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "[MediaFoundation] Error activating encoder");
            _logger?.LogError(ex, "Failed to activate encoder");
            // On failure the activators are released as well as the array memory.
            for (uint i = 0; i < count; i++)
            {
                Marshal.Release(Marshal.ReadIntPtr(activatesPtr, (int)(i * IntPtr.Size)));
            }
            Marshal.FreeCoTaskMem(activatesPtr);
            return null;
        }
    }

    private void ConfigureOutputType(VideoEncoderSettings settings)
    {
        // The GPU path configures the output again; the type made before is released first.
        if (_outputType != null) Marshal.ReleaseComObject(_outputType);
        int hr = MFInterop.MFCreateMediaType(out _outputType);
        if (hr != 0)
        {
            throw new InvalidOperationException($"Failed to create output media type: 0x{hr:X8}");
        }

        _outputType!.SetGUID(MFInterop.MF_MT_MAJOR_TYPE, MFInterop.MFMediaType_Video);
        _outputType.SetGUID(MFInterop.MF_MT_SUBTYPE, MFInterop.MFVideoFormat_H264);
        _outputType.SetUINT64(MFInterop.MF_MT_FRAME_SIZE, MFInterop.PackSize((uint)settings.Width, (uint)settings.Height));
        _outputType.SetUINT64(MFInterop.MF_MT_FRAME_RATE, MFInterop.PackRatio((uint)settings.FrameRate, 1));
        _outputType.SetUINT32(MFInterop.MF_MT_AVG_BITRATE, (uint)settings.Bitrate);
        _outputType.SetUINT32(MFInterop.MF_MT_INTERLACE_MODE, 2u); // MFVideoInterlace_Progressive

        // Set profile based on settings (66 = Baseline, 77 = Main, 100 = High)
        var profile = settings.Preset switch
        {
            VideoEncoderPreset.Fast or VideoEncoderPreset.UltraFast => 66,
            VideoEncoderPreset.Balanced => 77,
            _ => 100
        };
        _outputType.SetUINT32(MFInterop.MF_MT_MPEG2_PROFILE, (uint)profile);

        // This throws on rejection. Init callers catch it and turn it into a false return.
        hr = _transform!.SetOutputType(0, _outputType, 0);
        if (hr != 0)
        {
            _logger?.LogDebug("[MediaFoundation] SetOutputType failed: 0x{HR:X8}", hr);
            throw new InvalidOperationException($"Failed to set output type: 0x{hr:X8}");
        }
    }

    private void ConfigureInputType(VideoEncoderSettings settings)
    {
        // Try NV12 first (hardware accelerated)
        var inputType = MFInterop.MFVideoFormat_NV12;

        int hr = MFInterop.MFCreateMediaType(out _inputType);
        if (hr != 0)
        {
            throw new InvalidOperationException($"Failed to create input media type: 0x{hr:X8}");
        }

        _inputType!.SetGUID(MFInterop.MF_MT_MAJOR_TYPE, MFInterop.MFMediaType_Video);
        _inputType.SetGUID(MFInterop.MF_MT_SUBTYPE, inputType);
        _inputType.SetUINT64(MFInterop.MF_MT_FRAME_SIZE, MFInterop.PackSize((uint)settings.Width, (uint)settings.Height));
        _inputType.SetUINT64(MFInterop.MF_MT_FRAME_RATE, MFInterop.PackRatio((uint)settings.FrameRate, 1));
        _inputType.SetUINT32(MFInterop.MF_MT_INTERLACE_MODE, 2u); // MFVideoInterlace_Progressive

        hr = _transform!.SetInputType(0, _inputType, 0);
        // When this fallback is taken, the encoder expects planar IYUV: PreferredInputFormat then
        // asks for I420, which CreateInputSample hands over as it is.
        _iyuvInput = false;
        if (hr != 0)
        {
            _logger?.LogDebug("[MediaFoundation] NV12 input type failed (0x{HR:X8}), trying IYUV...", hr);
            // Fallback to I420 (IYUV)
            _logger?.LogDebug("NV12 not supported, trying I420/IYUV");
            _inputType.SetGUID(MFInterop.MF_MT_SUBTYPE, MFInterop.MFVideoFormat_IYUV);
            hr = _transform.SetInputType(0, _inputType, 0);
            if (hr != 0)
            {
                _logger?.LogDebug("[MediaFoundation] SetInputType failed: 0x{HR:X8}", hr);
                throw new InvalidOperationException($"Failed to set input type: 0x{hr:X8}");
            }
            _iyuvInput = true;
        }
    }

    /// <summary>
    /// Configures the keyframe interval (GOP size) on the encoder via ICodecAPI.
    /// Must be called after the MFT is created; in MediaFoundation the GOP size is
    /// an encoder setting rather than a media type attribute.
    /// </summary>
    private void ConfigureGopSize(int keyFrameInterval)
    {
        // A zero or negative interval leaves the encoder's default GOP in place.
        if (_transform == null || keyFrameInterval <= 0)
        {
            return;
        }

        try
        {
            // The IMFTransform object returned by the encoder also implements ICodecAPI
            if (_transform is ICodecAPI codecApi)
            {
                var gopSizePropKey = MFInterop.CODECAPI_AVEncMPVGOPSize;

                // Allocate native PROPVARIANT memory
                // STRUCT: vt (2 bytes) + reserved (6 bytes) + value (16 bytes) = 24 bytes
                nint propVariant = Marshal.AllocCoTaskMem(24);

                try
                {
                    // Clear the structure
                    for (int i = 0; i < 24; i++)
                    {
                        Marshal.WriteByte(propVariant, i, 0);
                    }

                    // Set VT_UI4 (19) at offset 0
                    Marshal.WriteInt16(propVariant, 0, 19);

                    // Write the uintVal at offset 8 (after 8-byte union padding)
                    Marshal.WriteInt32(propVariant, 8, keyFrameInterval);

                    var hr = codecApi.SetValue(ref gopSizePropKey, propVariant);
                    if (hr == 0)
                    {
                        _logger?.LogDebug("[MediaFoundation] GOP size set to {GopSize} via ICodecAPI", keyFrameInterval);
                    }
                    else
                    {
                        _logger?.LogDebug("[MediaFoundation] ICodecAPI.SetValue for GOP size returned 0x{HR:X8}", hr);
                    }
                }
                finally
                {
                    Marshal.FreeCoTaskMem(propVariant);
                }
            }
            else
            {
                _logger?.LogDebug("[MediaFoundation] MFT does not support ICodecAPI, keyframe interval not configurable");
            }
        }
        catch (InvalidCastException)
        {
            _logger?.LogDebug("[MediaFoundation] MFT does not implement ICodecAPI");
        }
        catch (Exception ex)
        {
            _logger?.LogDebug("[MediaFoundation] Could not set GOP size: {Message}", ex.Message);
        }
    }

    protected override async Task<EncodedVideoFrame?> EncodeFrameInternalAsync(RawVideoFrame frame, bool forceKeyFrame)
    {
        if (_transform == null)
        {
            _logger?.LogDebug("[MediaFoundation] EncodeFrameInternalAsync: transform is null");
            return null;
        }

        return await Task.Run(() =>
        {
            try
            {
                // Create input sample
                var inputSample = CreateInputSample(frame);

                // Set timestamps
                inputSample.SetSampleTime(_frameTimestamp);
                inputSample.SetSampleDuration(_frameDuration);

                // Force keyframe if requested
                if (forceKeyFrame && _transform is ICodecAPI codecApi)
                {
                    // CODECAPI_AVEncVideoForceKeyFrame, a VT_UI4 of 1 laid out as in
                    // ConfigureGopSize, makes the encoder code its next input as a key frame. The
                    // returned frame is marked as a keyframe only when the encoder marks it so.
                    var forceKeyFramePropKey = MFInterop.CODECAPI_AVEncVideoForceKeyFrame;
                    nint propVariant = Marshal.AllocCoTaskMem(24);
                    Marshal.Copy(new byte[24], 0, propVariant, 24);
                    Marshal.WriteInt16(propVariant, 0, 19);
                    Marshal.WriteInt32(propVariant, 8, 1);
                    codecApi.SetValue(ref forceKeyFramePropKey, propVariant);
                    Marshal.FreeCoTaskMem(propVariant);
                }

                // Process input; an asynchronous MFT that has only output pending does not take
                // this frame, and that output is still collected below.
                int hr = MftTakesInput() ? _transform.ProcessInput(0, inputSample, 0) : 0;
                if (hr != 0)
                {
                    DiagLog($"ProcessInput failed: 0x{hr:X8}, frame {frame.Width}x{frame.Height}");
                    Marshal.ReleaseComObject(inputSample);
                    return null;
                }

                // Unlike the GPU path, this advances the timestamp only after ProcessInput
                // succeeds, so a rejected frame leaves sample time unchanged.
                _frameTimestamp += _frameDuration;

                // Get output
                var outputSample = GetOutputSample();
                if (outputSample == null)
                {
                    DiagLog("GetOutputSample returned null (encoder needs more input)");
                    Marshal.ReleaseComObject(inputSample);
                    return null;
                }

                // Extract encoded data
                var encodedData = ExtractEncodedData(outputSample, out var isKeyFrame);

                // Clean up
                Marshal.ReleaseComObject(inputSample);
                Marshal.ReleaseComObject(outputSample);

                return new EncodedVideoFrame
                {
                    Data = encodedData,
                    TimestampUs = frame.TimestampUs,
                    DurationUs = 1000000 / CurrentSettings!.FrameRate,
                    IsKeyFrame = isKeyFrame,
                    Codec = VideoCodec.H264,
                    Metadata = new Dictionary<string, object>
                    {
                        ["encoder"] = "MediaFoundation",
                        ["hardware"] = _isHardwareAccelerated
                    }
                };
            }
            catch (COMException ex) when (ex.HResult == unchecked((int)0xC00D6D72)) // MF_E_TRANSFORM_NEED_MORE_INPUT
            {
                // Encoder needs more input - not an error
                return null;
            }
            catch (Exception ex)
            {
                DiagLog("ERROR encoding frame: " + ex.GetType().Name + ": " + ex.Message);
                _logger?.LogError(ex, "Error encoding frame");
                return null;
            }
        });
    }

    private IMFSample CreateInputSample(RawVideoFrame frame)
    {
        // Convert frame data to appropriate format if needed
        var data = frame.PixelFormat switch
        {
            VideoPixelFormat.I420 when _iyuvInput => frame.Data,
            VideoPixelFormat.I420 => ConvertI420ToNV12(frame.Data, frame.Width, frame.Height),
            VideoPixelFormat.NV12 when !_iyuvInput => frame.Data,
            _ => throw new NotSupportedException($"Pixel format {frame.PixelFormat} not supported by MediaFoundation encoder")
        };

        // Create memory buffer
        int hr = MFInterop.MFCreateMemoryBuffer((uint)data.Length, out var buffer);
        if (hr != 0)
        {
            throw new InvalidOperationException($"Failed to create memory buffer: 0x{hr:X8}");
        }

        // Lock buffer and copy data
        buffer!.Lock(out var ptr, out _, out _);
        Marshal.Copy(data, 0, ptr, data.Length);
        buffer.Unlock();
        buffer.SetCurrentLength((uint)data.Length);

        // Create sample
        hr = MFInterop.MFCreateSample(out var sample);
        if (hr != 0)
        {
            Marshal.ReleaseComObject(buffer);
            throw new InvalidOperationException($"Failed to create sample: 0x{hr:X8}");
        }

        sample.AddBuffer(buffer);
        // The sample holds its own COM reference after AddBuffer, so release
        // our local reference to prevent a COM reference leak.
        Marshal.ReleaseComObject(buffer);
        return sample;
    }

    private IMFSample? GetOutputSample()
    {
        // An asynchronous MFT gives output only in answer to METransformHaveOutput.
        if (_asyncEvents != null)
        {
            PumpAsyncEvents(wait: false);
            if (_asyncHaveOutput == 0) return null;
            _asyncHaveOutput--;
        }

        // Create output sample with pre-allocated buffer, unless the MFT provides its own
        IMFSample? sample = null;
        int hr;
        if (!_mftProvidesSamples)
        {
            hr = MFInterop.MFCreateSample(out sample);
            if (hr != 0)
            {
                return null;
            }

            hr = MFInterop.MFCreateMemoryBuffer(_outputBufferSize, out var buffer);
            if (hr != 0)
            {
                Marshal.ReleaseComObject(sample);
                return null;
            }

            sample.AddBuffer(buffer);
            // Sample now owns its own COM reference — release ours to avoid leak.
            Marshal.ReleaseComObject(buffer);
        }

        // Get output
        var outputBuffers = new[]
        {
            new MFT_OUTPUT_DATA_BUFFER
            {
                dwStreamID = 0,
                pSample = sample,
                dwStatus = 0,
                pEvents = null
            }
        };

        // The sample is supplied by the caller side here, or is null for an MFT that allocates
        // its own output samples.
        hr = _transform!.ProcessOutput(0, 1, outputBuffers, out _);
        if (hr == unchecked((int)0xC00D6D72)) // MF_E_TRANSFORM_NEED_MORE_INPUT
        {
            // Encoder needs more input - release the sample we created
            if (sample != null) Marshal.ReleaseComObject(sample);
            return null;
        }

        if (hr != 0)
        {
            // Release the sample — the encoder did not take ownership on failure
            if (sample != null) Marshal.ReleaseComObject(sample);
            throw new COMException($"ProcessOutput failed: 0x{hr:X8}", hr);
        }

        // The encoder may replace pSample. Whatever comes back is owned by the caller, who must
        // release it.
        var outputSample = outputBuffers[0].pSample;

        // Only the sample returned from ProcessOutput needs cleanup by the caller
        // (which releases it after extracting data).

        return outputSample;
    }

    /// <summary>
    /// True when the MFT takes input now: always for a synchronous MFT; for an asynchronous one in
    /// answer to a METransformNeedInput event, waiting for one while it has no output pending either.
    /// </summary>
    private bool MftTakesInput()
    {
        if (_asyncEvents == null) return true;
        PumpAsyncEvents(wait: true);
        if (_asyncNeedInput == 0) return false;
        _asyncNeedInput--;
        return true;
    }

    /// <summary>
    /// Counts an asynchronous MFT's queued METransformNeedInput (601) and METransformHaveOutput
    /// (602) events; with <paramref name="wait"/> it first waits for one while both counts are zero.
    /// GetEvent with MF_EVENT_FLAG_NO_WAIT fails (MF_E_NO_EVENTS) once the queue is empty.
    /// </summary>
    private void PumpAsyncEvents(bool wait)
    {
        while (_asyncEvents!.GetEvent(wait && _asyncNeedInput == 0 && _asyncHaveOutput == 0 ? 0u : 1u, out var mediaEvent) == 0)
        {
            mediaEvent.GetType(out var type);
            Marshal.ReleaseComObject(mediaEvent);
            if (type == 601) _asyncNeedInput++;
            else if (type == 602) _asyncHaveOutput++;
        }
    }

    private byte[] ExtractEncodedData(IMFSample sample, out bool isKeyFrame)
    {
        isKeyFrame = false;

        // Check for keyframe flag
        try
        {
            // GetUINT32 throws when the attribute is missing, and the catch leaves isKeyFrame
            // false in that case.
            sample.GetUINT32(MFInterop.MFSampleExtension_CleanPoint, out var cleanPoint);
            isKeyFrame = cleanPoint != 0;
        }
        catch
        {
            // CleanPoint attribute not available
        }

        // Get buffer from sample
        sample.ConvertToContiguousBuffer(out var buffer);
        buffer.GetCurrentLength(out var length);

        buffer.Lock(out var ptr, out _, out _);

        // The data is copied into a managed array so the COM buffer can be released before the
        // frame is returned.
        var data = new byte[length];
        Marshal.Copy(ptr, data, 0, (int)length);

        buffer.Unlock();
        Marshal.ReleaseComObject(buffer);

        return data;
    }

    /// <summary>
    /// Converts I420 (planar YUV 4:2:0) to NV12 (Y plane followed by interleaved UV plane) format.
    /// Y plane: width * height bytes
    /// U plane: width * height / 4 bytes
    /// V plane: width * height / 4 bytes
    /// NV12: Y plane + UV interleaved: width * height * 3 / 2 bytes total
    /// </summary>
    private byte[] ConvertI420ToNV12(byte[] i420Data, int width, int height)
    {
        // These sizes assume even width and height with no row padding. For 1920x1080, Y is
        // 2,073,600 bytes, U and V are 518,400 each, and NV12 is 3,110,400.
        int ySize = width * height;
        int uvPlaneSize = ySize / 4;
        int nv12Size = ySize + ySize / 2; // Y + UV interleaved

        // Ensure reusable buffer is large enough
        if (_nv12ConversionBuffer == null || _nv12ConversionBuffer.Length < nv12Size)
        {
            _nv12ConversionBuffer = new byte[nv12Size];
        }

        // Copy Y plane (no change needed)
        Buffer.BlockCopy(i420Data, 0, _nv12ConversionBuffer, 0, ySize);

        // Interleave U and V planes into UV plane
        int uPlaneOffset = ySize;
        int vPlaneOffset = ySize + uvPlaneSize;
        int uvOutputOffset = ySize;

        // Each pass writes one U byte and then one V byte, giving the NV12 UVUV... order.
        for (int i = 0; i < uvPlaneSize; i++)
        {
            _nv12ConversionBuffer[uvOutputOffset++] = i420Data[uPlaneOffset + i]; // U
            _nv12ConversionBuffer[uvOutputOffset++] = i420Data[vPlaneOffset + i]; // V
        }

        return _nv12ConversionBuffer;
    }

    // ========== GPU Zero-Copy Encoding ==========

    public bool IsGpuEncodingActive => _gpuEncodingActive;
    public bool SupportsGpuScaling => true;

    /// <summary>
    /// Initialize encoder with D3D11 Video Processor for GPU-side resolution scaling.
    /// Creates a scaled render target and GPU-based scaler after the GPU encoder path is set up.
    /// </summary>
    public async Task<bool> InitializeGpuWithScalingAsync(
        VideoEncoderSettings settings,
        nint d3d11Device,
        int sourceWidth,
        int sourceHeight)
    {
        // First init the normal GPU path
        if (!await InitializeGpuAsync(settings, d3d11Device))
        {
            return false;
        }

        return await Task.Run(() =>
        {
            try
            {
                // Get video device interfaces from D3D11 device
                var iidVideoDevice = D3D11VideoProcessorInterop.IID_ID3D11VideoDevice;
                // A failed QueryInterface here stops the scaling setup. The method returns false
                // but the unscaled GPU encoding set up above is still usable.
                int hr = Marshal.QueryInterface(_gpuD3D11Device, in iidVideoDevice, out _videoDevice);
                if (hr < 0)
                {
                    _logger?.LogWarning("GPU scaling: QueryInterface for ID3D11VideoDevice failed: 0x{HR:X8}", hr);
                    CleanupVideoProcessor();
                    return false;
                }

                var iidVideoContext = D3D11VideoProcessorInterop.IID_ID3D11VideoContext;
                hr = Marshal.QueryInterface(_gpuD3D11Context, in iidVideoContext, out _videoContext);
                if (hr < 0)
                {
                    _logger?.LogWarning("GPU scaling: QueryInterface for ID3D11VideoContext failed: 0x{HR:X8}", hr);
                    CleanupVideoProcessor();
                    return false;
                }

                // Create video processor enumerator (source → target resolution)
                var contentDesc = new D3D11VideoProcessorInterop.D3D11_VIDEO_PROCESSOR_CONTENT_DESC
                {
                    InputFrameFormat = 0,
                    InputFrameRate = new D3D11VideoProcessorInterop.DXGI_RATIONAL
                    {
                        Numerator = (uint)settings.FrameRate,
                        Denominator = 1
                    },
                    InputWidth = (uint)sourceWidth,
                    InputHeight = (uint)sourceHeight,
                    OutputFrameRate = new D3D11VideoProcessorInterop.DXGI_RATIONAL
                    {
                        Numerator = (uint)settings.FrameRate,
                        Denominator = 1
                    },
                    OutputWidth = (uint)settings.Width,
                    OutputHeight = (uint)settings.Height,
                    Usage = 1 // D3D11_VIDEO_USAGE_OPTIMAL_QUALITY
                };

                var vtbl = Marshal.ReadIntPtr(_videoDevice);
                var createEnumPtr = Marshal.ReadIntPtr(vtbl, D3D11VideoProcessorInterop.Slot_CreateVideoProcessorEnumerator * IntPtr.Size);
                var createEnum = Marshal.GetDelegateForFunctionPointer<D3D11VideoProcessorInterop.CreateVideoProcessorEnumeratorDelegate>(createEnumPtr);

                hr = createEnum(_videoDevice, ref contentDesc, out _videoProcessorEnum);
                if (hr < 0)
                {
                    _logger?.LogWarning("GPU scaling: CreateVideoProcessorEnumerator failed: 0x{HR:X8}", hr);
                    CleanupVideoProcessor();
                    return false;
                }

                // Create video processor
                var createProcPtr = Marshal.ReadIntPtr(vtbl, D3D11VideoProcessorInterop.Slot_CreateVideoProcessor * IntPtr.Size);
                var createProc = Marshal.GetDelegateForFunctionPointer<D3D11VideoProcessorInterop.CreateVideoProcessorDelegate>(createProcPtr);
                hr = createProc(_videoDevice, _videoProcessorEnum, 0, out _videoProcessor);
                if (hr < 0)
                {
                    _logger?.LogWarning("GPU scaling: CreateVideoProcessor failed: 0x{HR:X8}", hr);
                    CleanupVideoProcessor();
                    return false;
                }

                // Set stream frame format on video context
                var contextVtbl = Marshal.ReadIntPtr(_videoContext);
                var setFmtPtr = Marshal.ReadIntPtr(contextVtbl, D3D11VideoProcessorInterop.Slot_VideoProcessorSetStreamFrameFormat * IntPtr.Size);
                var setFmt = Marshal.GetDelegateForFunctionPointer<D3D11VideoProcessorInterop.VideoProcessorSetStreamFrameFormatDelegate>(setFmtPtr);
                setFmt(_videoContext, _videoProcessor, 0, 0); // Progressive frames

                // Create scaled render target with BGRA format
                var scaledDesc = new D3D11_TEXTURE2D_DESC
                {
                    Width = (uint)settings.Width,
                    Height = (uint)settings.Height,
                    MipLevels = 1,
                    ArraySize = 1,
                    Format = 87, // DXGI_FORMAT_B8G8R8A8_UNORM
                    SampleDesc = new DXGI_SAMPLE_DESC { Count = 1, Quality = 0 },
                    Usage = 0, // D3D11_USAGE_DEFAULT
                    BindFlags = 32, // D3D11_BIND_RENDER_TARGET
                    CPUAccessFlags = 0,
                    MiscFlags = 0
                };

                var deviceVtbl = Marshal.ReadIntPtr(_gpuD3D11Device);
                var createTex2DPtr = Marshal.ReadIntPtr(deviceVtbl, 5 * IntPtr.Size);
                var createTex2D = Marshal.GetDelegateForFunctionPointer<CreateTexture2DDelegate>(createTex2DPtr);

                hr = createTex2D(_gpuD3D11Device, ref scaledDesc, nint.Zero, out _scaledTexture);
                if (hr < 0 || _scaledTexture == nint.Zero)
                {
                    _logger?.LogWarning("GPU scaling: Failed to create scaled texture: 0x{HR:X8}", hr);
                    CleanupVideoProcessor();
                    return false;
                }

                // Create video processor output view
                var outputViewDesc = new D3D11VideoProcessorInterop.D3D11_VIDEO_PROCESSOR_OUTPUT_VIEW_DESC
                {
                    ViewDimension = 1, // D3D11_VPOV_DIMENSION_TEXTURE2D
                    MipSlice = 0,
                    FirstArraySlice = 0,
                    ArraySize = 0
                };

                var createOutViewPtr = Marshal.ReadIntPtr(vtbl, D3D11VideoProcessorInterop.Slot_CreateVideoProcessorOutputView * IntPtr.Size);
                var createOutView = Marshal.GetDelegateForFunctionPointer<D3D11VideoProcessorInterop.CreateVideoProcessorOutputViewDelegate>(createOutViewPtr);

                hr = createOutView(_videoDevice, _scaledTexture, _videoProcessorEnum, ref outputViewDesc, out _scaledOutputView);
                if (hr < 0)
                {
                    _logger?.LogWarning("GPU scaling: CreateVideoProcessorOutputView failed: 0x{HR:X8}", hr);
                    CleanupVideoProcessor();
                    return false;
                }

                _gpuScalingActive = true;
                _logger?.LogInformation("GPU scaling activated: {SrcW}x{SrcH} -> {DstW}x{DstH} via D3D11 Video Processor",
                    sourceWidth, sourceHeight, settings.Width, settings.Height);

                return true;
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "GPU scaling initialization failed");
                CleanupVideoProcessor();
                return false;
            }
        });
    }

    public async Task<bool> InitializeGpuAsync(VideoEncoderSettings settings, nint d3d11Device)
    {
        // The method refuses a null device before the AddRef, so no reference is taken for it.
        if (d3d11Device == nint.Zero) return false;

        return await Task.Run(() =>
        {
            try
            {
                // Take ownership of the device (AddRef)
                Marshal.AddRef(d3d11Device);
                _gpuD3D11Device = d3d11Device;

                // Get immediate context via COM vtable (not available in Windows.Graphics.DirectX.Direct3D11 WinRT type)
                // ID3D11Device::GetImmediateContext is vtable slot 40
                var vtbl = Marshal.ReadIntPtr(_gpuD3D11Device);
                var getContextPtr = Marshal.ReadIntPtr(vtbl, 40 * IntPtr.Size);
                var getContext = Marshal.GetDelegateForFunctionPointer<GetImmediateContextDelegate>(getContextPtr);
                // GetImmediateContext returns an AddRef'd context, which CleanupGpuResources
                // releases.
                getContext(_gpuD3D11Device, out _gpuD3D11Context);

                if (_gpuD3D11Context == nint.Zero)
                {
                    _logger?.LogWarning("GPU encoding: failed to get device context");
                    CleanupGpuResources();
                    return false;
                }

                // Create DXGI Device Manager
                int hr = MFDXGIInterop.MFCreateDXGIDeviceManager(out _dxgiResetToken, out _dxgiDeviceManager);
                if (hr < 0)
                {
                    _logger?.LogWarning("GPU encoding: MFCreateDXGIDeviceManager failed: 0x{HR:X8}", hr);
                    CleanupGpuResources();
                    return false;
                }

                // Reset with D3D device
                var dxgiDevice = Marshal.GetObjectForIUnknown(_gpuD3D11Device);
                hr = _dxgiDeviceManager.ResetDevice(dxgiDevice, _dxgiResetToken);
                if (hr < 0)
                {
                    _logger?.LogWarning("GPU encoding: DXGI ResetDevice failed: 0x{HR:X8}", hr);
                    CleanupGpuResources();
                    return false;
                }

                // Set D3D manager on the MFT
                if (_transform == null) { CleanupGpuResources(); return false; }

                // First ensure the MFT supports DXGI-aware buffers
                var attributes = _transform.GetAttributes(out var attrs) == 0 ? attrs : null;
                if (attributes != null)
                {
                    // D3D11 awareness is flagged on the MFT attributes before SET_D3D_MANAGER is
                    // sent.
                    attributes.SetUINT32(MFDXGIInterop.MF_SA_D3D11_AWARE, 1);
                }

                // This must precede the media type setup. Once the manager is set, the MFT can
                // accept DXGI surface buffers as input.
                // GetIUnknownForObject adds a reference for the call; the MFT takes its own.
                var deviceManagerPtr = Marshal.GetIUnknownForObject(_dxgiDeviceManager);
                hr = _transform.ProcessMessage(MFT_MESSAGE_TYPE.SET_D3D_MANAGER, deviceManagerPtr);
                Marshal.Release(deviceManagerPtr);

                if (hr < 0)
                {
                    // MFT doesn't support D3D manager — GPU path not available
                    _logger?.LogInformation("GPU encoding: MFT rejected D3D manager (0x{HR:X8}), falling back to CPU path", hr);
                    CleanupGpuResources();
                    return false;
                }

                // Configure input type to ARGB32 (BGRA) for direct GPU zero-copy
                // First configure output type (H.264) which must be set before input type
                ConfigureOutputType(settings);

                // Create ARGB32 input type
                int argb32Hr = MFInterop.MFCreateMediaType(out var argb32Type);
                if (argb32Hr != 0)
                {
                    CleanupGpuResources();
                    return false;
                }

                argb32Type.SetGUID(MFInterop.MF_MT_MAJOR_TYPE, MFInterop.MFMediaType_Video);
                argb32Type.SetGUID(MFInterop.MF_MT_SUBTYPE, MFInterop.MFVideoFormat_ARGB32);
                argb32Type.SetUINT64(MFInterop.MF_MT_FRAME_SIZE, MFInterop.PackSize((uint)settings.Width, (uint)settings.Height));
                argb32Type.SetUINT64(MFInterop.MF_MT_FRAME_RATE, MFInterop.PackRatio((uint)settings.FrameRate, 1));
                argb32Type.SetUINT32(MFInterop.MF_MT_INTERLACE_MODE, 2u); // MFVideoInterlace_Progressive

                argb32Hr = _transform.SetInputType(0, argb32Type, 0);
                if (argb32Hr != 0)
                {
                    // Encoder doesn't support ARGB32 input — fall back to CPU path
                    _logger?.LogInformation("GPU encoding: MFT rejected ARGB32 input (0x{HR:X8}), falling back to CPU path", argb32Hr);
                    Marshal.ReleaseComObject(argb32Type);
                    // Restore NV12 input type for CPU fallback
                    if (_inputType != null) _transform.SetInputType(0, _inputType, 0);
                    CleanupGpuResources();
                    return false;
                }

                // Store ARGB32 as the input type for GPU path
                if (_inputType != null) Marshal.ReleaseComObject(_inputType);
                _inputType = argb32Type;

                _logger?.LogInformation("GPU encoding: encoder accepts BGRA/ARGB32 input");

                // Create ring buffer of encoder-bound BGRA textures
                _encoderTextures = new nint[RingBufferSize];
                _currentTextureIndex = 0;

                // The ring textures have no bind flags. They are only used as CopyResource targets
                // and are wrapped as DXGI surface buffers.
                var texDesc = new D3D11_TEXTURE2D_DESC
                {
                    Width = (uint)settings.Width,
                    Height = (uint)settings.Height,
                    MipLevels = 1,
                    ArraySize = 1,
                    Format = 87, // DXGI_FORMAT_B8G8R8A8_UNORM
                    SampleDesc = new DXGI_SAMPLE_DESC { Count = 1, Quality = 0 },
                    Usage = 0, // D3D11_USAGE_DEFAULT
                    BindFlags = 0,
                    CPUAccessFlags = 0,
                    MiscFlags = 0
                };

                // CreateTexture2D via vtable (slot 5 of ID3D11Device)
                var createTex2DPtr = Marshal.ReadIntPtr(vtbl, 5 * IntPtr.Size);
                var createTex2D = Marshal.GetDelegateForFunctionPointer<CreateTexture2DDelegate>(createTex2DPtr);

                for (int i = 0; i < RingBufferSize; i++)
                {
                    hr = createTex2D(_gpuD3D11Device, ref texDesc, nint.Zero, out _encoderTextures[i]);
                    if (hr < 0 || _encoderTextures[i] == nint.Zero)
                    {
                        _logger?.LogWarning("GPU encoding: failed to create ring buffer texture {Index}: 0x{HR:X8}", i, hr);
                        CleanupGpuResources();
                        return false;
                    }
                }

                // Update output buffer size (H.264 output is much smaller than ARGB32)
                var outputInfoHr = _transform.GetOutputStreamInfo(0, out var outputInfo);
                if (outputInfoHr == 0 && outputInfo.cbSize > 0)
                {
                    _outputBufferSize = outputInfo.cbSize;
                }
                if (outputInfoHr == 0) _mftProvidesSamples = (outputInfo.dwFlags & 0x300) != 0;

                // Send streaming control messages
                _transform.ProcessMessage(MFT_MESSAGE_TYPE.NOTIFY_BEGIN_STREAMING, nint.Zero);
                _transform.ProcessMessage(MFT_MESSAGE_TYPE.NOTIFY_START_OF_STREAM, nint.Zero);

                _gpuEncodingActive = true;
                _logger?.LogInformation("GPU zero-copy encoding path activated");
                return true;
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "GPU encoding initialization failed");
                CleanupGpuResources();
                return false;
            }
        });
    }

    public async Task<EncodedVideoFrame?> EncodeGpuFrameAsync(GpuCaptureFrame gpuFrame)
    {
        if (_transform == null || !_gpuEncodingActive)
        {
            // The frame's texture reference is released even when nothing is encoded. The caller
            // hands ownership over on every call, including when the GPU path is inactive.
            Marshal.Release(gpuFrame.TexturePtr);
            return null;
        }

        return await Task.Run(() =>
        {
            try
            {
                // Get next round-robin texture
                int texIdx = _currentTextureIndex;
                // The index advances before the copy, so three frames in a row land in three
                // different textures. This keeps the copy target different from the texture the
                // encoder took one or two frames earlier.
                _currentTextureIndex = (_currentTextureIndex + 1) % RingBufferSize;
                nint encoderTex = _encoderTextures[texIdx];

                if (encoderTex == nint.Zero)
                {
                    RecordFrameDropped();
                    return null;
                }

                var sw = System.Diagnostics.Stopwatch.StartNew();

                // Blit capture texture → encoder-bound texture via ID3D11DeviceContext::CopyResource
                var contextVtbl = Marshal.ReadIntPtr(_gpuD3D11Context);
                // The capture texture and the encoder texture must match in size and format for
                // CopyResource to copy anything, so the unscaled path assumes the capture already
                // has the encoder's width and height and is BGRA.
                var copyResourcePtr = Marshal.ReadIntPtr(contextVtbl, 47 * IntPtr.Size); // ID3D11DeviceContext::CopyResource
                var copyResource = Marshal.GetDelegateForFunctionPointer<CopyResourceDelegate>(copyResourcePtr);

                if (_gpuScalingActive)
                {
                    // GPU scaling: create input view for this capture texture, then VideoProcessorBlt
                    var vtbl = Marshal.ReadIntPtr(_videoDevice);
                    var createInViewPtr = Marshal.ReadIntPtr(vtbl, D3D11VideoProcessorInterop.Slot_CreateVideoProcessorInputView * IntPtr.Size);
                    var createInView = Marshal.GetDelegateForFunctionPointer<D3D11VideoProcessorInterop.CreateVideoProcessorInputViewDelegate>(createInViewPtr);

                    var inputViewDesc = new D3D11VideoProcessorInterop.D3D11_VIDEO_PROCESSOR_INPUT_VIEW_DESC
                    {
                        FourCC = 0, // Use texture format directly (BGRA)
                        ViewDimension = 1, // D3D11_VPIV_DIMENSION_TEXTURE2D
                        MipSlice = 0,
                        ArraySlice = 0
                    };

                    int hr = createInView(_videoDevice, gpuFrame.TexturePtr, _videoProcessorEnum, ref inputViewDesc, out nint inputView);
                    if (hr < 0)
                    {
                        DiagLog($"GPU scaling: CreateVideoProcessorInputView failed: 0x{hr:X8}");
                        RecordFrameDropped();
                        return null;
                    }

                    try
                    {
                        var stream = new D3D11VideoProcessorInterop.D3D11_VIDEO_PROCESSOR_STREAM
                        {
                            Enable = 1,
                            OutputIndex = 0,
                            InputFrameOrField = 0,
                            PastFrames = 0,
                            FutureFrames = 0,
                            ppPastSurfaces = nint.Zero,
                            pInputSurface = inputView,
                            ppFutureSurfaces = nint.Zero,
                            ppPastSurfacesRight = nint.Zero,
                            pInputSurfaceRight = nint.Zero,
                            ppFutureSurfacesRight = nint.Zero
                        };

                        // VideoProcessorBlt is vtable slot 53 on ID3D11VideoContext
                        var videoContextVtbl = Marshal.ReadIntPtr(_videoContext);
                        var bltPtr = Marshal.ReadIntPtr(videoContextVtbl, D3D11VideoProcessorInterop.Slot_VideoProcessorBlt * IntPtr.Size);
                        var blt = Marshal.GetDelegateForFunctionPointer<D3D11VideoProcessorInterop.VideoProcessorBltDelegate>(bltPtr);

                        // This writes the scaled frame into the single shared scaled texture.
                        // CopyResource must then move it into the ring texture before the next
                        // frame's blit overwrites it.
                        hr = blt(_videoContext, _videoProcessor, _scaledOutputView, 0, 1, ref stream);
                        if (hr < 0)
                        {
                            DiagLog($"GPU scaling: VideoProcessorBlt failed: 0x{hr:X8}");
                            RecordFrameDropped();
                            return null;
                        }
                    }
                    finally
                    {
                        // The input view is made for each capture texture, because every frame can
                        // come in a different texture. It is released whether or not the blit
                        // succeeded.
                        Marshal.Release(inputView);
                    }

                    // Copy scaled output to encoder texture
                    copyResource(_gpuD3D11Context, encoderTex, _scaledTexture);
                }
                else
                {
                    // No scaling needed — copy capture texture directly to encoder texture
                    copyResource(_gpuD3D11Context, encoderTex, gpuFrame.TexturePtr);
                }

                // Wrap encoder texture in IMFMediaBuffer via MFCreateDXGISurfaceBuffer
                var iid = MFDXGIInterop.IID_ID3D11Texture2D;
                int hr2 = MFDXGIInterop.MFCreateDXGISurfaceBuffer(
                    ref iid, encoderTex, 0, false, out var dxSurfaceBuffer);

                if (hr2 < 0)
                {
                    _logger?.LogWarning("GPU encoding: MFCreateDXGISurfaceBuffer failed: 0x{HR:X8}", hr2);
                    RecordFrameDropped();
                    return null;
                }

                try
                {
                    // Set current length to width * height * 4 (BGRA)
                    var settings = CurrentSettings;
                    // The surface buffer's current length must be set before the sample reaches
                    // the encoder. It is width * height * 4 for BGRA, so 1920x1080 gives 8,294,400
                    // bytes.
                    dxSurfaceBuffer.SetCurrentLength((uint)(settings!.Width * settings.Height * 4));

                    // Create sample and process input
                    hr2 = MFInterop.MFCreateSample(out var sample);
                    if (hr2 != 0)
                    {
                        RecordFrameDropped();
                        return null;
                    }

                    try
                    {
                        sample.AddBuffer(dxSurfaceBuffer);
                        sample.SetSampleTime(_frameTimestamp);
                        sample.SetSampleDuration(_frameDuration);
                        // The timestamp advances before ProcessInput. A rejected frame therefore
                        // still uses up a slot, which leaves a gap in sample time instead of a
                        // repeated timestamp.
                        _frameTimestamp += _frameDuration;

                        hr2 = MftTakesInput() ? _transform.ProcessInput(0, sample, 0) : 0;
                        if (hr2 != 0)
                        {
                            DiagLog($"GPU ProcessInput failed: 0x{hr2:X8}");
                            RecordFrameDropped();
                            return null;
                        }

                        // Get output
                        var outputSample = GetOutputSample();
                        if (outputSample == null)
                        {
                            // Encoder needs more input — not an error for GPU path either
                            return null;
                        }

                        // Extract encoded data
                        var encodedData = ExtractEncodedData(outputSample, out bool isKeyFrame);
                        Marshal.ReleaseComObject(outputSample);

                        sw.Stop();
                        RecordFrameEncoded(encodedData.Length, sw.ElapsedMilliseconds);

                        return new EncodedVideoFrame
                        {
                            Data = encodedData,
                            TimestampUs = gpuFrame.TimestampUs,
                            DurationUs = CurrentSettings != null ? 1000000 / CurrentSettings.FrameRate : 33333,
                            IsKeyFrame = isKeyFrame,
                            Codec = VideoCodec.H264,
                            Metadata = new Dictionary<string, object>
                            {
                                ["encoder"] = "MediaFoundation",
                                ["hardware"] = _isHardwareAccelerated,
                                ["gpu_zero_copy"] = true
                            }
                        };
                    }
                    finally
                    {
                        Marshal.ReleaseComObject(sample);
                    }
                }
                finally
                {
                    Marshal.ReleaseComObject(dxSurfaceBuffer);
                }
            }
            catch (COMException ex) when (ex.HResult == unchecked((int)0xC00D6D72)) // MF_E_TRANSFORM_NEED_MORE_INPUT
            {
                // Encoder needs more input — normal
                return null;
            }
            catch (Exception ex)
            {
                DiagLog("GPU encode error: " + ex.Message);
                _logger?.LogError(ex, "Error encoding GPU frame");
                RecordFrameDropped();
                return null;
            }
            finally
            {
                // Release the original capture texture reference held by the frame
                Marshal.Release(gpuFrame.TexturePtr);
            }
        });
    }

    /// <summary>
    /// Each pointer is cleared after its Release, so this method can be called more than once.
    /// </summary>
    private void CleanupVideoProcessor()
    {
        _gpuScalingActive = false;

        if (_scaledOutputView != nint.Zero) { Marshal.Release(_scaledOutputView); _scaledOutputView = nint.Zero; }
        if (_scaledTexture != nint.Zero) { Marshal.Release(_scaledTexture); _scaledTexture = nint.Zero; }
        if (_videoProcessor != nint.Zero) { Marshal.Release(_videoProcessor); _videoProcessor = nint.Zero; }
        if (_videoProcessorEnum != nint.Zero) { Marshal.Release(_videoProcessorEnum); _videoProcessorEnum = nint.Zero; }
        if (_videoContext != nint.Zero) { Marshal.Release(_videoContext); _videoContext = nint.Zero; }
        if (_videoDevice != nint.Zero) { Marshal.Release(_videoDevice); _videoDevice = nint.Zero; }
    }

    /// <summary>
    /// Video processor objects go first, then the textures, the manager, the context and finally
    /// the device. This order means dependents are released before the objects that made them.
    /// </summary>
    private void CleanupGpuResources()
    {
        _gpuEncodingActive = false;

        // Cleanup video processor (GPU scaling)
        CleanupVideoProcessor();

        for (int i = 0; i < _encoderTextures.Length; i++)
        {
            if (_encoderTextures[i] != nint.Zero)
            {
                Marshal.Release(_encoderTextures[i]);
                _encoderTextures[i] = nint.Zero;
            }
        }
        // Resetting to an empty array makes EncodeGpuFrameAsync's texture lookup see no ring
        // buffer instead of stale pointers.
        _encoderTextures = Array.Empty<nint>();

        if (_dxgiDeviceManager != null)
        {
            Marshal.ReleaseComObject(_dxgiDeviceManager);
            _dxgiDeviceManager = null;
        }

        if (_gpuD3D11Context != nint.Zero)
        {
            Marshal.Release(_gpuD3D11Context);
            _gpuD3D11Context = nint.Zero;
        }

        if (_gpuD3D11Device != nint.Zero)
        {
            Marshal.Release(_gpuD3D11Device);
            _gpuD3D11Device = nint.Zero;
        }
    }

    public override async Task FlushAsync()
    {
        if (_transform == null) return;

        await Task.Run(() =>
        {
            try
            {
                // COMMAND_DRAIN asks the encoder to emit everything it holds. The loop then reads
                // until GetOutputSample returns null. The drained data is discarded.
                _transform.ProcessMessage(MFT_MESSAGE_TYPE.COMMAND_DRAIN, nint.Zero);

                // Drain all output
                while (true)
                {
                    var outputSample = GetOutputSample();
                    if (outputSample == null)
                    {
                        break;
                    }
                    Marshal.ReleaseComObject(outputSample);
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Error during flush");
            }
        });
    }

    protected override void DisposeEncoder()
    {
        // GPU resources are released before the transform, which still refers to the DXGI device
        // manager.
        CleanupGpuResources();

        if (_transform != null)
        {
            try
            {
                // The end messages are best effort. A failure must not keep the transform and
                // media types from being released.
                _transform.ProcessMessage(MFT_MESSAGE_TYPE.NOTIFY_END_OF_STREAM, nint.Zero);
                _transform.ProcessMessage(MFT_MESSAGE_TYPE.NOTIFY_END_STREAMING, nint.Zero);
            }
            catch { }

            Marshal.ReleaseComObject(_transform);
            _transform = null;
        }

        if (_inputType != null)
        {
            Marshal.ReleaseComObject(_inputType);
            _inputType = null;
        }

        if (_outputType != null)
        {
            Marshal.ReleaseComObject(_outputType);
            _outputType = null;
        }

        _logger?.LogInformation("MediaFoundation encoder disposed");
    }
}
