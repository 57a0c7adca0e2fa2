using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using static CyreMex.Avalonia.Services.Linux.PipeWireInterop;

namespace CyreMex.Avalonia.Services.Linux;

/// <summary>
/// Receives the portal's video stream on a PipeWire thread loop: connects to the remote fd the
/// portal opened, offers BGRx/BGRA as a linear DMA-BUF or in memory, and raises every frame as an
/// event on the loop's thread.
/// </summary>
public sealed unsafe class PipeWireStreamConsumer : IDisposable
{
    // SPA pod types (spa/utils/type.h)
    private const uint TypeId = 3;
    private const uint TypeInt = 4;
    private const uint TypeLong = 5;
    private const uint TypeRectangle = 10;
    private const uint TypeFraction = 11;
    private const uint TypeObject = 15;
    private const uint TypeChoice = 19;

    // Object types (spa/utils/type.h), params and keys (spa/param/param.h, buffers.h)
    private const uint ObjectFormat = 0x40003;
    private const uint ObjectParamBuffers = 0x40004;
    private const uint ParamEnumFormat = 3;
    private const uint ParamFormat = 4;
    private const uint ParamBuffers = 5;
    private const uint BuffersDataType = 6;

    // Choice types and prop flags (spa/pod/pod.h)
    private const uint ChoiceRange = 1;
    private const uint ChoiceEnum = 3;
    private const uint PropFlagMandatory = 1 << 3;

    // Chunk flags (spa/buffer/buffer.h) and sizeof(struct spa_hook)
    private const int ChunkFlagCorrupted = 1;
    private const int SpaHookSize = 48;

    // mmap protection and flags (sys/mman.h)
    private const int ProtRead = 1;
    private const int MapShared = 1;

    private readonly ILogger _logger;
    // Kept in fields: PipeWire calls them through the function pointers handed over in Start.
    private readonly PwStreamStateChangedCallback _onStateChanged;
    private readonly PwStreamParamChangedCallback _onParamChanged;
    private readonly PwStreamProcessCallback _onProcess;

    // PipeWire objects, and the native events struct and hook the stream keeps pointers to
    private IntPtr _loop;
    private IntPtr _context;
    private IntPtr _core;
    private IntPtr _stream;
    private IntPtr _events;
    private IntPtr _hook;

    // Negotiated frame size
    private int _width;
    private int _height;

    public event EventHandler<PipeWireFrameEventArgs>? FrameReceived;
    public event EventHandler<PipeWireDmaBufFrameEventArgs>? DmaBufFrameReceived;
    public event EventHandler<PipeWireStreamStateEventArgs>? StateChanged;

    public PipeWireStreamConsumer(ILogger logger)
    {
        _logger = logger;
        _onStateChanged = OnStateChanged;
        _onParamChanged = OnParamChanged;
        _onProcess = OnProcess;
    }

    /// <summary>Connects to the remote on <paramref name="pipeWireFd"/>, which PipeWire takes over, and to the node.</summary>
    public void Start(int pipeWireFd, uint nodeId)
    {
        pw_init(IntPtr.Zero, IntPtr.Zero);
        _loop = pw_thread_loop_new("cyremex-capture", IntPtr.Zero);
        _context = pw_context_new(pw_thread_loop_get_loop(_loop), IntPtr.Zero, IntPtr.Zero);
        if (_context == IntPtr.Zero || pw_thread_loop_start(_loop) < 0)
            throw new InvalidOperationException("PipeWire thread loop did not start");

        pw_thread_loop_lock(_loop);
        try
        {
            _core = pw_context_connect_fd(_context, pipeWireFd, IntPtr.Zero, IntPtr.Zero);
            if (_core == IntPtr.Zero)
                throw new InvalidOperationException("Could not connect to the portal's PipeWire remote");

            _stream = pw_stream_new(_core, "cyremex-capture",
                pw_properties_new_string("media.type=Video media.category=Capture media.role=Screen"));
            _events = (IntPtr)NativeMemory.AllocZeroed((nuint)sizeof(PwStreamEvents));
            *(PwStreamEvents*)_events = new PwStreamEvents
            {
                Version = PW_VERSION_STREAM_EVENTS,
                StateChanged = Marshal.GetFunctionPointerForDelegate(_onStateChanged),
                ParamChanged = Marshal.GetFunctionPointerForDelegate(_onParamChanged),
                Process = Marshal.GetFunctionPointerForDelegate(_onProcess),
            };
            _hook = (IntPtr)NativeMemory.AllocZeroed(SpaHookSize);
            pw_stream_add_listener(_stream, _hook, _events, IntPtr.Zero);

            // DMA-BUF is offered first, so the GPU path gets it wherever the compositor has it
            // (PipeWire keeps this order); OnProcess also maps it into memory frames.
            var flags = PwStreamFlags.Autoconnect | PwStreamFlags.MapBuffers | PwStreamFlags.DontReconnect;
            var result = WithPods((pods, n) => pw_stream_connect(_stream, PwDirection.Input, nodeId, flags, pods, n),
                EnumFormat(dmaBuf: true), EnumFormat(dmaBuf: false));
            if (result < 0)
                throw new InvalidOperationException($"pw_stream_connect failed ({result})");
        }
        finally
        {
            pw_thread_loop_unlock(_loop);
        }
    }

