/*
 * Tests audio capture and Opus encoding in two ways. Against the live PulseAudio server, a
 * generated tone is played with pacat and its frequency is measured back from the captured or
 * decoded samples. Against in-memory fakes, EncodedAudioSource's re-chunking is checked sample by
 * sample. PlayToneAsync and MeasureHz serve the live tests, and CaptureWithLog gives a test a
 * searchable log and a frame count. The socket test swaps PULSE_SERVER through libc and restores
 * it in finally, so later tests see the original server.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Concentus;
using Concentus.Structs;
using CyreMex.Avalonia.Models.Configuration;
using CyreMex.Avalonia.Services;
using CyreMex.Avalonia.Services.AudioEncoding;
using CyreMex.Avalonia.Services.WebRTC;
using Xunit;

namespace CyreMex.Avalonia.Tests;

/// <summary>
/// Audio on the PulseAudio server that scripts/services.sh starts: a 1 kHz tone played into the
/// default sink (a null sink) comes back from its monitor, raw and through Opus. In the X11
/// collection (with the other users of audio) because it points PULSE_SERVER elsewhere for a while.
/// </summary>
[Collection("X11")]
public sealed class AudioTests
{
    /// <summary>
    /// One period spans 48 samples at 48 kHz, and MeasureHz must land within 1% of this value (990
    /// to 1010).
    /// </summary>
    private const int ToneHz = 1000;

    [Fact]
    public async Task ListsPulseSourcesAfterTheTwoDefaults()
    {
        var devices = (await new LinuxAudioCaptureService().GetAudioDevicesAsync()).ToList();

        var pactl = Process.Start(new ProcessStartInfo("pactl", "list short sources") { RedirectStandardOutput = true })!;
        var names = (await pactl.StandardOutput.ReadToEndAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split('\t')[1]);
        // The service must list the two alias ids first, then every source pactl reports, in
        // pactl's order.
        Assert.Equal(["@DEFAULT_SOURCE@", "@DEFAULT_MONITOR@", .. names], devices.Select(d => d.Id));
        Assert.Equal([AudioDeviceType.Input, AudioDeviceType.Loopback], devices.Take(2).Select(d => d.Type));
        Assert.Contains(devices.Skip(2), d => d.Type == AudioDeviceType.Loopback && d.Id.EndsWith(".monitor"));
    }

    [Fact]
    public async Task CapturesAToneFromTheDefaultMonitor()
    {
        var capture = new LinuxAudioCaptureService();
        var frames = new List<RawAudioFrame>();
        capture.AudioFrameCaptured += (_, f) => { lock (frames) frames.Add(f); };
        // Snapshots all frames under the lock, because the event fires on the capture thread. The
        // first Samples*4 bytes of each frame are read as floats, which gives one float per sample
        // only because capture is mono.
        List<float> Pcm() { lock (frames) return frames.SelectMany(f => MemoryMarshal.Cast<byte, float>(f.Data.AsSpan(0, f.Samples * 4)).ToArray()).ToList(); }

        await capture.StartCaptureAsync(new AudioDevice { Id = "@DEFAULT_MONITOR@", Name = "" }, new AudioCaptureSettings { Channels = 1 });
        await PlayToneAsync(Pcm);
        await capture.StopCaptureAsync();

        lock (frames)
            Assert.All(frames, f => Assert.Equal((48000, 1, AudioSampleFormat.F32), (f.SampleRate, f.Channels, f.Format)));
        Assert.InRange(MeasureHz(Pcm()), 990, 1010);
    }

    [Fact]
    public async Task EncodesTheDefaultLoopbackIntoOpusPacketsOfTheFrameDuration()
    {
        using var encoder = new OpusAudioEncoder();
        // 10 ms at 48 kHz is 480 samples, which is why every packet below is checked for 480.
        var source = new EncodedAudioSource(new LinuxAudioCaptureService(), encoder, new AudioStreamingConfiguration { FrameDurationMs = 10 }, null);
        var packets = new List<byte[]>();
        source.OnEncodedAudioSample += (data, _) => { lock (packets) packets.Add(data); };
        List<float> Decode()
        {
            // A fresh decoder per call decodes the whole packet list from the start, because Opus
            // decoding carries state between packets and Decode runs again on every poll.
            var decoder = OpusCodecFactory.CreateDecoder(48000, 1);
            var pcm = new List<float>();
            lock (packets)
                foreach (var packet in packets)
                {
                    Assert.Equal(480, OpusPacketInfo.GetNumSamples(packet, 48000));
                    var frame = new float[480];
                    Assert.Equal(480, decoder.Decode(packet, frame, 480));
                    pcm.AddRange(frame);
                }
            return pcm;
        }

        await source.StartAudio();
        await PlayToneAsync(Decode);
        await source.CloseAudio();

        Assert.InRange(MeasureHz(Decode()), 990, 1010);
    }

    [Theory]
    [InlineData(AudioChannelMode.Mono, 1)]
    [InlineData(AudioChannelMode.Stereo, 2)]
    public async Task ReChunksEveryCapturedSampleInOrderIntoFramesOfTheConfiguredChannels(AudioChannelMode mode, int channels)
    {
        var capture = new FakeCapture();
        var encoder = new PassThroughEncoder();
        var source = new EncodedAudioSource(capture, encoder, new AudioStreamingConfiguration { ChannelMode = mode }, null);
        var packets = new List<byte[]>();
        source.OnEncodedAudioSample += (data, key) => { Assert.True(key); packets.Add(data); };
        await source.StartAudio();

        var sent = new List<short>();
        // These add up to 3890 samples per channel; 3890 / 960 gives 4 full packets (3840
        // samples), and the last 50 never fill a frame.
        foreach (var samples in new[] { 700, 1500, 333, 1357 })
        {
            // Each sample's value is its index in the whole stream (at most 7779 in stereo, which
            // fits a short), so the final comparison proves order with nothing lost or duplicated.
            var data = Enumerable.Range(sent.Count, samples * channels).Select(i => (short)i).ToArray();
            sent.AddRange(data);
            capture.Raise(new RawAudioFrame { Data = MemoryMarshal.AsBytes(data.AsSpan()).ToArray(), Samples = samples, SampleRate = 48000, Channels = channels, Format = AudioSampleFormat.S16 });
        }
        await source.CloseAudio();

        Assert.Equal((48000, channels), (capture.Settings!.SampleRate, capture.Settings.Channels));
        // The source must ask the capture for 48 kHz and the encoder for 960-sample frames of the
        // configured channels.
        Assert.Equal((channels, 960), (encoder.Settings!.Channels, encoder.Settings.FrameSize));
        Assert.Equal(3890 / 960, packets.Count);
        // S16 takes 2 bytes per sample: 1920 bytes a packet in mono, 3840 in stereo.
        Assert.All(packets, p => Assert.Equal(960 * channels * 2, p.Length));
        Assert.Equal(sent.Take(packets.Count * 960 * channels), packets.SelectMany(p => MemoryMarshal.Cast<byte, short>(p).ToArray()));
        Assert.True(capture.Stopped);
    }

    [Fact]
    public async Task AnUnknownDeviceIdIsReported()
    {
        var capture = new FakeCapture();
        var source = new EncodedAudioSource(capture, new PassThroughEncoder(), new AudioStreamingConfiguration { DeviceId = "no-such-source" }, null);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(source.StartAudio);
        Assert.Contains("no-such-source", error.Message);
        // A null Settings shows the capture was never started: the device id is checked against
        // FakeCapture's single listed device first.
        Assert.Null(capture.Settings);
    }

    [Fact]
    public async Task AFailedCaptureEndsSoTheNextStartCaptures()
    {
        var (capture, logged, frames) = CaptureWithLog();
        var settings = new AudioCaptureSettings { Channels = 1 };

        // The unknown source fails on the capture thread, not in this call, so the test waits for
        // the failure in the log.
        await capture.StartCaptureAsync(new AudioDevice { Id = "no-such-source", Name = "" }, settings);
        await DebugPageTests.WaitUntil(() => logged("no-such-source failed"));
        // Each poll calls StartCaptureAsync again on the monitor and blocks on it until frames
        // arrive, showing that the failed run no longer holds the capture.
        await DebugPageTests.WaitUntil(() => { capture.StartCaptureAsync(Monitor, settings).Wait(); return frames() > 0; });
        await capture.StopCaptureAsync();
    }

    [Fact]
    public async Task AServerThatDropsOrNeverAnswersTheConnectionDoesNotHoldTheCaptureThread()
    {
        var path = Path.Combine(Path.GetTempPath(), $"cyremex-pulse-{Guid.NewGuid():N}");
        using var server = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        server.Bind(new UnixDomainSocketEndPoint(path));
        // The listener accepts connections but never speaks the protocol, so the client either
        // waits on it or sees the connection drop.
        server.Listen();
        var pulse = Environment.GetEnvironmentVariable("PULSE_SERVER");
        var (capture, logged, _) = CaptureWithLog();
        var settings = new AudioCaptureSettings { Channels = 1 };
        // setenv writes the C library's environment, which the native PulseAudio client reads; on
        // Linux, Environment.SetEnvironmentVariable changes only the runtime's own copy.
        setenv("PULSE_SERVER", $"unix:{path}", 1);
        try
        {
            // Never answered: stop ends the wait and returns once the thread has let go of it (closed
            // its connection), so a new start shares nothing with that thread.
            await capture.StartCaptureAsync(Monitor, settings);
            // Each wait is bounded at 10 s, so a hung capture fails the test instead of blocking
            // it.
            using (var silent = await server.AcceptAsync().WaitAsync(TimeSpan.FromSeconds(10)))
            {
                await capture.StopCaptureAsync().WaitAsync(TimeSpan.FromSeconds(10));
                silent.ReceiveTimeout = 100;
                // Receive returns 0 only once the peer has closed, and with the 100 ms timeout it
                // throws instead, so getting past the loop proves that stop closed the connection.
                while (silent.Receive(new byte[4096]) > 0) { }
            }

            // Dropped: the context fails and the wait for it ends with an error.
            await capture.StartCaptureAsync(Monitor, settings);
            (await server.AcceptAsync().WaitAsync(TimeSpan.FromSeconds(10))).Dispose();
            await DebugPageTests.WaitUntil(() => logged("Failed to connect to PulseAudio"));
        }
        finally
        {
            // The discarded result is libc's int status; the original value, or its absence, is
            // restored for later tests.
            _ = pulse is null ? unsetenv("PULSE_SERVER") : setenv("PULSE_SERVER", pulse, 1);
            File.Delete(path);
        }
    }

    private static readonly AudioDevice Monitor = new() { Id = "@DEFAULT_MONITOR@", Name = "" };

    [DllImport("libc")] private static extern int setenv(string name, string value, int overwrite);
    [DllImport("libc")] private static extern int unsetenv(string name);

    /// <summary>A capture whose log can be searched and whose captured frames are counted.</summary>
    private static (LinuxAudioCaptureService, Func<string, bool> Logged, Func<int> Frames) CaptureWithLog()
    {
        var log = new List<string>();
        var frames = 0;
        var capture = new LinuxAudioCaptureService(new X11CaptureTests.LogHook<LinuxAudioCaptureService>(m => { lock (log) log.Add(m); }));
        // Frames arrive on the capture thread, so the count is bumped with Interlocked and read
        // with Volatile.Read.
        capture.AudioFrameCaptured += (_, _) => Interlocked.Increment(ref frames);
        return (capture, text => { lock (log) return log.Any(m => m.Contains(text)); }, () => Volatile.Read(ref frames));
    }

    /// <summary>
    /// Plays one second of the tone into the default sink (pacat returns once it has drained) once the capture
    /// delivers; returns once <paramref name="captured"/> holds the tone's end and 0.1 s of quiet after it.
    /// </summary>
    private static async Task PlayToneAsync(Func<List<float>> captured)
    {
        var path = Path.Combine(Path.GetTempPath(), $"cyremex-tone-{Guid.NewGuid():N}.raw");
        var pcm = new byte[48000 * 2];
        for (var i = 0; i < 48000; i++)
            BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 2), (short)(16000 * Math.Sin(2 * Math.PI * ToneHz * i / 48000)));
        await File.WriteAllBytesAsync(path, pcm);
        // Playing only after the first captured samples means the tone's start cannot be played
        // before capture is running.
        await DebugPageTests.WaitUntil(() => captured().Count > 0);
        using var pacat = Process.Start("pacat", $"--format=s16le --rate=48000 --channels=1 {path}");
        await pacat.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(10));
        File.Delete(path);
        Assert.Equal(0, pacat.ExitCode);
        await DebugPageTests.WaitUntil(() => captured() is var s && s.FindLastIndex(x => Math.Abs(x) > 0.1f) is var last && last >= 0 && s.Count - last > 4800);
    }

    /// <summary>Frequency from sign changes (with a dead band) between the first and last loud sample.</summary>
    private static double MeasureHz(List<float> s)
    {
        var first = s.FindIndex(x => Math.Abs(x) > 0.1f);
        var last = s.FindLastIndex(x => Math.Abs(x) > 0.1f);
        // More than 24000 samples between the first and last loud sample means at least half a
        // second of tone reached the capture.
        Assert.True(first >= 0 && last - first > 24000, $"no tone in {s.Count} samples");
        var (flips, high) = (0, s[first] > 0);
        for (var i = first; i <= last; i++)
            if (high ? s[i] < -0.1f : s[i] > 0.1f) (flips, high) = (flips + 1, !high);
        // For a one-second 1 kHz tone, about 2000 flips over about 48000 samples gives 2000 / 2 *
        // 48000 / 48000 = 1000 Hz.
        return flips / 2.0 * 48000 / (last - first);
    }

    /// <summary>
    /// Records the settings it was started with and whether it was stopped; Raise fires the event
    /// synchronously on the caller's thread.
    /// </summary>
    private sealed class FakeCapture : IAudioCaptureService
    {
        public event EventHandler<RawAudioFrame>? AudioFrameCaptured;
        public AudioCaptureSettings? Settings { get; private set; }
        public bool Stopped { get; private set; }

        public void Raise(RawAudioFrame frame) => AudioFrameCaptured?.Invoke(this, frame);

        public Task<IEnumerable<AudioDevice>> GetAudioDevicesAsync() => Task.FromResult<IEnumerable<AudioDevice>>(
            [new AudioDevice { Id = "@DEFAULT_MONITOR@", Name = "", Type = AudioDeviceType.Loopback, IsDefault = true }]);

        public Task StartCaptureAsync(AudioDevice device, AudioCaptureSettings settings) { Settings = settings; return Task.CompletedTask; }
        public Task StopCaptureAsync() { Stopped = true; return Task.CompletedTask; }
    }

    /// <summary>Returns each frame's bytes as its packet, so what the source cut can be compared with what was captured.</summary>
    private sealed class PassThroughEncoder : IAudioEncoder
    {
        public AudioEncoderSettings? Settings { get; private set; }

        public Task<bool> InitializeAsync(AudioEncoderSettings settings) { Settings = settings; return Task.FromResult(true); }

        public Task<EncodedAudioFrame?> EncodeFrameAsync(RawAudioFrame frame) => Task.FromResult<EncodedAudioFrame?>(
            new EncodedAudioFrame { Data = frame.Data, Size = frame.Data.Length, TimestampUs = 0, DurationUs = 0, Codec = AudioCodec.Opus });

        public void Dispose() { }
    }
}
