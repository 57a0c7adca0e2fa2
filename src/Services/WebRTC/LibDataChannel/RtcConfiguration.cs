namespace CyreMex.Avalonia.Services.WebRTC.LibDataChannel;

/// <summary>
/// Mirrors rtc.h's rtcConfiguration as released in libdatachannel v0.20 to v0.24 (56 bytes on x64).
/// Fields the code never sets are kept for the layout; C bools are single bytes. The ICE server
/// strings only need to live for the rtcCreatePeerConnection call.
/// </summary>
public unsafe struct RtcConfiguration
{
    public byte** IceServers;
    public int IceServersCount;
    public IntPtr ProxyServer;
    public IntPtr BindAddress;
    public RtcCertificateType CertificateType;
    public RtcTransportPolicy IceTransportPolicy;
    public byte EnableIceTcp;
    public byte EnableIceUdpMux;
    public byte DisableAutoNegotiation;
    public byte ForceMediaTransport;
    public ushort PortRangeBegin;
    public ushort PortRangeEnd;
    public int Mtu;
    public int MaxMessageSize;
}
