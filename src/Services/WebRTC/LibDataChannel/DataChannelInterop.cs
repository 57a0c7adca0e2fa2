using System.Runtime.InteropServices;

namespace CyreMex.Avalonia.Services.WebRTC.LibDataChannel;

/// <summary>
/// P/Invoke bindings to libdatachannel's C API (rtc.h, v0.22 or later). Every int result is an id
/// or a length when non-negative, or an RTC_ERR_* code when negative (-1 invalid, -2 failure,
/// -3 not available, -4 buffer too small). Strings are copied by the native side during the call.
/// Callbacks arrive on native threads; the function pointers are static [UnmanagedCallersOnly]
/// methods, so they never need to be kept alive.
/// </summary>
internal static unsafe class DataChannelInterop
{
    /// <summary>
    /// Resolves to libdatachannel.so (or datachannel.so) through the default native probing.
    /// </summary>
    private const string Lib = "datachannel";

    // ─── Runtime ───

    [DllImport(Lib, EntryPoint = "rtcInitLogger", CallingConvention = CallingConvention.Cdecl)]
    public static extern void RtcInitLogger(RtcLogLevel level, delegate* unmanaged[Cdecl]<RtcLogLevel, byte*, void> cb);

    /// <summary>
    /// Closes everything the library still holds and waits for its threads.
    /// </summary>
    [DllImport(Lib, EntryPoint = "rtcCleanup", CallingConvention = CallingConvention.Cdecl)]
    public static extern void RtcCleanup();

    // ─── Peer connection ───

    [DllImport(Lib, EntryPoint = "rtcCreatePeerConnection", CallingConvention = CallingConvention.Cdecl)]
    public static extern int RtcCreatePeerConnection(ref RtcConfiguration config);

    [DllImport(Lib, EntryPoint = "rtcClosePeerConnection", CallingConvention = CallingConvention.Cdecl)]
    public static extern int RtcClosePeerConnection(int pc);

    /// <summary>
    /// Must not be called from inside a libdatachannel callback (the real library deadlocks).
    /// </summary>
    [DllImport(Lib, EntryPoint = "rtcDeletePeerConnection", CallingConvention = CallingConvention.Cdecl)]
    public static extern int RtcDeletePeerConnection(int pc);

    [DllImport(Lib, EntryPoint = "rtcSetLocalDescriptionCallback", CallingConvention = CallingConvention.Cdecl)]
    public static extern int RtcSetLocalDescriptionCallback(int pc, delegate* unmanaged[Cdecl]<int, byte*, byte*, void*, void> cb);

    [DllImport(Lib, EntryPoint = "rtcSetLocalCandidateCallback", CallingConvention = CallingConvention.Cdecl)]
    public static extern int RtcSetLocalCandidateCallback(int pc, delegate* unmanaged[Cdecl]<int, byte*, byte*, void*, void> cb);

    [DllImport(Lib, EntryPoint = "rtcSetStateChangeCallback", CallingConvention = CallingConvention.Cdecl)]
    public static extern int RtcSetStateChangeCallback(int pc, delegate* unmanaged[Cdecl]<int, RtcState, void*, void> cb);

    [DllImport(Lib, EntryPoint = "rtcSetIceStateChangeCallback", CallingConvention = CallingConvention.Cdecl)]
    public static extern int RtcSetIceStateChangeCallback(int pc, delegate* unmanaged[Cdecl]<int, RtcIceState, void*, void> cb);

    [DllImport(Lib, EntryPoint = "rtcSetGatheringStateChangeCallback", CallingConvention = CallingConvention.Cdecl)]
    public static extern int RtcSetGatheringStateChangeCallback(int pc, delegate* unmanaged[Cdecl]<int, RtcGatheringState, void*, void> cb);

    [DllImport(Lib, EntryPoint = "rtcSetRemoteDescription", CallingConvention = CallingConvention.Cdecl)]
    public static extern int RtcSetRemoteDescription(int pc,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string sdp, [MarshalAs(UnmanagedType.LPUTF8Str)] string type);

