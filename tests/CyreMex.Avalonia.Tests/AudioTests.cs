using System.Buffers.Binary;
using System.Diagnostics;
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
/// default sink (a null sink) comes back from its monitor, raw and through Opus.
/// </summary>
public sealed class AudioTests
{
    private const int ToneHz = 1000;

    [Fact]
    public async Task ListsPulseSourcesAfterTheTwoDefaults()
    {
        var devices = (await new LinuxAudioCaptureService().GetAudioDevicesAsync()).ToList();

        var pactl = Process.Start(new ProcessStartInfo("pactl", "list short sources") { RedirectStandardOutput = true })!;
        var names = (await pactl.StandardOutput.ReadToEndAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split('\t')[1]);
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
        var source = new EncodedAudioSource(new LinuxAudioCaptureService(), encoder, new AudioStreamingConfiguration { FrameDurationMs = 10 }, null);
        var packets = new List<byte[]>();
        source.OnEncodedAudioSample += (data, _) => { lock (packets) packets.Add(data); };
        List<float> Decode()
        {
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
        foreach (var samples in new[] { 700, 1500, 333, 1357 })
        {
            var data = Enumerable.Range(sent.Count, samples * channels).Select(i => (short)i).ToArray();
            sent.AddRange(data);
            capture.Raise(new RawAudioFrame { Data = MemoryMarshal.AsBytes(data.AsSpan()).ToArray(), Samples = samples, SampleRate = 48000, Channels = channels, Format = AudioSampleFormat.S16 });
        }
        await source.CloseAudio();

        Assert.Equal((48000, channels), (capture.Settings!.SampleRate, capture.Settings.Channels));
        Assert.Equal((channels, 960), (encoder.Settings!.Channels, encoder.Settings.FrameSize));
        Assert.Equal(3890 / 960, packets.Count);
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
        Assert.Null(capture.Settings);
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
        Assert.True(first >= 0 && last - first > 24000, $"no tone in {s.Count} samples");
        var (flips, high) = (0, s[first] > 0);
        for (var i = first; i <= last; i++)
            if (high ? s[i] < -0.1f : s[i] > 0.1f) (flips, high) = (flips + 1, !high);
        return flips / 2.0 * 48000 / (last - first);
    }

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
