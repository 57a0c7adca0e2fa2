/*
 * Encodes raw PCM frames into Opus packets with the managed Concentus encoder and keeps running
 * statistics. InitializeAsync builds the encoder from AudioEncoderSettings. EncodeFrameAsync then
 * passes float samples straight through, or converts other formats to 16-bit first, and copies the
 * packet into an EncodedAudioFrame. One lock object guards the encoder across initialize, encode
 * and dispose, so a frame is never encoded by an encoder that is being swapped out or released.
 * GetStats derives its figures from counters updated after each successful encode and from a
 * stopwatch started at initialization.
 */
using System.Diagnostics;
using Concentus;
using Concentus.Enums;
using Concentus.Structs;
using Microsoft.Extensions.Logging;
using CyreMex.Avalonia.Models.Configuration;

namespace CyreMex.Avalonia.Services.AudioEncoding;

/// <summary>
/// Opus audio encoder implementation using Concentus (pure C#).
/// Optimized for low-latency real-time communication with WebRTC.
/// No native binaries — works on all platforms without DLL resolution issues.
/// </summary>
public sealed class OpusAudioEncoder : IAudioEncoder
{
    private readonly ILogger<OpusAudioEncoder>? _logger;
    /// <summary>
    /// Measures wall time since the first successful initialization. GetStats divides total encoded
    /// bits by it, so idle time lowers the reported bitrate.
    /// </summary>
    private readonly Stopwatch _stopwatch = new();
    private readonly object _encoderLock = new();

    private IOpusEncoder? _encoder;
    private AudioEncoderSettings? _settings;

    // Statistics
    private long _framesEncoded;
    private long _bytesEncoded;
    /// <summary>
    /// Sum of per-frame encode durations, which GetStats divides by _framesEncoded to give the
    /// average.
    /// </summary>
    private double _totalEncodeTimeMs;

    /// <summary>
    /// Read without the lock in EncodeFrameAsync's first check, so volatile makes a Dispose on
    /// another thread visible there.
    /// </summary>
    private volatile bool _disposed;

    public OpusAudioEncoder(ILogger<OpusAudioEncoder>? logger = null)
    {
        _logger = logger;
    }

    public string Name => "Opus";
    public string Description => "Opus audio codec (Concentus managed) - optimized for WebRTC";
    public AudioCodec[] SupportedCodecs => [AudioCodec.Opus];

    public AudioEncoderSettings? CurrentSettings => _settings;
    public bool IsInitialized => _encoder != null;

