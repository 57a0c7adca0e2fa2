/*
 * Checks the FFmpeg video path against a pinned FFmpeg build: native library binding, BGRA-to-I420
 * conversion, encoder selection, encoding of raw frames, and encoder disposal. Encoded output is
 * judged by passing the H.264 bytes to the bundled ffmpeg executable through DecodeFirstFrame,
 * then comparing the decoded RGB24 pixels with the colours that went in. Each test instance binds
 * FFmpeg from FFmpegDir in its constructor, so these tests need that folder to hold both
 * bin/ffmpeg and lib. GatedEncoder replaces a real encoder where a test must decide when an encode
 * finishes.
 */
using System.Diagnostics;
using CyreMex.Avalonia.Models.Configuration;
using CyreMex.Avalonia.Services;
using CyreMex.Avalonia.Services.FFmpeg;
using CyreMex.Avalonia.Services.VideoEncoding;
using CyreMex.Avalonia.Services.VideoEncoding.Encoders;
using CyreMex.Avalonia.Services.WebRTC;
using FFmpeg.AutoGen;
using Xunit;

namespace CyreMex.Avalonia.Tests;

/// <summary>
/// Video encoding against FFmpeg 7.1 in CYREMEX_FFMPEG_DIR (default /var/cache/cyremex/ffmpeg-7.1:
/// bin/ffmpeg and lib/), the folder that Advanced.FFmpegPath names.
/// </summary>
public sealed class VideoEncodingTests
{
    /// <summary>
    /// The environment variable overrides the default folder, and DecodeFirstFrame runs bin/ffmpeg
    /// from the same folder, so the decoder and the bound libraries come from one build.
    /// </summary>
    internal static readonly string FFmpegDir =
        Environment.GetEnvironmentVariable("CYREMEX_FFMPEG_DIR") ?? "/var/cache/cyremex/ffmpeg-7.1";

    /// <summary>
    /// xUnit builds a new instance for each test, so FFmpeg is bound before every test runs.
    /// </summary>
    public VideoEncodingTests() => FFmpegNativeLibraryLoader.Initialize(null, FFmpegDir, null);

    [Fact]
    public void LoaderBindsFFmpeg71FromTheConfiguredFolder()
    {
        Assert.Equal(Path.Combine(FFmpegDir, "lib"), ffmpeg.RootPath);
        Assert.StartsWith("7.1", ffmpeg.av_version_info());
        // avcodec_version keeps the major version in the bits above 16, so shifting right by 16
        // leaves libavcodec's major number.
        Assert.Equal(61u, ffmpeg.avcodec_version() >> 16);
    }

    /// <summary>
    /// Mock capture (1920x1080, R = (x+y)*255/3000, G = y*255/1080, B = x*255/1920) through
    /// EncodedVideoSource, capped to 1366 wide, a width whose rows FFmpeg pads; decoded pixels match
    /// the source at the same place.
    /// </summary>
    [Fact]
    public async Task CapturedFramesBecomeScaledH264ThatDecodesUnsheared()
    {
        var capture = new MockCaptureService("test");
        using var encoder = (await new VideoEncoderFactory().CreateEncoderAsync("ffmpeg"))!;
        Assert.IsType<FFmpegAutoGenEncoder>(encoder);
        // Capping a 1920x1080 capture at 1366 wide keeps the aspect ratio at 1366x768, because
        // 1080*1366/1920 is 768.375, which rounds down.
        var source = new EncodedVideoSource(capture, encoder, new StreamingConfiguration { MaxStreamWidth = 1366, Preset = "UltraFast" });
        source.SetCaptureSource((await capture.GetCaptureSourcesAsync()).First());
        var stream = new MemoryStream();
        // Samples can arrive on another thread, so writes to the shared stream are serialised.
        source.OnEncodedSample += (sample, _) => { lock (stream) stream.Write(sample); };

        await source.StartVideo();
        // Polls every 50 ms for at most 100 rounds, about five seconds, until the first encoded
        // bytes appear.
        for (var i = 0; i < 100 && stream.Length == 0; i++) await Task.Delay(50);
        await source.DisposeAsync();
        await capture.StopCaptureAsync();

        var rgb = DecodeFirstFrame(stream.ToArray(), 1366, 768);
        for (var y = 20; y < 768; y += 150)
            for (var x = 20; x < 1366; x += 150)
            {
                // Maps each output pixel back to its source position. For x=20 and y=20 this gives
                // sx=20*1920/1366=28, sy=20*1080/768=28 and byte offset p=(20*1366+20)*3=82020,
                // where red should be (28+28)*255/3000=4. A sheared decode would shift colours
                // away from these predictions by more than 12.
                var (sx, sy, p) = (x * 1920 / 1366, y * 1080 / 768, (y * 1366 + x) * 3);
                Assert.InRange(rgb[p] - (sx + sy) * 255 / 3000, -12, 12);
                Assert.InRange(rgb[p + 1] - sy * 255 / 1080, -12, 12);
                Assert.InRange(rgb[p + 2] - sx * 255 / 1920, -12, 12);
            }
    }