    /// <summary>
    /// With auto-negotiation disabled, "answer" after an offer is what creates the answer.
    /// </summary>
    [DllImport(Lib, EntryPoint = "rtcSetLocalDescription", CallingConvention = CallingConvention.Cdecl)]
    public static extern int RtcSetLocalDescription(int pc, [MarshalAs(UnmanagedType.LPUTF8Str)] string type);

    [DllImport(Lib, EntryPoint = "rtcAddRemoteCandidate", CallingConvention = CallingConvention.Cdecl)]
    public static extern int RtcAddRemoteCandidate(int pc,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string cand, [MarshalAs(UnmanagedType.LPUTF8Str)] string mid);

    /// <summary>
    /// Returns the size including the terminating NUL; a null buffer only queries that size.
    /// </summary>
    [DllImport(Lib, EntryPoint = "rtcGetLocalDescription", CallingConvention = CallingConvention.Cdecl)]
    public static extern int RtcGetLocalDescription(int pc, byte* buffer, int size);

    /// <summary>
    /// Writes "address:port" NUL-terminated and returns its size including the NUL.
    /// </summary>
    [DllImport(Lib, EntryPoint = "rtcGetRemoteAddress", CallingConvention = CallingConvention.Cdecl)]
    public static extern int RtcGetRemoteAddress(int pc, byte* buffer, int size);

    // ─── Tracks and media handlers ───

    /// <summary>
    /// Returns the track id, unique across all peer connections.
    /// </summary>
    [DllImport(Lib, EntryPoint = "rtcAddTrackEx", CallingConvention = CallingConvention.Cdecl)]
    public static extern int RtcAddTrackEx(int pc, ref RtcTrackInit init);

    [DllImport(Lib, EntryPoint = "rtcSetH264Packetizer", CallingConvention = CallingConvention.Cdecl)]
    public static extern int RtcSetH264Packetizer(int tr, ref RtcPacketizerInit init);

    [DllImport(Lib, EntryPoint = "rtcSetOpusPacketizer", CallingConvention = CallingConvention.Cdecl)]
    public static extern int RtcSetOpusPacketizer(int tr, ref RtcPacketizerInit init);

    [DllImport(Lib, EntryPoint = "rtcChainRtcpSrReporter", CallingConvention = CallingConvention.Cdecl)]
    public static extern int RtcChainRtcpSrReporter(int tr);

    [DllImport(Lib, EntryPoint = "rtcChainRtcpNackResponder", CallingConvention = CallingConvention.Cdecl)]
    public static extern int RtcChainRtcpNackResponder(int tr, uint maxStoredPacketsCount);

    [DllImport(Lib, EntryPoint = "rtcChainPliHandler", CallingConvention = CallingConvention.Cdecl)]
    public static extern int RtcChainPliHandler(int tr, delegate* unmanaged[Cdecl]<int, void*, void> cb);

    [DllImport(Lib, EntryPoint = "rtcChainRembHandler", CallingConvention = CallingConvention.Cdecl)]
    public static extern int RtcChainRembHandler(int tr, delegate* unmanaged[Cdecl]<int, uint, void*, void> cb);

    [DllImport(Lib, EntryPoint = "rtcSetOpenCallback", CallingConvention = CallingConvention.Cdecl)]
    public static extern int RtcSetOpenCallback(int id, delegate* unmanaged[Cdecl]<int, void*, void> cb);

    [DllImport(Lib, EntryPoint = "rtcSetClosedCallback", CallingConvention = CallingConvention.Cdecl)]
    public static extern int RtcSetClosedCallback(int id, delegate* unmanaged[Cdecl]<int, void*, void> cb);

    /// <summary>
    /// Sets the RTP timestamp the packetizer stamps on the next message sent on the track.
    /// </summary>
    [DllImport(Lib, EntryPoint = "rtcSetTrackRtpTimestamp", CallingConvention = CallingConvention.Cdecl)]
    public static extern int RtcSetTrackRtpTimestamp(int id, uint timestamp);

    /// <summary>
    /// Sends one media sample (a whole Annex-B access unit or one Opus packet); fails while the
    /// track is not open.
    /// </summary>
    [DllImport(Lib, EntryPoint = "rtcSendMessage", CallingConvention = CallingConvention.Cdecl)]
    public static extern int RtcSendMessage(int id, byte* data, int size);
}
