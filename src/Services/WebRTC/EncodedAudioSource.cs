using Microsoft.Extensions.Logging;
using CyreMex.Avalonia.Models.Configuration;
using CyreMex.Avalonia.Services.AudioEncoding;

namespace CyreMex.Avalonia.Services.WebRTC;

/// <summary>
/// Audio counterpart of EncodedVideoSource: captures the configured device at 48 kHz,
/// cuts the captured fragments into frames of exactly <see cref="AudioStreamingConfiguration.FrameSizeSamples"/>
/// per channel, and raises one encoded packet per frame.
/// </summary>
public class EncodedAudioSource
{
    private const int SampleRate = 48000;

    private readonly IAudioCaptureService _captureService;
    private readonly IAudioEncoder _encoder;
    private readonly AudioStreamingConfiguration _audioConfig;
    private readonly ILogger<EncodedAudioSource>? _logger;
    private readonly object _chunkLock = new();

    // Captured bytes not yet encoded: always less than one frame between captures.
    private byte[] _pending = [];
    private int _pendingBytes;
    private bool _isStarted;

    /// <summary>Each Opus packet stands alone, so every sample is raised as a key frame.</summary>
    public event EncodedSampleHandler? OnEncodedAudioSample;

    public EncodedAudioSource(
        IAudioCaptureService captureService,
        IAudioEncoder encoder,
        AudioStreamingConfiguration? audioConfig = null,
        ILogger<EncodedAudioSource>? logger = null)
    {
        _captureService = captureService;
        _encoder = encoder;
        _audioConfig = audioConfig ?? new AudioStreamingConfiguration();
        _logger = logger;
    }

    /// <summary>
    /// Starts capture and encoding. An empty DeviceId takes the default loopback (the desktop's
    /// sound); an id the capture service does not list throws.
    /// </summary>
    public async Task StartAudio()
    {
        if (_isStarted) return;

        var devices = await _captureService.GetAudioDevicesAsync();
        var id = _audioConfig.DeviceId;
        var device = (string.IsNullOrEmpty(id)
                ? devices.FirstOrDefault(d => d.IsDefault && d.Type == AudioDeviceType.Loopback)
                : devices.FirstOrDefault(d => d.Id == id))
            ?? throw new InvalidOperationException($"Audio device '{(string.IsNullOrEmpty(id) ? "default loopback" : id)}' not found");

        var channels = _audioConfig.Channels;
        var initialized = await _encoder.InitializeAsync(new AudioEncoderSettings
        {
            SampleRate = SampleRate,
            Channels = channels,
            Bitrate = _audioConfig.Bitrate,
            FrameSize = _audioConfig.FrameSizeSamples,
            Complexity = _audioConfig.Complexity,
            EnableDtx = _audioConfig.EnableDtx,
            EnableFec = _audioConfig.EnableFec,
            ApplicationMode = _audioConfig.ApplicationMode,
        });
        if (!initialized)
            throw new InvalidOperationException("Audio encoder failed to initialize");

        lock (_chunkLock)
        {
            _pendingBytes = 0;
            _isStarted = true;
        }
        _captureService.AudioFrameCaptured += OnAudioFrameCaptured;
        await _captureService.StartCaptureAsync(device, new AudioCaptureSettings
        {
            SampleRate = SampleRate,
            Channels = channels,
            Format = AudioSampleFormat.F32,
            BufferSize = _audioConfig.FrameSizeSamples,
        });
        _logger?.LogInformation("Audio capture started on {Device}: {Channels}ch, {FrameMs}ms Opus frames",
            device.Id, channels, _audioConfig.FrameDurationMs);
    }

    public async Task CloseAudio()
    {
        _captureService.AudioFrameCaptured -= OnAudioFrameCaptured;
        lock (_chunkLock)
        {
            if (!_isStarted) return;
            _isStarted = false;
        }
        await _captureService.StopCaptureAsync();
    }

    private void OnAudioFrameCaptured(object? sender, RawAudioFrame frame)
    {
        lock (_chunkLock)
        {
            if (!_isStarted) return;

            var bytesPerSample = AudioCaptureServiceBase.GetBytesPerSample(frame.Format);
            var bytes = frame.Samples * frame.Channels * bytesPerSample;
            var frameBytes = _audioConfig.FrameSizeSamples * frame.Channels * bytesPerSample;
            if (_pending.Length < _pendingBytes + bytes)
                Array.Resize(ref _pending, _pendingBytes + bytes);
            Buffer.BlockCopy(frame.Data, 0, _pending, _pendingBytes, bytes);
            _pendingBytes += bytes;

            var offset = 0;
            for (; _pendingBytes - offset >= frameBytes; offset += frameBytes)
            {
                // The encoder completes synchronously; waiting here keeps packets in capture order.
                var encoded = _encoder.EncodeFrameAsync(new RawAudioFrame
                {
                    Data = _pending.AsSpan(offset, frameBytes).ToArray(),
                    Samples = _audioConfig.FrameSizeSamples,
                    SampleRate = frame.SampleRate,
                    Channels = frame.Channels,
                    Format = frame.Format,
                    TimestampUs = frame.TimestampUs,
                }).GetAwaiter().GetResult();
                if (encoded != null)
                    OnEncodedAudioSample?.Invoke(encoded.Data, true);
            }

            // The remainder (less than one frame) moves to the front to start the next frame.
            Buffer.BlockCopy(_pending, offset, _pending, 0, _pendingBytes - offset);
            _pendingBytes -= offset;
        }
    }
}
