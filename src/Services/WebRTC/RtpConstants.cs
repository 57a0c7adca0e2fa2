namespace CyreMex.Avalonia.Services.WebRTC;

public static class RtpConstants
{
    /// <summary>Fixed RTP header without CSRCs or extensions (RFC 3550).</summary>
    public const int RtpHeaderSize = 12;

    /// <summary>RTP clock of H.264 video (RFC 6184).</summary>
    public const uint H264ClockRate = 90000;
}
