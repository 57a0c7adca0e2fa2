using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace CyreMex.Avalonia.Services.VideoEncoding;

/// <summary>
/// Base class for video encoder implementations with common functionality
/// </summary>
public abstract class VideoEncoderBase : IVideoEncoder
{
    private readonly Stopwatch _statsStopwatch = new();
    private readonly SemaphoreSlim _encoderLock = new(1, 1);
    protected readonly ILogger? _logger;
    
    private long _encodedFrames;
    private long _droppedFrames;
    private long _totalEncodeTimeMs;
    private long _lastEncodeTimeMs;
    private long _totalBytesEncoded;
    private bool _forceKeyFrame;
    private bool _disposed;
    
    /// <summary>
    /// Name of the encoder implementation
    /// </summary>
    public abstract string Name { get; }
    
    /// <summary>
    /// Description of the encoder
    /// </summary>
    public abstract string Description { get; }
    
    /// <summary>
    /// Whether this encoder uses hardware acceleration
    /// </summary>
    public abstract bool IsHardwareAccelerated { get; }
    
    /// <summary>
    /// Get the preferred input pixel format for optimal performance.
    /// Default is I420. Override in native encoders to return BGRA to avoid a BGRA ↔ I420 ↔ BGRA round-trip.
    /// </summary>
    public virtual VideoPixelFormat PreferredInputFormat => VideoPixelFormat.I420;
    
    /// <summary>
    /// Codecs supported by this encoder
    /// </summary>
    public abstract IReadOnlyList<VideoCodec> SupportedCodecs { get; }
    
    /// <summary>
    /// Current encoder settings (null if not initialized)
    /// </summary>
    public VideoEncoderSettings? CurrentSettings { get; protected set; }
    
    /// <summary>
    /// Whether the encoder is initialized and ready
    /// </summary>
    public bool IsInitialized { get; protected set; }
    
    /// <summary>
    /// Event raised when encoding fails
    /// </summary>
    public event EventHandler<VideoEncoderErrorEventArgs>? EncodingError;
    
    /// <summary>
    /// Event raised when performance statistics are updated
    /// </summary>
    public event EventHandler<VideoEncoderStatsEventArgs>? StatsUpdated;
    
    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="logger">Optional logger</param>
    protected VideoEncoderBase(ILogger? logger = null)
    {
        _logger = logger;
    }
    
    /// <summary>
    /// Reinitialize the encoder with new settings
    /// </summary>
    public async Task<bool> ReinitializeAsync(VideoEncoderSettings settings)
    {
        // Reinitialization waits for the lock instead of dropping like EncodeFrameAsync does, so
        // any encode in progress finishes before the native encoder is torn down.
        await _encoderLock.WaitAsync();
        try
        {
            if (IsInitialized)
            {
                _logger?.LogInformation("Reinitializing {EncoderName} encoder with new settings: {Width}x{Height}@{FrameRate}fps, {Bitrate}bps", 
                    Name, settings.Width, settings.Height, settings.FrameRate, settings.Bitrate);
                
                // Dispose current encoder but keep the object
                try
                {
                    // Flush runs before DisposeEncoder so pending output is drained while the
                    // encoder still exists; a failure here is logged and the old state is cleared
                    // anyway.
                    await FlushAsync();
                    DisposeEncoder();
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Error disposing {EncoderName} encoder during reinitialization", Name);
                }
                
                IsInitialized = false;
                CurrentSettings = null;
                
                // Reset stats
                _statsStopwatch.Reset();
                // Counters restart at zero so frame rate and bitrate for the new settings are not
                // averaged over the old session; the stopwatch is restarted by InitializeAsync on
                // success.
                Interlocked.Exchange(ref _encodedFrames, 0);
                Interlocked.Exchange(ref _droppedFrames, 0);
                Interlocked.Exchange(ref _totalEncodeTimeMs, 0);
                Interlocked.Exchange(ref _totalBytesEncoded, 0);
            }
            
            // Called while still holding the lock; InitializeAsync does not take the lock itself,
            // so this does not deadlock on the non-reentrant semaphore.
            return await InitializeAsync(settings);
        }
        finally
        {
            _encoderLock.Release();
        }
    }
    
