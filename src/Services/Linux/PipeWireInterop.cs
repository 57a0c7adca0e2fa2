/*
 * Declares the libpipewire-0.3 entry points, the mirrored C layouts and the enum values needed to
 * open a PipeWire stream and read its buffers. The calls follow PipeWire's lifecycle: pw_init, a
 * thread loop that runs the event loop on its own thread, a context connected to a core (here by
 * file descriptor), then a stream with a listener whose PwStreamEvents struct holds callback
 * pointers. Buffers from pw_stream_dequeue_buffer are read through PwBuffer, SpaBuffer, SpaData
 * and SpaChunk in that order. Calls made from threads other than the loop's are bracketed by
 * pw_thread_loop_lock and unlock.
 */
using System;
using System.Runtime.InteropServices;

namespace CyreMex.Avalonia.Services.Linux;

internal static class PipeWireInterop
{
    private const string LibPipeWire = "libpipewire-0.3.so.0";

    // Constants
    public const uint PW_ID_ANY = 0xFFFFFFFF;
    /// <summary>
    /// Stored in PwStreamEvents.Version; version 2 is the layout that ends with TriggerDone, so the
    /// struct must keep all twelve fields in order.
    /// </summary>
    public const uint PW_VERSION_STREAM_EVENTS = 2;

    /// <summary>
    /// Must run before any other PipeWire call; zero argc and argv pointers mean no command-line
    /// arguments.
    /// </summary>
    [DllImport(LibPipeWire)]
    public static extern void pw_init(IntPtr argc, IntPtr argv);

    [DllImport(LibPipeWire)]
    public static extern void pw_deinit();

    // Thread Loop
    [DllImport(LibPipeWire)]
    public static extern IntPtr pw_thread_loop_new(string name, IntPtr props);

    [DllImport(LibPipeWire)]
    public static extern void pw_thread_loop_destroy(IntPtr loop);

    [DllImport(LibPipeWire)]
    public static extern int pw_thread_loop_start(IntPtr loop);

    [DllImport(LibPipeWire)]
    public static extern void pw_thread_loop_stop(IntPtr loop);

    /// <summary>
    /// Hold this while calling into PipeWire objects from any thread other than the loop's;
    /// callbacks already run on the loop thread with it held.
    /// </summary>
    [DllImport(LibPipeWire)]
    public static extern void pw_thread_loop_lock(IntPtr loop);

    [DllImport(LibPipeWire)]
    public static extern void pw_thread_loop_unlock(IntPtr loop);

    [DllImport(LibPipeWire)]
    public static extern IntPtr pw_thread_loop_get_loop(IntPtr loop);

    /// <summary>
    /// I1 marshals the flag as a one-byte C bool.
    /// </summary>
    [DllImport(LibPipeWire)]
    public static extern void pw_thread_loop_signal(IntPtr loop, [MarshalAs(UnmanagedType.I1)] bool waitForAccept);

    /// <summary>
    /// Must be called with the lock held; it releases the lock while waiting and takes it back
    /// before returning.
    /// </summary>
    [DllImport(LibPipeWire)]
    public static extern void pw_thread_loop_wait(IntPtr loop);

    // Context
    [DllImport(LibPipeWire)]
    public static extern IntPtr pw_context_new(IntPtr loop, IntPtr props, IntPtr userDataSize);

    [DllImport(LibPipeWire)]
    public static extern void pw_context_destroy(IntPtr context);

    /// <summary>
    /// Returns the core (struct pw_core *) for pw_stream_new and later pw_core_disconnect; zero
    /// means the connection failed.
    /// </summary>
    [DllImport(LibPipeWire)]
    public static extern IntPtr pw_context_connect_fd(IntPtr context, int fd, IntPtr props, IntPtr userDataSize);

    [DllImport(LibPipeWire)]
    public static extern void pw_core_disconnect(IntPtr core);

    // Stream
    [StructLayout(LayoutKind.Sequential)]
    public struct PwStreamEvents
    {
        public uint Version;
        /// <summary>
        /// Each field is a native function pointer or zero to leave that event unhandled; a
        /// delegate behind a pointer must stay referenced while the stream lives, or the garbage
        /// collector can free it.
        /// </summary>
        public IntPtr Destroy;
        public IntPtr StateChanged;
        public IntPtr Control;
        public IntPtr IoChanged;
        public IntPtr ParamChanged;
        public IntPtr AddBuffer;
        public IntPtr RemoveBuffer;
        public IntPtr Process;
        public IntPtr Drained;
        public IntPtr Command;
        public IntPtr TriggerDone;
    }

    // Callbacks
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void PwStreamStateChangedCallback(IntPtr userData, int oldState, int newState, IntPtr error);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void PwStreamProcessCallback(IntPtr userData);

    /// <summary>
    /// param is a struct spa_pod *, zero when that param is cleared; id tells which kind of param
    /// changed, such as the negotiated format.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void PwStreamParamChangedCallback(IntPtr userData, uint id, IntPtr param);

    /// <summary>
    /// PipeWire keeps the events pointer: events (a PwStreamEvents) must stay in place until the
    /// stream is destroyed.
    /// </summary>
    [DllImport(LibPipeWire)]
    public static extern IntPtr pw_stream_new_simple(IntPtr loop, string name, IntPtr props, IntPtr events, IntPtr userData);

    /// <summary>A stream on an already connected core (such as the portal's remote); props are taken over.</summary>
    [DllImport(LibPipeWire)]
    public static extern IntPtr pw_stream_new(IntPtr core, string name, IntPtr props);

    /// <summary>
    /// PipeWire keeps both pointers: listener (a zeroed struct spa_hook) and events must stay in
    /// place until the stream is destroyed.
    /// </summary>
    [DllImport(LibPipeWire)]
    public static extern void pw_stream_add_listener(IntPtr stream, IntPtr listener, IntPtr events, IntPtr userData);

