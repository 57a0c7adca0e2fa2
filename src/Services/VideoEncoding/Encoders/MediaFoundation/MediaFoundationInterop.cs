/*
 * Declares the Media Foundation functions, GUID keys and COM interfaces needed to enumerate
 * video-encoder transforms, describe frames as media types and samples, and push them through a
 * transform. MFTEnumEx yields IMFActivate pointers, and ActivateObject on one gives an
 * IMFTransform. That transform's input and output types are IMFMediaType objects built with
 * MFCreateMediaType and keyed by the GUIDs here. Frames travel as IMFSample objects holding
 * IMFMediaBuffer memory or DXGI surface buffers, and encoded data comes back through
 * ProcessOutput's MFT_OUTPUT_DATA_BUFFER array. Every native function and COM method here returns
 * the raw HRESULT, so callers test each result for a negative value themselves.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace CyreMex.Avalonia.Services.VideoEncoding.Encoders.MediaFoundation;

// Media Foundation as declared in the Windows SDK (mfapi.h, mfobjects.h, mftransform.h, strmif.h).
// Built-in COM interop lays out each [ComImport] interface's vtable from its own declarations, after
// IUnknown: an interface deriving from IMFAttributes redeclares its methods first, in header order.
// Methods return the HRESULT ([PreserveSig]); slots after the last one used are left out.

[SupportedOSPlatform("windows")]
internal static class MFInterop
{
    /// <summary>
    /// Every P/Invoke in this class binds to this one library.
    /// </summary>
    private const string MfPlat = "mfplat.dll";

    /// <summary>
    /// Media Foundation has to be started in the process before the other functions in this file
    /// are used.
    /// </summary>
    [DllImport(MfPlat)] public static extern int MFStartup(uint version, uint flags);

    /// <summary>The category GUID is passed by value, as the header declares it.</summary>
    [DllImport(MfPlat)]
    public static extern int MFTEnumEx(Guid category, MFT_ENUM_FLAG flags, nint inputType, nint outputType, out nint activates, out uint count);

    /// <summary>
    /// Returns an empty media type; the caller fills it with SetGUID, SetUINT32 and SetUINT64 under
    /// the MF_MT keys below.
    /// </summary>
    [DllImport(MfPlat)] public static extern int MFCreateMediaType(out IMFMediaType mediaType);
    [DllImport(MfPlat)] public static extern int MFCreateSample(out IMFSample sample);
    /// <summary>
    /// The buffer holds maxLength bytes, but its current length starts at zero until
    /// SetCurrentLength is called.
    /// </summary>
    [DllImport(MfPlat)] public static extern int MFCreateMemoryBuffer(uint maxLength, out IMFMediaBuffer buffer);

    /// <summary>MFSetAttributeSize / MFSetAttributeRatio packing: the first value in the high 32 bits.</summary>
    public static ulong PackSize(uint width, uint height) => (ulong)width << 32 | height;
    /// <summary>
    /// Uses the same packing as PackSize. For example, 30 fps as 30/1 gives 0x0000001E00000001, and
    /// PackSize(1920, 1080) gives 0x0000078000000438.
    /// </summary>
    public static ulong PackRatio(uint numerator, uint denominator) => (ulong)numerator << 32 | denominator;

    /// <summary>
    /// These GUIDs are matched by value inside Media Foundation, so each must equal the SDK
    /// constant of the same name exactly.
    /// </summary>
    public static readonly Guid MFT_CATEGORY_VIDEO_ENCODER = new("f79eac7d-e545-4387-bdee-d647d7bde42a");
    public static readonly Guid MFMediaType_Video = new("73646976-0000-0010-8000-00aa00389b71");
    public static readonly Guid MFVideoFormat_H264 = new("34363248-0000-0010-8000-00aa00389b71");   // 'H264'
    public static readonly Guid MFVideoFormat_NV12 = new("3231564e-0000-0010-8000-00aa00389b71");   // 'NV12'
    public static readonly Guid MFVideoFormat_IYUV = new("56555949-0000-0010-8000-00aa00389b71");   // 'IYUV'
    public static readonly Guid MFVideoFormat_ARGB32 = new("00000015-0000-0010-8000-00aa00389b71"); // D3DFMT_A8R8G8B8
    /// <summary>
    /// These attribute keys are set on IMFMediaType objects with SetGUID for the types, SetUINT64
    /// with PackSize or PackRatio for the size and rate, and SetUINT32 for the rest.
    /// </summary>
    public static readonly Guid MF_MT_MAJOR_TYPE = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    public static readonly Guid MF_MT_SUBTYPE = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    public static readonly Guid MF_MT_FRAME_SIZE = new("1652c33d-d6b2-4012-b834-72030849a37d");
    public static readonly Guid MF_MT_FRAME_RATE = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    public static readonly Guid MF_MT_AVG_BITRATE = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    public static readonly Guid MF_MT_INTERLACE_MODE = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    public static readonly Guid MF_MT_MPEG2_PROFILE = new("ad76a80b-2d5c-4e0b-b375-64e520137036");
    /// <summary>
    /// This key is set through the transform's attributes rather than on a media type.
    /// </summary>
    public static readonly Guid MF_LOW_LATENCY = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");
    /// <summary>
    /// This is a sample attribute, read with GetUINT32 on an output sample, that marks a key frame.
    /// </summary>
    public static readonly Guid MFSampleExtension_CleanPoint = new("9cdf01d8-a0f0-43ba-b077-eaa06cbd728a");
    /// <summary>
    /// These keys go to ICodecAPI.SetValue, which takes them by ref together with a pointer to a
    /// VARIANT.
    /// </summary>
    public static readonly Guid CODECAPI_AVEncMPVGOPSize = new("95f31b26-95a4-41aa-9303-246a7fc6eef1");
    public static readonly Guid CODECAPI_AVEncVideoForceKeyFrame = new("398c1b98-8353-475a-9ef2-8f265d260345");
    /// <summary>
    /// An asynchronous transform is recognised by MF_TRANSFORM_ASYNC in its attributes. It has to
    /// be unlocked by setting MF_TRANSFORM_ASYNC_UNLOCK before it accepts calls.
    /// </summary>
    public static readonly Guid MF_TRANSFORM_ASYNC = new("f81a699a-649a-497d-8c73-29f8fed6ad7a");
    public static readonly Guid MF_TRANSFORM_ASYNC_UNLOCK = new("e5666d6b-3422-4eb6-a421-da7db1f8e207");

    /// <summary>
    /// The flags are combined for MFTEnumEx. For example, Hardware | SortAndFilter is 0x44, and
    /// SyncMFT | SortAndFilter is 0x41.
    /// </summary>
    [Flags]
    public enum MFT_ENUM_FLAG : uint
    {
        SyncMFT = 0x1,
        Hardware = 0x4,
        SortAndFilter = 0x40,
    }

    /// <summary>
    /// The two GUIDs lie back to back, 32 bytes in all, as in the header. MFTEnumEx takes this
    /// struct through its nint type parameters, so the caller passes the address of one.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MFT_REGISTER_TYPE_INFO
    {
        public Guid guidMajorType;
        public Guid guidSubtype;
    }
}

/// <summary>
/// The DXGI device manager carries a D3D11 device to a transform. The token from
/// MFCreateDXGIDeviceManager is what ResetDevice expects with that device.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class MFDXGIInterop
{
    [DllImport("mfplat.dll")]
    public static extern int MFCreateDXGIDeviceManager(out uint resetToken, out IMFDXGIDeviceManager deviceManager);

    /// <summary>surface is an ID3D11Texture2D*; bottomUpWhenLinear is a 4-byte BOOL.</summary>
    [DllImport("mfplat.dll")]
    public static extern int MFCreateDXGISurfaceBuffer(ref Guid riid, nint surface, uint subresourceIndex, bool bottomUpWhenLinear, out IMFMediaBuffer buffer);

    /// <summary>
    /// This key is read from a transform's attributes to see whether it accepts a D3D11 device.
    /// </summary>
    public static readonly Guid MF_SA_D3D11_AWARE = new("206b4fc8-fcf9-4c51-afe3-9764369e33a0");
    /// <summary>
    /// This IID is passed by ref as the riid of MFCreateDXGISurfaceBuffer, naming the interface of
    /// the surface pointer.
    /// </summary>
    public static readonly Guid IID_ID3D11Texture2D = new("6f15aaf2-d208-4e89-9ab4-489535d34f9c");
}

/// <summary>
/// These values must equal MFT_MESSAGE_TYPE in the header because ProcessMessage passes them
/// through unchanged. For SET_D3D_MANAGER, the param carries the device manager pointer.
/// </summary>
internal enum MFT_MESSAGE_TYPE
{
    COMMAND_DRAIN = 0x1,
    SET_D3D_MANAGER = 0x2,
    NOTIFY_BEGIN_STREAMING = 0x10000000,
    NOTIFY_END_STREAMING = 0x10000001,
    NOTIFY_END_OF_STREAM = 0x10000002,
    NOTIFY_START_OF_STREAM = 0x10000003,
}

/// <summary>The marshaller passes pSample in and wraps what the MFT leaves there on the way out.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct MFT_OUTPUT_DATA_BUFFER
{
    /// <summary>
    /// The field order and sizes follow the header struct, since ProcessOutput reads and writes an
    /// array of these.
    /// </summary>
    public uint dwStreamID;
    [MarshalAs(UnmanagedType.Interface)] public IMFSample? pSample;
    /// <summary>
    /// The transform reports per-buffer status here after ProcessOutput.
    /// </summary>
    public uint dwStatus;
    [MarshalAs(UnmanagedType.IUnknown)] public object? pEvents; // IMFCollection
}

/// <summary>
/// This interface declares the attribute slots in header order up to SetUINT32 and leaves the rest
/// out, so only these are callable through it.
/// </summary>
[ComImport, Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFAttributes
{
    /// <summary>
    /// The value is a PROPVARIANT pointer passed as nint, so the caller allocates and clears it.
    /// </summary>
    [PreserveSig] int GetItem(in Guid key, nint value);
    [PreserveSig] int GetItemType(in Guid key, out int type);
    [PreserveSig] int CompareItem(in Guid key, nint value, out int result);
    [PreserveSig] int Compare(IMFAttributes theirs, int matchType, out int result);
    [PreserveSig] int GetUINT32(in Guid key, out uint value);
    [PreserveSig] int GetUINT64(in Guid key, out ulong value);
    [PreserveSig] int GetDouble(in Guid key, out double value);
    [PreserveSig] int GetGUID(in Guid key, out Guid value);
    [PreserveSig] int GetStringLength(in Guid key, out uint length);
    [PreserveSig] int GetString(in Guid key, nint value, uint size, out uint length);
    [PreserveSig] int GetAllocatedString(in Guid key, [MarshalAs(UnmanagedType.LPWStr)] out string value, out uint length);
    [PreserveSig] int GetBlobSize(in Guid key, out uint size);
    [PreserveSig] int GetBlob(in Guid key, nint buffer, uint size, out uint blobSize);
    /// <summary>
    /// The transform allocates the blob, and the caller frees the returned pointer.
    /// </summary>
    [PreserveSig] int GetAllocatedBlob(in Guid key, out nint buffer, out uint size);
    [PreserveSig] int GetUnknown(in Guid key, in Guid riid, out nint value);
    [PreserveSig] int SetItem(in Guid key, nint value);
    [PreserveSig] int DeleteItem(in Guid key);
    [PreserveSig] int DeleteAllItems();
    [PreserveSig] int SetUINT32(in Guid key, uint value);
}

/// <summary>
/// This interface repeats the attribute methods in order up to SetGUID and declares none of
/// IMFMediaType's own slots. The setters the media-type code calls all fall inside that range.
/// </summary>
[ComImport, Guid("44ae0fa8-ea31-4109-8d2e-4cae4997c555"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFMediaType
{
    // IMFAttributes
    [PreserveSig] int GetItem(in Guid key, nint value);
    [PreserveSig] int GetItemType(in Guid key, out int type);
    [PreserveSig] int CompareItem(in Guid key, nint value, out int result);
    [PreserveSig] int Compare(IMFAttributes theirs, int matchType, out int result);
    [PreserveSig] int GetUINT32(in Guid key, out uint value);
    [PreserveSig] int GetUINT64(in Guid key, out ulong value);
    [PreserveSig] int GetDouble(in Guid key, out double value);
    [PreserveSig] int GetGUID(in Guid key, out Guid value);
    [PreserveSig] int GetStringLength(in Guid key, out uint length);
    [PreserveSig] int GetString(in Guid key, nint value, uint size, out uint length);
    [PreserveSig] int GetAllocatedString(in Guid key, [MarshalAs(UnmanagedType.LPWStr)] out string value, out uint length);
    [PreserveSig] int GetBlobSize(in Guid key, out uint size);
    [PreserveSig] int GetBlob(in Guid key, nint buffer, uint size, out uint blobSize);
    [PreserveSig] int GetAllocatedBlob(in Guid key, out nint buffer, out uint size);
    [PreserveSig] int GetUnknown(in Guid key, in Guid riid, out nint value);
    [PreserveSig] int SetItem(in Guid key, nint value);
    [PreserveSig] int DeleteItem(in Guid key);
    [PreserveSig] int DeleteAllItems();
    [PreserveSig] int SetUINT32(in Guid key, uint value);
    [PreserveSig] int SetUINT64(in Guid key, ulong value);
    [PreserveSig] int SetDouble(in Guid key, double value);
    [PreserveSig] int SetGUID(in Guid key, in Guid value);
}

/// <summary>
/// All 30 IMFAttributes methods come first, so IMFSample's own methods start at vtable slot 33,
/// counting the three IUnknown slots.
/// </summary>
[ComImport, Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFSample
{
    // IMFAttributes
    [PreserveSig] int GetItem(in Guid key, nint value);
    [PreserveSig] int GetItemType(in Guid key, out int type);
    [PreserveSig] int CompareItem(in Guid key, nint value, out int result);
    [PreserveSig] int Compare(IMFAttributes theirs, int matchType, out int result);
    [PreserveSig] int GetUINT32(in Guid key, out uint value);
    [PreserveSig] int GetUINT64(in Guid key, out ulong value);
    [PreserveSig] int GetDouble(in Guid key, out double value);
    [PreserveSig] int GetGUID(in Guid key, out Guid value);
    [PreserveSig] int GetStringLength(in Guid key, out uint length);
    [PreserveSig] int GetString(in Guid key, nint value, uint size, out uint length);
    [PreserveSig] int GetAllocatedString(in Guid key, [MarshalAs(UnmanagedType.LPWStr)] out string value, out uint length);
    [PreserveSig] int GetBlobSize(in Guid key, out uint size);
    [PreserveSig] int GetBlob(in Guid key, nint buffer, uint size, out uint blobSize);
    [PreserveSig] int GetAllocatedBlob(in Guid key, out nint buffer, out uint size);
    [PreserveSig] int GetUnknown(in Guid key, in Guid riid, out nint value);
    [PreserveSig] int SetItem(in Guid key, nint value);
    [PreserveSig] int DeleteItem(in Guid key);
    [PreserveSig] int DeleteAllItems();
    [PreserveSig] int SetUINT32(in Guid key, uint value);
    [PreserveSig] int SetUINT64(in Guid key, ulong value);
    [PreserveSig] int SetDouble(in Guid key, double value);
    [PreserveSig] int SetGUID(in Guid key, in Guid value);
    [PreserveSig] int SetString(in Guid key, [MarshalAs(UnmanagedType.LPWStr)] string value);
    [PreserveSig] int SetBlob(in Guid key, nint buffer, uint size);
    [PreserveSig] int SetUnknown(in Guid key, [MarshalAs(UnmanagedType.IUnknown)] object? value);
    [PreserveSig] int LockStore();
    [PreserveSig] int UnlockStore();
    [PreserveSig] int GetCount(out uint count);
    [PreserveSig] int GetItemByIndex(uint index, out Guid key, nint value);
    [PreserveSig] int CopyAllItems(IMFAttributes destination);
    // IMFSample
    [PreserveSig] int GetSampleFlags(out uint flags);
    [PreserveSig] int SetSampleFlags(uint flags);
    [PreserveSig] int GetSampleTime(out long hnsTime);
    /// <summary>
    /// Times are in 100-nanosecond units. At 30 fps, frame 60 has the time 60 × 10,000,000 / 30 =
    /// 20,000,000.
    /// </summary>
    [PreserveSig] int SetSampleTime(long hnsTime);
    [PreserveSig] int GetSampleDuration(out long hnsDuration);
    /// <summary>
    /// One frame at 30 fps lasts 10,000,000 / 30 = 333,333 units, after truncation.
    /// </summary>
    [PreserveSig] int SetSampleDuration(long hnsDuration);
    [PreserveSig] int GetBufferCount(out uint count);
    [PreserveSig] int GetBufferByIndex(uint index, out IMFMediaBuffer buffer);
    /// <summary>
    /// This merges several buffers into one, so output with more than one buffer can be read in a
    /// single Lock.
    /// </summary>
    [PreserveSig] int ConvertToContiguousBuffer(out IMFMediaBuffer buffer);
    [PreserveSig] int AddBuffer(IMFMediaBuffer buffer);
}

/// <summary>
/// The four slots follow the header order, directly after IUnknown.
/// </summary>
[ComImport, Guid("045fa593-8799-42b8-bc8d-8968c6453507"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFMediaBuffer
{
    /// <summary>
    /// The pointer is valid only until the matching Unlock, and each Lock needs one.
    /// </summary>
    [PreserveSig] int Lock(out nint buffer, out uint maxLength, out uint currentLength);
    [PreserveSig] int Unlock();
    [PreserveSig] int GetCurrentLength(out uint length);
    /// <summary>
    /// This is called after writing into a buffer, so the transform reads only the bytes actually
    /// filled.
    /// </summary>
    [PreserveSig] int SetCurrentLength(uint length);
}

/// <summary>
/// The full attribute list precedes ActivateObject, which is the first of IMFActivate's own slots
/// and the only one declared.
/// </summary>
[ComImport, Guid("7fee9e9a-4a89-47a6-899c-b6a53a70fb67"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFActivate
{
    // IMFAttributes
    [PreserveSig] int GetItem(in Guid key, nint value);
    [PreserveSig] int GetItemType(in Guid key, out int type);
    [PreserveSig] int CompareItem(in Guid key, nint value, out int result);
    [PreserveSig] int Compare(IMFAttributes theirs, int matchType, out int result);
    [PreserveSig] int GetUINT32(in Guid key, out uint value);
    [PreserveSig] int GetUINT64(in Guid key, out ulong value);
    [PreserveSig] int GetDouble(in Guid key, out double value);
    [PreserveSig] int GetGUID(in Guid key, out Guid value);
    [PreserveSig] int GetStringLength(in Guid key, out uint length);
    [PreserveSig] int GetString(in Guid key, nint value, uint size, out uint length);
    [PreserveSig] int GetAllocatedString(in Guid key, [MarshalAs(UnmanagedType.LPWStr)] out string value, out uint length);
    [PreserveSig] int GetBlobSize(in Guid key, out uint size);
    [PreserveSig] int GetBlob(in Guid key, nint buffer, uint size, out uint blobSize);
    [PreserveSig] int GetAllocatedBlob(in Guid key, out nint buffer, out uint size);
    [PreserveSig] int GetUnknown(in Guid key, in Guid riid, out nint value);
    [PreserveSig] int SetItem(in Guid key, nint value);
    [PreserveSig] int DeleteItem(in Guid key);
    [PreserveSig] int DeleteAllItems();
    [PreserveSig] int SetUINT32(in Guid key, uint value);
    [PreserveSig] int SetUINT64(in Guid key, ulong value);
    [PreserveSig] int SetDouble(in Guid key, double value);
    [PreserveSig] int SetGUID(in Guid key, in Guid value);
    [PreserveSig] int SetString(in Guid key, [MarshalAs(UnmanagedType.LPWStr)] string value);
    [PreserveSig] int SetBlob(in Guid key, nint buffer, uint size);
    [PreserveSig] int SetUnknown(in Guid key, [MarshalAs(UnmanagedType.IUnknown)] object? value);
    [PreserveSig] int LockStore();
    [PreserveSig] int UnlockStore();
    [PreserveSig] int GetCount(out uint count);
    [PreserveSig] int GetItemByIndex(uint index, out Guid key, nint value);
    [PreserveSig] int CopyAllItems(IMFAttributes destination);
    // IMFActivate
    [PreserveSig] int ActivateObject(in Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);
}

/// <summary>
/// This interface derives from IUnknown directly, so its methods follow IUnknown with no attribute
/// block.
/// </summary>
[ComImport, Guid("bf94c121-5b05-4e6f-8000-ba598961414d"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFTransform
{
    [PreserveSig] int GetStreamLimits(out uint inputMinimum, out uint inputMaximum, out uint outputMinimum, out uint outputMaximum);
    [PreserveSig] int GetStreamCount(out uint inputStreams, out uint outputStreams);
    [PreserveSig] int GetStreamIDs(uint inputIdArraySize, nint inputIds, uint outputIdArraySize, nint outputIds);
    [PreserveSig] int GetInputStreamInfo(uint streamId, nint info);
    [PreserveSig] int GetOutputStreamInfo(uint streamId, out MFT_OUTPUT_STREAM_INFO info);
    [PreserveSig] int GetAttributes(out IMFAttributes attributes);
    [PreserveSig] int GetInputStreamAttributes(uint streamId, out IMFAttributes attributes);
    [PreserveSig] int GetOutputStreamAttributes(uint streamId, out IMFAttributes attributes);
    [PreserveSig] int DeleteInputStream(uint streamId);
    [PreserveSig] int AddInputStreams(uint streams, nint streamIds);
    [PreserveSig] int GetInputAvailableType(uint streamId, uint typeIndex, out IMFMediaType type);
    [PreserveSig] int GetOutputAvailableType(uint streamId, uint typeIndex, out IMFMediaType type);
    /// <summary>
    /// These take a nullable type, and passing null clears the stream's type.
    /// </summary>
    [PreserveSig] int SetInputType(uint streamId, IMFMediaType? type, uint flags);
    [PreserveSig] int SetOutputType(uint streamId, IMFMediaType? type, uint flags);
    [PreserveSig] int GetInputCurrentType(uint streamId, out IMFMediaType type);
    [PreserveSig] int GetOutputCurrentType(uint streamId, out IMFMediaType type);
    [PreserveSig] int GetInputStatus(uint streamId, out uint flags);
    [PreserveSig] int GetOutputStatus(out uint flags);
    [PreserveSig] int SetOutputBounds(long lowerBound, long upperBound);
    [PreserveSig] int ProcessEvent(uint streamId, nint mediaEvent);
    /// <summary>
    /// The param is an nint, so each message's argument, such as a device manager pointer, is
    /// passed as a raw address.
    /// </summary>
    [PreserveSig] int ProcessMessage(MFT_MESSAGE_TYPE message, nint param);
    [PreserveSig] int ProcessInput(uint streamId, IMFSample sample, uint flags);
    /// <summary>
    /// The array is marshalled [In, Out], so a sample the transform places in pSample comes back to
    /// the caller. The status output holds flags for the call as a whole.
    /// </summary>
    [PreserveSig] int ProcessOutput(uint flags, uint outputBufferCount, [In, Out] MFT_OUTPUT_DATA_BUFFER[] outputSamples, out uint status);
}

/// <summary>An asynchronous MFT's out-of-band events (mfobjects.h); flags 1 is MF_EVENT_FLAG_NO_WAIT.</summary>
[ComImport, Guid("2cd0bd52-bcd5-4b89-b62c-eadc0c031e7d"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFMediaEventGenerator
{
    /// <summary>
    /// A call with flags 0 blocks until an event arrives, while flags 1 returns at once when none
    /// is queued.
    /// </summary>
    [PreserveSig] int GetEvent(uint flags, out IMFMediaEvent mediaEvent);
}

/// <summary>
/// The attribute block comes first, as in IMFSample, so GetType lands on the first IMFMediaEvent
/// slot.
/// </summary>
[ComImport, Guid("df598932-f10c-4e39-bba2-c308f101daa3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFMediaEvent
{
    // IMFAttributes
    [PreserveSig] int GetItem(in Guid key, nint value);
    [PreserveSig] int GetItemType(in Guid key, out int type);
    [PreserveSig] int CompareItem(in Guid key, nint value, out int result);
    [PreserveSig] int Compare(IMFAttributes theirs, int matchType, out int result);
    [PreserveSig] int GetUINT32(in Guid key, out uint value);
    [PreserveSig] int GetUINT64(in Guid key, out ulong value);
    [PreserveSig] int GetDouble(in Guid key, out double value);
    [PreserveSig] int GetGUID(in Guid key, out Guid value);
    [PreserveSig] int GetStringLength(in Guid key, out uint length);
    [PreserveSig] int GetString(in Guid key, nint value, uint size, out uint length);
    [PreserveSig] int GetAllocatedString(in Guid key, [MarshalAs(UnmanagedType.LPWStr)] out string value, out uint length);
    [PreserveSig] int GetBlobSize(in Guid key, out uint size);
    [PreserveSig] int GetBlob(in Guid key, nint buffer, uint size, out uint blobSize);
    [PreserveSig] int GetAllocatedBlob(in Guid key, out nint buffer, out uint size);
    [PreserveSig] int GetUnknown(in Guid key, in Guid riid, out nint value);
    [PreserveSig] int SetItem(in Guid key, nint value);
    [PreserveSig] int DeleteItem(in Guid key);
    [PreserveSig] int DeleteAllItems();
    [PreserveSig] int SetUINT32(in Guid key, uint value);
    [PreserveSig] int SetUINT64(in Guid key, ulong value);
    [PreserveSig] int SetDouble(in Guid key, double value);
    [PreserveSig] int SetGUID(in Guid key, in Guid value);
    [PreserveSig] int SetString(in Guid key, [MarshalAs(UnmanagedType.LPWStr)] string value);
    [PreserveSig] int SetBlob(in Guid key, nint buffer, uint size);
    [PreserveSig] int SetUnknown(in Guid key, [MarshalAs(UnmanagedType.IUnknown)] object? value);
    [PreserveSig] int LockStore();
    [PreserveSig] int UnlockStore();
    [PreserveSig] int GetCount(out uint count);
    [PreserveSig] int GetItemByIndex(uint index, out Guid key, nint value);
    [PreserveSig] int CopyAllItems(IMFAttributes destination);
    // IMFMediaEvent
    [PreserveSig] int GetType(out uint type);
}

/// <summary>
/// The slots are declared in header order through ResetDevice, and the later ones are left out.
/// </summary>
[ComImport, Guid("eb533d5d-2db6-40f8-97a9-494692014f07"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFDXGIDeviceManager
{
    [PreserveSig] int CloseDeviceHandle(nint device);
    [PreserveSig] int GetVideoService(nint device, in Guid riid, out nint service);
    /// <summary>
    /// block is a 4-byte BOOL; nonzero waits for the device lock.
    /// </summary>
    [PreserveSig] int LockDevice(nint device, in Guid riid, out nint unknownDevice, int block);
    [PreserveSig] int OpenDeviceHandle(out nint device);
    /// <summary>
    /// The device passed here is the D3D11 device, together with the reset token from
    /// MFCreateDXGIDeviceManager.
    /// </summary>
    [PreserveSig] int ResetDevice([MarshalAs(UnmanagedType.IUnknown)] object device, uint resetToken);
}

/// <summary>
/// The methods are in header order through SetValue, which is the only setter declared.
/// </summary>
[ComImport, Guid("901db4c7-31ce-41a2-85dc-8fa0bf41b8da"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface ICodecAPI
{
    /// <summary>
    /// A return of 0 (S_OK) means the codec supports the property named by api.
    /// </summary>
    [PreserveSig] int IsSupported(in Guid api);
    [PreserveSig] int IsModifiable(in Guid api);
    [PreserveSig] int GetParameterRange(in Guid api, nint valueMin, nint valueMax, nint steppingDelta);
    [PreserveSig] int GetParameterValues(in Guid api, out nint values, out uint valuesCount);
    [PreserveSig] int GetDefaultValue(in Guid api, nint value);
    [PreserveSig] int GetValue(in Guid api, nint value);
    /// <summary>value points to a VARIANT.</summary>
    [PreserveSig] int SetValue(ref Guid api, nint value);
}
