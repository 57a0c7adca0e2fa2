using System.Buffers.Binary;

namespace CyreMex.Avalonia.Services.WebRTC;

/// <summary>
/// Common RTP packetizer functionality: header generation, sequence numbering,
/// timestamp management, SSRC, and per-stream packet/octet counters for RTCP SR.
/// </summary>
public abstract class RtpPacketizerBase : IRtpPacketizer
{
    protected const int RtpHeaderSize = RtpConstants.RtpHeaderSize;
    /// <summary>
    /// Payload cap keeps each datagram near 1412 bytes plus descriptor, under a typical 1500-byte
    /// Ethernet MTU.
    /// </summary>
    protected const int MaxPayloadSize = 1400; // Decent MTU padding

    private const byte RtpVersion = 2;
    private readonly byte _payloadType;
    private readonly RtpClock _clock;

    private ushort _sequenceNumber;
    private long _packetCount;
    private long _octetCount;

    public uint Ssrc { get; }
    public uint ClockRate { get; }
    /// <summary>
    /// Interlocked reads are needed because the SR timer thread reads these while the encoding
    /// thread increments them.
    /// </summary>
    public long PacketCount => Interlocked.Read(ref _packetCount);
    public long OctetCount => Interlocked.Read(ref _octetCount);

    protected uint _currentFrameTimestamp;

    /// <summary>
    /// Initialize base packetizer with payload type, shared RTP clock, and codec info.
    /// </summary>
    protected RtpPacketizerBase(byte payloadType, RtpClock clock, uint clockRate)
    {
        _payloadType = payloadType;
        _clock = clock;
        ClockRate = clockRate;
        // Random.Shared.Next is non-negative, so the SSRC high bit is always clear.
        Ssrc = (uint)Random.Shared.Next();
    }

    public abstract List<byte[]> Packetize(ReadOnlySpan<byte> frame);

    /// <summary>
    /// Sample the shared clock for the current frame timestamp.
    /// Call at the start of Packetize() for each encoded frame.
    /// </summary>
    protected void SampleTimestamp()
    {
        // Every packet of one frame carries this single sample; packets are written with it until
        // the next call.
        _currentFrameTimestamp = _clock.GetTimestamp(ClockRate);
    }

    /// <summary>
    /// Increment packet/octet counters for RTCP SR generation.
    /// </summary>
    protected void RecordPacketSent(int payloadBytes)
    {
        Interlocked.Increment(ref _packetCount);
        // Callers pass payload bytes, which excludes RTP headers, as the SR octet count expects.
        Interlocked.Add(ref _octetCount, payloadBytes);
    }

    /// <summary>
    /// Compute current RTP timestamp from shared clock for RTCP SR RTP-timestamp field.
    /// </summary>
    public uint GetCurrentTimestamp()
    {
        return _clock.GetTimestamp(ClockRate);
    }

    /// <summary>
    /// Compute current NTP timestamp from shared clock for RTCP SR NTP field.
    /// </summary>
    public (uint seconds, uint fraction) GetNtpTimestamp()
    {
        return _clock.GetNtpTimestamp();
    }

    /// <summary>
    /// Each call consumes a sequence number, so packets must be written in the order they are sent.
    /// </summary>
    protected void WriteRtpHeader(Span<byte> packet, bool marker)
    {
        // RTP Header structure:
        // 0: V(2) P(1) X(1) CC(4)
        packet[0] = RtpVersion << 6;
        // 1: M(1) PT(7)
        packet[1] = (byte)((marker ? 0x80 : 0) | _payloadType);
        // 2-3: Sequence Number
        BinaryPrimitives.WriteUInt16BigEndian(packet.Slice(2), _sequenceNumber);
        // 4-7: Timestamp
        BinaryPrimitives.WriteUInt32BigEndian(packet.Slice(4), _currentFrameTimestamp);
        // 8-11: SSRC
        BinaryPrimitives.WriteUInt32BigEndian(packet.Slice(8), Ssrc);

        // Wraps from 65535 to 0, which RTP sequence numbering allows.
        _sequenceNumber++;
    }
}