    private void OnStateChanged(IntPtr userData, int oldState, int newState, IntPtr error)
    {
        var message = Marshal.PtrToStringUTF8(error);
        _logger.LogDebug("PipeWire stream state {Old} -> {New} {Error}", oldState, newState, message);
        StateChanged?.Invoke(this, new PipeWireStreamStateEventArgs { State = newState, Error = message });
    }

    private void OnParamChanged(IntPtr userData, uint id, IntPtr param)
    {
        if (id != ParamFormat || param == IntPtr.Zero) return;

        var (format, width, height, dmaBuf) = ParseFormat(new ReadOnlySpan<byte>((void*)param, 8 + *(int*)param));
        _width = width;
        _height = height;
        _logger.LogInformation("PipeWire format {Format} {Width}x{Height} in {Memory}", format, width, height, dmaBuf ? "DMA-BUF" : "memory");

        // A format with a modifier is a DMA-BUF agreement; without one the buffers are mappable memory.
        var dataTypes = dmaBuf ? 1u << (int)SpaDataType.DmaBuf : 1u << (int)SpaDataType.MemPtr | 1u << (int)SpaDataType.MemFd;
        WithPods((pods, n) => pw_stream_update_params(_stream, pods, n), Buffers(dataTypes));
    }

    private void OnProcess(IntPtr userData)
    {
        var pwBuffer = pw_stream_dequeue_buffer(_stream);
        if (pwBuffer == IntPtr.Zero) return;

        try
        {
            var buffer = (SpaBuffer*)((PwBuffer*)pwBuffer)->Buffer;
            if (buffer->NDatas == 0) return;

            var data = (SpaData*)buffer->Datas;
            var chunk = (SpaChunk*)data->Chunk;
            if ((chunk->Flags & ChunkFlagCorrupted) != 0 || _width <= 0 || _height <= 0) return;

            var stride = chunk->Stride > 0 ? chunk->Stride : _width * 4;

            if (data->Type == SpaDataType.DmaBuf && DmaBufFrameReceived is { } dmaBufHandler)
            {
                // GpuCaptureFrame.Release closes the fd it gets, so it gets a duplicate; PipeWire keeps its own.
                var fd = dup((int)data->Fd);
                if (fd >= 0)
                {
                    dmaBufHandler(this, new PipeWireDmaBufFrameEventArgs
                    {
                        DmaBufFd = fd,
                        Width = _width,
                        Height = _height,
                        Stride = stride,
                        MapOffset = data->MapOffset,
                        ChunkOffset = chunk->Offset,
                    });
                }
            }

            // A DMA-BUF goes on as a memory frame too, after the GPU frame, so the preview and the
            // CPU path get every frame whichever buffer type was agreed.
            var size = stride * _height;
            var offset = data->MaxSize == 0 ? 0 : chunk->Offset % data->MaxSize;
            if (FrameReceived is not { } handler || chunk->Size == 0 || offset + size > data->MaxSize) return;

            var pixels = CopyPixels(data, offset, size);
            if (pixels == null) return;

            handler(this, new PipeWireFrameEventArgs
            {
                Data = pixels,
                Width = _width,
                Height = _height,
                Stride = stride,
                PixelFormat = CapturePixelFormat.BGRA,
                IsPooled = true,
            });
        }
        catch (Exception ex)
        {
            // An exception must not unwind into PipeWire's thread.
            _logger.LogError(ex, "PipeWire frame handling failed");
        }
        finally
        {
            pw_stream_queue_buffer(_stream, pwBuffer);
        }
    }