    /// <summary>Mock capture raises frames at the configured 30 fps, so the limiter keeps all of them.</summary>
    [Fact]
    public async Task CaptureAtTheConfiguredRateIsEncodedAtThatRate()
    {
        var capture = new MockCaptureService("test");
        using var encoder = (await new VideoEncoderFactory().CreateEncoderAsync("ffmpeg"))!;
        var source = new EncodedVideoSource(capture, encoder, new StreamingConfiguration { MaxStreamWidth = 320, Preset = "UltraFast" });
        source.SetCaptureSource((await capture.GetCaptureSourcesAsync()).First());
        var (captured, encoded) = (0, 0);

        await source.StartVideo();
        // Both handlers are attached after StartVideo, so the two counters cover the same stretch
        // of capture.
        capture.FrameCaptured += (_, _) => Interlocked.Increment(ref captured);
        source.OnEncodedSample += (_, _) => Interlocked.Increment(ref encoded);
        // Waits for 60 captured frames, about two seconds at 30 fps, and gives up after 200 polls
        // of 50 ms.
        for (var i = 0; i < 200 && Volatile.Read(ref captured) < 60; i++) await Task.Delay(50);
        await source.DisposeAsync();
        await capture.StopCaptureAsync();

        Assert.InRange((double)encoded / captured, 0.9, 1.1);
    }

    [Fact]
    public void ConverterScalesBgra1080pTo720pI420WithBt601Colours()
    {
        // Quadrants red, green / blue, white; I420 values per BT.601 limited range.
        (byte R, byte G, byte B)[] colours = [(255, 0, 0), (0, 255, 0), (0, 0, 255), (255, 255, 255)];
        (int Y, int U, int V)[] expected = [(82, 90, 240), (144, 54, 34), (41, 240, 110), (235, 128, 128)];
        // The quadrant index is the row half (0 top, 2 bottom) plus the column half (0 left, 1
        // right), which gives red, green, blue and white in reading order.
        var bgra = Bgra(1920, 1080, (x, y) => colours[(y < 540 ? 0 : 2) + (x < 960 ? 0 : 1)]);

        using var converter = new NativePixelFormatConverter();
        var i420 = converter.Convert(bgra, 1920, 1080, 1920 * 4, VideoPixelFormat.BGRA32, VideoPixelFormat.I420, 1280, 720);

        // I420 holds a full-size Y plane and two quarter-size chroma planes: 921600 + 2*230400 =
        // 1382400 bytes.
        Assert.Equal(1280 * 720 * 3 / 2, i420.Length);
        for (var q = 0; q < 4; q++)
        {
            // Samples each quadrant at its centre, away from the borders where scaling blends
            // colours; for q=3 this is x=960, y=540.
            var (x, y) = (q % 2 * 640 + 320, q / 2 * 360 + 180);
            // Chroma planes are 640 wide and half the height, so for q=3 the index is
            // 270*640+480=173280. The U plane starts after Y at 921600, and V starts after U at
            // 1152000.
            var chroma = y / 2 * 640 + x / 2;
            Assert.InRange(i420[y * 1280 + x] - expected[q].Y, -1, 1);
            Assert.InRange(i420[1280 * 720 + chroma] - expected[q].U, -1, 1);
            Assert.InRange(i420[1280 * 720 * 5 / 4 + chroma] - expected[q].V, -1, 1);
        }
    }

