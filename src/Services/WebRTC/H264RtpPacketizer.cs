using System;
using System.Collections.Generic;

namespace CyreMex.Avalonia.Services.WebRTC;

/// <summary>
/// Packetizes H.264 Annex B NAL units into RTP packets (RFC 6184).
///
/// Supports:
/// - Single NAL Unit packets (NAL type 1-23 in one packet)
/// - FU-A fragmentation (large NALs split across multiple packets with
///   S/E bits marking the first and last fragment)
///
/// Input: Annex B byte stream with start codes (00 00 00 01 or 00 00 01).
/// Output: Multiple RTP packets per frame.
/// </summary>
public class H264RtpPacketizer : RtpPacketizerBase
{
    // FU-A constants
    private const int FuIndicatorSize = 1;   // FU indicator byte overhead
    private const int FuHeaderSize = 1;      // FU header byte overhead
    /// <summary>
    /// With the 12-byte RTP header and the two FU bytes, each fragment packet is at most 12 + 2 +
    /// 1398 = 1412 bytes.
    /// </summary>
    private const int MaxFuPayloadSize = 1398;
    private const byte FuANalType = 28;

    /// <summary>
    /// Payload type 96 is in the dynamic RTP range, so peers learn its meaning from session
    /// negotiation rather than a fixed table.
    /// </summary>
    public H264RtpPacketizer(RtpClock clock) : base(96, clock, RtpConstants.H264ClockRate)
    {
    }

    /// <summary>
    /// Packetizes an Annex B H.264 frame into RTP packets.
    ///
    /// Returns a list of complete RTP packets (header + payload).
    /// The RTP marker bit is set only on the very last packet of the frame.
    /// </summary>
    public override List<byte[]> Packetize(ReadOnlySpan<byte> annexBFrame)
    {
        // Get single timestamp for this frame
        SampleTimestamp();

        // Every packet built below shares the single timestamp sampled above, so a receiver groups
        // them as one frame.
        var packets = new List<byte[]>();

        // Parse individual NAL units from the Annex B buffer
        var nalUnits = ParseNalUnits(annexBFrame);

        for (int i = 0; i < nalUnits.Count; i++)
        {
            var (nalStart, nalLength) = nalUnits[i];
            var nalData = annexBFrame.Slice(nalStart, nalLength);
            // Only the last NAL of the frame may carry the RTP marker, so the receiver sees
            // exactly one frame boundary.
            bool isLastNal = (i == nalUnits.Count - 1);

            // MaxPayloadSize comes from the base class and may differ from MaxFuPayloadSize. A NAL
            // that fits goes out unchanged, and only larger ones are split.
            if (nalLength <= MaxPayloadSize)
            {
                // Single NAL Unit packet (type 1-23)
                packets.Add(CreateSingleNalPacket(nalData, isLastNal));
            }
            else
            {
                // FU-A fragmentation
                PacketizeFuA(nalData, isLastNal, packets);
            }
        }

        // Counts each RTP packet, with its payload as octets; an empty frame yields no packets.
        foreach (var packet in packets)
            RecordPacketSent(packet.Length - RtpConstants.RtpHeaderSize);
        return packets;
    }

    private byte[] CreateSingleNalPacket(ReadOnlySpan<byte> nalUnit, bool marker)
    {
        // RTP header (12 bytes) + NAL unit data (as-is, including the NAL header byte)
        var packet = new byte[RtpConstants.RtpHeaderSize + nalUnit.Length];

        WriteRtpHeader(packet, marker);

        // The NAL unit already has its own 1-byte header as the first byte
        nalUnit.CopyTo(packet.AsSpan(RtpConstants.RtpHeaderSize));

        return packet;
    }

