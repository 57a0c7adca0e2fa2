using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using CyreMex.Avalonia.Models;
using CyreMex.Avalonia.Models.Configuration;
using CyreMex.Avalonia.Services.Linux;
using CyreMex.Avalonia.Services.VideoEncoding;

namespace CyreMex.Avalonia.Services.WebRTC;

/// <summary>
/// Video source that provides encoded samples from screen capture using dependency injection
/// </summary>
public partial class EncodedVideoSource : IDisposable, IAsyncDisposable
{
    private readonly ICaptureService _captureService;
    private readonly IVideoEncoder _encoder;
    private readonly StreamingConfiguration _streamingConfig;
    private readonly ILogger<EncodedVideoSource>? _logger;

    private CaptureSource? _captureSource;
    private volatile bool _isStarted = false;
    private int _frameCount = 0;
    private readonly SemaphoreSlim _conversionSemaphore = new(1, 1);
    private NativePixelFormatConverter? _pixelConverter;
    private bool _nativeConverterFailed = false;
    private const int FrameLogInterval = 30;

    // Event-driven capture — rate limiting via a schedule of due times on the stopwatch
    private long _minFrameIntervalTicks = 0;
    private long _nextFrameDueTicks = 0;
    private readonly Stopwatch _frameRateStopwatch = new();

    // Pre-allocated reusable buffers for BGRA→I420 conversion
    private byte[]? _i420ConversionBuffer;
    private int _i420ConversionBufferSize = 0;

    // GPU zero-copy encoding support
    private volatile bool _useGpuEncoding = false;
    private IGpuVideoEncoder? _gpuEncoder = null;
    // Source (capture) dimensions when GPU scaling is active; 0 = no GPU scaling (source == target)
    private int _gpuScalingSourceWidth = 0;
    private int _gpuScalingSourceHeight = 0;

    // GPU resource handles cached at StartVideo (immutable for a capture session)
    private nint _cachedDevicePtr = nint.Zero;
    private string? _cachedRenderNodePath = null;

    private const int DimensionTolerancePixels = 10;
    private const int DefaultFrameRate = 30;
    private const int DefaultBitsPerPixel = 4; // Gaming preset
    private const int MinBitrate = 1_000_000; // 1 Mbps minimum
    private const int MaxBitrate = 20_000_000; // 20 Mbps maximum

    /// <summary>
    /// Computes the target stream dimensions based on the configured max resolution.
    /// Caps width and derives height from the source aspect ratio, ensuring even dimensions
    /// (required by H.264). Returns source dimensions rounded down to even when no cap is needed.
    /// </summary>
    private (int Width, int Height) ComputeTargetDimensions(int sourceWidth, int sourceHeight)
    {
        // For multi-display, scale the width cap proportionally to the virtual desktop width
        // Height is always derived from aspect ratio, so only width needs multi-display scaling
        int maxWidth = _streamingConfig.MaxStreamWidth;
        // With several displays the cap is multiplied by the display count, so two displays and a
        // 1920 cap allow a 3840-wide virtual desktop. A missing layout counts as one display.
        if (maxWidth > 0 && _captureService is LinuxMultiDisplayCaptureService multiCap && multiCap.IsMultiDisplayActive)
        {
            var displayCount = multiCap.CurrentLayout?.DisplayCount ?? 1;
            maxWidth *= displayCount;
        }

        // No cap (zero or negative), a source already within the cap, or a failed native converter
        // all keep source size (rounded down to even), because only the native converter can scale
        // on the CPU path.
        if (maxWidth <= 0 || sourceWidth <= maxWidth || _nativeConverterFailed)
            return (sourceWidth & ~1, sourceHeight & ~1);

        // Height follows the source aspect ratio, e.g. a 3840x2160 capture with a 1920 cap gives
        // scale 0.5 and 1920x1080. Both results are rounded down to even by clearing the low bit.
        float scale = (float)maxWidth / sourceWidth;
        int width = maxWidth & ~1; // ensure even
        int height = (int)(sourceHeight * scale) & ~1; // ensure even

        return (width, height);
    }

    public event EncodedSampleHandler? OnEncodedSample;

    /// <summary>
    /// Writes a diagnostic message at trace level.
    /// </summary>
    private void DiagLog(string msg)
    {
        _logger?.LogTrace("{Message}", msg);
    }

    public EncodedVideoSource(
        ICaptureService captureService,
        IVideoEncoder encoder,
        StreamingConfiguration? streamingConfig = null,
        ILogger<EncodedVideoSource>? logger = null)
    {
        _captureService = captureService;
        _encoder = encoder;
        _streamingConfig = streamingConfig ?? new StreamingConfiguration();
        _logger = logger;

        _encoder.EncodingError += OnEncoderError;
    }