    /// <summary>
    /// Initialize the encoder with the specified settings
    /// </summary>
    public async Task<bool> InitializeAsync(VideoEncoderSettings settings)
    {
        // A second call with different settings keeps the old ones and still reports success; new
        // settings take effect only through ReinitializeAsync.
        if (IsInitialized)
        {
            _logger?.LogWarning("Encoder already initialized");
            return true;
        }
        
        try
        {
            _logger?.LogInformation("Initializing {EncoderName} encoder with {Width}x{Height}@{FrameRate}fps", 
                Name, settings.Width, settings.Height, settings.FrameRate);
            
            // Validate codec support
            if (!SupportedCodecs.Contains(settings.Codec))
            {
                throw new NotSupportedException($"Codec {settings.Codec} not supported by {Name}");
            }
            
            // State is only marked initialized when the implementation reports success, so a false
            // return leaves CurrentSettings null and the stopwatch stopped.
            var success = await InitializeEncoderAsync(settings);
            
            if (success)
            {
                CurrentSettings = settings;
                IsInitialized = true;
                _statsStopwatch.Start();
                _logger?.LogInformation("{EncoderName} encoder initialized successfully", Name);
            }
            else
            {
                _logger?.LogError("Failed to initialize {EncoderName} encoder", Name);
            }
            
            return success;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error initializing {EncoderName} encoder", Name);
            // Initialization failures are raised as non-recoverable, unlike per-frame failures.
            OnEncodingError("Failed to initialize encoder", ex, false);
            return false;
        }
    }
    
