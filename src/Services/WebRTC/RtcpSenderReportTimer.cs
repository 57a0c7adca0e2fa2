using System.Buffers.Binary;

namespace CyreMex.Avalonia.Services.WebRTC;

/// <summary>
/// Sends periodic RTCP Sender Reports (SR) alongside RTP packets.
/// SR contains NTP timestamp for inter-stream sync + packet/octet counts for loss estimation.
/// Sent on the same UDP socket as RTP, on a fixed timer interval.
/// </summary>
public sealed class RtcpSenderReportTimer : IDisposable
{
    // RTCP SR packet = 28 bytes, no report blocks, no profile extensions
    private const int SrPacketSize = 28;
    // RFC 3550 recommends >= 5 seconds; 2 seconds keeps sync accurate for a LAN display tool
    private const int IntervalMs = 2000;

    private readonly RtpPacketizerBase _packetizer;
    private readonly RtpUdpSender _sender;
    private readonly Timer _timer;
    private bool _disposed;

    public RtcpSenderReportTimer(RtpPacketizerBase packetizer, RtpUdpSender sender)
    {
        _packetizer = packetizer;
        _sender = sender;
        // The first report goes out one interval after construction, not immediately; the callback
        // runs on a thread-pool thread, concurrently with packetizing.
        _timer = new Timer(SendSenderReport, null, IntervalMs, IntervalMs);
    }

    private void SendSenderReport(object? state)
    {
        try
        {
            // 28 bytes is the fixed SR header with no report blocks, so a stack buffer is enough;
            // ToArray copies it before sending.
            Span<byte> sr = stackalloc byte[SrPacketSize];

            // Byte 0: V=2(7:6), P=0, RC=0 (receiver report count, none)
            sr[0] = 0x80;
            // Byte 1: PT=200 (SR)
            sr[1] = 200;
            // Bytes 2-3: Length in 32-bit words minus 1 = (28/4) - 1 = 6
            BinaryPrimitives.WriteUInt16BigEndian(sr[2..], 6);

            // Bytes 4-7: SSRC of sender
            BinaryPrimitives.WriteUInt32BigEndian(sr[4..], _packetizer.Ssrc);
            // Bytes 8-15: NTP timestamp
            var (ntpSec, ntpFrac) = _packetizer.GetNtpTimestamp();
            // The NTP pair and the RTP timestamp below come from the same shared clock, which is
            // what lets a receiver map RTP time to wall-clock time.
            BinaryPrimitives.WriteUInt32BigEndian(sr[8..], ntpSec);
            BinaryPrimitives.WriteUInt32BigEndian(sr[12..], ntpFrac);
            // Bytes 16-19: RTP timestamp (same clock rate as RTP sender)
            BinaryPrimitives.WriteUInt32BigEndian(sr[16..], _packetizer.GetCurrentTimestamp());
            // Bytes 20-23: Sender's packet count
            BinaryPrimitives.WriteUInt32BigEndian(sr[20..], (uint)_packetizer.PacketCount);
            // Bytes 24-27: Sender's octet (byte) count
            BinaryPrimitives.WriteUInt32BigEndian(sr[24..], (uint)_packetizer.OctetCount);

            // No report blocks (RC=0), no profile-specific extensions
            _sender.SendRawPacket(sr.ToArray());
        }
        catch
        {
            // Do not tear down timer on transient socket errors
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Disposing the timer does not wait for a callback already in flight, so one more report
        // may be sent after this returns.
        _timer.Dispose();
    }
}
