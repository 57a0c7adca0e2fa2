/*
 * Track setup values in sequential layout, so field order must match the native struct; the IntPtr
 * fields are raw pointers that must stay valid while the struct is in use.
 */
using System;

namespace CyreMex.Avalonia.Services.WebRTC.LibDataChannel
{
    public struct RtcTrackInit
    {
        public RtcDirection Direction;
        public RtcCodec Codec;
        public int PayloadType;
        public uint Ssrc;
        public IntPtr Mid;
        public IntPtr Name;
        public IntPtr Msid;
        public IntPtr TrackId;
        public IntPtr Profile;
    }
}