    /// <summary>
    /// Encode a raw video frame
    /// </summary>
    public async Task<EncodedVideoFrame?> EncodeFrameAsync(RawVideoFrame frame)
    {
        // Try to acquire lock for frame dropping
        if (!await _encoderLock.WaitAsync(0))
        {
            // If we can't immediately acquire the lock, drop the frame
            Interlocked.Increment(ref _droppedFrames);
            // A zero timeout makes this non-blocking: if another encode or a reinitialize holds
            // the lock the frame is counted as dropped, which keeps capture from queuing behind a
            // slow encoder.
            return null;
        }
        
        try
        {
            if (!IsInitialized || CurrentSettings == null)
            {
                // These exceptions are thrown inside the outer try/finally but outside the inner
                // catch, so they reach the caller after the lock is released rather than being
                // counted as drops.
                throw new InvalidOperationException("Encoder not initialized");
            }
            
            if (_disposed)
            {
                throw new ObjectDisposedException(Name);
            }
            
            // Validate frame dimensions
            if (frame.Width != CurrentSettings.Width || frame.Height != CurrentSettings.Height)
            {
                _logger?.LogWarning(
                    "Frame size mismatch: expected {ExpectedWidth}x{ExpectedHeight}, got {ActualWidth}x{ActualHeight}",
                    CurrentSettings.Width, CurrentSettings.Height, frame.Width, frame.Height);
                Interlocked.Increment(ref _droppedFrames);
                // Mismatched frames are dropped, not scaled; the caller must reinitialize to
                // change resolution.
                return null;
            }
            
            // Validate frame data
            var expectedSize = frame.GetExpectedSize();
            // Only a short buffer is rejected; a longer one is accepted, for example with row
            // padding.
            if (frame.Data.Length < expectedSize)
            {
                _logger?.LogWarning(
                    "Frame data too small: expected {ExpectedSize} bytes, got {ActualSize}",
                    expectedSize, frame.Data.Length);
                Interlocked.Increment(ref _droppedFrames);
                return null;
            }
            
            try
            {
                var stopwatch = Stopwatch.StartNew();
                
                var encoded = await EncodeFrameInternalAsync(frame, _forceKeyFrame);
                // The flag is cleared even if the encoder returned null, so a keyframe request can
                // be lost on a skipped frame; if the call throws, the flag stays set for the next
                // frame.
                _forceKeyFrame = false;
                
                if (encoded != null)
                {
                    stopwatch.Stop();
                    
                    // Update statistics
                    _lastEncodeTimeMs = stopwatch.ElapsedMilliseconds;
                    // Only successful encodes add to the time total, so average encode time and
                    // the CPU estimate ignore skipped and failed frames.
                    Interlocked.Add(ref _totalEncodeTimeMs, _lastEncodeTimeMs);
                    Interlocked.Add(ref _totalBytesEncoded, encoded.Data.Length);
                    Interlocked.Increment(ref _encodedFrames);
                    
                    // Update stats periodically (every 30 frames)
                    if (_encodedFrames % 30 == 0)
                    {
                        // With the counter checked after increment, stats fire on frames 30, 60,
                        // 90 and so on.
                        UpdateStats();
                    }
                    
                    return encoded;
                }
                else
                {
                    // Encoder returned null (frame skipped)
                    Interlocked.Increment(ref _droppedFrames);
                    return null;
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error encoding frame");
                Interlocked.Increment(ref _droppedFrames);
                // Per-frame failures are reported as recoverable so the stream can continue with
                // the next frame.
                OnEncodingError("Failed to encode frame", ex, isRecoverable: true);
                return null;
            }
        }
        finally
        {
            _encoderLock.Release();
        }
    }
    
    /// <summary>
    /// Flush any pending frames
    /// </summary>
    public virtual Task FlushAsync()
    {
        _logger?.LogDebug("Flushing {EncoderName} encoder", Name);
        return Task.CompletedTask;
    }
    
    /// <summary>
    /// Force the next frame to be a keyframe
    /// </summary>
    public void ForceKeyFrame()
    {
        // This is read and cleared inside EncodeFrameAsync under the lock, but set here without
        // it; a request made during an encode may be consumed by that encode.
        _forceKeyFrame = true;
        _logger?.LogDebug("Next frame will be a keyframe");
    }
    
    /// <summary>
    /// Get current encoding statistics
    /// </summary>
    public VideoEncoderStats GetStats()
    {
        var elapsed = _statsStopwatch.Elapsed.TotalSeconds;
        // Example: 900 frames over 30 seconds of stopwatch time gives 30 fps.
        var frameRate = elapsed > 0 ? _encodedFrames / elapsed : 0;
        var avgEncodeTime = _encodedFrames > 0 
            ? TimeSpan.FromMilliseconds((double)_totalEncodeTimeMs / _encodedFrames) 
            : TimeSpan.Zero;
        // Example: 3,750,000 bytes over 10 seconds is 30,000,000 bits / 10 = 3,000,000 bps.
        var bitrate = elapsed > 0 ? (_totalBytesEncoded * 8) / elapsed : 0; // bits per second
        
        return new VideoEncoderStats
        {
            EncodedFrames = _encodedFrames,
            DroppedFrames = _droppedFrames,
            FrameRate = frameRate,
            Bitrate = bitrate,
            TotalBytesEncoded = _totalBytesEncoded,
            AverageEncodeTime = avgEncodeTime,
            LastEncodeTime = TimeSpan.FromMilliseconds(_lastEncodeTimeMs),
            CpuUsage = EstimateCpuUsage(),
            MemoryUsage = GC.GetTotalMemory(false),
            IsHardwareAccelerated = IsHardwareAccelerated,
            HardwareDevice = GetHardwareDevice()
        };
    }
    
    /// <summary>
    /// Dispose async
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (!_disposed)
        {
            // Waits, without blocking a thread, for an encode or reinitialize in progress to
            // release the lock, so the encoder is never torn down under it and the lock is not
            // disposed while held.
            if (await _encoderLock.WaitAsync(Timeout.InfiniteTimeSpan))
            {
                try
                {
                    if (IsInitialized)
                    {
                        try
                        {
                            await FlushAsync();
                            DisposeEncoder();
                        }
                        catch (Exception ex)
                        {
                            _logger?.LogError(ex, "Error disposing {EncoderName} encoder", Name);
                        }
                    }
                    
                    // Stop the stats stopwatch
                    _statsStopwatch.Stop();
                }
                finally
                {
                    _encoderLock.Release();
                }
            }
            
            // Always dispose the lock
            _encoderLock.Dispose();
            
            _disposed = true;
            IsInitialized = false;
        }
        
        GC.SuppressFinalize(this);
    }
    
