/*
 * Keeps a catalogue of video encoders keyed by name, pairing a factory that builds an instance
 * with metadata on codecs, pixel formats, hardware use and priority. The constructor fills it with
 * a mock entry plus the entries for the detected operating system, and RegisterEncoder can add or
 * replace entries later. FindBestEncoderAsync filters the metadata by codec and input format,
 * orders the candidates, and calls CreateEncoderAsync on each until a factory returns an instance.
 * The two dictionaries share the same keys: metadata drives selection and the factory does
 * construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using CyreMex.Avalonia.Services.VideoEncoding.Encoders;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace CyreMex.Avalonia.Services.VideoEncoding;

/// <summary>
/// Registry of available video encoders, selects the best encoder for requirements.
/// </summary>
public class VideoEncoderRegistry
{
    /// <summary>
    /// Factories by encoder name. Keys are compared case-sensitively, since the default string
    /// comparer is used.
    /// </summary>
    private readonly Dictionary<string, Func<IVideoEncoder>> _encoderFactories =
        new Dictionary<string, Func<IVideoEncoder>>();

    /// <summary>
    /// Metadata under the same keys as the factories. Selection reads only this dictionary, so an
    /// entry here without a factory is dropped when CreateEncoderAsync returns null for it.
    /// </summary>
    private readonly Dictionary<string, EncoderInfo> _encoderInfo =
        new Dictionary<string, EncoderInfo>();

    private readonly ILogger<VideoEncoderRegistry> _logger;

    public VideoEncoderRegistry(ILogger<VideoEncoderRegistry>? logger = null)
    {
        // Falls back to a no-op logger, so the rest of the class can log without null checks.
        _logger = logger ?? NullLogger<VideoEncoderRegistry>.Instance;
        // Defaults are written before the constructor returns, so a later RegisterEncoder call
        // with a default's name replaces that default.
        RegisterDefaultEncoders();
    }

    /// <summary>
    /// Register an encoder factory with metadata.
    /// </summary>
    public void RegisterEncoder(string name, Func<IVideoEncoder> factory, EncoderInfo info)
    {
        // Indexer assignment overwrites an existing entry of the same name instead of throwing.
        // Both dictionaries are written so they stay paired.
        _encoderFactories[name] = factory;
        _encoderInfo[name] = info;
        _logger.LogInformation("Registered video encoder: {EncoderName} - {Description}", name, info.Description);
    }

    /// <summary>
    /// Create an encoder instance by name.
    /// </summary>
    public Task<IVideoEncoder?> CreateEncoderAsync(string name)
    {
        // An unknown name, or a factory that throws, gives a completed task holding null rather
        // than a faulted task.
        if (_encoderFactories.TryGetValue(name, out var factory))
        {
            try
            {
                // The factory runs synchronously on the caller's thread, and the Task wrapper adds
                // no asynchrony. Success only means that construction did not throw.
                var encoder = factory();
                _logger.LogDebug("Created encoder instance: {EncoderName}", name);
                return Task.FromResult<IVideoEncoder?>(encoder);
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so FindBestEncoderAsync can go on to the
                // next candidate.
                _logger.LogError(ex, "Failed to create encoder: {EncoderName}", name);
            }
        }

        return Task.FromResult<IVideoEncoder?>(null);
    }

    /// <summary>
    /// Get list of registered encoder names.
    /// </summary>
    public IReadOnlyList<string> GetRegisteredEncoders() => _encoderFactories.Keys.ToList();

    /// <summary>
    /// Get encoder metadata by name.
    /// </summary>
    public EncoderInfo? GetEncoderInfo(string name) =>
        _encoderInfo.TryGetValue(name, out var info) ? info : null;

    /// <summary>
    /// Find the best encoder that meets the given requirements.
    /// Selection order: priority -> hardware preference -> format compatibility.
    /// </summary>
    public async Task<(string Name, IVideoEncoder? Encoder)> FindBestEncoderAsync(EncoderRequirements requirements)
    {
        // Keeps only entries listing the requested codec and orders them from the highest Priority
        // down.
        var matching = _encoderInfo
            .Where(kvp => kvp.Value.SupportedCodecs.Contains(requirements.Codec))
            .OrderByDescending(kvp => kvp.Value.Priority);

        if (requirements.PreferHardwareAcceleration)
        {
            // LINQ ordering is stable, so this second sort puts every hardware entry ahead of
            // every software one, and each group keeps its priority order. Example on Linux for
            // H264: vaapi-gpu 120, nvenc 110, qsv 105, vaapi 100, then ffmpeg 50 and mock 0.
            matching = matching.OrderByDescending(kvp => kvp.Value.IsHardwareAccelerated);
        }

        foreach (var (name, info) in matching)
        {
            // Check required input format support
            if (requirements.RequiredInputFormat.HasValue)
            {
                // Example: requiring YV12 skips every hardware entry and the mock, because only
                // the software ffmpeg entries list YV12.
                if (!info.Capabilities.SupportedPixelFormats.Contains(requirements.RequiredInputFormat.Value))
                    continue;
            }

            // When creation gives null, the loop moves on to the next candidate, so a factory that
            // throws falls back to the lower-ranked encoders.
            var encoder = await CreateEncoderAsync(name);
            if (encoder != null)
            {
                _logger.LogInformation("Selected encoder '{EncoderName}' for {Codec} (HW: {IsHW})",
                    name, requirements.Codec, info.IsHardwareAccelerated);
                return (name, encoder);
            }
        }

        _logger.LogWarning("No suitable encoder found for {Codec}", requirements.Codec);
        // Name is null here despite its non-nullable type, so callers must test Encoder before
        // using Name.
        return (null!, null);
    }

    /// <summary>
    /// Register all built-in encoders and detect platform capabilities.
    /// Called on construction.
    /// </summary>
    private void RegisterDefaultEncoders()
    {
        // Registered on every platform with priority 0, so it ranks below every other entry. It
        // has no H265 or AV1.
        _encoderFactories["mock"] = () => new Encoders.MockVideoEncoder();
        _encoderInfo["mock"] = new EncoderInfo
        {
            Name = "mock",
            Description = "Mock encoder for testing",
            IsHardwareAccelerated = false,
            SupportedCodecs = new[] { VideoCodec.H264, VideoCodec.VP8, VideoCodec.VP9 },
            Capabilities = new EncoderCapabilities
            {
                MaxWidth = 4096,
                MaxHeight = 2160,
                MaxFrameRate = 60,
                MaxBitrate = 50_000_000,
                SupportedPixelFormats = new[] { VideoPixelFormat.I420, VideoPixelFormat.NV12 }
            },
            Priority = 0
        };

        // Only one branch runs. On an operating system matching none of them, the catalogue holds
        // only the mock entry.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            RegisterLinuxEncoders();
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            RegisterWindowsEncoders();
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            RegisterMacOSEncoders();
        }
    }

    /// <summary>
    /// Register Linux encoders in priority order: VAAPI-GPU > NVENC > QSV > VAAPI > FFmpeg software.
    /// </summary>
    private void RegisterLinuxEncoders()
    {
        // The order of these writes has no effect; the Priority values alone decide the order of
        // selection.
        _logger.LogInformation("Linux platform detected - registering available encoders");

        // FFmpeg software encoder
        _encoderFactories["ffmpeg"] = () => new Encoders.FFmpegAutoGenEncoder();
        // Only the software ffmpeg entries accept YV12 input or VP8.
        _encoderInfo["ffmpeg"] = new EncoderInfo
        {
            Name = "ffmpeg",
            Description = "FFmpeg software video encoder",
            IsHardwareAccelerated = false,
            SupportedCodecs = new[] { VideoCodec.H264, VideoCodec.H265, VideoCodec.VP8, VideoCodec.VP9, VideoCodec.AV1 },
            Capabilities = new EncoderCapabilities
            {
                MaxWidth = 4096,
                MaxHeight = 2160,
                MaxFrameRate = 60,
                MaxBitrate = 50_000_000,
                SupportedPixelFormats = new[] { VideoPixelFormat.I420, VideoPixelFormat.NV12, VideoPixelFormat.YV12 }
            },
            Priority = 50
        };

        // FFmpeg with NVIDIA NVENC hardware acceleration
        _encoderFactories["ffmpeg-nvenc"] = () => new Encoders.FFmpegNVENCEncoder();
        // The only Linux hardware entry without VP9, so VP9 requests skip it and go to vaapi-gpu,
        // qsv or vaapi.
        _encoderInfo["ffmpeg-nvenc"] = new EncoderInfo
        {
            Name = "ffmpeg-nvenc",
            Description = "FFmpeg with NVIDIA NVENC hardware acceleration",
            IsHardwareAccelerated = true,
            SupportedCodecs = new[] { VideoCodec.H264, VideoCodec.H265, VideoCodec.AV1 },
            Capabilities = new EncoderCapabilities
            {
                MaxWidth = 4096,
                MaxHeight = 2160,
                MaxFrameRate = 120,
                MaxBitrate = 100_000_000,
                SupportedPixelFormats = new[] { VideoPixelFormat.NV12, VideoPixelFormat.I420 }
            },
            Priority = 110
        };

        // FFmpeg VAAPI with DMA-BUF GPU frame support (zero-copy)
        _encoderFactories["ffmpeg-vaapi-gpu"] = () => new Encoders.FFmpegVAAPIGpuEncoder();
        // Same codecs and formats as ffmpeg-vaapi; the higher priority (120 against 100) alone
        // puts this entry first.
        _encoderInfo["ffmpeg-vaapi-gpu"] = new EncoderInfo
        {
            Name = "ffmpeg-vaapi-gpu",
            Description = "FFmpeg VAAPI with DMA-BUF zero-copy input",
            IsHardwareAccelerated = true,
            SupportedCodecs = new[] { VideoCodec.H264, VideoCodec.H265, VideoCodec.VP9, VideoCodec.AV1 },
            Capabilities = new EncoderCapabilities
            {
                MaxWidth = 4096,
                MaxHeight = 2160,
                MaxFrameRate = 60,
                MaxBitrate = 50_000_000,
                SupportedPixelFormats = new[] { VideoPixelFormat.NV12, VideoPixelFormat.I420 }
            },
            Priority = 120
        };

        // FFmpeg VAAPI (higher priority than software)
        _encoderFactories["ffmpeg-vaapi"] = () => new Encoders.FFmpegVAAPIEncoder();
        _encoderInfo["ffmpeg-vaapi"] = new EncoderInfo
        {
            Name = "ffmpeg-vaapi",
            Description = "FFmpeg with VAAPI hardware acceleration",
            IsHardwareAccelerated = true,
            SupportedCodecs = new[] { VideoCodec.H264, VideoCodec.H265, VideoCodec.VP9, VideoCodec.AV1 },
            Capabilities = new EncoderCapabilities
            {
                MaxWidth = 4096,
                MaxHeight = 2160,
                MaxFrameRate = 60,
                MaxBitrate = 50_000_000,
                SupportedPixelFormats = new[] { VideoPixelFormat.NV12, VideoPixelFormat.I420 }
            },
            Priority = 100
        };

        // FFmpeg with Intel QuickSync hardware acceleration
        _encoderFactories["ffmpeg-qsv"] = () => new Encoders.FFmpegQSVEncoder();
        _encoderInfo["ffmpeg-qsv"] = new EncoderInfo
        {
            Name = "ffmpeg-qsv",
            Description = "FFmpeg with Intel QuickSync hardware acceleration",
            IsHardwareAccelerated = true,
            SupportedCodecs = new[] { VideoCodec.H264, VideoCodec.H265, VideoCodec.VP9, VideoCodec.AV1 },
            Capabilities = new EncoderCapabilities
            {
                MaxWidth = 4096,
                MaxHeight = 2160,
                MaxFrameRate = 60,
                MaxBitrate = 60_000_000,
                SupportedPixelFormats = new[] { VideoPixelFormat.NV12, VideoPixelFormat.I420 }
            },
            Priority = 105
        };
    }

    /// <summary>
    /// Marks the method as Windows-only for the platform analyzer. The IsOSPlatform check in
    /// RegisterDefaultEncoders is the guard that keeps the call on Windows.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private void RegisterWindowsEncoders()
    {
        _logger.LogInformation("Windows platform detected - registering available encoders");

        // Media Foundation encoder (native Windows, automatic hardware acceleration)
        _encoderFactories["media-foundation"] = () => new Encoders.MediaFoundation.MediaFoundationEncoder();
        // Handles only H264, so other codecs on Windows fall through to ffmpeg at priority 50, or
        // to the mock for VP8 and VP9.
        _encoderInfo["media-foundation"] = new EncoderInfo
        {
            Name = "media-foundation",
            Description = "Windows Media Foundation H.264 encoder with automatic hardware acceleration",
            IsHardwareAccelerated = true,
            SupportedCodecs = new[] { VideoCodec.H264 },
            Capabilities = new EncoderCapabilities
            {
                MaxWidth = 4096,
                MaxHeight = 2160,
                MaxFrameRate = 120,
                MaxBitrate = 100_000_000,
                SupportedPixelFormats = new[] { VideoPixelFormat.NV12, VideoPixelFormat.I420 }
            },
            Priority = 200 // Highest priority for native Windows encoding
        };
        _logger.LogInformation("Registered Media Foundation encoder");

        // FFmpeg fallback (software encoding)
        _encoderFactories["ffmpeg"] = () => new Encoders.FFmpegAutoGenEncoder();
        // Uses the same key as on the other platforms, so CreateEncoderAsync("ffmpeg") works on
        // all three.
        _encoderInfo["ffmpeg"] = new EncoderInfo
        {
            Name = "ffmpeg",
            Description = "FFmpeg software video encoder (VP8/VP9/H264)",
            IsHardwareAccelerated = false,
            SupportedCodecs = new[] { VideoCodec.H264, VideoCodec.H265, VideoCodec.VP8, VideoCodec.VP9, VideoCodec.AV1 },
            Capabilities = new EncoderCapabilities
            {
                MaxWidth = 4096,
                MaxHeight = 2160,
                MaxFrameRate = 60,
                MaxBitrate = 50_000_000,
                SupportedPixelFormats = new[] { VideoPixelFormat.I420, VideoPixelFormat.NV12, VideoPixelFormat.YV12 }
            },
            Priority = 50
        };
        _logger.LogInformation("Registered FFmpeg encoder");
    }

    /// <summary>
    /// Unlike the Windows method, this carries no platform attribute; its only caller checks for
    /// OSX first.
    /// </summary>
    private void RegisterMacOSEncoders()
    {
        _logger.LogInformation("macOS platform detected - registering available encoders");

        // FFmpeg with Apple VideoToolbox hardware acceleration
        _encoderFactories["ffmpeg-videotoolbox"] = () => new Encoders.FFmpegVideoToolboxEncoder();
        // Covers only H264 and H265, so VP8, VP9 and AV1 requests on macOS go to the software
        // ffmpeg entry.
        _encoderInfo["ffmpeg-videotoolbox"] = new EncoderInfo
        {
            Name = "ffmpeg-videotoolbox",
            Description = "FFmpeg with Apple VideoToolbox hardware acceleration",
            IsHardwareAccelerated = true,
            SupportedCodecs = new[] { VideoCodec.H264, VideoCodec.H265 },
            Capabilities = new EncoderCapabilities
            {
                MaxWidth = 4096,
                MaxHeight = 2160,
                MaxFrameRate = 120,
                MaxBitrate = 100_000_000,
                SupportedPixelFormats = new[] { VideoPixelFormat.NV12, VideoPixelFormat.I420 }
            },
            Priority = 150 // Highest priority on macOS
        };

        // FFmpeg software encoder
        _encoderFactories["ffmpeg"] = () => new Encoders.FFmpegAutoGenEncoder();
        // Same metadata as the Linux software entry, so selection by format behaves the same on
        // both platforms.
        _encoderInfo["ffmpeg"] = new EncoderInfo
        {
            Name = "ffmpeg",
            Description = "FFmpeg software video encoder",
            IsHardwareAccelerated = false,
            SupportedCodecs = new[] { VideoCodec.H264, VideoCodec.H265, VideoCodec.VP8, VideoCodec.VP9, VideoCodec.AV1 },
            Capabilities = new EncoderCapabilities
            {
                MaxWidth = 4096,
                MaxHeight = 2160,
                MaxFrameRate = 60,
                MaxBitrate = 50_000_000,
                SupportedPixelFormats = new[] { VideoPixelFormat.I420, VideoPixelFormat.NV12, VideoPixelFormat.YV12 }
            },
            Priority = 50
        };
    }
}
