using FFmpeg.AutoGen;
using Microsoft.Extensions.Logging;

namespace CyreMex.Avalonia.Services.FFmpeg;

/// <summary>
/// Points FFmpeg.AutoGen at the FFmpeg 7.1 shared libraries. A path (the configured
/// <c>Advanced.FFmpegPath</c>, else the managed copy) names an FFmpeg folder, as FFmpegManager
/// checks it: <c>bin/ffmpeg</c> and the libraries in <c>lib/</c> (<c>bin/</c> on Windows). Once
/// libraries are found, later calls keep them; a call that finds none changes nothing, so a later
/// call with real paths still takes effect.
/// </summary>
public static class FFmpegNativeLibraryLoader
{
    private static readonly object _lock = new();
    private static string? _libraryFolder;

    /// <summary>
    /// Binds FFmpeg.AutoGen to the first folder that holds libavcodec and logs the loaded version.
    /// Throws when the libraries there can't be loaded.
    /// </summary>
    public static void Initialize(string? managedFFmpegPath, string? configuredFFmpegPath, ILogger? logger)
    {
        lock (_lock)
        {
            if (_libraryFolder != null)
                return;

            var folder = new[] { configuredFFmpegPath, managedFFmpegPath }
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => Path.GetFullPath(LibraryFolder(p!)))
                .FirstOrDefault(d => File.Exists(Path.Combine(d, LibraryFileName("avcodec"))));
            if (folder == null)
            {
                logger?.LogWarning("FFmpeg libraries not found (configured: {Configured}, managed: {Managed})",
                    configuredFFmpegPath, managedFFmpegPath);
                return;
            }

            ffmpeg.RootPath = folder;
            // Rebuilds the lazy bindings, so functions that failed to resolve before now load from here.
            DynamicallyLoadedBindings.Initialize();
            var version = ffmpeg.av_version_info();
            logger?.LogInformation("FFmpeg {Version} loaded from {Folder}", version, folder);
            _libraryFolder = folder;
        }
    }

    /// <summary>Where an FFmpeg folder keeps its shared libraries.</summary>
    internal static string LibraryFolder(string ffmpegFolder) =>
        Path.Combine(ffmpegFolder, OperatingSystem.IsWindows() ? "bin" : "lib");

    /// <summary>The file of an FFmpeg library at the version FFmpeg.AutoGen binds to.</summary>
    internal static string LibraryFileName(string name)
    {
        var major = ffmpeg.LibraryVersionMap[name];
        return OperatingSystem.IsWindows() ? $"{name}-{major}.dll"
            : OperatingSystem.IsMacOS() ? $"lib{name}.{major}.dylib" : $"lib{name}.so.{major}";
    }
}