    /// <summary>
    /// Runs synchronously and returns a completed task. Any previous encoder is released first. If
    /// creation then throws, _encoder stays null, so IsInitialized is false and encodes return
    /// null, while _settings keeps the previous values.
    /// </summary>
    public Task<bool> InitializeAsync(AudioEncoderSettings settings)
    {
        try
        {
            // The lock keeps an encode from using the encoder while it is replaced
            lock (_encoderLock)
            {
                _encoder?.Dispose();
                _encoder = null;

                // Concentus requires explicit application mode
                var application = settings.ApplicationMode switch
                {
                    OpusApplicationMode.Voice => OpusApplication.OPUS_APPLICATION_VOIP,
                    OpusApplicationMode.LowDelay => OpusApplication.OPUS_APPLICATION_RESTRICTED_LOWDELAY,
                    _ => OpusApplication.OPUS_APPLICATION_AUDIO
                };

                // Create Concentus encoder directly (no P/Invoke or DLL resolution needed)
                _encoder = OpusCodecFactory.CreateEncoder(
                    settings.SampleRate,
                    settings.Channels,
                    application);

                // Concentus uses properties, not ctl() calls (no opus_defines.h needed)
                _encoder.Bitrate = settings.Bitrate;
                // Out-of-range values are pinned, e.g. 12 becomes 10 and -3 becomes 0.
                _encoder.Complexity = Math.Clamp(settings.Complexity, 0, 10);
                // Only Voice mode uses the speech hint; Audio and LowDelay both use the music
                // signal hint.
                _encoder.SignalType = settings.ApplicationMode == OpusApplicationMode.Voice
                    ? OpusSignal.OPUS_SIGNAL_VOICE
                    : OpusSignal.OPUS_SIGNAL_MUSIC;
                _encoder.UseDTX = settings.EnableDtx;
                _encoder.UseInbandFEC = settings.EnableFec;

                _settings = settings;
            }
            // Start on a stopwatch that is already running has no effect, so re-initializing does
            // not reset the time base used for the bitrate.
            _stopwatch.Start();

            _logger?.LogInformation(
                "Opus encoder initialized (Concentus): {SampleRate}Hz, {Channels}ch, {Bitrate}bps, mode={Mode}, complexity={Complexity}, DTX={Dtx}, FEC={Fec}",
                settings.SampleRate, settings.Channels, settings.Bitrate,
                settings.ApplicationMode, settings.Complexity,
                settings.EnableDtx, settings.EnableFec);

            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to initialize Opus encoder");
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// Returns null rather than throwing on every failure: not initialized, disposed, encoder
    /// error, empty output or a conversion exception. frame.Samples is the per-channel count, e.g.
    /// 960 for 20 ms at 48 kHz, and Data must hold Samples × Channels interleaved samples.
    /// </summary>
    public Task<EncodedAudioFrame?> EncodeFrameAsync(RawAudioFrame frame)
    {
        if (_disposed || _encoder == null || _settings == null)
        {
            return Task.FromResult<EncodedAudioFrame?>(null);
        }

        try
        {
            var stopwatch = Stopwatch.StartNew();

            // Allocate output buffer
            var outputBuffer = new byte[4000];
            int encodedBytes;

            lock (_encoderLock)
            {
                // Checked again under the lock because Dispose or InitializeAsync may have run
                // between the first check and taking the lock.
                if (_disposed || _encoder == null)
                {
                    return Task.FromResult<EncodedAudioFrame?>(null);
                }

                // Encode based on sample format
                if (frame.Format == AudioSampleFormat.F32)
                {
                    // Zero-copy: reinterpret byte[] as float[] span directly
                    var floatSpan = AsFloatSpan(frame.Data, frame.Samples * frame.Channels);
                    // Example: 960 samples × 2 channels reads 1920 floats, i.e. the first 7680
                    // bytes of Data. A shorter array makes AsSpan throw, which ends in the catch
                    // below.
                    encodedBytes = _encoder.Encode(floatSpan, frame.Samples, outputBuffer, outputBuffer.Length);
                }
                else
                {
                    // Convert to S16 first
                    var s16Data = ConvertToS16(frame);
                    // For S16 input ConvertToS16 returns Data itself, so the span covers its first
                    // Samples × Channels × 2 bytes.
                    var shortSpan = AsShortSpan(s16Data, frame.Samples * frame.Channels);
                    encodedBytes = _encoder.Encode(shortSpan, frame.Samples, outputBuffer, outputBuffer.Length);
                }
            }

            if (encodedBytes <= 0)
            {
                _logger?.LogWarning("Opus encoding returned {Bytes} bytes", encodedBytes);
                return Task.FromResult<EncodedAudioFrame?>(null);
            }

            // Copy to properly sized output
            var result = new byte[encodedBytes];
            Array.Copy(outputBuffer, result, encodedBytes);

            // DurationUs casts to long before multiplying so large sample counts cannot overflow
            // int; 960 samples at 48000 Hz give 960 × 1,000,000 / 48,000 = 20,000 µs. A SampleRate
            // of zero throws here and is caught, so the method returns null.
            var encodedFrame = new EncodedAudioFrame
            {
                Data = result,
                Size = encodedBytes,
                TimestampUs = frame.TimestampUs,
                DurationUs = (long)frame.Samples * 1_000_000 / frame.SampleRate,
                Codec = AudioCodec.Opus
            };

            // Statistics count only frames that produced a packet, and the timing includes
            // conversion and the result copy.
            stopwatch.Stop();
            _framesEncoded++;
            _bytesEncoded += encodedBytes;
            _totalEncodeTimeMs += stopwatch.Elapsed.TotalMilliseconds;

            return Task.FromResult<EncodedAudioFrame?>(encodedFrame);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error encoding audio frame");
            return Task.FromResult<EncodedAudioFrame?>(null);
        }
    }

    /// <summary>
    /// Reinterprets a byte array as a float span (zero-copy).
    /// Concentus Encode accepts ReadOnlySpan&lt;float&gt; directly.
    /// </summary>
    private static ReadOnlySpan<float> AsFloatSpan(byte[] data, int sampleCount)
    {
        // MemoryMarshal.Cast reinterprets the bytes in place in the machine's byte order, so the
        // span reflects any later change to data.
        return System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(data.AsSpan(0, sampleCount * sizeof(float)));
    }

    /// <summary>
    /// Reinterprets a byte array as a short span (zero-copy).
    /// Concentus Encode accepts ReadOnlySpan&lt;short&gt; directly.
    /// </summary>
    private static ReadOnlySpan<short> AsShortSpan(byte[] data, int sampleCount)
    {
        return System.Runtime.InteropServices.MemoryMarshal.Cast<byte, short>(data.AsSpan(0, sampleCount * sizeof(short)));
    }

    /// <summary>
    /// Returns interleaved 16-bit samples, Samples × Channels × 2 bytes long. Formats other than
    /// S16, F32 and S32 throw NotSupportedException, which EncodeFrameAsync turns into null.
    /// </summary>
    private byte[] ConvertToS16(RawAudioFrame frame)
    {
        var sampleCount = frame.Samples * frame.Channels;
        var outputData = new byte[sampleCount * 2];

        switch (frame.Format)
        {
            case AudioSampleFormat.S16:
                return frame.Data; // Already S16

            case AudioSampleFormat.F32:
                ConvertF32ToS16(frame.Data, outputData, sampleCount);
                break;

            case AudioSampleFormat.S32:
                ConvertS32ToS16(frame.Data, outputData, sampleCount);
                break;

            default:
                throw new NotSupportedException($"Audio format {frame.Format} not supported");
        }

        return outputData;
    }

    /// <summary>
    /// Example: 0.5 becomes 16383 after truncation, 1.5 is clamped to 1.0 and becomes 32767, and
    /// -1.0 becomes -32767, so -32768 is never produced.
    /// </summary>
    private static unsafe void ConvertF32ToS16(byte[] input, byte[] output, int sampleCount)
    {
        fixed (byte* pInput = input)
        fixed (byte* pOutput = output)
        {
            var floatPtr = (float*)pInput;
            var shortPtr = (short*)pOutput;

            for (int i = 0; i < sampleCount; i++)
            {
                // Clamp and convert float [-1, 1] to short [-32768, 32767]
                var clamped = Math.Max(-1.0f, Math.Min(1.0f, floatPtr[i]));
                shortPtr[i] = (short)(clamped * 32767.0f);
            }
        }
    }

    /// <summary>
    /// Keeps the upper 16 bits, and the arithmetic shift preserves the sign, e.g. 0x7FFF0000 gives
    /// 32767 and -65536 gives -1.
    /// </summary>
    private static unsafe void ConvertS32ToS16(byte[] input, byte[] output, int sampleCount)
    {
        fixed (byte* pInput = input)
        fixed (byte* pOutput = output)
        {
            var intPtr = (int*)pInput;
            var shortPtr = (short*)pOutput;

            for (int i = 0; i < sampleCount; i++)
            {
                // Shift down from 32-bit to 16-bit
                shortPtr[i] = (short)(intPtr[i] >> 16);
            }
        }
    }

    /// <summary>
    /// Example: 120,000 bytes after 15 s gives 960,000 bits / 15 = 64,000 bps. With no frames
    /// encoded, the average time is 0.
    /// </summary>
    public AudioEncoderStats GetStats()
    {
        var avgTime = _framesEncoded > 0 ? _totalEncodeTimeMs / _framesEncoded : 0;
        var elapsed = _stopwatch.Elapsed.TotalSeconds;
        var bitrate = elapsed > 0 ? (int)((_bytesEncoded * 8) / elapsed) : 0;

        return new AudioEncoderStats
        {
            FramesEncoded = _framesEncoded,
            BytesEncoded = _bytesEncoded,
            AverageEncodeTimeMs = avgTime,
            CurrentBitrate = bitrate
        };
    }

    /// <summary>
    /// Later calls return at once. Afterwards EncodeFrameAsync returns null, because its checks see
    /// _disposed or the null encoder.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        lock (_encoderLock)
        {
            _encoder?.Dispose();
            _encoder = null;
        }

        _disposed = true;
    }
}
