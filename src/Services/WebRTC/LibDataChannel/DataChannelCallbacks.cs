using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace CyreMex.Avalonia.Services.WebRTC.LibDataChannel;

/// <summary>
/// Shared unmanaged callback dispatch infrastructure. Peer-connection-level callbacks
/// are dispatched by the integer peer connection handle: each callback looks up its
/// owning PeerConnectionContext by handle and forwards to the per-instance handler.
/// Track-level callbacks are routed to the context that owns the track handle.
/// </summary>
internal static class DataChannelCallbacks
{
    /// <summary>
    /// Static and concurrent because native callbacks arrive on library threads with no managed
    /// instance to carry state.
    /// </summary>
    private static readonly ConcurrentDictionary<int, PeerConnectionContext> _contexts = new();
    private static ILogger? _logger;

    public static void SetLogger(ILogger logger) => _logger = logger;

    /// <summary>
    /// Register a context so unmanaged callbacks can find it by handle.
    /// </summary>
    public static void Register(int pcHandle, PeerConnectionContext context)
    {
        // A second registration for the same handle replaces the earlier context.
        _contexts[pcHandle] = context;
    }

    /// <summary>
    /// Unregister a context when the peer connection is destroyed.
    /// </summary>
    public static void Unregister(int pcHandle)
    {
        // Callbacks arriving after removal find no context and are dropped.
        _contexts.TryRemove(pcHandle, out _);
    }

    /// <summary>
    /// Try to get the context for a given peer connection handle.
    /// Returns null if no context registered.
    /// </summary>
    public static PeerConnectionContext? TryGet(int pcHandle)
    {
        return _contexts.TryGetValue(pcHandle, out var ctx) ? ctx : null;
    }

    /// <summary>
    /// Install the peer-connection-level callbacks. Call after Register, since the native side may
    /// fire them at once.
    /// </summary>
    public static unsafe void InstallCallbacks(int pcHandle)
    {
        DataChannelInterop.RtcSetLocalDescriptionCallback(pcHandle, &OnLocalDescription);
        DataChannelInterop.RtcSetLocalCandidateCallback(pcHandle, &OnLocalCandidate);
        DataChannelInterop.RtcSetStateChangeCallback(pcHandle, &OnStateChange);
        DataChannelInterop.RtcSetIceStateChangeCallback(pcHandle, &OnIceStateChange);
        DataChannelInterop.RtcSetGatheringStateChangeCallback(pcHandle, &OnGatheringStateChange);
    }

    /// <summary>
    /// Chain a PLI handler on a video track so keyframe requests reach the owning context.
    /// </summary>
    public static unsafe void InstallPliHandler(int trackHandle)
    {
        DataChannelInterop.RtcChainPliHandler(trackHandle, &OnPliReceived);
    }

    /// <summary>
    /// Chain a REMB handler on a video track so bitrate feedback reaches the owning context.
    /// </summary>
    public static unsafe void InstallRembHandler(int trackHandle)
    {
        DataChannelInterop.RtcChainRembHandler(trackHandle, &OnRembReceived);
    }

    /// <summary>
    /// Install the track open/closed callbacks; no media is sent on a track until it opens.
    /// </summary>
    public static unsafe void InstallTrackCallbacks(int trackHandle)
    {
        DataChannelInterop.RtcSetOpenCallback(trackHandle, &OnTrackOpen);
        DataChannelInterop.RtcSetClosedCallback(trackHandle, &OnTrackClosed);
    }

    // ───────────────────────────────────────────────────────────
    // Unmanaged callback functions
    // ───────────────────────────────────────────────────────────

    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static unsafe void OnLocalDescription(int pc, byte* sdp, byte* type, void* ptr)
    {
        // Callbacks for unregistered handles are ignored silently.
        var ctx = TryGet(pc);
        if (ctx != null)
        {
            // Null native strings become empty strings so the context handlers never receive null.
            string sdpStr = Marshal.PtrToStringUTF8((nint)sdp) ?? "";
            string typeStr = Marshal.PtrToStringUTF8((nint)type) ?? "";
            ctx.OnLocalDescription(sdpStr, typeStr);
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static unsafe void OnLocalCandidate(int pc, byte* cand, byte* mid, void* ptr)
    {
        var ctx = TryGet(pc);
        if (ctx != null)
        {
            string candStr = Marshal.PtrToStringUTF8((nint)cand) ?? "";
            string midStr = Marshal.PtrToStringUTF8((nint)mid) ?? "";
            ctx.OnLocalCandidate(candStr, midStr);
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static unsafe void OnStateChange(int pc, RtcState state, void* ptr)
    {
        var ctx = TryGet(pc);
        ctx?.OnStateChange(state);
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static unsafe void OnIceStateChange(int pc, RtcIceState state, void* ptr)
    {
        var ctx = TryGet(pc);
        ctx?.OnIceStateChange(state);
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static unsafe void OnGatheringStateChange(int pc, RtcGatheringState state, void* ptr)
    {
        var ctx = TryGet(pc);
        ctx?.OnGatheringStateChange(state);
    }

    // ───────────────────────────────
    // Track-level video control callbacks
    // ───────────────────────────────

    /// <summary>
    /// Keyframe request (PLI) callback — routes to the owning context.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static unsafe void OnPliReceived(int tr, void* ptr)
    {
        // Track callbacks carry only the track handle, so each registered context is asked in
        // turn; the first owner wins and the scan is linear in the number of contexts.
        foreach (var ctx in _contexts.Values)
        {
            if (ctx.OwnsTrack(tr))
            {
                ctx.OnPliReceived(tr);
                return;
            }
        }
    }

    /// <summary>
    /// REMB bitrate feedback — routes to the owning context.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static unsafe void OnRembReceived(int tr, uint bitrate, void* ptr)
    {
        // An unowned track drops REMB feedback without logging, unlike open and close.
        foreach (var ctx in _contexts.Values)
        {
            if (ctx.OwnsTrack(tr))
            {
                ctx.OnRembReceived(tr, bitrate);
                return;
            }
        }
    }

    /// <summary>
    /// Track open callback — routes to the owning context.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static unsafe void OnTrackOpen(int tr, void* ptr)
    {
        foreach (var ctx in _contexts.Values)
        {
            if (ctx.OwnsTrack(tr))
            {
                ctx.OnTrackOpen(tr);
                return;
            }
        }
        // Warns because a track opening with no owner means no context will ever see its state.
        _logger?.LogWarning("OnTrackOpen: no context owns track handle {Handle} (contexts={Count})", tr, _contexts.Count);
    }

    /// <summary>
    /// Track closed callback — routes to the owning context.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static unsafe void OnTrackClosed(int tr, void* ptr)
    {
        foreach (var ctx in _contexts.Values)
        {
            if (ctx.OwnsTrack(tr))
            {
                ctx.OnTrackClosed(tr);
                return;
            }
        }
        _logger?.LogWarning("OnTrackClosed: no context owns track handle {Handle} (contexts={Count})", tr, _contexts.Count);
    }
}