    /// <summary>
    /// Set the capture source to use for video
    /// </summary>
    public void SetCaptureSource(CaptureSource source)
    {
        _captureSource = source;
    }

    public async Task StartVideo()
    {
        _logger?.LogDebug("[EncodedVideoSource] StartVideo called");
        if (_isStarted)
        {
            _logger?.LogDebug("[EncodedVideoSource] Already started, returning");
            return;
        }

        if (_captureSource == null)
        {
            _logger?.LogDebug("[EncodedVideoSource] ERROR: Capture source not set");
            throw new InvalidOperationException("Capture source not set");
        }

        _logger?.LogDebug("Capture source: {CaptureSource}", _captureSource.Name);
        _logger?.LogDebug("Encoder: {EncoderName}, SupportedCodecs: {SupportedCodecs}",
            _encoder.Name, string.Join(", ", _encoder.SupportedCodecs));

        // The samples go out on H.264 tracks, so Streaming.DefaultCodec does not choose the codec;
        // an encoder without H264 falls back to VP8, then to its first codec
        var preferredCodec = _encoder.SupportedCodecs.Contains(VideoCodec.H264)
            ? VideoCodec.H264
            : _encoder.SupportedCodecs.Contains(VideoCodec.VP8)
                ? VideoCodec.VP8
                : _encoder.SupportedCodecs.FirstOrDefault();

        // FirstOrDefault on an empty codec list yields the enum default. This check assumes None
        // is that default value.
        if (preferredCodec == VideoCodec.None)
        {
            _logger?.LogDebug("[EncodedVideoSource] ERROR: Encoder does not support any codecs");
            throw new InvalidOperationException("Encoder does not support any codecs");
        }

        _logger?.LogDebug("Selected codec: {Codec}", preferredCodec);
        _logger?.LogInformation("Using codec: {Codec} (encoder supports: {SupportedCodecs})",
            preferredCodec, string.Join(", ", _encoder.SupportedCodecs));

        // Start the capture service with our source
        _logger?.LogDebug("Starting capture service for: {CaptureSource}", _captureSource.Name);
        _logger?.LogInformation("Starting capture service for source: {CaptureSource}", _captureSource.Name);
        await _captureService.StartCaptureAsync(_captureSource);
        _logger?.LogDebug("[EncodedVideoSource] Capture service started");

        _logger?.LogDebug("[EncodedVideoSource] Waiting for first captured frame to detect resolution...");

        // We need to wait for the first frame to get actual dimensions
        var captureWidth = 0;
        var captureHeight = 0;

        // Try to get dimensions from a quick test capture
        for (var attempt = 0; attempt < 50; attempt++)
        {
            var testFrame = await _captureService.CaptureFrameAsync();
            if (testFrame != null)
            {
                captureWidth = testFrame.Width;
                captureHeight = testFrame.Height;
                testFrame.Dispose();
                _logger?.LogDebug("Detected native resolution: {Width}x{Height} (attempt {Attempt})",
                    captureWidth, captureHeight, attempt + 1);
                break;
            }
            await Task.Delay(50);
        }

        // If no frame arrives, the encoder is sized for 1080p. The first real frame then triggers
        // a reinitialization when the size differs.
        if (captureWidth == 0 || captureHeight == 0)
        {
            captureWidth = 1920; // Standard HD fallback
            captureHeight = 1080;
            _logger?.LogDebug("Could not detect resolution, using fallback: {Width}x{Height}",
                captureWidth, captureHeight);
            _logger?.LogWarning("Could not detect capture resolution, using fallback 1920x1080");
        }

        _logger?.LogInformation("Using native capture resolution: {Width}x{Height}",
            captureWidth, captureHeight);

        // Initialize native converter at the capture's native resolution so we can
        // use it for both scaling and/or conversion in one pass.
        if (!_nativeConverterFailed)
        {
            try
            {
                _pixelConverter ??= new NativePixelFormatConverter();
            }
            catch (Exception ex)
            {
                _nativeConverterFailed = true;
                _logger?.LogWarning(ex, "Native pixel converter unavailable — streaming at full resolution (scaling disabled)");
            }
        }

        var (targetWidth, targetHeight) = ComputeTargetDimensions(captureWidth, captureHeight);

        // Capture target dimensions before any _encoder.InitializeAsync mutates the encoder's CurrentSettings
        var isDownscaling = targetWidth != captureWidth || targetHeight != captureHeight;
        if (isDownscaling)
        {
            _logger?.LogInformation(
                "Stream resolution capped: {CaptureW}x{CaptureH} -> {TargetW}x{TargetH} (MaxStreamWidth={Max})",
                captureWidth, captureHeight, targetWidth, targetHeight, _streamingConfig.MaxStreamWidth);
        }

        var frameRate = _streamingConfig.DefaultFrameRate;

        int bitrate;
        if (_streamingConfig.DefaultBitrate > 0)
        {
            // The configured value is in Mbps, e.g. 8.5 becomes 8,500,000 bits per second.
            bitrate = (int)(_streamingConfig.DefaultBitrate * 1_000_000);
        }
        else
        {
            // The automatic bitrate is width times height times 4 bits per pixel times frame rate,
            // rounded down to whole kbps and capped at MaxBitrate. For 1920x1080 at 30 fps that
            // gives about 248 Mbps, which the cap cuts to 20 Mbps. The product is computed as long
            // so it cannot overflow int before the cap.
            bitrate = (int)Math.Min((long)targetWidth * targetHeight * DefaultBitsPerPixel * frameRate / 1000 * 1000, MaxBitrate);
        }

        // Both a configured and a computed bitrate end up between 1 and 20 Mbps.
        bitrate = Math.Clamp(bitrate, MinBitrate, MaxBitrate);

        // Parse the configured encoder preset
        var encoderPreset = Enum.TryParse<VideoEncoderPreset>(_streamingConfig.Preset, true, out var configPreset)
            ? configPreset : VideoEncoderPreset.Balanced;

        _logger?.LogDebug("Calculated bitrate: {BitrateMbps:F1} Mbps", bitrate / 1000000.0);

        var encoderSettings = new VideoEncoderSettings
        {
            Codec = preferredCodec,
            Width = targetWidth,
            Height = targetHeight,
            FrameRate = frameRate,
            Bitrate = bitrate,
            KeyFrameInterval = _streamingConfig.KeyFrameInterval,
            Preset = encoderPreset,
            HardwareAcceleration = new HardwareAccelerationOptions
            {
                Enabled = _streamingConfig.EnableHardwareAcceleration && _encoder.IsHardwareAccelerated
            }
        };

        _logger?.LogDebug("Initializing encoder: {Width}x{Height}@{FrameRate}fps, {BitrateMbps:F1}Mbps, HW={HWEnabled}",
            encoderSettings.Width, encoderSettings.Height, encoderSettings.FrameRate,
            encoderSettings.Bitrate / 1000000.0, encoderSettings.HardwareAcceleration.Enabled);
        _logger?.LogInformation("Initializing {EncoderName} encoder with {Width}x{Height} @ {FrameRate}fps, {BitrateMbps:F1}Mbps",
            _encoder.Name, encoderSettings.Width, encoderSettings.Height,
            encoderSettings.FrameRate, encoderSettings.Bitrate / 1000000.0);

        var encoderInitialized = await _encoder.InitializeAsync(encoderSettings);
        _logger?.LogDebug("Encoder.InitializeAsync returned: {InitResult}", encoderInitialized);

        if (!encoderInitialized)
        {
            _logger?.LogDebug("Failed to initialize {EncoderName} encoder", _encoder.Name);
            _logger?.LogError("Failed to initialize {EncoderName} encoder", _encoder.Name);
            throw new InvalidOperationException("Failed to initialize video encoder");
        }

        // Cache GPU resource handles once (immutable for this capture session).
        _cachedDevicePtr = _captureService.GetD3D11DevicePtr();
        _cachedRenderNodePath = _captureService.GetRenderNodePath();

        // Try GPU zero-copy encoding path
        if (_encoder is IGpuVideoEncoder gpuCapableEncoder && _captureService.SupportsGpuFrames)
        {
            try
            {
                var gpuActivated = await TryActivateGpuPathAsync(gpuCapableEncoder, encoderSettings,
                    isDownscaling ? captureWidth : 0, isDownscaling ? captureHeight : 0);
                if (gpuActivated)
                {
                    _logger?.LogInformation(_gpuScalingSourceWidth > 0
                        ? "GPU zero-copy encoding path activated (with GPU scaling)"
                        : "GPU zero-copy encoding path activated");
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "GPU encoding init failed, using CPU path");
            }
        }

        // Compute minimum interval between frames to cap at target frame rate.
        // Events fire as fast as capture produces frames (uncapped for gaming).
        var targetFrameRate = _streamingConfig.DefaultFrameRate;
        // A zero or negative configured rate would divide by zero, so it falls back to 30 fps. At
        // 30 fps the minimum gap is Stopwatch.Frequency/30 ticks, about 33 ms.
        if (targetFrameRate <= 0) targetFrameRate = DefaultFrameRate;
        // Only this interval limits the rate. Frames that arrive before the next due time are
        // disposed, not queued; each kept frame moves the due time on by one interval.
        _minFrameIntervalTicks = Stopwatch.Frequency / targetFrameRate;

        _nextFrameDueTicks = 0;
        _frameRateStopwatch.Restart();

        // The started flag is set before a capture event is subscribed, so handlers never see a
        // started source that has no interval or encoder.
        _isStarted = true;
        _frameCount = 0;

        // Subscribe to the appropriate capture event:
        // GPU zero-copy when GPU encoding is active, event-driven CPU otherwise
        if (_useGpuEncoding)
        {
            _logger?.LogDebug("[EncodedVideoSource] Using GPU ZERO-COPY capture mode");
            _captureService.GpuFrameCaptured += OnGpuFrameCaptured;
        }
        else
        {
            _logger?.LogDebug("[EncodedVideoSource] Using EVENT-DRIVEN capture mode for low latency");
            _captureService.FrameCaptured += OnFrameCaptured;
        }

        _logger?.LogDebug("Video source started successfully with {EncoderName} encoder", _encoder.Name);
        _logger?.LogInformation("Started encoded video source with {EncoderName} encoder", _encoder.Name);
    }

