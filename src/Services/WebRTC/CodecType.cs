/*
 * These values number codecs differently from RtcCodec, so casting between them changes the codec.
 */
namespace CyreMex.Avalonia.Services.WebRTC;

public enum CodecType
{
    VP8 = 0,
    VP9 = 1,
    H264 = 2,
    H265 = 3,
    AV1 = 4,
}
