/*
 * Checks the RTP clock, the UDP sender and the H.264, VP9 and Opus packetizers by sending their
 * packets to a loopback socket and parsing what arrives. FrozenClock uses reflection to stop
 * RtpClock's stopwatch at a chosen elapsed time, so every timestamp in a test is fixed. Bytes and
 * AnnexB build frame and NAL data. RoundTrip sends a packet list through its own RtpUdpSender and
 * parses each 12-byte header into an Rtp record. AssertHeaders checks the fields that all packets
 * in one list share, including consecutive sequence numbers. For that reason, packets from several
 * Packetize calls are concatenated into one list when the sequence must run on.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using CyreMex.Avalonia.Services.WebRTC;
using Xunit;

namespace CyreMex.Avalonia.Tests;

public class RtpTests
{
    private const uint Ts90k = 135_000; // 1.5 s on a frozen clock at 90 kHz

    // ---- RtpClock ------------------------------------------------------------------------

    [Theory]
    [InlineData(1.5, 90_000u, 135_000u)]
    [InlineData(14 * 3600.0, 90_000u, 241_032_704u)] // 4_536_000_000 mod 2^32: must wrap, not stick
    public void Clock_TimestampIsElapsedTimesClockRate_Modulo2Pow32(double seconds, uint clockRate, uint expected)
        => Assert.Equal(expected, FrozenClock(seconds).GetTimestamp(clockRate));

    [Fact]
    public void Clock_LiveTimestampAdvancesAtClockRate()
    {
        var clock = new RtpClock();
        // The outer stopwatch encloses both GetTimestamp calls, and the inner one lies strictly
        // between them. The timestamp difference must therefore fall between their elapsed times
        // in 90 kHz units, with ±1 absorbing truncation. For example, 50.3 ms inside and 50.6 ms
        // outside allow 4526 to 4555. The uint subtraction stays correct even if the counter wraps
        // between the calls.
        var outer = Stopwatch.StartNew();
        var t0 = clock.GetTimestamp(90_000);
        var inner = Stopwatch.StartNew();
        Thread.Sleep(50);
        inner.Stop();
        var t1 = clock.GetTimestamp(90_000);
        outer.Stop();
        Assert.InRange(t1 - t0, (uint)(inner.Elapsed.TotalSeconds * 90_000) - 1, (uint)(outer.Elapsed.TotalSeconds * 90_000) + 1);
    }

    [Fact]
    public void Clock_NtpIsEpochPlusElapsed_InNtpEra()
    {
        var clock = FrozenClock(1.5, new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        // 2024-01-01T00:00:01.5Z: unix 1_704_067_201 + 2_208_988_800, fraction 0.5 * 2^32.
        Assert.Equal((3_913_056_001u, 1u << 31), clock.GetNtpTimestamp());
    }

    [Fact]
    public void Clock_ResetRestartsRtpAndNtpTogether()
    {
        // The clock starts frozen an hour in with a far earlier epoch, so readings near zero and
        // near the current time below can only come from Reset.
        var clock = FrozenClock(3600, new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        var bound = Stopwatch.StartNew();
        clock.Reset();
        var rtp = clock.GetTimestamp(90_000);
        var (sec, frac) = clock.GetNtpTimestamp();
        bound.Stop();
        var now = DateTime.UtcNow;
        // The RTP timestamp may be no larger than the time measured by bound since Reset, so Reset
        // must restart the stopwatch from zero rather than keep the frozen hour.
        Assert.InRange(rtp, 0u, (uint)(bound.Elapsed.TotalSeconds * 90_000) + 1);
        var ntp = DateTime.UnixEpoch.AddSeconds(sec - 2_208_988_800L + frac / 4294967296.0);
        // Reset must also move the NTP epoch to the present: the converted time may be at most one
        // second before now and one millisecond after it.
        Assert.InRange(ntp, now.AddSeconds(-1), now.AddMilliseconds(1));
    }

    // ---- RtpUdpSender --------------------------------------------------------------------

    [Fact]
    public void Sender_DeliversPacketsInOrder_AndCountsOnlyMedia()
    {
        using var rx = Receiver();
        using var tx = new RtpUdpSender(((IPEndPoint)rx.Client.LocalEndPoint!).Port);
        var packets = new List<byte[]> { Bytes(0x80, 20), Bytes(0x81, 1412), Bytes(0x82, 3) };
        tx.SendPackets(packets);
        tx.SendRawPacket(Bytes(0x80, 28)); // RTCP SR on the same port, not counted as media
        foreach (var p in packets)
            Assert.Equal(p, Receive(rx));
        Assert.Equal(28, Receive(rx).Length);
        // The totals cover only SendPackets: 3 packets of 20 + 1412 + 3 = 1435 bytes, while the
        // 28-byte raw packet adds to neither.
        Assert.Equal((3L, 1435L), (tx.TotalPacketsSent, tx.TotalBytesSent));
    }

    // ---- H.264 (RFC 6184) ----------------------------------------------------------------

    [Fact]
    public void H264_SmallNals_GoOutAsSingleNalPackets_MarkerOnLast()
    {
        var p = new H264RtpPacketizer(FrozenClock(1.5));
        byte[] sps = Bytes(0x67, 20), pps = Bytes(0x68, 6), idr = Bytes(0x65, 900);
        // AnnexB gives the three NALs 4-, 3- and 4-byte start codes, so the packetizer must strip
        // both lengths for the payloads to equal the NALs.
        var got = RoundTrip(p.Packetize(AnnexB(sps, pps, idr)));
        AssertHeaders(got, 96, p.Ssrc, Ts90k);
        Assert.Equal(new[] { false, false, true }, got.Select(r => r.Marker));
        Assert.Equal(new[] { sps, pps, idr }, got.Select(r => r.Payload));
    }

    [Fact]
    public void H264_NalOverMtu_IsFuAFragmented_WithStartEndBits()
    {
        var p = new H264RtpPacketizer(FrozenClock(1.5));
        byte[] big = Bytes(0x65, 3000), tail = Bytes(0x41, 10);
        var frame = AnnexB(big, tail);
        // Packetizing the same frame twice into one list lets AssertHeaders check that sequence
        // numbers run on across calls: four packets per frame, eight in all.
        var got = RoundTrip(p.Packetize(frame).Concat(p.Packetize(frame)).ToList());
        AssertHeaders(got, 96, p.Ssrc, Ts90k); // sequence continues across frames
        // In each frame, three FU-A fragments of the 3000-byte NAL come first, then the 10-byte
        // tail NAL, which ends the frame and takes the marker.
        Assert.Equal(new[] { false, false, false, true, false, false, false, true }, got.Select(r => r.Marker));
        var fu = got.Take(3).Select(r => r.Payload).ToList();
        Assert.All(fu, f => Assert.Equal(0x7C, f[0])); // indicator: F/NRI of 0x65 | type 28
        Assert.Equal(new byte[] { 0x85, 0x05, 0x45 }, fu.Select(f => f[1])); // S / none / E + type 5
        // The NAL header byte is not copied into the fragments, leaving 2999 bytes split as 1398 +
        // 1398 + 203. Adding the 2-byte FU indicator and header to each gives 1400, 1400 and 205.
        Assert.Equal(new[] { 1400, 1400, 205 }, fu.Select(f => f.Length));
        // Concatenating the fragment bodies must rebuild the NAL without its header byte, whose
        // bits the indicator and FU header carry instead.
        Assert.Equal(big[1..], fu.SelectMany(f => f[2..]));
        Assert.Equal(tail, got[3].Payload);
    }

    [Theory]
    [InlineData(1400, 1, 0x65)] // exactly the payload cap: single NAL packet
    [InlineData(1401, 2, 0x7C)] // one byte over: FU-A of 1398 + 2
    public void H264_MtuBoundary(int nalLength, int packets, int firstByte)
    {
        var got = RoundTrip(new H264RtpPacketizer(FrozenClock(1.5)).Packetize(AnnexB(Bytes(0x65, nalLength))));
        Assert.Equal(packets, got.Count);
        Assert.Equal(firstByte, got[0].Payload[0]);
        // Every packet, whether a single NAL or a fragment, must stay within the 1400-byte payload
        // cap.
        Assert.All(got, r => Assert.InRange(r.Payload.Length, 1, 1400));
    }

    [Fact]
    public void H264_BufferWithoutStartCode_IsSentAsOneNal()
    {
        var p = new H264RtpPacketizer(FrozenClock(1.5));
        var raw = Bytes(0x41, 50);
        var got = RoundTrip(p.Packetize(raw));
        // Without any start code, the whole buffer is one NAL, sent as a single packet that also
        // ends the frame.
        Assert.Equal(raw, Assert.Single(got).Payload);
        Assert.True(got[0].Marker);
    }

    // ---- VP9 -----------------------------------------------------------------------------

    [Theory]
    [InlineData(1397, 1)]
    [InlineData(1398, 2)]
    public void Vp9_FragmentsCarryBOnFirstAndEOnLast(int length, int packets)
    {
        // With a 3-byte payload descriptor and the 1400-byte cap, 1397 frame bytes fit in one
        // packet, while 1398 need two: 1397 bytes, then 1.
        var p = new VP9RtpPacketizer(FrozenClock(1.5));
        var frame = Bytes(0x86, length); // frame_type bit set: inter frame
        var got = RoundTrip(p.Packetize(frame));
        AssertHeaders(got, 96, p.Ssrc, Ts90k);
        Assert.Equal(packets, got.Count);
        for (int i = 0; i < packets; i++)
        {
            bool first = i == 0, last = i == packets - 1;
            Assert.Equal(0xC0 | (first ? 0x08 : 0) | (last ? 0x04 : 0), got[i].Payload[0]); // I|P|B|E
            Assert.Equal(new byte[] { 0x80, 0x00 }, got[i].Payload[1..3]); // same picture ID, M=1
            Assert.Equal(last, got[i].Marker);
        }
        // The frame must be rebuilt from the bytes after each 3-byte descriptor.
        Assert.Equal(frame, got.SelectMany(r => r.Payload[3..]));
    }

    [Fact]
    public void Vp9_PBitFollowsFrameType_AndPictureIdAdvancesPerNonEmptyFrame()
    {
        var p = new VP9RtpPacketizer(FrozenClock(1.5));
        // 0x82 differs from the inter frame 0x86 in bit 0x04, so this is a key frame, and its
        // descriptor lacks the P bit: 0x8C rather than 0xCC.
        var key = RoundTrip(p.Packetize(Bytes(0x82, 100)))[0].Payload;
        // An empty frame yields no packets and must not use up a picture ID, so the next frame
        // gets ID 1 rather than 2.
        Assert.Empty(p.Packetize([]));
        var inter = RoundTrip(p.Packetize(Bytes(0x86, 100)))[0].Payload;
        Assert.Equal(new byte[] { 0x8C, 0x80, 0x00 }, key[..3]);
        Assert.Equal(new byte[] { 0xCC, 0x80, 0x01 }, inter[..3]);
    }

    // ---- Opus ----------------------------------------------------------------------------

    [Fact]
    public void Opus_EachFrameIsOnePacket_Pt111_At48kHz()
    {
        var p = new OpusRtpPacketizer(FrozenClock(1.5));
        byte[] f1 = Bytes(0x78, 120), f2 = Bytes(0x78, 1275);
        // Both frames go into one list so their packets share one sequence run; each frame must
        // become exactly one packet, even at 1275 bytes.
        var got = RoundTrip(p.Packetize(f1).Concat(p.Packetize(f2)).ToList());
        // Opus uses a 48 kHz clock: 1.5 s × 48 000 = 72 000, with payload type 111.
        AssertHeaders(got, 111, p.Ssrc, 72_000);
        Assert.Equal(new[] { f1, f2 }, got.Select(r => r.Payload));
    }

    // ---- helpers -------------------------------------------------------------------------

    private sealed record Rtp(int First, bool Marker, int PayloadType, ushort Seq, uint Timestamp, uint Ssrc, byte[] Payload);

    /// <summary>A clock whose stopwatch is stopped at <paramref name="seconds"/> (and whose epoch is set).</summary>
    private static RtpClock FrozenClock(double seconds, DateTime? epoch = null)
    {
        // Reflection reaches private fields: RtpClock's _stopwatch and _epoch and Stopwatch's own
        // _elapsed. If any of them is renamed, GetField returns null and the null-forgiving access
        // throws.
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        var clock = new RtpClock();
        var sw = (Stopwatch)typeof(RtpClock).GetField("_stopwatch", Private)!.GetValue(clock)!;
        sw.Stop();
        // The elapsed value is stored in Stopwatch ticks, so seconds are scaled by
        // Stopwatch.Frequency; because the stopwatch is stopped, every later read returns this
        // value.
        typeof(Stopwatch).GetField("_elapsed", Private)!.SetValue(sw, (long)(seconds * Stopwatch.Frequency));
        // Only the NTP tests need a known epoch, so it is set only when one is passed.
        if (epoch is { } e)
            typeof(RtpClock).GetField("_epoch", Private)!.SetValue(clock, e);
        return clock;
    }

    /// <summary>Header byte followed by non-zero filler (so no accidental Annex B start codes).</summary>
    private static byte[] Bytes(byte first, int length)
    {
        var b = new byte[length];
        b[0] = first;
        // 1 + i % 251 runs from 1 to 251, so no payload byte after the header is zero.
        for (int i = 1; i < length; i++) b[i] = (byte)(1 + i % 251);
        return b;
    }

    /// <summary>Annex B stream alternating 4-byte and 3-byte start codes.</summary>
    private static byte[] AnnexB(params byte[][] nals)
        => nals.SelectMany((n, i) => (i % 2 == 0 ? new byte[] { 0, 0, 0, 1 } : new byte[] { 0, 0, 1 }).Concat(n)).ToArray();

    private static UdpClient Receiver()
    {
        // Port 0 lets the OS pick a free port, which callers read back from LocalEndPoint for the
        // sender.
        var rx = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // The two-second timeout makes a missing datagram throw a SocketException from Receive
        // instead of hanging the test.
        rx.Client.ReceiveTimeout = 2000;
        return rx;
    }

    private static byte[] Receive(UdpClient rx)
    {
        var from = new IPEndPoint(IPAddress.Any, 0);
        return rx.Receive(ref from);
    }

    /// <summary>Sends through RtpUdpSender to a loopback socket and parses what arrives.</summary>
    private static List<Rtp> RoundTrip(List<byte[]> packets)
    {
        using var rx = Receiver();
        using var tx = new RtpUdpSender(((IPEndPoint)rx.Client.LocalEndPoint!).Port);
        tx.SendPackets(packets);
        // One datagram is read per packet sent, in order. The first header byte is kept whole, and
        // byte 1 gives the marker in its top bit and the payload type in its low seven bits.
        // Sequence, timestamp and SSRC are big-endian at offsets 2, 4 and 8, and the payload
        // starts at 12. That offset holds only without CSRCs or an extension, which AssertHeaders
        // confirms by requiring First to be 0x80.
        return packets.Select(_ => Receive(rx)).Select(d => new Rtp(d[0], (d[1] & 0x80) != 0, d[1] & 0x7F,
            BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(2)), BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(4)),
            BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(8)), d[12..])).ToList();
    }

    /// <summary>V=2 with no padding/extension/CSRC, PT, SSRC, one timestamp, consecutive sequence numbers.</summary>
    private static void AssertHeaders(List<Rtp> got, int payloadType, uint ssrc, uint timestamp)
    {
        // NotEmpty keeps the loop from passing with no packets at all.
        Assert.NotEmpty(got);
        for (int i = 0; i < got.Count; i++)
        {
            Assert.Equal((0x80, payloadType, ssrc, timestamp), (got[i].First, got[i].PayloadType, got[i].Ssrc, got[i].Timestamp));
            // The ushort cast makes the expected sequence wrap from 65535 to 0, like the 16-bit
            // header field.
            Assert.Equal((ushort)(got[0].Seq + i), got[i].Seq);
        }
    }
}