    [Fact]
    public void ManagedConversionMatchesSwscale()
    {
        var bgra = Bgra(64, 32, (x, y) => ((byte)(x * 4), (byte)(y * 8), (byte)((x + y) * 2)));
        var managed = new byte[64 * 32 * 3 / 2];

        // The last two arguments, 2048 and 512, are the Y-plane size and the size of one chroma
        // plane for a 64x32 I420 frame.
        EncodedVideoSource.ConvertBGRAToI420Core(bgra, managed, 64, 32, 64 * 4, 64 * 32, 64 * 32 / 4);
        using var converter = new NativePixelFormatConverter();
        var native = converter.ConvertBGRAToI420(bgra, 64, 32, 64 * 4);

        // Zip compares the two buffers byte by byte across all three planes; a rounding difference
        // of one is allowed, and anything larger fails.
        Assert.InRange(managed.Zip(native).Max(pair => Math.Abs(pair.First - pair.Second)), 0, 1);
    }

    /// <summary>
    /// With no GPU the factory's first pick (a hardware encoder; constructors don't probe) and the
    /// other hardware encoders refuse to initialize, and the software fallback "ffmpeg" starts.
    /// </summary>
    [Fact]
    public async Task WithoutAGpuOnlyTheSoftwareEncoderInitializes()
    {
        var factory = new VideoEncoderFactory();
        var settings = new VideoEncoderSettings { Codec = VideoCodec.H264, Width = 640, Height = 360, FrameRate = 30, Bitrate = 1_000_000, KeyFrameInterval = 30 };
        var best = await factory.CreateEncoderAsync(new EncoderRequirements { Codec = VideoCodec.H264 });

        Assert.True(best!.IsHardwareAccelerated);
        // Each hardware encoder, the preferred one included, must refuse at InitializeAsync and
        // not at construction; using disposes each one after its check.
        foreach (var hardware in new[] { best, await factory.CreateEncoderAsync("ffmpeg-nvenc"), await factory.CreateEncoderAsync("ffmpeg-qsv"), await factory.CreateEncoderAsync("ffmpeg-vaapi") })
            using (hardware)
                Assert.False(await hardware!.InitializeAsync(settings));
        using var software = await factory.CreateEncoderAsync("ffmpeg");
        Assert.True(await software!.InitializeAsync(settings));
    }

    /// <summary>
    /// A red NV12 or YV12 frame (BT.601 Y 82, U 90, V 240) into the software encoder, whose own
    /// format is I420, decodes red.
    /// </summary>
    [Fact]
    public async Task SoftwareEncoderConvertsNv12AndYv12Input()
    {
        var settings = new VideoEncoderSettings { Codec = VideoCodec.H264, Width = 320, Height = 240, FrameRate = 30, Bitrate = 1_000_000, KeyFrameInterval = 30, Preset = VideoEncoderPreset.UltraFast };
        var (luma, quarter) = (Enumerable.Repeat((byte)82, 320 * 240), 320 * 240 / 4);
        // NV12 follows the Y plane with interleaved U,V pairs, while YV12 stores the whole V plane
        // before the U plane, so the repeated values swap order.
        var frames = new Dictionary<VideoPixelFormat, byte[]>
        {
            [VideoPixelFormat.NV12] = [.. luma, .. Enumerable.Repeat(new byte[] { 90, 240 }, quarter).SelectMany(uv => uv)],
            [VideoPixelFormat.YV12] = [.. luma, .. Enumerable.Repeat((byte)240, quarter), .. Enumerable.Repeat((byte)90, quarter)],
        };
        foreach (var (format, data) in frames)
        {
            using var encoder = new FFmpegAutoGenEncoder();
            Assert.True(await encoder.InitializeAsync(settings));
            var encoded = await encoder.EncodeFrameAsync(new RawVideoFrame { Data = data, Width = 320, Height = 240, Stride = 320, PixelFormat = format });

            var rgb = DecodeFirstFrame(encoded!.Data, 320, 240);
            // Reads the centre pixel at byte offset (120*320+160)*3=115680 and expects red near
            // 255 with green and blue near 0.
            Assert.InRange(rgb[(120 * 320 + 160) * 3], 240, 255);
            Assert.InRange(rgb[(120 * 320 + 160) * 3 + 1], 0, 15);
            Assert.InRange(rgb[(120 * 320 + 160) * 3 + 2], 0, 15);
        }
    }

