/*
 * Runs App's start-up FFmpeg download against a local release server. Serve starts
 * release_server.py on a folder served as release 7.1, reads its base URL from the first output
 * line, and builds a configuration with no FFmpeg path and no automatic update checks. One test
 * lets the whole start-up download and load the packed build until MainWindow appears. The others
 * use CheckThenExitAsync, which runs only the check with an empty managed folder, waits for the
 * download dialog's Completed result, then expects the matching error dialog and exit code 1.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using CyreMex.Avalonia.Services;
using CyreMex.Avalonia.Services.BinaryManagement;
using CyreMex.Avalonia.Services.FFmpeg;
using CyreMex.Avalonia.ViewModels;
using CyreMex.Avalonia.Views;
using FFmpeg.AutoGen;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace CyreMex.Avalonia.Tests;

/// <summary>
/// The FFmpeg download at start-up against the release stand-in (stubs/release-server), which serves the
/// archive scripts/pack-ffmpeg.sh packs. It swaps Program.Services, so it shares a collection with StartupTests.
/// </summary>
[Collection("Program.Services")]
public sealed class FFmpegDownloadTests
{
    /// <summary>
    /// Walks five levels up from the test output folder to the repository's stubs directory.
    /// </summary>
    private static readonly string ServerScript =
        Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/release-server/release_server.py"));
    /// <summary>
    /// CYREMEX_RELEASES_DIR overrides the default directory; its 7.1 subfolder is what gets served.
    /// </summary>
    private static readonly string Release =
        Path.Combine(Environment.GetEnvironmentVariable("CYREMEX_RELEASES_DIR") ?? "/var/cache/cyremex/releases", "7.1");
    /// <summary>
    /// Built from the running platform and architecture; a file under this name is taken as the
    /// release's asset, while an empty folder has none.
    /// </summary>
    private static readonly string AssetName = $"ffmpeg-7.1-{PlatformInfo.GetPlatform()}-{PlatformInfo.GetArchitecture()}-shared.tar.gz";
    private const string Corrupted = "FFmpeg extraction failed. The downloaded file may be corrupted.\n\nPlease try again.";

    private static string Folder() => Directory.CreateTempSubdirectory("cyremex-release-").FullName;

    /// <summary>No FFmpeg configured; the GitHub API is the stand-in serving <paramref name="folder"/> as release 7.1.</summary>
    private static (ConfigurationService Config, Process Server) Serve(string folder)
    {
        var server = Process.Start(new ProcessStartInfo("python3", [ServerScript, folder, "--tag", "7.1", "--port", "0"])
            { RedirectStandardOutput = true })!;
        var config = new ConfigurationService(AppContext.BaseDirectory, X11CaptureTests.TempFile());
        config.Configuration.Advanced.FFmpegPath = "";
        config.Configuration.Advanced.GitHubApiBaseUrl = server.StandardOutput.ReadLine()!; // printed once it listens
        config.Configuration.Update.EnableAutoCheck = false;
        return (config, server);
    }

    [AvaloniaFact]
    public async Task WithNoFFmpegStartUpDownloadsTheReleaseThenShowsTheMainWindow()
    {
        // The loader binds once per process: bound here to the build the other tests use, whichever test runs first.
        FFmpegNativeLibraryLoader.Initialize(null, VideoEncodingTests.FFmpegDir, null);
        var (config, server) = Serve(Release);
        var services = Program.CreateServices(config);
        services.AddSingleton<IFirewallService>(new UnmanagedFirewallService()).AddSingleton<ICaptureService>(new MockCaptureService("test"));
        var saved = Program.Services;
        Program.Services = services.BuildServiceProvider();
        var indeterminate = new List<bool>();
        // Records the progress bar's indeterminate flag when each download dialog opens and on
        // every property change of its view model, so the order of phases can be checked.
        using var opened = Window.WindowOpenedEvent.AddClassHandler<BinaryDownloadDialog>((dialog, _) =>
        {
            var download = (BinaryDownloadViewModel)dialog.DataContext!;
            indeterminate.Add(download.Progress.IsIndeterminate);
            download.PropertyChanged += (_, _) => indeterminate.Add(download.Progress.IsIndeterminate);
        });
        var desktop = new FFmpegCheckTests.Lifetime();
        try
        {
            StartupTests.StartApp(desktop);
            // Polls up to 600 times at 50 ms, about 30 seconds, longer than WaitUntil allows, to
            // cover download and extraction.
            for (var i = 0; i < 600 && desktop.MainWindow is not MainWindow; i++)
                await Task.Delay(50);

            Assert.IsType<MainWindow>(desktop.MainWindow);
            // Dropping consecutive repeats leaves the distinct phases, which must be
            // indeterminate, determinate, then indeterminate again; for example [t, t, f, f, t, t]
            // reduces to [t, f, t].
            Assert.Equal(new[] { true, false, true }, indeterminate.Where((value, i) => i == 0 || value != indeterminate[i - 1]));
            // The downloaded build must end up in the FFmpeg cache path.
            Assert.Equal(PlatformInfo.GetCachePath("ffmpeg"), Program.Services.GetRequiredService<IFFmpegManager>().FFmpegPath);
            Assert.StartsWith("7.1", ffmpeg.av_version_info());
        }
        finally
        {
            desktop.MainWindow?.Close();
            await Program.Services.DisposeAsync();
            Program.Services = saved;
            // The server process is killed even when an assert fails, so no python3 listener
            // outlives the test.
            server.Kill();
        }
    }

    [AvaloniaTheory]
    [InlineData("server down", BinaryCheckResult.NetworkUnavailable, "FFmpeg could not be downloaded because no network connection is available.\n\n" +
        "Please ensure you have an internet connection and restart the application.")]
    [InlineData("no asset", BinaryCheckResult.DownloadFailed, "FFmpeg download failed. Please check your internet connection and try again.")]
    [InlineData("corrupt archive", BinaryCheckResult.ExtractionFailed, Corrupted)]
    [InlineData("ffmpeg that fails", BinaryCheckResult.ExtractionFailed, Corrupted)]
    public async Task AFailedDownloadEndsInItsErrorDialogAndExitCode1(string failure, BinaryCheckResult expected, string message)
    {
        // An empty release folder, which the server down and no asset cases keep as it is.
        var release = Folder();
        if (failure == "corrupt archive")
            File.WriteAllText(Path.Combine(release, AssetName), "not a tar.gz");
        if (failure == "ffmpeg that fails")
        {
            var content = Folder();
            Directory.CreateDirectory(Path.Combine(content, "bin"));
            File.WriteAllText(Path.Combine(content, "bin", "ffmpeg"), "#!/bin/sh\nexit 1\n");
            Directory.CreateSymbolicLink(Path.Combine(content, "lib"), Path.Combine(VideoEncodingTests.FFmpegDir, "lib"));
            // Packs bin and lib at the top level of the archive under AssetName; awaiting tar's
            // exit ensures the file is complete before the check requests it.
            await Process.Start("tar", ["-czf", Path.Combine(release, AssetName), "-C", content, "bin", "lib"]).WaitForExitAsync();
        }

        await CheckThenExitAsync(release, failure == "server down", close: false, expected, message);
    }

    [AvaloniaFact]
    public Task ClosingTheDialogBeforeTheDownloadEndsCancelsIt() => CheckThenExitAsync(Release, serverDown: false, close: true,
        BinaryCheckResult.UserCancelled, "FFmpeg setup was cancelled. The application cannot continue without FFmpeg.");

    /// <summary>
    /// Runs App's FFmpeg check (the splash as main window) against the stand-in serving <paramref name="release"/>,
    /// closing the download dialog at once when <paramref name="close"/>; then expects the download's result,
    /// the error dialog's text and, once it is closed, exit code 1.
    /// </summary>
    private static async Task CheckThenExitAsync(string release, bool serverDown, bool close, BinaryCheckResult expected, string message)
    {
        var (config, server) = Serve(release);
        if (serverDown)
        {
            // Killing the server after its URL is read leaves a configured address that refuses
            // connections, which the download reports as NetworkUnavailable.
            server.Kill();
            server.WaitForExit();
        }
        var saved = Program.Services;
        var desktop = new FFmpegCheckTests.Lifetime();
        try
        {
            // A fresh empty managed folder leaves no usable FFmpeg, so the check must open the
            // download dialog.
            var check = FFmpegCheckTests.CheckAsync(new FFmpegManager(config, NullLogger<FFmpegManager>.Instance, Folder()), desktop);
            var dialog = Assert.IsType<BinaryDownloadDialog>(Assert.Single(desktop.MainWindow!.OwnedWindows));
            var result = new TaskCompletionSource<BinaryCheckResult>();
            ((BinaryDownloadViewModel)dialog.DataContext!).Completed += (_, r) => result.TrySetResult(r);
            if (close)
                dialog.Close();
            // The check completes false for every failure case; 60 seconds bounds the wait for it
            // to fail or be cancelled.
            Assert.False(await check.WaitAsync(TimeSpan.FromSeconds(60)));
            // Processes dispatcher work still queued when the check ends, before the owned windows
            // are inspected.
            Dispatcher.UIThread.RunJobs();

            Assert.Equal(expected, await result.Task.WaitAsync(TimeSpan.FromSeconds(30)));
            var error = Assert.Single(desktop.MainWindow.OwnedWindows);
            // The error dialog's two text blocks must be the fixed title and the message for this
            // result.
            Assert.Equal(new[] { "FFmpeg Not Available", message }, ((StackPanel)error.Content!).Children.OfType<TextBlock>().Select(t => t.Text));
            error.Close();
            Assert.Equal(1, desktop.ExitCode);
        }
        finally
        {
            desktop.MainWindow.Close();
            Program.Services = saved;
            server.Kill();
        }
    }
}
