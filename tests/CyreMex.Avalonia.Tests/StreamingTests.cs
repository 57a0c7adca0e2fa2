/*
 * Tests the capture-to-viewer streaming chain end to end. Each test instance builds its own
 * capture, WebRTC, API and coordinator objects in the constructor, and Dispose tears them down.
 * Helpers select a source, start the HTTPS API and connect a viewer by POSTing the canned SDP
 * offer to the WHEP route. They then poll the dump file that the native data channel appends to.
 * The dump is decoded by running ffmpeg and ffprobe from the configured FFmpeg directory, so the
 * checks compare frame sizes and pixel colours. Other tests drive EncodedVideoSource with a slow
 * encoder, call private members through reflection to check send order, and probe the WHEP routes,
 * the viewer limit and port fallback.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Avalonia.Headless.XUnit;
using CyreMex.Avalonia.Models;
using CyreMex.Avalonia.Models.Configuration;
using CyreMex.Avalonia.Services;
using CyreMex.Avalonia.Services.Api;
using CyreMex.Avalonia.Services.FFmpeg;
using CyreMex.Avalonia.Services.VideoEncoding;
using CyreMex.Avalonia.Services.VideoEncoding.Encoders;
using CyreMex.Avalonia.Services.WebRTC;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace CyreMex.Avalonia.Tests;

/// <summary>
/// The streaming path as the program joins it: X11 capture of Xvfb (a red 200x150 window at 100,120),
/// StreamingCoordinator, LibDataChannelService on the libdatachannel stand-in and ApiService over
/// HTTPS. scripts/services.sh builds the stand-in, puts it on LD_LIBRARY_PATH and names FFmpeg 7.1
/// (CyreMex__Advanced__FFmpegPath); the stand-in appends each H.264 message it is sent to the file
/// CYREMEX_DATACHANNEL_VIDEO_DUMP names, which FFmpeg's own programs then decode.
/// </summary>
[Collection("X11")]
public sealed class StreamingTests : IDisposable
{
    /// <summary>
    /// Used to build POST URLs and to check both the test page's script and the Location header.
    /// </summary>
    private const string WhepPath = "/api/whep/live/whep";
    /// <summary>
    /// A fresh name per test instance keeps each test's dump separate.
    /// </summary>
    private readonly string _dump = Path.Combine(Path.GetTempPath(), $"cyremex-{Guid.NewGuid():N}.h264");
    private readonly ConfigurationService _config = new(Path.GetTempPath(), X11CaptureTests.TempFile());
    private readonly LinuxCaptureService _capture = new(NullLogger<LinuxCaptureService>.Instance);
    private readonly CertificateManager _certificates = new(NullLogger<CertificateManager>.Instance);
    private readonly LibDataChannelService _webRtc;
    private readonly ApiService _api;
    private readonly StreamingCoordinator _coordinator;
    /// <summary>
    /// Accepts every server certificate so the HTTPS requests succeed against the certificate
    /// EnsureCertificate sets up.
    /// </summary>
    private readonly HttpClient _http = new(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
    /// <summary>
    /// Opens the default X display; used to create the test windows and closed in Dispose.
    /// </summary>
    private readonly nint _display = X11CaptureTests.XOpenDisplay(null);

    public StreamingTests()
    {
        setenv("CYREMEX_DATACHANNEL_VIDEO_DUMP", _dump, 1); // read natively, so not through Environment
        // Each instance takes its own free port as the API default.
        _config.SetValue("Server:DefaultPort", FreePort());
        // The certificate has to exist before ApiService serves HTTPS.
        _certificates.EnsureCertificate();
        _webRtc = new LibDataChannelService(_capture, _config, NullLogger<LibDataChannelService>.Instance);
        _api = new ApiService(_webRtc, _config, _certificates, NullLogger<ApiService>.Instance);
        _coordinator = new StreamingCoordinator(_capture, _webRtc, _config, NullLogger<StreamingCoordinator>.Instance);
        // Loads FFmpeg's native libraries from the configured directory before any encoder is
        // created.
        FFmpegNativeLibraryLoader.Initialize(null, _config.Configuration.Advanced.FFmpegPath, null);

        // A 200x150 window at (100,120) filled with 0xFF0000, the red the pixel checks look for.
        X11CaptureTests.ShowWindow(_display, "cyremex-streaming-test", 100, 120, 200, 150, 0xFF0000);
    }

    public void Dispose()
    {
        // Runs the async cleanup on the thread pool so its awaits don't need the blocked calling
        // thread. The API is stopped first, then WebRTC, then capture.
        Task.Run(async () =>
        {
            await _api.DisposeAsync();
            await _webRtc.DisposeAsync();
            await _capture.StopCaptureAsync();
        }).Wait();
        X11CaptureTests.XCloseDisplay(_display);
        // Overwrites the variable with an empty value.
        setenv("CYREMEX_DATACHANNEL_VIDEO_DUMP", "", 1); // later streams in this process dump nothing
        File.Delete(_dump);
    }

    [AvaloniaFact]
    public async Task StreamsTheCapturedDisplayAsH264ThatDecodesToWhatTheScreenShows()
    {
        var url = await StreamTheDisplayToAViewerAsync();
        await WaitForVideoAsync();

        Assert.Equal(_webRtc.ServerUrl, url);
        Assert.Equal(url, await _coordinator.StartStreamingAsync()); // a second start changes nothing
        await _coordinator.StopStreamingAsync();
        var (width, height, rgb) = LastDecodedFrame();
        Assert.Equal((1280, 720), (width, height)); // MaxStreamWidth scales 1920x1080 down
        // The window centre is (200,195) on the 1920x1080 screen; scaled by 1280/1920 = 2/3, that
        // gives (133,130).
        Assert.True(IsRed(rgb, width, 200 * 2 / 3, 195 * 2 / 3)); // the window's centre
        // (30,30) lies outside the window, on the background.
        Assert.False(IsRed(rgb, width, 30, 30));
    }

    [AvaloniaFact]
    public async Task SwitchingSourcesWhileStreamingEncodesTheNewSource()
    {
        await StreamTheDisplayToAViewerAsync();
        await WaitForVideoAsync();

        // Switched while streaming; the coordinator is expected to restart on the new source.
        await SelectAsync(CaptureSourceType.Window, "cyremex-streaming-test");
        Assert.True(_coordinator.IsStreaming); // restarted on the new source
        await DebugPageTests.WaitUntil(() => _webRtc.GetStatsAsync().Result.FramesEncoded > 1); // the new source's first frame was sent
        await _coordinator.StopStreamingAsync();

        var (width, height, rgb) = LastDecodedFrame();
        // A window streams at its own size, which needs no scaling, so its centre is (100,75).
        Assert.Equal((200, 150), (width, height));
        Assert.True(IsRed(rgb, width, 100, 75));
    }

    [AvaloniaFact]
    public async Task TheSourceFilterKeepsScreensOrWindows()
    {
        // Each filter is set through configuration before the sources are read again.
        _config.SetValue("Capture:SourceFilter", CaptureSourceFilter.ScreensOnly);
        var screens = await _coordinator.GetCaptureSourcesAsync();
        _config.SetValue("Capture:SourceFilter", CaptureSourceFilter.WindowsOnly);
        var windows = await _coordinator.GetCaptureSourcesAsync();

        Assert.Contains(screens, s => s.Type == CaptureSourceType.Display);
        Assert.DoesNotContain(screens, s => s.Type == CaptureSourceType.Window);
        Assert.Contains(windows, s => s.Name == "cyremex-streaming-test");
        Assert.DoesNotContain(windows, s => s.Type == CaptureSourceType.Display);
        // Selecting a display while only windows are allowed is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => _coordinator.SelectSourceAsync(screens.First(s => s.Type == CaptureSourceType.Display).Id));
    }

    [AvaloniaFact]
    public async Task ReportsFrameRateCodecAndViewersWhileAViewerIsConnected()
    {
        // RunContinuationsAsynchronously keeps the test's continuation from running inside the
        // StatsUpdated handler.
        var stats = new TaskCompletionSource<StreamingStats>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Early reports may carry a zero frame rate, so only the first report with a non-zero rate
        // completes the task.
        _webRtc.StatsUpdated += (_, e) => { if (e.Stats.FrameRate > 0) stats.TrySetResult(e.Stats); };
        await StreamTheDisplayToAViewerAsync();

        var reported = await stats.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("FFmpeg", reported.CodecName);
        Assert.Equal("FFmpeg video encoder (software)", _webRtc.ActiveEncoderDescription);
        Assert.Equal(1, _webRtc.ConnectedClients);
        Assert.Single(reported.ClientStats);
    }

    /// <summary>H.264 needs even sizes: a 201x151 window streams as 200x150, and after a resize to 151x101 as 150x100.</summary>
    [AvaloniaFact]
    public async Task StreamsAnOddSizedWindowAtStartAndAfterAResizeToOddSize()
    {
        // Red window with odd sizes, away from the main test window.
        var window = X11CaptureTests.ShowWindow(_display, "cyremex-odd-window", 400, 300, 201, 151, 0xFF0000);
        await StreamTheDisplayToAViewerAsync("cyremex-odd-window");
        await WaitForLastFrameSizeAsync(200, 150);

        X11CaptureTests.XResizeWindow(_display, window, 151, 101);
        // XSync flushes the resize request to the X server.
        X11CaptureTests.XSync(_display, false);
        await WaitForLastFrameSizeAsync(150, 100);
        await _coordinator.StopStreamingAsync();

        var (width, _, rgb) = LastDecodedFrame();
        Assert.True(IsRed(rgb, width, 75, 50));
    }

    /// <summary>The viewers' tracks are H.264, so a DefaultCodec of VP9 still streams H.264.</summary>
    [AvaloniaFact]
    public async Task StreamsH264WhateverTheDefaultCodecSetting()
    {
        // The codec setting is changed before streaming starts, so the encoder is set up under it.
        _config.SetValue("Streaming:DefaultCodec", "VP9");
        await StreamTheDisplayToAViewerAsync();
        await WaitForVideoAsync();
        await _coordinator.StopStreamingAsync();

        // Unscaled display capture arriving at 1280x720 shows the H.264 stream was decodable.
        Assert.Equal((1280, 720), LastFrameSize());
    }

    /// <summary>CloseVideo returns only after the frame being encoded is out: no sample follows it.</summary>
    [Fact]
    public async Task CloseVideoWaitsForTheFrameBeingEncoded()
    {
        var capture = new MockCaptureService("test");
        using var encoder = new SlowEncoder();
        // Owns the pipeline under test and is disposed at the end of the test.
        await using var video = new EncodedVideoSource(capture, encoder);
        video.SetCaptureSource((await capture.GetCaptureSourcesAsync()).First());
        var samples = 0;
        // Samples arrive on the encoder's thread, hence the Interlocked counter and the Volatile
        // reads.
        video.OnEncodedSample += (_, _) => Interlocked.Increment(ref samples);

        await video.StartVideo();
        // Waits until an encode is in progress so that CloseVideo overlaps it.
        await encoder.Encoding.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await video.CloseVideo();
        var atClose = Volatile.Read(ref samples);
        // 600 ms covers two more 300 ms encodes, so a sample emitted after CloseVideo would be
        // counted.
        await Task.Delay(600);
        await capture.StopCaptureAsync();

        Assert.Equal(atClose, Volatile.Read(ref samples));
    }

    /// <summary>Frames encoded one after another reach the viewer's track, and so the dump, in that order.</summary>
    [Fact]
    public async Task SendsEncodedFramesToAViewerInTheirOrder()
    {
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        await _webRtc.StartServerAsync(); // so that Dispose's cleanup closes the dump
        Assert.True(await _api.StartAsync());
        Assert.Equal(HttpStatusCode.Created, (await PostOfferAsync(Offer)).StatusCode);
        // OnEncodedVideoSample is called directly without starting streaming, so its private
        // _rtpClock field is given a new RtpClock first.
        typeof(LibDataChannelService).GetField("_rtpClock", Private)!.SetValue(_webRtc, new RtpClock());
        var send = typeof(LibDataChannelService).GetMethod("OnEncodedVideoSample", Private)!;
        // Each sample is 7 bytes: the Annex B start code 00 00 00 01, the NAL header 0x41, then n
        // big-endian. For example, n = 300 gives 0x01, 0x2C.
        void Send(int n) => send.Invoke(_webRtc, [new byte[] { 0, 0, 0, 1, 0x41, (byte)(n >> 8), (byte)n }, false]);

        await DebugPageTests.WaitUntil(() => { Send(0xFFFF); return File.Exists(_dump) && new FileInfo(_dump).Length > 0; }); // the track is open
        for (var n = 0; n < 500; n++)
            Send(n);

        // Each 7-byte chunk is one message. Real frames 0–499 have a high byte of 0 or 1, so only
        // the 0xFF markers are excluded.
        await DebugPageTests.WaitUntil(() => File.ReadAllBytes(_dump).Chunk(7).Count(c => c[5] != 0xFF) == 500);
        // Rebuilds each frame number from its two bytes; for example, 0x01, 0x2C gives 300.
        var order = File.ReadAllBytes(_dump).Chunk(7).Select(c => c[5] << 8 | c[6]).Where(n => n != 0xFFFF);
        Assert.Equal(Enumerable.Range(0, 500), order);
    }

    [Fact]
    public async Task ServesTheTestPageWhoseScriptPostsToTheWhepRoute()
    {
        Assert.True(await _api.StartAsync());
        // The server URL's root serves the test page.
        var page = await _http.GetAsync(_webRtc.ServerUrl);

        Assert.Equal("text/html", page.Content.Headers.ContentType!.MediaType);
        var html = await page.Content.ReadAsStringAsync();
        Assert.Contains("const whepUrl = `${window.location.origin}" + WhepPath + "`", html);
        // Line endings are normalised so the check holds whichever ending the page was stored
        // with.
        Assert.Contains("fetch(whepUrl, {\n                    method: 'POST'", html.ReplaceLineEndings("\n"));
    }

    [Fact]
    public async Task WhepOfferIsAnsweredAndDeletingItsLocationRemovesTheViewer()
    {
        Assert.True(await _api.StartAsync());
        var connected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _webRtc.ClientConnected += (_, _) => connected.TrySetResult();

        var response = await PostOfferAsync(Offer);
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        Assert.Equal("application/sdp", response.Content.Headers.ContentType!.MediaType);
        var answer = await response.Content.ReadAsStringAsync();
        Assert.Contains("m=video 9 UDP/TLS/RTP/SAVPF 102\r\n", answer); // the packetization-mode=1 H.264
        // The audio section is answered with Opus, payload type 111.
        Assert.Contains("a=rtpmap:111 opus/48000/2", answer);
        Assert.StartsWith(WhepPath + "/", response.Headers.Location!.OriginalString);
        await connected.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(1, _webRtc.ConnectedClients);

        // The relative Location is resolved against the server URL.
        var deleted = await _http.DeleteAsync(new Uri(new Uri(_webRtc.ServerUrl), response.Headers.Location));
        Assert.Equal(HttpStatusCode.NoContent, deleted.StatusCode);
        // A 204 response and zero clients show that deleting the resource removed the viewer.
        Assert.Equal(0, _webRtc.ConnectedClients);
    }

    [Fact]
    public async Task RefusesAnOfferWithoutH264AndOnePastMaxViewers()
    {
        // Set before StartAsync so the one-viewer limit applies to every offer.
        _config.SetValue("WebRTC:MaxViewers", 1);
        Assert.True(await _api.StartAsync());

        // Replace rewrites both H264 rtpmap lines, so no H.264 entry is left.
        var noH264 = await PostOfferAsync(Offer.Replace("H264/90000", "VP9/90000"));
        Assert.Equal(HttpStatusCode.Created, (await PostOfferAsync(Offer)).StatusCode);
        var full = await PostOfferAsync(Offer);

        Assert.Equal((HttpStatusCode.BadRequest, "No H264 codec found in SDP offer"), (noH264.StatusCode, await noH264.Content.ReadAsStringAsync()));
        Assert.Equal((HttpStatusCode.ServiceUnavailable, "Maximum viewers (1) reached"), (full.StatusCode, await full.Content.ReadAsStringAsync()));
        // Neither refused offer added a viewer.
        Assert.Equal(1, _webRtc.ConnectedClients);
    }

    [Fact]
    public async Task ApiTakesTheNextFreePortOfTheRangeAndFailsWhenNoneBinds()
    {
        // Occupies the default port on all IPv4 interfaces, so the API has to move to the next
        // one.
        using var taken = new TcpListener(IPAddress.Any, _config.Configuration.Server.DefaultPort);
        taken.Start();
        var port = _config.Configuration.Server.DefaultPort;
        // Limits the range to DefaultPort and DefaultPort + 1.
        _config.SetValue("Server:PortRangeStart", port);
        _config.SetValue("Server:PortRangeEnd", port + 1);

        Assert.True(await _api.StartAsync());
        Assert.EndsWith($":{port + 1}/", _webRtc.ServerUrl);
        Assert.Equal(HttpStatusCode.OK, (await _http.GetAsync(_webRtc.ServerUrl)).StatusCode);
        // Both ports are now held, one by taken and one by the first API, so a second service
        // cannot bind.
        await using var second = new ApiService(_webRtc, _config, _certificates, NullLogger<ApiService>.Instance);
        Assert.False(await second.StartAsync());
    }

    /// <summary>Selects the display (or the named window), starts the API, connects a WHEP viewer and starts streaming.</summary>
    private async Task<string> StreamTheDisplayToAViewerAsync(string? window = null)
    {
        await SelectAsync(window == null ? CaptureSourceType.Display : CaptureSourceType.Window, window);
        Assert.True(await _api.StartAsync());
        Assert.Equal(HttpStatusCode.Created, (await PostOfferAsync(Offer)).StatusCode);
        return await _coordinator.StartStreamingAsync();
    }

    private async Task SelectAsync(CaptureSourceType type, string? name = null)
    {
        var sources = await _coordinator.GetCaptureSourcesAsync();
        // First throws when no source matches the type and name.
        await _coordinator.SelectSourceAsync(sources.First(s => s.Type == type && (name == null || s.Name == name)).Id);
    }

    private Task<HttpResponseMessage> PostOfferAsync(string sdp) =>
        _http.PostAsync(new Uri(new Uri(_webRtc.ServerUrl), WhepPath), new StringContent(sdp, Encoding.UTF8, "application/sdp"));

    private async Task WaitForVideoAsync()
    {
        // Polls for up to 300 × 100 ms = 30 s until more than 20,000 bytes have been dumped.
        for (var i = 0; i < 300 && !(File.Exists(_dump) && new FileInfo(_dump).Length > 20_000); i++)
            await Task.Delay(100);
        Assert.True(new FileInfo(_dump).Length > 20_000, "the stand-in received no video");
    }

    private async Task WaitForLastFrameSizeAsync(int width, int height)
    {
        // Polls for up to 10 s, running ffprobe on each pass.
        for (var i = 0; i < 100 && !(File.Exists(_dump) && LastFrameSize() == (width, height)); i++)
            await Task.Delay(100);
        Assert.Equal((width, height), LastFrameSize());
    }

    /// <summary>Decodes the dump with FFmpeg 7.1's programs; returns its last frame as RGB24.</summary>
    private (int Width, int Height, byte[] Rgb) LastDecodedFrame()
    {
        var (width, height) = LastFrameSize();
        var rgb = Run("ffmpeg", "-v", "error", "-i", _dump, "-noautoscale", "-f", "rawvideo", "-pix_fmt", "rgb24", "-");
        // ffmpeg writes every frame's RGB24 back to back, each at its own size because of
        // -noautoscale. The last width × height × 3 bytes are therefore the last frame; 1280x720
        // gives 2,764,800.
        return (width, height, rgb[^(width * height * 3)..]);
    }

    /// <summary>The size of the dump's last decoded frame, (0, 0) before one decodes.</summary>
    private (int Width, int Height) LastFrameSize()
    {
        var size = Run("ffprobe", "-v", "error", "-show_entries", "frame=width,height", "-of", "csv=p=0", _dump);
        // ffprobe prints "width,height" per frame. The last non-empty line is used, and "0,0"
        // stands in when no frame has decoded yet.
        var wh = Encoding.ASCII.GetString(size).Split('\n', StringSplitOptions.RemoveEmptyEntries).DefaultIfEmpty("0,0").Last().Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
        return (wh[0], wh[1]);
    }

    private byte[] Run(string program, params string[] args)
    {
        // The tools are taken from the bin folder under the configured FFmpeg path.
        var path = Path.Combine(_config.Configuration.Advanced.FFmpegPath, "bin", program);
        using var process = Process.Start(new ProcessStartInfo(path, args) { RedirectStandardOutput = true })!;
        using var output = new MemoryStream();
        // Stdout is read to the end before WaitForExit, so a full pipe cannot stall the child
        // process while the test waits on it.
        process.StandardOutput.BaseStream.CopyTo(output);
        process.WaitForExit();
        // A non-zero exit means the dump could not be decoded, and the test fails here.
        Assert.Equal(0, process.ExitCode);
        return output.ToArray();
    }

    private static bool IsRed(byte[] rgb, int width, int x, int y)
    {
        // Row-major index with 3 bytes per pixel; for example, width 200 at (100,75) gives (75 ×
        // 200 + 100) × 3 = 45,300.
        var i = (y * width + x) * 3;
        // Loose thresholds allow for colour loss in H.264 encoding.
        return rgb[i] > 200 && rgb[i + 1] < 60 && rgb[i + 2] < 60;
    }

    private static int FreePort()
    {
        // Port 0 makes the OS pick a free port on all IPv4 interfaces; using stops the listener on
        // return.
        using var listener = new TcpListener(IPAddress.Any, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>A browser's recvonly offer: VP8 and two H.264 entries for video, Opus and PCMU for audio.</summary>
    private const string Offer = """
        v=0
        o=- 4611731400430051336 2 IN IP4 127.0.0.1
        s=-
        t=0 0
        a=group:BUNDLE 0 1
        a=msid-semantic: WMS
        m=video 9 UDP/TLS/RTP/SAVPF 96 102 103
        c=IN IP4 0.0.0.0
        a=ice-ufrag:Xy7q
        a=ice-pwd:0123456789abcdefghijklmn
        a=fingerprint:sha-256 6B:8B:F0:65:5F:78:E2:51:3B:AC:6F:F3:3F:46:1B:35:DC:B8:5F:64:1A:24:C2:43:F0:A1:58:D0:A1:2C:19:08
        a=setup:actpass
        a=mid:0
        a=recvonly
        a=rtcp-mux
        a=rtpmap:96 VP8/90000
        a=rtcp-fb:96 nack pli
        a=rtpmap:102 H264/90000
        a=rtcp-fb:102 nack pli
        a=fmtp:102 level-asymmetry-allowed=1;packetization-mode=1;profile-level-id=42e01f
        a=rtpmap:103 H264/90000
        a=fmtp:103 level-asymmetry-allowed=1;packetization-mode=0;profile-level-id=42e01f
        m=audio 9 UDP/TLS/RTP/SAVPF 111 0
        c=IN IP4 0.0.0.0
        a=mid:1
        a=recvonly
        a=rtcp-mux
        a=rtpmap:111 opus/48000/2
        a=fmtp:111 minptime=10;useinbandfec=1
        a=rtpmap:0 PCMU/8000

        """;

    /// <summary>MockVideoEncoder whose every encode takes 300 ms; signals when the first starts.</summary>
    private sealed class SlowEncoder : MockVideoEncoder
    {
        /// <summary>
        /// Completed by the first encode; continuations run asynchronously so an awaiting test
        /// doesn't resume inside the encode.
        /// </summary>
        public readonly TaskCompletionSource Encoding = new(TaskCreationOptions.RunContinuationsAsynchronously);

        protected override async Task<EncodedVideoFrame> EncodeFrameInternalAsync(RawVideoFrame frame, bool forceKeyFrame)
        {
            Encoding.TrySetResult();
            // The 300 ms delay keeps each frame inside the encoder long enough for CloseVideo to
            // overlap it.
            await Task.Delay(300);
            return await base.EncodeFrameInternalAsync(frame, forceKeyFrame);
        }
    }

    /// <summary>
    /// The value is set through libc's setenv; overwrite 1 replaces any existing value.
    /// </summary>
    [DllImport("libc")] private static extern int setenv(string name, string value, int overwrite);
}
