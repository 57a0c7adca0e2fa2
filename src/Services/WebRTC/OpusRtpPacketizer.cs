namespace CyreMex.Avalonia.Services.WebRTC;

/// <summary>
/// Packetizes each Opus frame into a single RTP packet.
/// </summary>
public class OpusRtpPacketizer : RtpPacketizerBase
{
    /// <summary>
    /// Payload type 111 and the 48 kHz clock must match what the SDP negotiated for Opus.
    /// </summary>
    public OpusRtpPacketizer(RtpClock clock) : base(111, clock, 48_000) { }

    /// <summary>
    /// One frame = 1 RTP packet (12-byte header + Opus payload).
    /// </summary>
    public override List<byte[]> Packetize(ReadOnlySpan<byte> opusFrame)
    {
        SampleTimestamp();

        var packet = new byte[RtpHeaderSize + opusFrame.Length];
        // The marker bit is set on every packet because each Opus frame is complete in one packet.
        WriteRtpHeader(packet, marker: true);
        opusFrame.CopyTo(packet.AsSpan(RtpHeaderSize));

        RecordPacketSent(opusFrame.Length);
        return [packet];
    }
}