    private void PacketizeFuA(ReadOnlySpan<byte> nalUnit, bool lastNalInFrame, List<byte[]> packets)
    {
        // Extract the original NAL type from the first byte
        byte originalNalHeader = nalUnit[0];
        // The forbidden and NRI bits are carried over into the FU indicator so the fragments keep
        // the original NAL's importance.
        byte fnri = (byte)(originalNalHeader & 0xE0);  // NRI bits (forbidden + nal_ref_idc)
        byte nalType = (byte)(originalNalHeader & 0x1F); // Original 5-bit NAL type

        // The payload after the NAL header byte
        var payload = nalUnit.Slice(1);

        int offset = 0;
        bool isFirst = true;

        while (offset < payload.Length)
        {
            int remaining = payload.Length - offset;
            // For example, a 3000-byte NAL leaves a 2999-byte payload, split into fragments of
            // 1398, 1398 and 203 bytes.
            int chunkSize = Math.Min(MaxFuPayloadSize, remaining);
            // Exactly one fragment gets the E bit, and a one-fragment NAL carries both S and E.
            bool isLast = (offset + chunkSize >= payload.Length);
            // Within a NAL, only the final fragment of the frame's last NAL sets the marker.
            bool isLastInFrame = isLast && lastNalInFrame;

            // Build FU-A indicator: [FNRI:3][Type=28:5]
            byte fuIndicator = (byte)(fnri | FuANalType);

            // Build FU header: [S:1][E:1][R:1][Type:5]
            byte fuHeader = nalType;
            if (isFirst) fuHeader |= 0x80;  // S (start) bit
            if (isLast) fuHeader |= 0x40;   // E (end) bit

            // Create packet: [RTP Header][FU Indicator][FU Header][Fragment Data]
            var packet = new byte[RtpConstants.RtpHeaderSize + FuIndicatorSize + FuHeaderSize + chunkSize];

            WriteRtpHeader(packet, isLastInFrame);
            packet[RtpConstants.RtpHeaderSize] = fuIndicator;
            packet[RtpConstants.RtpHeaderSize + 1] = fuHeader;
            payload.Slice(offset, chunkSize).CopyTo(packet.AsSpan(RtpConstants.RtpHeaderSize + FuIndicatorSize + FuHeaderSize));

            packets.Add(packet);

            offset += chunkSize;
            isFirst = false;
        }
    }

    /// <summary>
    /// Parses NAL units from an Annex B byte stream.
    /// Returns a list of (offset, length) pairs for each NAL unit (without start codes).
    /// </summary>
    private static List<(int Offset, int Length)> ParseNalUnits(ReadOnlySpan<byte> data)
    {
        var units = new List<(int, int)>();
        int i = 0;

        while (i < data.Length)
        {
            // Find start code: 00 00 01 or 00 00 00 01
            int startCodeLen = FindStartCode(data, i);
            if (startCodeLen == 0)
            {
                // If the buffer does not begin with a start code, the whole buffer, including any
                // start-code-like bytes later in it, becomes one NAL unit.
                if (units.Count == 0)
                {
                    // No start codes found - treat entire buffer as one NAL unit
                    units.Add((0, data.Length));
                    return units;
                }
                break;
            }

            int nalStart = i + startCodeLen;

            // Find next start code or end of data
            int nalEnd = data.Length;
            // The bound keeps j + 2 inside the buffer. A start code in the last two bytes is never
            // matched, so those bytes stay part of this NAL.
            for (int j = nalStart; j < data.Length - 2; j++)
            {
                if (data[j] == 0 && data[j + 1] == 0 &&
                    (data[j + 2] == 1 || (j + 3 < data.Length && data[j + 2] == 0 && data[j + 3] == 1)))
                {
                    nalEnd = j;
                    break;
                }
            }

            // Back-to-back start codes produce zero-length units, and these are dropped.
            if (nalEnd > nalStart)
            {
                units.Add((nalStart, nalEnd - nalStart));
            }

            // The next pass begins exactly on the start code found above, so FindStartCode matches
            // it at once.
            i = nalEnd;
        }

        return units;
    }

    /// <summary>
    /// Finds an Annex B start code at the given offset.
    /// Returns the length of the start code (3 or 4 bytes) or 0 if not found.
    /// </summary>
    private static int FindStartCode(ReadOnlySpan<byte> data, int offset)
    {
        // Check for 4-byte start code: 00 00 00 01
        if (offset + 3 < data.Length &&
            data[offset] == 0 && data[offset + 1] == 0 &&
            data[offset + 2] == 0 && data[offset + 3] == 1)
        {
            return 4;
        }

        // Check for 3-byte start code: 00 00 01
        if (offset + 2 < data.Length &&
            data[offset] == 0 && data[offset + 1] == 0 && data[offset + 2] == 1)
        {
            return 3;
        }

        return 0;
    }
}