    // ==================== Event-Driven Capture Handler ====================

    private int _frameCapturedEventCount = 0;
    private int _gpuFrameEventCount = 0;
    private int _encodedSampleCount = 0;
    private volatile bool _reinitializing = false;

    /// <summary>
    /// Event-driven frame handler for real-time push streaming.
    /// Receives frames directly from capture service thread when available.
    /// </summary>
    private async void OnFrameCaptured(object? sender, FrameCapturedEventArgs e)
    {
        if (!_isStarted) return;

        // Rate limiting: capture events fire as fast as frames are produced (uncapped for gaming)
        if (_frameRateStopwatch.ElapsedTicks < _nextFrameDueTicks)
        {
            e.Frame.Dispose();
            return;
        }
        // A due time more than one interval behind (after a pause) is moved up, so no burst follows.
        _nextFrameDueTicks = Math.Max(_nextFrameDueTicks, _frameRateStopwatch.ElapsedTicks - _minFrameIntervalTicks) + _minFrameIntervalTicks;

        var eventNum = Interlocked.Increment(ref _frameCapturedEventCount);
        if (eventNum <= 3 || eventNum % 100 == 0)
        {
            DiagLog($"OnFrameCaptured #{eventNum}: {e.Frame.Width}x{e.Frame.Height}, encoder expects {_encoder.CurrentSettings?.Width}x{_encoder.CurrentSettings?.Height}");
        }

        try
        {
            // Wait for semaphore - serializes frame processing (throttling happens at capture source)
            // If encoding is in-flight, drop this frame to keep pipeline moving
            if (!await _conversionSemaphore.WaitAsync(0))
            {
                e.Frame.Dispose();
                return;
            }

            RawVideoFrame? convertedFrame;
            try
            {
                var sourceWidth = e.Frame.Width;
                var sourceHeight = e.Frame.Height;

                // Compute target dimensions (may differ from source if capped by MaxStreamWidth)
                var (targetWidth, targetHeight) = ComputeTargetDimensions(sourceWidth, sourceHeight);

                // Check if encoder needs reinitialization for new target dimensions
                if (!await EnsureEncoderDimensionsAsync(targetWidth, targetHeight))
                    return;

                // Convert captured frame to encoder's expected format (with scaling if needed)
                convertedFrame = ConvertBGRAToEncoderFormat(e.Frame, targetWidth, targetHeight);

                // Copy I420 data out of the buffer that the next conversion reuses
                if (convertedFrame.Data == _i420ConversionBuffer)
                {
                    convertedFrame.Data = [.. convertedFrame.Data];
                }

                // Encode and send the converted frame while holding the semaphore, so a resize or
                // CloseVideo waits for it
                await EncodeAndSendConvertedFrameAsync(convertedFrame);
            }
            finally
            {
                e.Frame.Dispose();
                _conversionSemaphore.Release();
            }
        }
        catch (ObjectDisposedException)
        {
            // Expected during shutdown — capture service or encoder already disposed
        }
        catch (Exception ex)
        {
            DiagLog("Error in OnFrameCaptured: " + ex.Message);
            _logger?.LogError(ex, "Error in OnFrameCaptured event handler");
        }
    }