    /// <summary>
    /// Copies <paramref name="size"/> bytes at <paramref name="offset"/> out of the buffer into an
    /// array rented from <see cref="BufferPool"/>; null when the buffer has no memory to read.
    /// PipeWire maps only memory buffers, so a DMA-BUF (linear, the only modifier offered) is
    /// mapped here for the copy.
    /// </summary>
    internal static byte[]? CopyPixels(SpaData* data, uint offset, int size)
    {
        var dmaBuf = data->Type == SpaDataType.DmaBuf;
        var mapLength = (nuint)data->MapOffset + data->MaxSize;
        var mapping = dmaBuf ? mmap(IntPtr.Zero, mapLength, ProtRead, MapShared, (int)data->Fd, 0) : IntPtr.Zero;
        var memory = dmaBuf ? mapping + (nint)data->MapOffset : data->Data;
        // mmap gives MAP_FAILED (-1) on failure.
        if (memory == IntPtr.Zero || mapping == -1) return null;

        var pixels = BufferPool.Rent(size);
        new ReadOnlySpan<byte>((byte*)memory + offset, size).CopyTo(pixels);
        if (dmaBuf)
            munmap(mapping, mapLength);
        return pixels;
    }

    /// <summary>
    /// An SPA_PARAM_EnumFormat object: raw video, BGRx or BGRA, any size and rate; with
    /// <paramref name="dmaBuf"/> it requires the linear DRM modifier (0), the only layout the
    /// DMA-BUF encoder imports.
    /// </summary>
    internal static byte[] EnumFormat(bool dmaBuf) => Object(ObjectFormat, ParamEnumFormat,
        Prop(SpaFormatKey.MediaType, Pod(TypeId, SpaMediaType.Video)),
        Prop(SpaFormatKey.MediaSubtype, Pod(TypeId, SpaMediaSubtype.Raw)),
        Prop(SpaFormatKey.VideoFormat, Choice(ChoiceEnum, TypeId, 4, SpaVideoFormat.BGRx, SpaVideoFormat.BGRx, SpaVideoFormat.BGRA)),
        dmaBuf ? Prop(SpaFormatKey.VideoModifier, Pod(TypeLong, 0, 0), PropFlagMandatory) : [],
        Prop(SpaFormatKey.VideoSize, Choice(ChoiceRange, TypeRectangle, 8, 1920, 1080, 1, 1, 8192, 8192)),
        Prop(SpaFormatKey.VideoFramerate, Choice(ChoiceRange, TypeFraction, 8, 30, 1, 0, 1, 240, 1)));

    /// <summary>An SPA_PARAM_Buffers object that names the memory types (a mask of SpaDataType bits) this side takes.</summary>
    internal static byte[] Buffers(uint dataTypes) =>
        Object(ObjectParamBuffers, ParamBuffers, Prop(BuffersDataType, Pod(TypeInt, dataTypes)));

    /// <summary>
    /// Reads format, size and whether a modifier (DMA-BUF) was agreed from a negotiated
    /// SPA_PARAM_Format object; fixated values may still sit in a Choice of type None.
    /// </summary>
    internal static (uint Format, int Width, int Height, bool DmaBuf) ParseFormat(ReadOnlySpan<byte> pod)
    {
        uint format = 0;
        int width = 0;
        int height = 0;
        var dmaBuf = false;
        // Object: header (size, type), object type, id; then props: key, flags, value pod (size, type, body).
        for (int at = 16, end = 8 + U32(pod, 0); at + 16 <= end; at += 16 + (U32(pod, at + 8) + 7 & ~7))
        {
            // A Choice value's body starts with its choice type, flags and child pod header (size, type).
            var value = U32(pod, at + 12) == TypeChoice ? at + 32 : at + 16;
            switch ((uint)U32(pod, at))
            {
                case SpaFormatKey.VideoFormat:
                    format = (uint)U32(pod, value);
                    break;
                case SpaFormatKey.VideoSize:
                    width = U32(pod, value);
                    height = U32(pod, value + 4);
                    break;
                case SpaFormatKey.VideoModifier:
                    dmaBuf = true;
                    break;
            }
        }
        return (format, width, height, dmaBuf);
    }

