namespace CyreMex.Avalonia.Services.WebRTC.LibDataChannel;

/// <summary>
/// Mirrors rtc.h's rtcPacketizerInit as released in libdatachannel v0.22/v0.23 (56 bytes on x64).
/// v0.24 appends seven colour bytes (64 bytes) that this layout does not declare. Cname must stay
/// valid for the packetizer call.
/// </summary>
public struct RtcPacketizerInit
{
    public uint Ssrc;
    public IntPtr Cname;
    public byte PayloadType;
    public uint ClockRate;
    public ushort SequenceNumber;
    public uint Timestamp;
    public ushort MaxFragmentSize;
    public RtcNalUnitSeparator NalSeparator;
    public int ObuPacketization;
    public byte PlayoutDelayId;
    public ushort PlayoutDelayMin;
    public ushort PlayoutDelayMax;
}