    /// <summary>
    /// Event-driven GPU frame handler for zero-copy encoding.
    /// No BGRA→I420 conversion — frame stays on GPU throughout.
    /// </summary>
    private async void OnGpuFrameCaptured(object? sender, GpuFrameCapturedEventArgs e)
    {
        // Each early exit must release the GPU frame. Otherwise the capture-side texture is never
        // returned.
        if (!_isStarted || _gpuEncoder == null)
        {
            e.GpuFrame.Release();
            return;
        }

        // Rate limiting: capture events fire as fast as frames are produced (uncapped for gaming)
        if (_frameRateStopwatch.ElapsedTicks < _nextFrameDueTicks)
        {
            e.GpuFrame.Release();
            return;
        }
        // A due time more than one interval behind (after a pause) is moved up, so no burst follows.
        _nextFrameDueTicks = Math.Max(_nextFrameDueTicks, _frameRateStopwatch.ElapsedTicks - _minFrameIntervalTicks) + _minFrameIntervalTicks;

        var eventNum = Interlocked.Increment(ref _gpuFrameEventCount);
        if (eventNum <= 3 || eventNum % 100 == 0)
        {
            DiagLog($"OnGpuFrameCaptured #{eventNum}: {e.GpuFrame.Width}x{e.GpuFrame.Height}");
        }

        try
        {
            if (!await _conversionSemaphore.WaitAsync(0))
            {
                e.GpuFrame.Release();
                return;
            }

            try
            {
                // Check encoder dimensions; if reinitialization fails, drop the frame.
                if (!await EnsureGpuEncoderDimensionsAsync(e.GpuFrame))
                {
                    e.GpuFrame.Release();
                    return;
                }

                // Encode directly from GPU — no CPU pixel copy
                var encodedFrame = await _gpuEncoder.EncodeGpuFrameAsync(e.GpuFrame);

                if (encodedFrame != null)
                {
                    var sampleNum = Interlocked.Increment(ref _encodedSampleCount);
                    if (sampleNum <= 5 || sampleNum % 100 == 0)
                    {
                        DiagLog($"GPU encoded frame #{sampleNum}: {encodedFrame.Data.Length} bytes, keyframe={encodedFrame.IsKeyFrame}");
                    }

                    OnEncodedSample?.Invoke(encodedFrame.Data, encodedFrame.IsKeyFrame);

                    var count = Interlocked.Increment(ref _frameCount);
                    if (count % FrameLogInterval == 0)
                    {
                        var stats = _encoder.GetStats();
                        _logger?.LogDebug("GPU zero-copy: {FrameCount} frames, {FrameRate:F1} fps", count, stats.FrameRate);
                    }
                }
            }
            finally
            {
                _conversionSemaphore.Release();
            }
        }
        catch (ObjectDisposedException)
        {
            // Expected during shutdown — capture service or encoder already disposed
        }
        catch (Exception ex)
        {
            DiagLog("Error in OnGpuFrameCaptured: " + ex.Message);
            _logger?.LogError(ex, "Error in OnGpuFrameCaptured event handler");
        }
    }

