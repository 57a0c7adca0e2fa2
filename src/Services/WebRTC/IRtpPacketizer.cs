/*
 * Contract that splits one frame's bytes into a list of byte-array packets.
 */
namespace CyreMex.Avalonia.Services.WebRTC;

public interface IRtpPacketizer
{
    List<byte[]> Packetize(ReadOnlySpan<byte> frame);
}
