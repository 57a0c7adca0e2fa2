using System.Buffers.Binary;

namespace CyreMex.Avalonia.Services.WebRTC;

/// <summary>
/// VP9 RTP Packetizer with a 3-byte payload descriptor per packet.
///
/// Payload Descriptor:
/// Byte 0: I (picture ID present), P (inter-picture predicted, set for non-keyframes),
///         B (start of frame), E (end of frame)
/// Bytes 1-2: 15-bit picture ID with M=1
/// </summary>
public class VP9RtpPacketizer : RtpPacketizerBase
{
    private const int PayloadDescriptorSize = 3;
    /// <summary>
    /// 1397 bytes of frame data per packet; a 3000-byte frame becomes chunks of 1397, 1397 and 206.
    /// </summary>
    private const int MaxFramePayloadSize = MaxPayloadSize - PayloadDescriptorSize;

    private ushort _pictureId;

    public VP9RtpPacketizer(RtpClock clock)
        : base(payloadType: 96, clock, clockRate: 90000)
    {
    }

    public override List<byte[]> Packetize(ReadOnlySpan<byte> frame)
    {
        // Snapshot shared clock timestamp before packet construction
        SampleTimestamp();

        // An empty frame returns an empty list and does not advance the picture ID or counters,
        // though the timestamp is still sampled.
        var rtpPackets = new List<byte[]>();

        if (frame.Length == 0)
            return rtpPackets;

        // Check if frame is a keyframe by examining the VP9 frame_type bit in the first byte:
        // bit 0x04 clear indicates a keyframe
        bool isKeyFrame = (frame[0] & 0x04) == 0;

        // Picture ID counter
        ushort currentPictureId = _pictureId++;

        if (frame.Length <= MaxFramePayloadSize)
        {
            // Single-packet frame
            rtpPackets.Add(CreatePacket(frame, isKeyFrame, currentPictureId, isStart: true, isEnd: true, marker: true));
        }
        else
        {
            // Fragmented frame
            int offset = 0;
            while (offset < frame.Length)
            {
                int chunkSize = Math.Min(MaxFramePayloadSize, frame.Length - offset);
                bool isStart = offset == 0;
                // Only the last chunk sets E and the RTP marker, which receivers use to detect the
                // end of a frame.
                bool isEnd = offset + chunkSize >= frame.Length;

                var chunk = frame.Slice(offset, chunkSize);
                rtpPackets.Add(CreatePacket(chunk, isKeyFrame, currentPictureId, isStart, isEnd, marker: isEnd));
                offset += chunkSize;
            }
        }

        // Counts each RTP packet, with its payload (descriptor and fragment) as octets.
        foreach (var packet in rtpPackets)
            RecordPacketSent(packet.Length - RtpHeaderSize);

        return rtpPackets;
    }

    private byte[] CreatePacket(ReadOnlySpan<byte> payload, bool isKeyFrame, ushort pictureId, bool isStart, bool isEnd, bool marker)
    {
        var packet = new byte[RtpHeaderSize + PayloadDescriptorSize + payload.Length];
        WriteRtpHeader(packet, marker);

        // VP9 payload descriptor (3 bytes)
        // Byte 0 (offset 12): I | P | L | F | B | E | V | Z
        // - I: Picture ID present (1)
        // - P: Inter-picture predicted (1 for non-keyframes)
        // - B: Start of frame
        // - E: End of frame
        byte byte0 = 0x80; // I = 1
        if (!isKeyFrame)
            byte0 |= 0x40; // P = 1 for non-keyframes
        if (isStart)
            byte0 |= 0x08; // B = 1 for start of frame
        if (isEnd)
            byte0 |= 0x04; // E = 1 for end of frame
        packet[RtpHeaderSize] = byte0;

        // Bytes 1-2 (offset 13-14): Picture ID (15-bit with M=1)
        packet[RtpHeaderSize + 1] = (byte)(0x80 | ((pictureId >> 8) & 0x7F)); // First byte with M=1
        packet[RtpHeaderSize + 2] = (byte)(pictureId & 0xFF);                                // Second byte

        // Payload (VP9 frame data)
        payload.CopyTo(packet.AsSpan(RtpHeaderSize + PayloadDescriptorSize));

        return packet;
    }
}
