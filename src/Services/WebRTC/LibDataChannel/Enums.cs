namespace CyreMex.Avalonia.Services.WebRTC.LibDataChannel
{
    // Signaling & Transport Policies
    public enum RtcSdpType { Offer, Answer, Pranswer, Rollback }
    public enum RtcTransportPolicy { All, Relay }
    public enum RtcCertificateType { Default, ECDSA, RSA }

    // Connection States
    public enum RtcState { New, Connecting, Connected, Disconnected, Failed, Closed }
    public enum RtcGatheringState { New, InProgress, Complete }

    // Track & Media Specifics
    public enum RtcDirection { Unknown, SendOnly, RecvOnly, SendRecv, Inactive }

    /// <summary>
    /// Values are passed to native code as int, so each one must keep the number the native library
    /// expects; video codecs start at 0 and audio codecs at 128.
    /// </summary>
    public enum RtcCodec : int
    {
        // Video Codecs
        H264 = 0,
        VP8 = 1,
        VP9 = 2,
        H265 = 3,
        AV1 = 4,

        // Audio Codecs
        Opus = 128,
        PCMU = 129,
        PCMA = 130,
        AAC = 131
    }

    public enum RtcNalUnitSeparator
    {
        Length,
        LongStartSequence,
        ShortStartSequence,
        StartSequence
    }
}
