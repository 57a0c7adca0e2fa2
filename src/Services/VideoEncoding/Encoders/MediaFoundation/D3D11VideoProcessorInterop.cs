/*
 * Holds the interface IDs, vtable slot indices, sequential structs and stdcall delegate types
 * needed to call D3D11 video processor methods through raw COM pointers. A slot number is an index
 * into an interface's vtable. The function pointer found there can be turned into the matching
 * delegate with Marshal.GetDelegateForFunctionPointer. Each delegate takes the interface pointer
 * itself as its first argument, as COM methods do. Field order and sizes in the structs must match
 * the native layouts, because they are passed by ref straight to native code.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace CyreMex.Avalonia.Services.VideoEncoding.Encoders.MediaFoundation;

/// <summary>
/// Raw COM vtable interop for D3D11 Video Processor APIs.
/// Slot indices for ID3D11VideoDevice/ID3D11VideoContext methods.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class D3D11VideoProcessorInterop
{
    // ==================== Interface GUIDs ====================
    public static readonly Guid IID_ID3D11VideoDevice = new("10EC4D5B-975A-4689-B9E4-D0AAC30FE333");
    /// <summary>
    /// This is passed to QueryInterface to get the video context interface, and the IID above does
    /// the same for the video device.
    /// </summary>
    public static readonly Guid IID_ID3D11VideoContext = new("61F21C45-3C0E-4a74-9CEA-67100D9AD5E4");

    // ==================== ID3D11VideoDevice vtable slots ====================
    public const int Slot_CreateVideoProcessor          = 4;
    /// <summary>
    /// Slots count from the start of the vtable, including the three IUnknown methods. A value off
    /// by one calls a different method with the wrong signature.
    /// </summary>
    public const int Slot_CreateVideoProcessorInputView = 8;
    public const int Slot_CreateVideoProcessorOutputView= 9;
    public const int Slot_CreateVideoProcessorEnumerator = 10;
    public const int Slot_GetVideoProcessorFilterRange   = 12;

    // ==================== ID3D11VideoContext vtable slots ====================
    public const int Slot_VideoProcessorSetStreamFrameFormat = 27;
    /// <summary>
    /// The stream setters take a processor and a stream index, so each one affects only one input
    /// stream of one processor.
    /// </summary>
    public const int Slot_VideoProcessorSetStreamFilter                        = 38;
    /// <summary>
    /// Blt does the actual processing, from the enabled input streams into one output view.
    /// </summary>
    public const int Slot_VideoProcessorBlt                                = 53;

    // ==================== Structs ====================

    [StructLayout(LayoutKind.Sequential)]
    public struct DXGI_RATIONAL
    {
        /// <summary>
        /// A rate is held as a fraction, for example 30000/1001, which is about 29.97 fps.
        /// </summary>
        public uint Numerator;
        public uint Denominator;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct D3D11_VIDEO_PROCESSOR_FILTER_RANGE
    {
        /// <summary>
        /// Minimum and Maximum bound the integer level passed to SetStreamFilter. Multiplier scales
        /// a level to the real value, so level 50 with a multiplier of 0.01 gives 0.5.
        /// </summary>
        public int Minimum;
        public int Maximum;
        public int Default;
        public float Multiplier;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct D3D11_VIDEO_PROCESSOR_CONTENT_DESC
    {
        public uint InputFrameFormat;
        public DXGI_RATIONAL InputFrameRate;
        /// <summary>
        /// The input and output sizes are separate, so the processor can scale between them.
        /// </summary>
        public uint InputWidth;
        public uint InputHeight;
        public DXGI_RATIONAL OutputFrameRate;
        public uint OutputWidth;
        public uint OutputHeight;
        public uint Usage;
    }

    /// <summary>
    /// Filter types for SetStreamFilter / GetFilterRange.
    /// </summary>
    public enum D3D11_VIDEO_PROCESSOR_FILTER : int
    {
        /// <summary>
        /// These values go straight to native code, so they must equal the native enum's numbers.
        /// </summary>
        Brightness = 0,
        Contrast = 1,
        Hue = 2,
        Saturation = 3,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct D3D11_VIDEO_PROCESSOR_INPUT_VIEW_DESC
    {
        /// <summary>
        /// MipSlice and ArraySlice pick which subresource of the input texture the view exposes.
        /// </summary>
        public uint FourCC;
        public uint ViewDimension;
        public uint MipSlice;
        public uint ArraySlice;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct D3D11_VIDEO_PROCESSOR_OUTPUT_VIEW_DESC
    {
        public uint ViewDimension;
        public uint MipSlice;
        public uint FirstArraySlice;
        public uint ArraySize;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct D3D11_VIDEO_PROCESSOR_STREAM
    {
        /// <summary>
        /// Enable is an int because native BOOL is four bytes wide. Any nonzero value includes the
        /// stream in Blt.
        /// </summary>
        public int Enable;
        public uint OutputIndex;
        public uint InputFrameOrField;
        /// <summary>
        /// When the past and future counts are zero, the matching surface-array pointers can be
        /// zero.
        /// </summary>
        public uint PastFrames;
        public uint FutureFrames;
        /// <summary>
        /// Because of the pointer-sized fields, the struct's size differs between 32-bit and 64-bit
        /// processes.
        /// </summary>
        public IntPtr ppPastSurfaces;
        public IntPtr pInputSurface;
        public IntPtr ppFutureSurfaces;
        public IntPtr ppPastSurfacesRight;
        public IntPtr pInputSurfaceRight;
        public IntPtr ppFutureSurfacesRight;
    }

    // ==================== Delegates ====================

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate int CreateVideoProcessorEnumeratorDelegate(
        nint self,
        ref D3D11_VIDEO_PROCESSOR_CONTENT_DESC pDesc,
        out nint ppEnum);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate int GetVideoProcessorFilterRangeDelegate(
        nint self,
        D3D11_VIDEO_PROCESSOR_FILTER filter,
        out D3D11_VIDEO_PROCESSOR_FILTER_RANGE pRange);

    /// <summary>
    /// rateConversionIndex selects one of the enumerator's rate-conversion capabilities, starting
    /// at 0.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate int CreateVideoProcessorDelegate(
        nint self,
        nint pEnum,           // ID3D11VideoProcessorEnumerator*
        uint rateConversionIndex,
        out nint ppVideoProcessor);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate int CreateVideoProcessorInputViewDelegate(
        nint self,
        nint pResource,       // ID3D11Resource*
        nint pEnum,           // ID3D11VideoProcessorEnumerator*
        ref D3D11_VIDEO_PROCESSOR_INPUT_VIEW_DESC pDesc,
        out nint ppVPIView);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate int CreateVideoProcessorOutputViewDelegate(
        nint self,
        nint pResource,       // ID3D11Resource*
        nint pEnum,           // ID3D11VideoProcessorEnumerator*
        ref D3D11_VIDEO_PROCESSOR_OUTPUT_VIEW_DESC pDesc,
        out nint ppVPOView);

    /// <summary>
    /// The native method returns nothing, so a failure here gives no HRESULT to check.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void VideoProcessorSetStreamFrameFormatDelegate(
        nint self,
        nint pVideoProcessor, // ID3D11VideoProcessor*
        uint streamIndex,
        uint frameFormat);

    /// <summary>
    /// enable is a four-byte BOOL. level should lie within the range reported by the filter-range
    /// delegate.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void VideoProcessorSetStreamFilterDelegate(
        nint self,
        nint pVideoProcessor, // ID3D11VideoProcessor*
        uint streamIndex,
        D3D11_VIDEO_PROCESSOR_FILTER filter,
        int enable,           // BOOL (0=disable, non-zero=enable)
        int level);

    /// <summary>
    /// Native code reads streamCount consecutive entries starting at pStreams, so a single struct
    /// passed by ref covers a count of 1.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate int VideoProcessorBltDelegate(
        nint self,
        nint pVideoProcessor, // ID3D11VideoProcessor*
        nint pOutputView,     // ID3D11VideoProcessorOutputView*
        uint outputFrame,
        uint streamCount,
        ref D3D11_VIDEO_PROCESSOR_STREAM pStreams);
}
