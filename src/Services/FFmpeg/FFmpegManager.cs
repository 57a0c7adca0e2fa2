using CyreMex.Avalonia.Services.BinaryManagement;
using Microsoft.Extensions.Logging;

namespace CyreMex.Avalonia.Services.FFmpeg;

/// <summary>
/// Finds FFmpeg 7.1: the configured <c>Advanced.FFmpegPath</c>, else the managed copy in the application-data
/// folder, which <see cref="DownloadAsync"/> fills from a GitHub release. An FFmpeg folder holds
/// <c>bin/ffmpeg</c> and the shared libraries in <c>lib/</c> (<c>bin/</c> on Windows). The release's
/// archive for this platform is a .tar.gz with <c>bin/</c> and <c>lib/</c> at its root, or on Windows
/// a .zip whose files all go to <c>bin/</c>.
/// </summary>
public class FFmpegManager : IFFmpegManager
{
    private const string ReleaseOwner = "cyremex";
    private const string ReleaseRepo = "ffmpeg-builds";
    private const string ReleaseTag = "7.1";

    /// <summary>The libraries the encoders load, at the versions FFmpeg.AutoGen 7.1 binds to.</summary>
    private static readonly string[] RequiredLibraries = ["avcodec", "avutil", "swresample", "swscale"];

    private readonly IConfigurationService _configurationService;
    private readonly ILogger<FFmpegManager> _logger;
    private readonly string _managedDirectory;

    public FFmpegManager(IConfigurationService configurationService, ILogger<FFmpegManager> logger, string? managedDirectory = null)
    {
        _configurationService = configurationService;
        _logger = logger;
        _managedDirectory = managedDirectory ?? PlatformInfo.GetCachePath("ffmpeg");
    }

    public string BinaryDisplayName => "FFmpeg";

    public string? FFmpegPath => HasFiles(_managedDirectory) ? _managedDirectory : null;

    public async Task<BinaryCheckResult> EnsureAvailableAsync()
    {
        // A configured path that fails is reported, not replaced by the managed copy or a download.
        var configured = _configurationService.Configuration.Advanced?.FFmpegPath;
        if (!string.IsNullOrWhiteSpace(configured))
            return await IsUsableAsync(configured, default) ? BinaryCheckResult.Available : BinaryCheckResult.CustomPathInvalid;

        return await IsUsableAsync(_managedDirectory, default) ? BinaryCheckResult.Available : BinaryCheckResult.NotFound;
    }

    public async Task<BinaryCheckResult> DownloadAsync(IProgress<BinaryDownloadProgress>? progress, CancellationToken ct)
    {
        try
        {
            progress?.Report(BinaryDownloadProgress.Indeterminate("Looking up the FFmpeg release..."));
            var release = await GitHubReleaseHelper.GetReleaseAsync(ReleaseOwner, ReleaseRepo, ReleaseTag, ct, _logger,
                _configurationService.Configuration.Advanced.GitHubApiBaseUrl);
            if (release == null)
                return BinaryCheckResult.NetworkUnavailable;

            var extension = PlatformInfo.IsWindows ? ".zip" : ".tar.gz";
            var assetName = $"ffmpeg-7.1-{PlatformInfo.GetPlatform()}-{PlatformInfo.GetArchitecture()}-shared{extension}";
            var asset = release.Assets.FirstOrDefault(a => a.Name == assetName);
            if (asset == null)
            {
                _logger.LogWarning("FFmpeg release {Tag} has no asset {Asset}", release.TagName, assetName);
                return BinaryCheckResult.DownloadFailed;
            }

            // The helper answers false for any failure; whether extraction began tells the two apart.
            var extracting = false;
            var extracted = await GitHubReleaseHelper.DownloadExtractVerifyAsync(
                asset.BrowserDownloadUrl, _managedDirectory, "ffmpeg", extension, BinaryDisplayName, ExecutableName,
                async (archive, binDirectory) =>
                {
                    extracting = true;
                    if (PlatformInfo.IsWindows)
                        GitHubReleaseHelper.ExtractZip(archive, binDirectory);
                    else
                        await GitHubReleaseHelper.ExtractTarGzAsync(archive, _managedDirectory, ct);
                },
                progress: progress, ct: ct, logger: _logger);
            ct.ThrowIfCancellationRequested();
            if (!extracted)
                return extracting ? BinaryCheckResult.ExtractionFailed : BinaryCheckResult.DownloadFailed;

            var usable = await IsUsableAsync(_managedDirectory, ct);
            ct.ThrowIfCancellationRequested();
            return usable ? BinaryCheckResult.Available : BinaryCheckResult.ExtractionFailed;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return BinaryCheckResult.UserCancelled;
        }
    }

    private static string ExecutableName => "ffmpeg" + PlatformInfo.ExecutableExtension;

    /// <summary>The files are there and the program runs.</summary>
    private static async Task<bool> IsUsableAsync(string directory, CancellationToken ct) =>
        HasFiles(directory) && await GitHubReleaseHelper.VerifyBinaryAsync(Path.Combine(directory, "bin", ExecutableName), ct);

    private static bool HasFiles(string directory)
    {
        var libraries = FFmpegNativeLibraryLoader.LibraryFolder(directory);
        return File.Exists(Path.Combine(directory, "bin", ExecutableName))
            && RequiredLibraries.All(name => File.Exists(Path.Combine(libraries, FFmpegNativeLibraryLoader.LibraryFileName(name))));
    }
}