    /// <summary>
    /// Checks if encoder dimensions match the frame dimensions and reinitializes if needed.
    /// Must be called while holding the encoding lock (reinitialization is not thread-safe).
    /// </summary>
    private async Task<bool> EnsureEncoderDimensionsAsync(int frameWidth, int frameHeight)
    {
        var currentSettings = _encoder.CurrentSettings;
        if (currentSettings == null)
            return false;

        if (frameWidth == currentSettings.Width && frameHeight == currentSettings.Height)
            return true;

        // If a reinitialization is already running, the frame is rejected rather than starting a
        // second one.
        if (_reinitializing) return false;

        _reinitializing = true;
        try
        {
            _logger?.LogInformation(
                "Frame dimensions changed from {OldW}x{OldH} to {NewW}x{NewH}, reinitializing encoder",
                currentSettings.Width, currentSettings.Height, frameWidth, frameHeight);

            return await ReinitializeEncoderCoreAsync(currentSettings, frameWidth, frameHeight);
        }
        finally
        {
            _reinitializing = false;
        }
    }

    /// <summary>
    /// Checks if GPU encoder dimensions match the GPU frame dimensions and reinitializes if needed.
    /// Must be called while holding the encoding lock.
    /// </summary>
    private async Task<bool> EnsureGpuEncoderDimensionsAsync(GpuCaptureFrame gpuFrame)
    {
        var currentSettings = _encoder.CurrentSettings;
        if (currentSettings == null)
            return false;

        // For GPU scaling: _gpuScalingSourceWidth == source dimensions, encoder is at target dimensions.
        // For non-scaling: encoder dimensions must match frame dimensions.
        if (_gpuScalingSourceWidth > 0)
        {
            // GPU scaling is active: encoder is at target dims, frame is at source dims.
            if (gpuFrame.Width == _gpuScalingSourceWidth && gpuFrame.Height == _gpuScalingSourceHeight)
                return true;
        }
        else
        {
            if (gpuFrame.Width == currentSettings.Width && gpuFrame.Height == currentSettings.Height)
                return true;
        }

        if (_reinitializing) return false; // Don't re-enter

        _reinitializing = true;
        try
        {
            // Compute target dimensions with MaxStreamWidth cap
            var (targetWidth, targetHeight) = ComputeTargetDimensions(gpuFrame.Width, gpuFrame.Height);
            var needsDownscaling = targetWidth != gpuFrame.Width || targetHeight != gpuFrame.Height;

            _logger?.LogInformation(
                "GPU frame dimensions changed to {NewW}x{NewH} (target {TargetW}x{TargetH}), reinitializing encoder",
                gpuFrame.Width, gpuFrame.Height,
                targetWidth, targetHeight);

            // The encoder is resized first. The GPU path is then rebuilt against the settings that
            // were actually applied.
            if (!await ReinitializeEncoderCoreAsync(currentSettings, targetWidth, targetHeight))
                return false;

            // Reactivate GPU path with scaling if needed
            if (_gpuEncoder != null)
            {
                var reactivated = await TryActivateGpuPathAsync(_gpuEncoder, _encoder.CurrentSettings!,
                    needsDownscaling ? gpuFrame.Width : 0,
                    needsDownscaling ? gpuFrame.Height : 0);
                if (reactivated)
                {
                    _logger?.LogInformation(
                        "GPU encoding path reinitialized at {Width}x{Height}",
                        targetWidth, targetHeight);
                    return true;
                }
            }

            // GPU path could not be reactivated — fall back to CPU encoding
            if (needsDownscaling)
            {
                _logger?.LogInformation("New resolution requires downscaling ({SourceW}x{SourceH} -> {TargetW}x{TargetH}), switching to CPU encoding path",
                    gpuFrame.Width, gpuFrame.Height, targetWidth, targetHeight);
            }
            else
            {
                _logger?.LogWarning("GPU encoding reinit failed, switching to CPU encoding path");
            }

            // This unsubscribes GPU frames and subscribes CPU frames. The current GPU frame is
            // released by the caller because false is returned.
            SwitchGpuToCpuPath();
            return false; // GPU frame dropped, CPU path starts on next frame
        }
        finally
        {
            _reinitializing = false;
        }
    }

