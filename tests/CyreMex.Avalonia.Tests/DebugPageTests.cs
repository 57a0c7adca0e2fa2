/*
 * Drives MainContentViewModel, the Debug page's view model, over a real StreamingCoordinator,
 * NotificationService, MockCaptureService and LibDataChannelService, with MainContentView shown in
 * a headless Avalonia window. The constructor wires these together, records every raised
 * notification in _shown and points the FFmpeg loader at the configured path. Dispose disposes the
 * WebRTC service and stops capture. Nothing loads until AllowInitialization is called. The tests
 * then poll with WaitUntil for the asynchronous source list, preview and stats, and check source
 * selection, preview pixels, starting and stopping a stream and opening its URL.
 */
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CyreMex.Avalonia.Models;
using CyreMex.Avalonia.Services;
using CyreMex.Avalonia.Services.FFmpeg;
using CyreMex.Avalonia.Services.WebRTC;
using CyreMex.Avalonia.ViewModels;
using CyreMex.Avalonia.Views;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace CyreMex.Avalonia.Tests;

/// <summary>
/// The Debug page over the program's StreamingCoordinator with MockCaptureService and LibDataChannelService
/// (the libdatachannel stand-in and FFmpeg 7.1, as scripts/services.sh sets them up). In the X11
/// collection with StreamingTests, since the stand-in's runtime is process-wide.
/// </summary>
[Collection("X11")]
public sealed class DebugPageTests : IDisposable
{
    /// <summary>
    /// The base directory is the temp path and the user file is new, giving each test instance its
    /// own writable settings.
    /// </summary>
    private readonly ConfigurationService _config = new(Path.GetTempPath(), X11CaptureTests.TempFile());
    private readonly MockCaptureService _capture = new("test");
    private readonly LibDataChannelService _webRtc;
    private readonly StreamingCoordinator _coordinator;
    private readonly MainContentViewModel _page;
    /// <summary>
    /// Filled by the NotificationRequested handler; tests read the latest entry as _shown[^1].
    /// </summary>
    private readonly List<NotificationEventArgs> _shown = [];

    public DebugPageTests()
    {
        _webRtc = new LibDataChannelService(_capture, _config, NullLogger<LibDataChannelService>.Instance);
        _coordinator = new StreamingCoordinator(_capture, _webRtc, _config, NullLogger<StreamingCoordinator>.Instance);
        var notifications = new NotificationService(_config);
        notifications.NotificationRequested += (_, e) => _shown.Add(e);
        _page = new MainContentViewModel(_coordinator, _webRtc, _capture, _config, notifications, NullLogger<MainContentViewModel>.Instance);
        FFmpegNativeLibraryLoader.Initialize(null, _config.Configuration.Advanced.FFmpegPath, null);
    }

    /// <summary>
    /// Task.Run moves the awaits onto the thread pool, so the blocking Wait does not hold the
    /// thread those awaits resume on.
    /// </summary>
    public void Dispose() => Task.Run(async () =>
    {
        await _webRtc.DisposeAsync();
        await _capture.StopCaptureAsync();
    }).Wait();

    [AvaloniaFact]
    public async Task ListsTheSourcesOnceAllowedRefusesASeparatorAndPreviewsTheChoice()
    {
        var window = new Window { Content = new MainContentView { DataContext = _page } };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        // Before AllowInitialization the page lists nothing, even with the view shown.
        Assert.Empty(_page.CaptureSources);

        _page.AllowInitialization();
        // The four entries include a separator item; IsLoading must also be false so the listing
        // has finished.
        await WaitUntil(() => _page.CaptureSources.Count == 4 && !_page.IsLoading);
        var list = window.GetVisualDescendants().OfType<ComboBox>().Single();
        list.SelectedIndex = 0;
        await WaitUntil(() => _page.PreviewSource != null);
        // Picking the separator must be refused: the asserts below expect the selection to stay on
        // the first display.
        list.SelectedItem = _page.CaptureSources.Single(s => s.Type == CaptureSourceType.Separator);
        Dispatcher.UIThread.RunJobs();

        Assert.Equal("mock_display_1", _coordinator.SelectedSource?.Id);
        Assert.Same(_page.CaptureSources[0], list.SelectedItem);
        var frame = (await _capture.CaptureFrameAsync())!;
        // Compares one 32-bit pixel at row 1000, column 1900 of a fresh mock frame with the same
        // spot in the preview bitmap; its byte offset is row times stride plus column times 4,
        // i.e. 1000 * stride + 7600.
        using (var preview = ((WriteableBitmap)_page.PreviewSource!).Lock())
            Assert.Equal(BitConverter.ToInt32(frame.Data, 1000 * frame.Stride + 1900 * 4),
                Marshal.ReadInt32(preview.Address + 1000 * preview.RowBytes + 1900 * 4));

        // Refreshing rebuilds the list but keeps mock_display_1 selected.
        await _page.RefreshCaptureSourcesCommand.ExecuteAsync(null);
        Assert.Equal(4, _page.CaptureSources.Count);
        Assert.Equal("mock_display_1", _page.SelectedCaptureSource?.Id);
        window.Close();
    }

