/*
 * Downloads, unpacks and checks helper executables published as GitHub release assets.
 * GetReleaseAsync reads release metadata into GitHubRelease and GitHubAsset.
 * DownloadExtractVerifyAsync chains DownloadToTempFileAsync, PrepareBinDirectory, a
 * caller-supplied extractor such as ExtractZip or ExtractTarGzAsync, VerifyExecutableExists and
 * PlatformInfo.MakeExecutable, and it deletes the temporary archive in every outcome. All requests
 * go through one static HttpClient whose default headers are set once in the static constructor.
 * VerifyBinaryAsync is separate and checks that an installed file actually runs.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace CyreMex.Avalonia.Services.BinaryManagement;

public static class GitHubReleaseHelper
{
    // using static HttpClient reduces socket exhaustion and avoids IHttpClientFactory overhead for simple downloads
    private static readonly HttpClient Client;

    /// <summary>
    /// These headers go on every request sent through Client, asset downloads included, not only
    /// the API calls.
    /// </summary>
    static GitHubReleaseHelper()
    {
        Client = new HttpClient();
        Client.DefaultRequestHeaders.Add("User-Agent", "CyreMex-Binary-Downloader");
        Client.DefaultRequestHeaders.Add("Accept", "application/vnd.github.v3+json");
    }

    /// <summary>
    /// Fetches release metadata from GitHub API (<paramref name="apiBaseUrl"/>).
    /// </summary>
    public static async Task<GitHubRelease?> GetReleaseAsync(
        string owner,
        string repo,
        string? tag = null,
        CancellationToken ct = default,
        ILogger? logger = null,
        string apiBaseUrl = "https://api.github.com")
    {
        // Only HTTP and JSON failures become null; other exceptions, such as cancellation or a
        // missing tag_name property, reach the caller.
        try
        {
            // With tag "v1.2", owner "o" and repo "r", the path is /repos/o/r/releases/tags/v1.2;
            // a null tag requests the latest release instead.
            var url = tag != null
                ? $"{apiBaseUrl}/repos/{owner}/{repo}/releases/tags/{tag}"
                : $"{apiBaseUrl}/repos/{owner}/{repo}/releases/latest";

            using var response = await Client.GetAsync(url, ct);
            // A non-success status such as 404 throws HttpRequestException, which the first catch
            // turns into null.
            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            var release = new GitHubRelease
            {
                TagName = root.GetProperty("tag_name").GetString() ?? "unknown",
            };

            // A release without an assets array yields an empty Assets list. Each listed asset
            // must carry name, browser_download_url and size, or reading it throws.
            if (root.TryGetProperty("assets", out var assets))
            {
                foreach (var asset in assets.EnumerateArray())
                {
                    release.Assets.Add(new GitHubAsset
                    {
                        Name = asset.GetProperty("name").GetString() ?? "",
                        BrowserDownloadUrl = asset.GetProperty("browser_download_url").GetString() ?? "",
                        Size = asset.GetProperty("size").GetInt64()
                    });
                }
            }

            return release;
        }
        catch (HttpRequestException ex)
        {
            logger?.LogDebug(ex, "Failed to fetch GitHub release for {Owner}/{Repo}", owner, repo);
            return null;
        }
        catch (JsonException ex)
        {
            logger?.LogDebug(ex, "Failed to parse GitHub release JSON for {Owner}/{Repo}", owner, repo);
            return null;
        }
    }

    /// <summary>
    /// Downloads a file using HttpClient with progress reporting to a temp path.
    /// </summary>
    public static async Task<string> DownloadToTempFileAsync(
        string url,
        string label,
        string tempFileExtension,
        IProgress<BinaryDownloadProgress>? progress,
        CancellationToken ct)
    {
        // The GUID keeps repeated or concurrent downloads apart, e.g. label "tool" with ".zip"
        // gives tool_<guid>.zip in the temp directory.
        var tempPath = Path.Combine(Path.GetTempPath(), $"{label}_{Guid.NewGuid()}{tempFileExtension}");
        progress?.Report(BinaryDownloadProgress.Indeterminate("Connecting to download server..."));

        // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk in
        // 80 KB chunks instead of being buffered in memory first.
        using var response = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();

        // Without a Content-Length header, totalBytes is 0 and only the initial indeterminate
        // message is reported.
        var totalBytes = response.Content.Headers.ContentLength ?? 0;
        await using var contentStream = await response.Content.ReadAsStreamAsync(ct);
        await using var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);

        var buffer = new byte[81920];
        long totalBytesRead = 0;
        int bytesRead;

        try
        {
            while ((bytesRead = await contentStream.ReadAsync(buffer, ct)) > 0)
            {
                await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), ct);
                totalBytesRead += bytesRead;
                if (totalBytes > 0)
                {
                    progress?.Report(BinaryDownloadProgress.Determinate($"Downloading {label}...", totalBytesRead, totalBytes));
                }
            }
        }
        catch
        {
            // The caller never gets the path of a partial file, so it is deleted here.
            await fileStream.DisposeAsync();
            // The stream was closed just above, so the file is no longer held open when it is
            // deleted; the later await-using disposal of the same stream then does nothing more.
            CleanupTempFile(tempPath);
            throw;
        }

        return tempPath;
    }

    /// <summary>
    /// Verifies a binary can execute by running it with a version command.
    /// </summary>
    public static async Task<bool> VerifyBinaryAsync(string exePath, CancellationToken ct)
    {
        // Any failure to start or wait, including a missing file or cancellation, yields false;
        // only exit code 0 counts as success.
        try
        {
            var psi = new ProcessStartInfo(exePath, "-version")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var process = Process.Start(psi);
            if (process == null)
            {
                return false;
            }

            await process.WaitForExitAsync(ct);
            return process.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Prepares destination directory: creates root dir, removes stale bin subdir, creates bin subdir.
    /// </summary>
    public static string PrepareBinDirectory(string destinationDirectory)
    {
        // Recursively deleting bin first keeps files from an earlier extraction from mixing with
        // the new ones; files directly in destinationDirectory are kept.
        Directory.CreateDirectory(destinationDirectory);
        var binDirectory = Path.Combine(destinationDirectory, "bin");
        if (Directory.Exists(binDirectory))
        {
            Directory.Delete(binDirectory, true);
        }
        Directory.CreateDirectory(binDirectory);
        return binDirectory;
    }

    /// <summary>
    /// Verifies an executable exists in the bin directory after extraction.
    /// </summary>
    public static bool VerifyExecutableExists(string binDirectory, string exeName, string sourceName, ILogger? logger = null)
    {
        var exePath = Path.Combine(binDirectory, exeName);
        if (File.Exists(exePath))
        {
            return true;
        }

        logger?.LogDebug("{Source}: {ExeName} not found after extraction in {Dir}", sourceName, exeName, binDirectory);
        return false;
    }

    /// <summary>
    /// Safely deletes a temp file if it exists.
    /// </summary>
    public static void CleanupTempFile(string? path)
    {
        try
        {
            // Accepts null so callers can pass a path that was never assigned; delete errors are
            // swallowed.
            if (path != null && File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // best-effort cleanup
        }
    }

    /// <summary>
    /// Orchestrates the full download → extract → verify → cleanup cycle.
    /// </summary>
    public static async Task<bool> DownloadExtractVerifyAsync(
        string downloadUrl,
        string destinationDirectory,
        string tempPrefix,
        string tempExtension,
        string displayName,
        string executableName,
        Func<string, string, Task> extractAction,
        Action<string>? postExtractAction = null,
        IProgress<BinaryDownloadProgress>? progress = null,
        CancellationToken ct = default,
        ILogger? logger = null)
    {
        // Stays null if the download throws, which CleanupTempFile in finally accepts.
        string? tempPath = null;
        try
        {
            tempPath = await DownloadToTempFileAsync(downloadUrl, tempPrefix, tempExtension, progress, ct);

            progress?.Report(BinaryDownloadProgress.Indeterminate($"Extracting {displayName}..."));
            var binDirectory = PrepareBinDirectory(destinationDirectory);

            // The delegate receives the archive path and the freshly emptied bin directory, in
            // that order; any exception it throws is logged and turns the result into false.
            await extractAction(tempPath, binDirectory);

            // Returns false without an exception when the archive lacked the executable, and
            // finally still removes the archive.
            if (!VerifyExecutableExists(binDirectory, executableName, displayName, logger))
            {
                return false;
            }

            var executablePath = Path.Combine(binDirectory, executableName);
            // On non-Windows systems this runs chmod +x on the file; on Windows it does nothing.
            PlatformInfo.MakeExecutable(executablePath);

            // Runs only after the executable is confirmed and marked executable, and receives the
            // bin directory path.
            postExtractAction?.Invoke(binDirectory);

            progress?.Report(BinaryDownloadProgress.Indeterminate($"Verifying {displayName}..."));
            return true;
        }
        catch (Exception ex)
        {
            // Every failure, including cancellation and tar or HTTP errors, ends here and becomes
            // false instead of an exception.
            logger?.LogWarning(ex, "{DisplayName} download/extract failed", displayName);
            return false;
        }
        finally
        {
            CleanupTempFile(tempPath);
        }
    }

    /// <summary>
    /// Extracts files from a zip archive, optionally filtering entries by full path.
    /// Matched files are extracted flat (entry.Name only) into destDir.
    /// </summary>
    public static void ExtractZip(string zipPath, string destDir, Func<string, bool>? entryFilter = null)
    {
        Directory.CreateDirectory(destDir);
        using var zip = ZipFile.OpenRead(zipPath);
        foreach (var entry in zip.Entries)
        {
            if (string.IsNullOrEmpty(entry.Name))
            {
                continue; // skip directory entries
            }

            // The filter sees the full archive path, e.g. "pkg/bin/tool.exe", but the file lands
            // as destDir/tool.exe. Entries with the same file name in different folders overwrite
            // each other, and the last one wins.
            if (entryFilter == null || entryFilter(entry.FullName))
            {
                var destFile = Path.Combine(destDir, entry.Name);
                entry.ExtractToFile(destFile, overwrite: true);
            }
        }
    }

    /// <summary>
    /// Extracts a .tar.gz archive using the system tar command.
    /// </summary>
    public static async Task ExtractTarGzAsync(string archivePath, string destDir, CancellationToken ct)
    {
        Directory.CreateDirectory(destDir);
        // ArgumentList passes each value as a single argument, so paths containing spaces need no
        // quoting.
        var psi = new ProcessStartInfo("tar")
        {
            ArgumentList = { "-xzf", archivePath, "-C", destDir },
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true
        };
        using var process = Process.Start(psi)
            ?? throw new InvalidOperationException("Failed to start tar process");
        await process.WaitForExitAsync(ct);
        // stderr is read only after the process exits and only on failure, and its text goes into
        // the thrown exception's message.
        if (process.ExitCode != 0)
        {
            var stderr = await process.StandardError.ReadToEndAsync(ct);
            throw new InvalidOperationException($"tar extraction failed: {stderr}");
        }
    }
}

/// <summary>
/// Result of GetReleaseAsync: the release tag plus its downloadable assets.
/// </summary>
public class GitHubRelease
{
    public string TagName { get; set; } = string.Empty;
    public List<GitHubAsset> Assets { get; set; } = new();
}

/// <summary>
/// One downloadable file of a release, with its size in bytes as reported by the API.
/// </summary>
public class GitHubAsset
{
    public string Name { get; set; } = string.Empty;
    public string BrowserDownloadUrl { get; set; } = string.Empty;
    public long Size { get; set; }
}