    /// <summary>
    /// Core encoder reinitialization logic shared by CPU and GPU frame paths.
    /// </summary>
    private async Task<bool> ReinitializeEncoderCoreAsync(VideoEncoderSettings currentSettings,
        int targetWidth, int targetHeight)
    {
        // Everything except the dimensions is carried over, so a resize never changes codec,
        // bitrate or frame rate.
        var newSettings = new VideoEncoderSettings
        {
            Codec = currentSettings.Codec,
            Width = targetWidth,
            Height = targetHeight,
            FrameRate = currentSettings.FrameRate,
            Bitrate = currentSettings.Bitrate,
            KeyFrameInterval = currentSettings.KeyFrameInterval,
            Preset = currentSettings.Preset,
            HardwareAcceleration = currentSettings.HardwareAcceleration
        };

        var success = await _encoder.ReinitializeAsync(newSettings);
        if (success)
        {
            // After a resize the decoder needs a keyframe, so the next frame is forced to be an
            // IDR.
            _encoder.ForceKeyFrame();
        }
        else
        {
            _logger?.LogError("Failed to reinitialize encoder for {Width}x{Height}",
                targetWidth, targetHeight);
        }

        return success;
    }

    /// <summary>
    /// Switches from GPU zero-copy to CPU encoding path.
    /// </summary>
    private void SwitchGpuToCpuPath()
    {
        // The GPU handler is unsubscribed before the GPU fields are cleared, and the CPU handler
        // is subscribed last, so no frame arrives in a half-switched state.
        _captureService.GpuFrameCaptured -= OnGpuFrameCaptured;
        _useGpuEncoding = false;
        _gpuEncoder = null;
        _gpuScalingSourceWidth = 0;
        _gpuScalingSourceHeight = 0;
        _captureService.FrameCaptured += OnFrameCaptured;
    }