    [AvaloniaFact]
    public async Task StartsAndStopsStreamingShowsItsStatsAndOpensTheStreamInTheBrowser()
    {
        _page.AllowInitialization();
        await WaitUntil(() => _page.CaptureSources.Count > 0);
        await _page.ToggleStreamingCommand.ExecuteAsync(null);
        // With no source chosen, the toggle reports the failure as an error notification rather
        // than throwing.
        Assert.Equal((NotificationType.Error, "Streaming failed: No source selected"), (_shown[^1].Type, _shown[^1].Message));

        _page.SelectedCaptureSource = _page.CaptureSources[0];
        await WaitUntil(() => _coordinator.SelectedSource != null);
        _webRtc.ServerUrl = "https://127.0.0.1:8585/"; // what ApiService sets once it has bound
        // Not awaited yet, so the intermediate Starting... state can be seen before the start
        // completes.
        var starting = _page.ToggleStreamingCommand.ExecuteAsync(null);
        Assert.Equal((true, "Starting..."), (_page.IsStarting, _page.StatusText));
        await starting;
        Assert.Equal((true, false, "Streaming"), (_page.IsStreaming, _page.IsStarting, _page.StatusText));
        // A minimal SDP offer with one H264 video section; once it is handled, the page's codec
        // and network stats update.
        await _webRtc.HandleOfferAsync("v=0\r\nm=video 9 UDP/TLS/RTP/SAVPF 102\r\na=mid:0\r\na=rtpmap:102 H264/90000\r\n", "127.0.0.1");
        await WaitUntil(() => _page.Codec == "H264");
        Assert.EndsWith(" Mbps", _page.NetworkStatus);

        // A stand-in xdg-open, the program .NET runs for UseShellExecute on Linux, records the URL.
        var bin = Directory.CreateTempSubdirectory("cyremex-bin-").FullName;
        var opened = Path.Combine(bin, "opened");
        // The script writes its first argument into opened; putting bin first on PATH makes it the
        // xdg-open that runs.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" > {opened}\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", $"{bin}:{path}");
        try
        {
            _page.OpenInBrowserCommand.Execute(null);
            await WaitUntil(() => File.Exists(opened) && File.ReadAllText(opened).Length > 0);
        }
        finally
        {
            // PATH is restored even on a timeout, so later tests launch the real programs.
            Environment.SetEnvironmentVariable("PATH", path);
        }
        // The trailing newline comes from echo.
        Assert.Equal("https://127.0.0.1:8585/\n", File.ReadAllText(opened));

        await _page.ToggleStreamingCommand.ExecuteAsync(null);
        Assert.Equal((false, "Not streaming"), (_page.IsStreaming, _page.StatusText));
        Assert.False(_webRtc.IsStreaming);
    }

    internal static async Task WaitUntil(Func<bool> condition)
    {
        // Polls every 50 ms up to 200 times, about 10 seconds, then asserts once more, so a
        // timeout fails the test instead of returning quietly.
        for (var i = 0; i < 200 && !condition(); i++)
            await Task.Delay(50);
        Assert.True(condition());
    }
}
