using System.Net;
using System.Net.Sockets;

namespace CyreMex.Avalonia.Services.WebRTC;

/// <summary>
/// Sends RTP packets and RTCP reports over UDP on the same port (RFC 5761 muxing).
/// Tracks bytes sent and packets sent for observability.
/// </summary>
public class RtpUdpSender : IDisposable
{
    private readonly Socket _socket;
    private readonly IPEndPoint _destination;
    private bool _disposed;

    /// <summary>
    /// Total bytes sent since last reset.
    /// </summary>
    public long TotalBytesSent { get; private set; }

    /// <summary>
    /// Total packets sent since last reset.
    /// </summary>
    public long TotalPacketsSent { get; private set; }

    public RtpUdpSender(int destinationPort, string host = "127.0.0.1")
    {
        _destination = new IPEndPoint(IPAddress.Parse(host), destinationPort);
        _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // A larger send buffer lets a burst of fragments for one large frame be queued without
        // blocking or dropping locally.
        _socket.SendBufferSize = 1024 * 512; // 512KB buffer for high-res 4K frames
    }

    /// <summary>
    /// Send multiple RTP packets sequentially over the stored UDP destination.
    /// Track bytes and packet counts for observability.
    /// </summary>
    public void SendPackets(List<byte[]> rtpPackets)
    {
        // Counters are updated without locking; they are read and reset from other threads only
        // under an external lock.
        for (int i = 0; i < rtpPackets.Count; i++)
        {
            var packet = rtpPackets[i];
            // A send failure throws part-way through, leaving earlier packets of the frame sent
            // and counted.
            _socket.SendTo(packet, _destination);
            TotalBytesSent += packet.Length;
            TotalPacketsSent++;
        }
    }

    /// <summary>
    /// Send a raw UDP datagram (typically an RTCP SR packet).
    /// Counters are not incremented — SR is a control packet, not media.
    /// </summary>
    public void SendRawPacket(byte[] data)
    {
        // Uses the same socket and destination as media, so RTP and RTCP share one port.
        _socket.SendTo(data, _destination);
    }

    /// <summary>
    /// Reset bytes/packet counters to zero. Must hold external lock if used concurrently.
    /// </summary>
    public void ResetStats()
    {
        TotalBytesSent = 0;
        TotalPacketsSent = 0;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _socket.Dispose();
    }
}