    /// <summary>
    /// Attempts to activate the GPU encoding path using cached resource handles.
    /// Chooses between GPU scaling (sourceWidth/Height > 0) and non-scaling initialization.
    /// </summary>
    private async Task<bool> TryActivateGpuPathAsync(IGpuVideoEncoder gpuEnc,
        VideoEncoderSettings settings, int sourceWidth = 0, int sourceHeight = 0)
    {
        bool needsScaling = sourceWidth > 0 && sourceHeight > 0 &&
            (sourceWidth != settings.Width || sourceHeight != settings.Height);
        // Equal nonzero source dimensions still go through the scaling initializer, which keeps
        // the video processor in the pipeline for color conversion.
        bool needsVpForColor = sourceWidth > 0 && sourceHeight > 0 && !needsScaling;

        // Try D3D11 shared textures first
        if (_cachedDevicePtr != nint.Zero)
        {
            bool ok;
            // If scaling or color processing is needed but the encoder cannot scale on the GPU,
            // the D3D11 path is refused here rather than being initialized without it.
            if ((needsScaling || needsVpForColor) && gpuEnc.SupportsGpuScaling)
            {
                ok = await gpuEnc.InitializeGpuWithScalingAsync(
                    settings, _cachedDevicePtr, sourceWidth, sourceHeight);
            }
            else if (!needsScaling && !needsVpForColor)
            {
                ok = await gpuEnc.InitializeGpuAsync(settings, _cachedDevicePtr);
            }
            else
            {
                ok = false;
            }

            if (ok && gpuEnc.IsGpuEncodingActive)
            {
                _useGpuEncoding = true;
                _gpuEncoder = gpuEnc;
                _gpuScalingSourceWidth = (needsScaling || needsVpForColor) ? sourceWidth : 0;
                _gpuScalingSourceHeight = (needsScaling || needsVpForColor) ? sourceHeight : 0;
                return true;
            }
        }

        // Try DMA-BUF path (no scaling/VP support)
        if (!needsScaling && _cachedRenderNodePath != null)
        {
            if (await gpuEnc.InitializeGpuDmaBufAsync(settings, _cachedRenderNodePath) && gpuEnc.IsGpuEncodingActive)
            {
                _useGpuEncoding = true;
                _gpuEncoder = gpuEnc;
                return true;
            }
        }

        // Try CVPixelBuffer path (no scaling/VP support)
        if (!needsScaling)
        {
            if (await gpuEnc.InitializeGpuCVPixelBufferAsync(settings) && gpuEnc.IsGpuEncodingActive)
            {
                _useGpuEncoding = true;
                _gpuEncoder = gpuEnc;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Encode and send a frame that has already been converted to encoder format
    /// </summary>
    private async Task EncodeAndSendConvertedFrameAsync(RawVideoFrame convertedFrame)
    {
        try
        {
            var encodedFrame = await _encoder.EncodeFrameAsync(convertedFrame);
            if (encodedFrame != null)
            {
                // Log encoded sample delivery
                var sampleNum = Interlocked.Increment(ref _encodedSampleCount);
                if (sampleNum <= 5 || sampleNum % 100 == 0)
                {
                    DiagLog($"Encoded frame #{sampleNum}: {encodedFrame.Data.Length} bytes, keyframe={encodedFrame.IsKeyFrame}, subscribers={OnEncodedSample != null}");
                }

                // Send encoded sample directly via callback
                OnEncodedSample?.Invoke(encodedFrame.Data, encodedFrame.IsKeyFrame);

                var count = Interlocked.Increment(ref _frameCount);
                if (count % FrameLogInterval == 0)
                {
                    var stats = _encoder.GetStats();
                    _logger?.LogDebug("Event-driven: {FrameCount} frames, {FrameRate:F1} fps", count, stats.FrameRate);
                }
            }
            else
            {
                // Encoder returned null - log for diagnostics
                var dropped = _encoder.GetStats().DroppedFrames;
                if (dropped <= 3 || dropped % 100 == 0)
                {
                    DiagLog($"Encoder returned null (dropped={dropped}), frame {convertedFrame.Width}x{convertedFrame.Height}, encoder {_encoder.CurrentSettings?.Width}x{_encoder.CurrentSettings?.Height}");
                }
            }
        }
        catch (Exception ex)
        {
            DiagLog("Error encoding frame: " + ex.Message);
            _logger?.LogError(ex, "Error encoding frame");
        }
    }

    public async Task CloseVideo()
    {
        // The flag is cleared first so that handlers already running return early. Unsubscribing
        // the handler that was never added has no effect.
        _isStarted = false;

        // Unsubscribe from both capture event types
        _captureService.GpuFrameCaptured -= OnGpuFrameCaptured;
        _captureService.FrameCaptured -= OnFrameCaptured;
        _useGpuEncoding = false;
        _gpuEncoder = null;
        _gpuScalingSourceWidth = 0;
        _gpuScalingSourceHeight = 0;
        _cachedDevicePtr = nint.Zero;
        _cachedRenderNodePath = null;

        // Wait for any in-flight encoding call to complete before returning.
        // This prevents a race where encoding is still running
        // while the caller proceeds to tear down downstream resources.
        if (!await _conversionSemaphore.WaitAsync(TimeSpan.FromSeconds(5)))
        {
            _logger?.LogWarning("Timed out waiting for in-flight encoding to complete during CloseVideo");
        }
        else
        {
            _conversionSemaphore.Release();
        }
    }

    /// <summary>
    /// Force the next encoded frame to be a keyframe (IDR).
    /// </summary>
    public void ForceKeyFrame()
    {
        _encoder.ForceKeyFrame();
    }

    /// <summary>
    /// Converts BGRA32 captured frames to the encoder's expected pixel format, with optional scaling.
    /// When targetWidth/targetHeight differ from source, uses NativePixelFormatConverter
    /// to combine scaling and conversion in a single pass.
    /// The managed fallback reuses a pre-allocated I420 buffer.
    /// </summary>
    private RawVideoFrame ConvertBGRAToEncoderFormat(CaptureFrame source, int targetWidth, int targetHeight)
    {
        var needsScaling = targetWidth != source.Width || targetHeight != source.Height;
        // Use the encoder's preferred pixel format
        var targetFormat = _encoder.PreferredInputFormat;

        // Try native converter first — handles both scaling AND conversion in one pass
        if (!_nativeConverterFailed)
        {
            try
            {
                _pixelConverter ??= new NativePixelFormatConverter();

                byte[] convertedData;
                if (needsScaling || targetFormat != VideoPixelFormat.I420)
                {
                    convertedData = _pixelConverter.Convert(
                        source.Data, source.Width, source.Height, source.Stride,
                        VideoPixelFormat.BGRA32, targetFormat,
                        targetWidth, targetHeight);
                }
                else
                {
                    convertedData = _pixelConverter.ConvertBGRAToI420(
                        source.Data, source.Width, source.Height, source.Stride);
                }

                return new RawVideoFrame
                {
                    Data = convertedData,
                    Width = targetWidth,
                    Height = targetHeight,
                    PixelFormat = targetFormat,
                    TimestampUs = source.TimestampUs,
                    Stride = targetWidth
                };
            }
            catch (Exception ex)
            {
                // One failure disables the native converter for the rest of this instance,
                // including scaling.
                _nativeConverterFailed = true;
                _logger?.LogWarning(ex, "Native pixel format converter failed, falling back to managed conversion");
            }
        }

        // Fallback: pre-allocated buffer reused across frames (no scaling support; an odd source
        // loses its last column or row)
        var width = targetWidth;
        var height = targetHeight;

        var lumaStride = width;
        var lumaSize = lumaStride * height;
        // Each I420 chroma plane is a quarter of the luma plane, e.g. 1920x1080 gives 2,073,600 +
        // 2×518,400 = 3,110,400 bytes.
        var chromaSize = lumaSize / 4;
        var requiredSize = lumaSize + chromaSize * 2;

        // The buffer only grows and is reused for equal or smaller frames. The frame reports the
        // current size, not the buffer length.
        if (_i420ConversionBuffer == null || _i420ConversionBufferSize < requiredSize)
        {
            _i420ConversionBuffer = new byte[requiredSize];
            _i420ConversionBufferSize = requiredSize;
        }

        ConvertBGRAToI420Core(source.Data, _i420ConversionBuffer, width, height, source.Stride, lumaSize, chromaSize);

        return new RawVideoFrame
        {
            Data = _i420ConversionBuffer,
            Width = width,
            Height = height,
            PixelFormat = VideoPixelFormat.I420,
            TimestampUs = source.TimestampUs,
            Stride = lumaStride
        };
    }

    private void OnEncoderError(object? sender, VideoEncoderErrorEventArgs e)
    {
        _logger?.LogError(e.Exception, "Encoder error: {Error}", e.Error);
    }

    public VideoEncoderStats GetEncoderStats()
    {
        return _encoder.GetStats();
    }

    public string EncoderName => _encoder.Name;

    /// <summary>True when GPU zero-copy path is active (vs CPU BGRA→I420 fallback).</summary>
    public bool IsGpuEncoding => _useGpuEncoding;

    public void Dispose()
    {
        // This blocks synchronously on the async dispose, which waits up to 5 s for in-flight
        // encoding.
        DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            await CloseVideo();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error closing video during disposal");
        }

        // The semaphore is disposed after CloseVideo has waited for it. A handler that is still
        // running then ends in the ObjectDisposedException catch.
        _pixelConverter?.Dispose();
        _conversionSemaphore?.Dispose();
        _encoder.EncodingError -= OnEncoderError;

        GC.SuppressFinalize(this);
    }
}