    /// <summary>paramArray is a const struct spa_pod **; the pods are copied.</summary>
    [DllImport(LibPipeWire)]
    public static extern int pw_stream_update_params(IntPtr stream, IntPtr paramArray, uint nParams);

    [DllImport(LibPipeWire)]
    public static extern void pw_stream_destroy(IntPtr stream);

    /// <summary>
    /// direction takes a PwDirection value and targetId PW_ID_ANY or a node id; paramArray lists
    /// the offered format pods, as in pw_stream_update_params.
    /// </summary>
    [DllImport(LibPipeWire)]
    public static extern int pw_stream_connect(IntPtr stream, int direction, uint targetId, PwStreamFlags flags, IntPtr paramArray, uint nParams);

    [DllImport(LibPipeWire)]
    public static extern int pw_stream_disconnect(IntPtr stream);

    /// <summary>
    /// Returns a struct pw_buffer * (read as PwBuffer) or zero when none is ready; each dequeued
    /// buffer must go back through pw_stream_queue_buffer.
    /// </summary>
    [DllImport(LibPipeWire)]
    public static extern IntPtr pw_stream_dequeue_buffer(IntPtr stream);

    [DllImport(LibPipeWire)]
    public static extern int pw_stream_queue_buffer(IntPtr stream, IntPtr buffer);

    /// <summary>
    /// Returns a PwStreamState value; error points to a message string owned by the stream.
    /// </summary>
    [DllImport(LibPipeWire)]
    public static extern int pw_stream_get_state(IntPtr stream, out IntPtr error);

    // Properties
    [DllImport(LibPipeWire)]
    public static extern IntPtr pw_properties_new(IntPtr key, IntPtr value);

    /// <summary>
    /// Parses a string of key=value pairs into a new property set.
    /// </summary>
    [DllImport(LibPipeWire)]
    public static extern IntPtr pw_properties_new_string(string str);

    [DllImport(LibPipeWire)]
    public static extern int pw_properties_set(IntPtr props, string key, string value);
}

/// <summary>
/// Bits mirror pw_stream_flags; MapBuffers makes PipeWire map MemFd memory so SpaData.Data is
/// readable. Autoconnect | MapBuffers is 0b101 = 5.
/// </summary>
[Flags]
internal enum PwStreamFlags : uint
{
    None = 0,
    Autoconnect = 1 << 0,
    MapBuffers = 1 << 2,
    DontReconnect = 1 << 7
}

internal static class PwDirection
{
    public const int Input = 0;
    public const int Output = 1;
}

/// <summary>
/// Mirrors enum pw_stream_state, the values passed to the state-changed callback.
/// </summary>
internal static class PwStreamState
{
    public const int Error = -1;
    public const int Unconnected = 0;
    public const int Connecting = 1;
    public const int Paused = 2;
    public const int Streaming = 3;
}

/// <summary>
/// Leading fields of struct spa_buffer, reached through PwBuffer.Buffer; Datas points to NDatas
/// consecutive SpaData entries.
/// </summary>
internal struct SpaBuffer
{
    public uint NMetas;
    public uint NDatas;
    public IntPtr Metas;
    public IntPtr Datas;
}

/// <summary>
/// Mirrors struct spa_data. On 64-bit each entry is 4+4+8+4+4+8+8 = 40 bytes, the step for walking
/// SpaBuffer.Datas; Data is zero when the memory isn't mapped.
/// </summary>
internal struct SpaData
{
    public uint Type;
    public uint Flags;
    public long Fd;
    public uint MapOffset;
    public uint MaxSize;
    public IntPtr Data;
    public IntPtr Chunk;
}

/// <summary>
/// Valid region of a data block: the frame starts at Data + Offset, spans Size bytes and has Stride
/// bytes per row.
/// </summary>
internal struct SpaChunk
{
    public uint Offset;
    public uint Size;
    public int Stride;
    public int Flags;
}

/// <summary>
/// Leading fields of struct pw_buffer; Buffer points to the SpaBuffer.
/// </summary>
internal struct PwBuffer
{
    public IntPtr Buffer;
    public IntPtr UserData;
    public ulong Size;
}

/// <summary>
/// Values of enum spa_data_type, telling whether the bytes sit behind SpaData.Data, a memfd or a
/// DMA-BUF.
/// </summary>
internal static class SpaDataType
{
    public const uint Invalid = 0;
    public const uint MemPtr = 1;
    public const uint MemFd = 2;
    public const uint DmaBuf = 3;
}

internal static class SpaMediaType
{
    public const uint Audio = 1;
    public const uint Video = 2;
}

internal static class SpaMediaSubtype
{
    public const uint Raw = 1;
}

/// <summary>
/// Property keys of format pods, paired with values from SpaMediaType, SpaMediaSubtype and
/// SpaVideoFormat.
/// </summary>
internal static class SpaFormatKey
{
    public const uint MediaType = 1;
    public const uint MediaSubtype = 2;
    public const uint VideoFormat = 0x20001;
    public const uint VideoModifier = 0x20002;
    public const uint VideoSize = 0x20003;
    public const uint VideoFramerate = 0x20004;
}

/// <summary>
/// Values of enum spa_video_format; names give byte order in memory, so BGRx is blue, green, red,
/// then an unused byte.
/// </summary>
internal static class SpaVideoFormat
{
    public const uint Unknown = 0;
    public const uint BGRA = 12;
    public const uint BGRx = 8;
    public const uint RGBA = 11;
    public const uint RGBx = 7;
    public const uint NV12 = 23;
    public const uint I420 = 2;
    public const uint YUY2 = 4;
}
