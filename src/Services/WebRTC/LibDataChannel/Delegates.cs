/*
 * Declares the Cdecl signatures the native WebRTC library calls back through, for ICE candidates,
 * descriptions, state changes, track and data-channel events, feedback and logging. Every callback
 * except logging gets an int handle for a peer connection, track or data channel, plus a void*
 * user pointer. A delegate handed to native code must stay referenced from managed code while the
 * native side may still call it, or the garbage collector can reclaim it.
 */
using System.Runtime.InteropServices;

namespace CyreMex.Avalonia.Services.WebRTC.LibDataChannel;

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate void RtcCandidateCallbackFunc(int pc, byte* cand, byte* mid, void* ptr);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate void RtcDescriptionCallbackFunc(int pc, byte* sdp, byte* type, void* ptr);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate void RtcStateChangeCallbackFunc(int pc, RtcState state, void* ptr);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate void RtcIceStateChangeCallbackFunc(int pc, RtcIceState state, void* ptr);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate void RtcGatheringStateChangeCallbackFunc(int pc, RtcGatheringState state, void* ptr);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate void RtcTrackOpenCallbackFunc(int tr, void* ptr);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate void RtcTrackClosedCallbackFunc(int tr, void* ptr);

/// <summary>
/// The message comes as a pointer plus an explicit size, so it is read by length rather than up to
/// a terminator.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate void RtcTrackMessageCallbackFunc(int tr, byte* message, int size, void* ptr);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate void RtcDataChannelOpenCallbackFunc(int dc, void* ptr);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate void RtcDataChannelClosedCallbackFunc(int dc, void* ptr);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate void RtcPliHandlerCallbackFunc(int tr, void* ptr);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate void RtcRembHandlerCallbackFunc(int tr, uint bitrate, void* ptr);

/// <summary>
/// Unlike the others, this callback has no handle or user pointer, so it cannot tell which
/// connection logged.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate void RtcLogCallbackFunc(RtcLogLevel level, byte* message);
