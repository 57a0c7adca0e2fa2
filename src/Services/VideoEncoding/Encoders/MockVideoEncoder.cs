/*
 * Simulates an encoder for tests, producing predictable byte arrays shaped like encoded frames
 * without running any codec. Each encode waits 5 ms, then advances a frame counter. It marks the
 * frame as a key frame when one is forced or when the counter reaches a multiple of
 * KeyFrameInterval. It then builds a payload sized as a fraction of the input, starting with a
 * fixed prefix chosen by codec. The encode path reads CurrentSettings and relies on the base class
 * having set it before any encode.
 */
using Microsoft.Extensions.Logging;

namespace CyreMex.Avalonia.Services.VideoEncoding.Encoders;

/// <summary>
/// Mock video encoder for testing purposes
/// </summary>
public class MockVideoEncoder : VideoEncoderBase
{
    /// <summary>
    /// These fixed prefixes are copied to the start of each payload, and VP9 reuses the VP8 one.
    /// </summary>
    private static readonly byte[] MockH264Header = { 0x00, 0x00, 0x00, 0x01, 0x67 };
    private static readonly byte[] MockVP8Header = { 0x90, 0x80 };

    private int _frameCounter = 0;

    public MockVideoEncoder(ILogger<MockVideoEncoder>? logger = null) : base(logger)
    { }

    public override string Name => "Mock";
    public override string Description => "Mock encoder for testing";
    public override bool IsHardwareAccelerated => false;

    public override IReadOnlyList<VideoCodec> SupportedCodecs =>
        [VideoCodec.H264, VideoCodec.VP8, VideoCodec.VP9];

    protected override Task<bool> InitializeEncoderAsync(VideoEncoderSettings settings)
    {
        _logger?.LogInformation("Mock encoder initialized");
        return Task.FromResult(true);
    }

    protected override async Task<EncodedVideoFrame> EncodeFrameInternalAsync(
        RawVideoFrame frame, bool forceKeyFrame)
    {
        // Simulate encoding delay
        await Task.Delay(5);

        _frameCounter++;

        // The counter is incremented before this check, so with an interval of 30 frames 30, 60
        // and so on are key frames. An interval of 0 throws DivideByZeroException.
        var isKeyFrame = forceKeyFrame || (_frameCounter % CurrentSettings!.KeyFrameInterval == 0);
        var mockData = GenerateMockEncodedData(CurrentSettings.Codec, frame.Data.Length, isKeyFrame);

        // The duration uses integer division, so 30 fps gives 33,333 µs.
        return new EncodedVideoFrame
        {
            Data = mockData,
            TimestampUs = frame.TimestampUs,
            DurationUs = 1_000_000 / CurrentSettings.FrameRate,
            IsKeyFrame = isKeyFrame,
            Codec = CurrentSettings.Codec,
            Metadata = new Dictionary<string, object>
            {
                ["mock_frame_number"] = _frameCounter,
                ["mock_input_size"] = frame.Data.Length
            }
        };
    }

    protected override void DisposeEncoder()
    {
        _logger?.LogInformation("Mock encoder disposed");
    }

    private byte[] GenerateMockEncodedData(VideoCodec codec, int inputSize, bool isKeyFrame)
    {
        // Generate realistic mock encoded data size
        var mockSize = inputSize / (isKeyFrame ? 10 : 50);
        // Key frames get a tenth of the input size and other frames a fiftieth. A 1,000,000-byte
        // input therefore gives 100,000 or 20,000 bytes, and inputs under 10 bytes give an empty
        // array.
        var data = new byte[mockSize];

        // Add some basic headers for different codecs
        byte[] header = codec switch
        {
            VideoCodec.H264 => MockH264Header,
            VideoCodec.VP8 => MockVP8Header,
            VideoCodec.VP9 => MockVP8Header, // Similar to VP8
            _ => Array.Empty<byte>()
        };

        if (header.Length > 0)
        {
            // Math.Min stops the copy at the payload's end, so a 3-byte payload gets only the
            // first 3 prefix bytes.
            Array.Copy(header, data, Math.Min(header.Length, data.Length));
        }

        // Fill rest with pseudo-random data
        for (int i = header.Length; i < data.Length; i++)
        {
            // The fill bytes depend on both the index and the frame counter, so consecutive frames
            // differ. The fill starts after the prefix and does not run at all when the payload is
            // no longer than the prefix.
            data[i] = (byte)((i + _frameCounter) % 256);
        }

        return data;
    }
}
