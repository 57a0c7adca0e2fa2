using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace CyreMex.Avalonia.Services.VideoEncoding;

/// <summary>
/// Factory for creating video encoders
/// </summary>
public class VideoEncoderFactory
{
    private readonly VideoEncoderRegistry _registry;
    private readonly ILogger<VideoEncoderFactory> _logger;
    
    /// <summary>
    /// Create a new VideoEncoderFactory
    /// </summary>
    /// <param name="logger">Optional logger</param>
    public VideoEncoderFactory(ILogger<VideoEncoderFactory>? logger = null)
    {
        _logger = logger ?? NullLogger<VideoEncoderFactory>.Instance;
        // The registry always gets no logger, regardless of the factory logger.
        _registry = new VideoEncoderRegistry(null);
    }
    
    /// <summary>
    /// Get available encoders with their capabilities
    /// </summary>
    /// <returns>List of available encoders</returns>
    public async Task<IReadOnlyList<EncoderInfo>> GetAvailableEncodersAsync()
    {
        var registeredEncoders = _registry.GetRegisteredEncoders();
        var availableEncoders = new List<EncoderInfo>();
        
        foreach (var encoderName in registeredEncoders)
        {
            var info = _registry.GetEncoderInfo(encoderName);
            if (info != null)
            {
                // Test if encoder is actually available
                var testEncoder = await _registry.CreateEncoderAsync(encoderName);
                if (testEncoder != null)
                {
                    availableEncoders.Add(info);
                    // Only Dispose is called, not DisposeAsync; the probe encoder is never
                    // initialized.
                    testEncoder.Dispose();
                }
            }
        }
        
        _logger.LogInformation("Found {EncoderCount} available encoders", availableEncoders.Count);
        return availableEncoders;
    }
    
    /// <summary>
    /// Create an encoder by name
    /// </summary>
    /// <param name="encoderName">Encoder name</param>
    /// <returns>Configured encoder instance or null</returns>
    public async Task<IVideoEncoder?> CreateEncoderAsync(string encoderName)
    {
        _logger.LogDebug("Creating encoder: {EncoderName}", encoderName);
        
        try
        {
            var encoder = await _registry.CreateEncoderAsync(encoderName);
            
            if (encoder != null)
            {
                _logger.LogDebug("Successfully created encoder: {EncoderName} ({ActualName})", 
                    encoderName, encoder.Name);
            }
            else
            {
                _logger.LogDebug("Failed to create encoder: {EncoderName} (returned null)", encoderName);
            }
            
            return encoder;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Error creating encoder {EncoderName}", encoderName);
            // The error is logged at debug level only and rethrown, so the caller decides how
            // serious it is.
            throw;
        }
    }
    
    /// <summary>
    /// Create a default encoder for the specified codec
    /// </summary>
    /// <param name="codec">Preferred codec</param>
    /// <returns>Best available encoder for the codec</returns>
    public async Task<IVideoEncoder?> CreateDefaultEncoderAsync(VideoCodec codec)
    {
        _logger.LogDebug("Creating default encoder for codec: {Codec}", codec);
        
        var requirements = new EncoderRequirements
        {
            Codec = codec,
            PreferHardwareAcceleration = true
        };
        
        // Only the encoder from the registry result is used; the first element is discarded.
        var (_, encoder) = await _registry.FindBestEncoderAsync(requirements);
        
        if (encoder == null)
        {
            _logger.LogWarning("No encoder found for {Codec}, falling back to mock encoder", codec);
            // When no real encoder matches, a mock encoder named "mock" is returned instead of
            // null, so callers may get an encoder that does not produce real video; null is still
            // possible if that creation fails.
            encoder = await CreateEncoderAsync("mock");
        }
        
        return encoder;
    }
    
    /// <summary>
    /// Create an encoder with specific requirements
    /// </summary>
    /// <param name="requirements">Encoder requirements</param>
    /// <returns>Suitable encoder or null</returns>
    public async Task<IVideoEncoder?> CreateEncoderAsync(EncoderRequirements requirements)
    {
        _logger.LogDebug("Creating encoder with requirements: Codec={Codec}, HW={PreferHW}", 
            requirements.Codec, requirements.PreferHardwareAcceleration);
        
        var (_, encoder) = await _registry.FindBestEncoderAsync(requirements);
        
        // A retry only happens when hardware was not preferred; a hardware-preferring request that
        // finds nothing returns null without falling back.
        if (encoder == null && !requirements.PreferHardwareAcceleration)
        {
            // Retry with hardware acceleration preference
            requirements.PreferHardwareAcceleration = true;
            (_, encoder) = await _registry.FindBestEncoderAsync(requirements);
        }
        
        return encoder;
    }
}

/// <summary>
/// Information about an available encoder
/// </summary>
public class EncoderInfo
{
    /// <summary>
    /// Encoder name/identifier
    /// </summary>
    public required string Name { get; set; }
    
    /// <summary>
    /// Human-readable description
    /// </summary>
    public required string Description { get; set; }
    
    /// <summary>
    /// Whether this encoder uses hardware acceleration
    /// </summary>
    public required bool IsHardwareAccelerated { get; set; }
    
    /// <summary>
    /// Supported video codecs
    /// </summary>
    public required IReadOnlyList<VideoCodec> SupportedCodecs { get; set; }
    
    /// <summary>
    /// Encoder capabilities
    /// </summary>
    public required EncoderCapabilities Capabilities { get; set; }
    
    /// <summary>
    /// Encoder priority (higher = preferred)
    /// </summary>
    public int Priority { get; set; }
}

/// <summary>
/// Encoder capabilities and limits
/// </summary>
public class EncoderCapabilities
{
    /// <summary>
    /// Maximum supported width
    /// </summary>
    public int MaxWidth { get; set; }
    
    /// <summary>
    /// Maximum supported height
    /// </summary>
    public int MaxHeight { get; set; }
    
    /// <summary>
    /// Maximum supported frame rate
    /// </summary>
    public int MaxFrameRate { get; set; }
    
    /// <summary>
    /// Maximum supported bitrate
    /// </summary>
    public int MaxBitrate { get; set; }
    
    /// <summary>
    /// Whether it supports HDR encoding
    /// </summary>
    public bool SupportsHDR { get; set; }
    
    /// <summary>
    /// Whether it supports 10-bit encoding
    /// </summary>
    public bool Supports10Bit { get; set; }
    
    /// <summary>
    /// Supported input pixel formats
    /// </summary>
    public IReadOnlyList<VideoPixelFormat> SupportedPixelFormats { get; set; } = new List<VideoPixelFormat>();
}

/// <summary>
/// Requirements for encoder selection
/// </summary>
public class EncoderRequirements
{
    /// <summary>
    /// Required video codec
    /// </summary>
    public VideoCodec Codec { get; set; }
    
    /// <summary>
    /// Minimum required frame rate
    /// </summary>
    public int? MinFrameRate { get; set; }
    
    /// <summary>
    /// Preferred hardware acceleration
    /// </summary>
    public bool PreferHardwareAcceleration { get; set; } = true;
    
    /// <summary>
    /// Maximum acceptable latency
    /// </summary>
    public int? MaxLatencyMs { get; set; }
    
    /// <summary>
    /// Required input pixel format
    /// </summary>
    public VideoPixelFormat? RequiredInputFormat { get; set; }
}