    /// <summary>
    /// An encode that holds the encoder's lock past Dispose's five-second wait: neither Dispose nor
    /// DisposeAsync tears the encoder down under it or disposes the lock it holds, and both tear it
    /// down once it ends.
    /// </summary>
    [Fact]
    public async Task DisposeDuringALongEncodeTearsDownAfterIt()
    {
        var settings = new VideoEncoderSettings { Codec = VideoCodec.H264, Width = 16, Height = 16, FrameRate = 30, Bitrate = 100_000, KeyFrameInterval = 30 };
        GatedEncoder[] encoders = [new(), new()];
        var encodes = new List<Task<EncodedVideoFrame?>>();
        foreach (var encoder in encoders)
        {
            await encoder.InitializeAsync(settings);
            // The encodes are started but not awaited, so each stays blocked on its Gate while
            // holding its encoder's lock.
            encodes.Add(encoder.EncodeFrameAsync(new RawVideoFrame { Data = new byte[16 * 16 * 3 / 2], Width = 16, Height = 16, PixelFormat = VideoPixelFormat.I420 }));
        }

        // DisposeAsync is left pending while Dispose runs on a pool thread and returns once its
        // wait runs out, with the encode still blocked.
        var disposing = encoders[1].DisposeAsync().AsTask();
        await Task.Run(encoders[0].Dispose);
        Assert.All(encoders, encoder => Assert.Equal(0, encoder.TornDown));
        foreach (var encoder in encoders)
            encoder.Gate.SetResult();

        foreach (var encode in encodes)
            Assert.NotNull(await encode);
        await disposing;
        // Teardown follows the finished encodes and not the dispose calls, so the counts are
        // polled until both reach exactly one.
        await DebugPageTests.WaitUntil(() => encoders.All(encoder => encoder.TornDown == 1));
    }

    /// <summary>Its encode waits for <see cref="Gate"/>; <see cref="TornDown"/> counts DisposeEncoder calls.</summary>
    private sealed class GatedEncoder : VideoEncoderBase
    {
        /// <summary>
        /// RunContinuationsAsynchronously stops SetResult from running the encode's continuation,
        /// and any teardown queued behind it, inline on the test thread.
        /// </summary>
        public TaskCompletionSource Gate { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public int TornDown;

        public override string Name => "Gated";
        public override string Description => "";
        public override bool IsHardwareAccelerated => false;
        public override IReadOnlyList<VideoCodec> SupportedCodecs => [VideoCodec.H264];

        protected override Task<bool> InitializeEncoderAsync(VideoEncoderSettings settings) => Task.FromResult(true);

        protected override async Task<EncodedVideoFrame?> EncodeFrameInternalAsync(RawVideoFrame frame, bool forceKeyFrame)
        {
            await Gate.Task;
            return new EncodedVideoFrame { Data = [1] };
        }

        /// <summary>
        /// Counting calls instead of setting a flag makes a second teardown show up as 2.
        /// </summary>
        protected override void DisposeEncoder() => Interlocked.Increment(ref TornDown);
    }

    /// <summary>
    /// Builds rows of B, G, R, A bytes with alpha 255, row-major with no padding; pixel i sits at
    /// x=i%width, y=i/width.
    /// </summary>
    private static byte[] Bgra(int width, int height, Func<int, int, (byte R, byte G, byte B)> colour) =>
        Enumerable.Range(0, width * height)
            .SelectMany(i => colour(i % width, i / width) is var (r, g, b) ? new[] { b, g, r, (byte)255 } : []).ToArray();

    /// <summary>Decodes the first picture of an H.264 Annex-B stream with bin/ffmpeg, as packed RGB24.</summary>
    internal static byte[] DecodeFirstFrame(byte[] h264, int width, int height)
    {
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, h264);
        using var ffmpegProcess = Process.Start(new ProcessStartInfo(Path.Combine(FFmpegDir, "bin", "ffmpeg"),
            ["-v", "error", "-f", "h264", "-i", path, "-frames:v", "1", "-f", "rawvideo", "-pix_fmt", "rgb24", "-"])
            { RedirectStandardOutput = true })!;
        var rgb = new MemoryStream();
        // Standard output is drained completely before WaitForExit, because a full pipe would stop
        // ffmpeg from exiting.
        ffmpegProcess.StandardOutput.BaseStream.CopyTo(rgb);
        ffmpegProcess.WaitForExit();
        File.Delete(path);
        // For 320x240 this expects 230400 bytes, so a different picture size or a failed decode
        // fails here.
        Assert.Equal(width * height * 3, rgb.Length);
        return rgb.ToArray();
    }
}