    /// <summary>
    /// Dispose
    /// </summary>
    public void Dispose()
    {
        if (!_disposed)
        {
            // Try to acquire lock with timeout to prevent hanging; when an encode or reinitialize
            // still holds it, DisposeAsync tears the encoder down once that releases the lock.
            if (!_encoderLock.Wait(TimeSpan.FromSeconds(5)))
            {
                _ = DisposeAsync().AsTask();
                return;
            }
            try
            {
                if (IsInitialized)
                {
                    try
                    {
                        // Flush is bounded to five seconds so synchronous disposal cannot block
                        // indefinitely; a timeout does not prevent DisposeEncoder from running.
                        FlushAsync().Wait(TimeSpan.FromSeconds(5));
                        DisposeEncoder();
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogError(ex, "Error disposing {EncoderName} encoder", Name);
                    }
                }
                
                // Stop the stats stopwatch
                _statsStopwatch.Stop();
            }
            finally
            {
                _encoderLock.Release();
            }
            
            _encoderLock.Dispose();
            
            _disposed = true;
            IsInitialized = false;
        }
        
        GC.SuppressFinalize(this);
    }
    
    /// <summary>
    /// Get the name of the hardware device being used (for hardware-accelerated encoders)
    /// </summary>
    protected virtual string? GetHardwareDevice() => null;
    
    /// <summary>
    /// Estimate CPU usage based on encoding performance
    /// </summary>
    protected virtual double EstimateCpuUsage()
    {
        // Simple estimation based on encoding time vs frame time
        if (CurrentSettings == null || _encodedFrames == 0)
            return 0;
        
        // Example: at 30 fps the frame budget is 33.3 ms; an average encode of 10 ms gives 30%,
        // and anything at or over the budget reports 100%.
        var frameTimeMs = 1000.0 / CurrentSettings.FrameRate;
        var avgEncodeTimeMs = (double)_totalEncodeTimeMs / _encodedFrames;
        
        // If encoding takes more than the frame time, we're at capacity
        return Math.Min(100.0, (avgEncodeTimeMs / frameTimeMs) * 100.0);
    }
    
    /// <summary>
    /// Record that a frame was encoded
    /// </summary>
    protected void RecordFrameEncoded(long encodedBytes, long encodeTimeMs)
    {
        // For implementations that account frames themselves; a frame also returned through
        // EncodeFrameAsync would be counted twice.
        Interlocked.Add(ref _totalBytesEncoded, encodedBytes);
        Interlocked.Add(ref _totalEncodeTimeMs, encodeTimeMs);
        Interlocked.Exchange(ref _lastEncodeTimeMs, encodeTimeMs);
        
        // The incremented value is used directly so exactly one caller sees each multiple of 30.
        if (Interlocked.Increment(ref _encodedFrames) % 30 == 0)
        {
            UpdateStats();
        }
    }
    
    /// <summary>
    /// Record that a frame was dropped
    /// </summary>
    protected void RecordFrameDropped()
    {
        Interlocked.Increment(ref _droppedFrames);
    }
    
    /// <summary>
    /// Fire the encoding error event
    /// </summary>
    protected void OnEncodingError(string error, Exception? exception, bool isRecoverable)
    {
        // Handlers run synchronously on the encoding thread while the encoder lock may be held.
        EncodingError?.Invoke(this, new VideoEncoderErrorEventArgs
        {
            Error = error,
            Exception = exception,
            IsRecoverable = isRecoverable
        });
    }
    
    /// <summary>
    /// Update and fire stats
    /// </summary>
    private void UpdateStats()
    {
        var stats = GetStats();
        StatsUpdated?.Invoke(this, new VideoEncoderStatsEventArgs { Stats = stats });
        
        _logger?.LogDebug(
            "{EncoderName} stats: {EncodedFrames} frames, {FrameRate:F1} fps, {DroppedFrames} dropped, {AvgEncodeTimeMs:F1}ms avg encode time",
            Name, stats.EncodedFrames, stats.FrameRate, stats.DroppedFrames, stats.AverageEncodeTime.TotalMilliseconds);
    }
    
    // Abstract methods for derived classes to implement
    
    /// <summary>
    /// Initialize the encoder implementation (ffmpeg, openh264, libvpx, etc)
    /// </summary>
    protected abstract Task<bool> InitializeEncoderAsync(VideoEncoderSettings settings);
    
    /// <summary>
    /// Encode a single video frame implementation
    /// </summary>
    protected abstract Task<EncodedVideoFrame?> EncodeFrameInternalAsync(RawVideoFrame frame, bool forceKeyFrame);
    
    /// <summary>
    /// Dispose encoder specific resources
    /// </summary>
    protected abstract void DisposeEncoder();
}
