namespace CyreMex.Avalonia.Services.WebRTC.LibDataChannel
{
    // Signaling & Transport Policies
    public enum RtcSdpType { Offer, Answer, Pranswer, Rollback }
    public enum RtcTransportPolicy { All, Relay }
    public enum RtcCertificateType { Default, ECDSA, RSA }

    // Connection States
    public enum RtcState { New, Connecting, Connected, Disconnected, Failed, Closed }
    public enum RtcGatheringState { New, InProgress, Complete }

    /// <summary>
    /// ICE transport state, numbered as rtc.h's rtcIceState.
    /// </summary>
    public enum RtcIceState
    {
        New = 0,
        Checking = 1,
        Connected = 2,
        Completed = 3,
        Failed = 4,
        Disconnected = 5,
        Closed = 6
    }

    /// <summary>
    /// Native log severity, numbered as rtc.h's rtcLogLevel; a higher value is more verbose.
    /// </summary>
    public enum RtcLogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 3,
        Info = 4,
        Debug = 5,
        Verbose = 6
    }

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