    private static int U32(ReadOnlySpan<byte> pod, int at) => MemoryMarshal.Read<int>(pod[at..]);

    // Pods as 32-bit words: header (body size, type), body, padded to 8 bytes.
    private static uint[] Pod(uint type, params uint[] body) => [(uint)body.Length * 4, type, .. body, .. new uint[body.Length % 2]];

    private static uint[] Choice(uint choice, uint type, uint size, params uint[] values) => Pod(TypeChoice, [choice, 0, size, type, .. values]);

    private static uint[] Prop(uint key, uint[] value, uint flags = 0) => [key, flags, .. value];

    private static byte[] Object(uint type, uint id, params uint[][] props) =>
        MemoryMarshal.AsBytes(Pod(TypeObject, [type, id, .. props.SelectMany(p => p)]).AsSpan()).ToArray();

    /// <summary>Calls <paramref name="call"/> with a const struct spa_pod ** over <paramref name="pods"/>.</summary>
    private static int WithPods(Func<IntPtr, uint, int> call, params byte[][] pods)
    {
        var all = pods.SelectMany(p => p).ToArray();
        var pointers = new IntPtr[pods.Length];
        fixed (byte* start = all)
        fixed (IntPtr* array = pointers)
        {
            for (int i = 0, at = 0; i < pods.Length; at += pods[i++].Length)
                pointers[i] = (IntPtr)(start + at);
            return call((IntPtr)array, (uint)pods.Length);
        }
    }

    [DllImport("libc")]
    private static extern int dup(int fd);

    [DllImport("libc")]
    private static extern IntPtr mmap(IntPtr addr, nuint length, int prot, int flags, int fd, nint offset);

    [DllImport("libc")]
    private static extern int munmap(IntPtr addr, nuint length);

    public void Dispose()
    {
        // Stopping the loop first means no callback runs while the stream and core are torn down.
        if (_loop != IntPtr.Zero)
            pw_thread_loop_stop(_loop);
        if (_stream != IntPtr.Zero)
        {
            pw_stream_disconnect(_stream);
            pw_stream_destroy(_stream);
        }
        if (_core != IntPtr.Zero)
            pw_core_disconnect(_core);
        if (_context != IntPtr.Zero)
            pw_context_destroy(_context);
        if (_loop != IntPtr.Zero)
            pw_thread_loop_destroy(_loop);
        NativeMemory.Free((void*)_events);
        NativeMemory.Free((void*)_hook);
        _loop = IntPtr.Zero;
        _context = IntPtr.Zero;
        _core = IntPtr.Zero;
        _stream = IntPtr.Zero;
        _events = IntPtr.Zero;
        _hook = IntPtr.Zero;
    }
}

/// <summary>A frame copied out of a memory buffer; Data is rented from <see cref="BufferPool"/>.</summary>
public class PipeWireFrameEventArgs : EventArgs
{
    public byte[] Data { get; init; } = [];
    public int Width { get; init; }
    public int Height { get; init; }
    public int Stride { get; init; }
    public CapturePixelFormat PixelFormat { get; init; }
    public bool IsPooled { get; init; }
}

/// <summary>A DMA-BUF frame; DmaBufFd is a duplicate the receiver closes.</summary>
public class PipeWireDmaBufFrameEventArgs : EventArgs
{
    public int DmaBufFd { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public int Stride { get; init; }
    public uint MapOffset { get; init; }
    public uint ChunkOffset { get; init; }
}

/// <summary>A pw_stream_state (-1 error … 3 streaming) and the error text PipeWire gave with it.</summary>
public class PipeWireStreamStateEventArgs : EventArgs
{
    public int State { get; init; }
    public string? Error { get; init; }
}
