using System;
using System.Runtime.InteropServices;

namespace CyreMex.Avalonia.Services.macOS;

/// <summary>
/// VideoToolbox framework interop for H.264/HEVC encoding on macOS.
/// VideoToolbox is NOT available on Windows or Linux.
/// </summary>
internal static class VideoToolboxInterop
{
    /// <summary>
    /// These are absolute framework paths, so loading only succeeds on macOS.
    /// </summary>
    private const string VideoToolboxLib =
        "/System/Library/Frameworks/VideoToolbox.framework/VideoToolbox";
    private const string CoreMediaLib =
        "/System/Library/Frameworks/CoreMedia.framework/CoreMedia";
    private const string CoreFoundationLib =
        "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private const string CoreVideoLib =
        "/System/Library/Frameworks/CoreVideo.framework/CoreVideo";

    // ---------------------------------------------------------------
    // VideoToolbox
    // ---------------------------------------------------------------

    /// <summary>
    /// Creates a hardware compression session.
    /// Returns non-zero on error; session handle in compressionSessionOut.
    /// </summary>
    [DllImport(VideoToolboxLib)]
    internal static extern int VTCompressionSessionCreate(
        nint allocator,
        int width,
        int height,
        uint codecType,
        nint encoderSpecification,     // CFDictionaryRef (nullable)
        nint sourceImageBufferAttributes, // CFDictionaryRef (nullable)
        nint compressedDataAllocator,  // CFAllocatorRef (nullable)
        VTCompressionOutputCallback outputCallback,
        nint outputCallbackRefCon,
        out nint compressionSessionOut);

    /// <summary>
    /// Optional: any failure shows up in its return code rather than breaking later encodes.
    /// </summary>
    [DllImport(VideoToolboxLib)]
    internal static extern int VTCompressionSessionPrepareToEncodeFrames(nint session);

    /// <summary>
    /// The status code only reports whether the frame was queued. Encoded output and per-frame
    /// errors arrive later through the output callback.
    /// </summary>
    [DllImport(VideoToolboxLib)]
    internal static extern int VTCompressionSessionEncodeFrame(
        nint session,
        nint imageBuffer,       // CVPixelBufferRef
        ObjCInterop.CMTime presentationTimeStamp,
        ObjCInterop.CMTime duration,
        nint frameProperties,   // CFDictionaryRef (nullable)
        nint sourceFrameRefCon,
        out uint infoFlagsOut);

    /// <summary>
    /// This blocks until pending frames up to the timestamp are emitted. kCMTimeInvalid flushes all
    /// of them.
    /// </summary>
    [DllImport(VideoToolboxLib)]
    internal static extern int VTCompressionSessionCompleteFrames(
        nint session,
        ObjCInterop.CMTime completeUntilPresentationTimeStamp);

    /// <summary>
    /// After this call the session still needs CFRelease from its owner.
    /// </summary>
    [DllImport(VideoToolboxLib)]
    internal static extern void VTCompressionSessionInvalidate(nint session);

    [DllImport(VideoToolboxLib)]
    internal static extern int VTSessionSetProperty(
        nint session,
        nint propertyKey,   // CFStringRef
        nint propertyValue); // CFTypeRef

    // ---------------------------------------------------------------
    // Output callback delegate
    // ---------------------------------------------------------------

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void VTCompressionOutputCallback(
        nint outputCallbackRefCon,
        nint sourceFrameRefCon,
        int status,
        uint infoFlags,
        nint sampleBuffer);

    // ---------------------------------------------------------------
    // CoreMedia - CMSampleBuffer
    // ---------------------------------------------------------------

    [DllImport(CoreMediaLib)]
    internal static extern nint CMSampleBufferGetDataBuffer(nint sampleBuffer);

    [DllImport(CoreMediaLib)]
    internal static extern nint CMSampleBufferGetFormatDescription(nint sampleBuffer);

    [DllImport(CoreMediaLib)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool CMSampleBufferDataIsReady(nint sampleBuffer);

    /// <summary>
    /// The returned pointer may cover only lengthAtOffset bytes when the block buffer is not
    /// contiguous, so that can be less than totalLength. Offset and lengths are size_t.
    /// </summary>
    [DllImport(CoreMediaLib)]
    internal static extern int CMBlockBufferGetDataPointer(
        nint blockBuffer,
        nuint offset,
        out nuint lengthAtOffset,
        out nuint totalLength,
        out nint dataPointer);

    /// <summary>
    /// Setting parameterSetIndex to 0 also reports the count, and nalUnitHeaderLengthOut gives the
    /// length-prefix size of the NAL units in the sample data. Index, size and count are size_t.
    /// </summary>
    [DllImport(CoreMediaLib)]
    internal static extern int CMVideoFormatDescriptionGetH264ParameterSetAtIndex(
        nint videoDesc,
        nuint parameterSetIndex,
        out nint parameterSetPointerOut,
        out nuint parameterSetSizeOut,
        out nuint parameterSetCountOut,
        out int nalUnitHeaderLengthOut);

    /// <summary>
    /// The H.265 counterpart: VPS, SPS and PPS at indexes 0, 1 and 2, with the same size_t outputs.
    /// </summary>
    [DllImport(CoreMediaLib)]
    internal static extern int CMVideoFormatDescriptionGetHEVCParameterSetAtIndex(
        nint videoDesc,
        nuint parameterSetIndex,
        out nint parameterSetPointerOut,
        out nuint parameterSetSizeOut,
        out nuint parameterSetCountOut,
        out int nalUnitHeaderLengthOut);

    // ---------------------------------------------------------------
    // CoreFoundation helpers (needed for VT session properties)
    // ---------------------------------------------------------------

    [DllImport(CoreFoundationLib)]
    internal static extern nint CFDictionaryCreate(
        nint allocator,
        nint[] keys,
        nint[] values,
        long numValues,
        nint keyCallBacks,
        nint valueCallBacks);

    /// <summary>
    /// The value is copied at creation, so a ref to a local is enough. The caller owns the result
    /// and must CFRelease it.
    /// </summary>
    [DllImport(CoreFoundationLib)]
    internal static extern nint CFNumberCreate(
        nint allocator,
        long theType,
        ref int value);

    [DllImport(CoreFoundationLib)]
    internal static extern nint CFNumberCreate(
        nint allocator,
        long theType,
        ref long value);

    /// <summary>
    /// These stay zero until EnsureInitialized runs, or if the framework failed to load.
    /// </summary>
    internal static nint kCFBooleanTrue { get; private set; }
    internal static nint kCFBooleanFalse { get; private set; }
    internal static nint kCFTypeDictionaryKeyCallBacks { get; private set; }
    internal static nint kCFTypeDictionaryValueCallBacks { get; private set; }

    internal const long kCFNumberSInt32Type = 3;
    internal const long kCFNumberSInt64Type = 4;
    /// <summary>
    /// The default is all zeros with no Valid flag, which is what kCMTimeInvalid is.
    /// </summary>
    internal static ObjCInterop.CMTime kCMTimeInvalid => default;

    // ---------------------------------------------------------------
    // VideoToolbox keys
    // ---------------------------------------------------------------

    /// <summary>
    /// kVTCompressionPropertyKey_RealTime (bool) — prefer low latency property keys for realtime.
    /// </summary>
    internal static nint kVTCompressionPropertyKey_RealTime { get; private set; }

    /// <summary>
    /// kVTCompressionPropertyKey_AllowFrameReordering (bool)
    /// </summary>
    internal static nint kVTCompressionPropertyKey_AllowFrameReordering { get; private set; }

    /// <summary>
    /// kVTCompressionPropertyKey_AverageBitRate (bits/sec as CFNumber SInt64)
    /// </summary>
    internal static nint kVTCompressionPropertyKey_AverageBitRate { get; private set; }

    /// <summary>
    /// kVTCompressionPropertyKey_MaxKeyFrameInterval (frames as CFNumber SInt32)
    /// </summary>
    internal static nint kVTCompressionPropertyKey_MaxKeyFrameInterval { get; private set; }

    /// <summary>
    /// kVTCompressionPropertyKey_ProfileLevel (CFString, e.g. kVTProfileLevel_H264_Main_AutoLevel)
    /// </summary>
    internal static nint kVTCompressionPropertyKey_ProfileLevel { get; private set; }

    /// <summary>
    /// kVTCompressionPropertyKey_AllowTemporalCompression (bool)
    /// </summary>
    internal static nint kVTCompressionPropertyKey_AllowTemporalCompression { get; private set; }

    /// <summary>
    /// kVTEncodeFrameOptionKey_ForceKeyFrame (bool) - per-frame force IDR.
    /// </summary>
    internal static nint kVTEncodeFrameOptionKey_ForceKeyFrame { get; private set; }

    /// <summary>
    /// kVTProfileLevel_H264_Main_AutoLevel (CFString)
    /// </summary>
    internal static nint kVTProfileLevel_H264_Main_AutoLevel { get; private set; }

    internal static nint kVTProfileLevel_H264_Baseline_AutoLevel { get; private set; }
    internal static nint kVTProfileLevel_HEVC_Main_AutoLevel { get; private set; }

    /// <summary>
    /// volatile makes the flag visible across threads, and it is set only once LoadSymbols has
    /// ended, so a caller that sees it set also sees the keys. Concurrent first callers may each
    /// load the symbols; they read the same values.
    /// </summary>
    private static volatile bool _initialized;

    internal static void EnsureInitialized()
    {
        if (_initialized) return;

        // Load framework symbols
        LoadSymbols();
        _initialized = true;
    }

    private static void LoadSymbols()
    {
        // Use dlsym to load real values of extern C string constants.
        // The ObjC module pattern: for framework symbols, we need to
        // resolve them via the OS framework bundle.

        // For extern CF constants, we can read them via dlsym
        var cfLib = NativeLibrary.TryLoad(CoreFoundationLib, out var cfHandle);
        // If loading fails, the keys stay zero and dictionaries built from them are unusable. No
        // exception is raised.
        if (cfLib)
        {
            kCFBooleanTrue = ReadExternSymbol(cfHandle, "kCFBooleanTrue");
            kCFBooleanFalse = ReadExternSymbol(cfHandle, "kCFBooleanFalse");
            // The callback structs are passed by address, so this takes the export address rather
            // than reading through it.
            kCFTypeDictionaryKeyCallBacks = GetExportOrZero(cfHandle,"kCFTypeDictionaryKeyCallBacks");
            kCFTypeDictionaryValueCallBacks = GetExportOrZero(cfHandle,"kCFTypeDictionaryValueCallBacks");
        }

        var vtLib = NativeLibrary.TryLoad(VideoToolboxLib, out var vtHandle);
        if (vtLib)
        {
            kVTCompressionPropertyKey_RealTime = ReadExternSymbol(vtHandle, "kVTCompressionPropertyKey_RealTime");
            kVTCompressionPropertyKey_AllowFrameReordering = ReadExternSymbol(vtHandle, "kVTCompressionPropertyKey_AllowFrameReordering");
            kVTCompressionPropertyKey_AverageBitRate = ReadExternSymbol(vtHandle, "kVTCompressionPropertyKey_AverageBitRate");
            kVTCompressionPropertyKey_MaxKeyFrameInterval = ReadExternSymbol(vtHandle, "kVTCompressionPropertyKey_MaxKeyFrameInterval");
            kVTCompressionPropertyKey_ProfileLevel = ReadExternSymbol(vtHandle, "kVTCompressionPropertyKey_ProfileLevel");
            kVTCompressionPropertyKey_AllowTemporalCompression = ReadExternSymbol(vtHandle, "kVTCompressionPropertyKey_AllowTemporalCompression");
            kVTEncodeFrameOptionKey_ForceKeyFrame = ReadExternSymbol(vtHandle, "kVTEncodeFrameOptionKey_ForceKeyFrame");
            kVTProfileLevel_H264_Main_AutoLevel = ReadExternSymbol(vtHandle, "kVTProfileLevel_H264_Main_AutoLevel");
            kVTProfileLevel_H264_Baseline_AutoLevel = ReadExternSymbol(vtHandle, "kVTProfileLevel_H264_Baseline_AutoLevel");
            kVTProfileLevel_HEVC_Main_AutoLevel = ReadExternSymbol(vtHandle, "kVTProfileLevel_HEVC_Main_AutoLevel");
        }
    }

    /// <summary>
    /// For exported CF constants the symbol is a variable holding the object pointer, so it is
    /// dereferenced once.
    /// </summary>
    private static nint ReadExternSymbol(nint libraryHandle, string symbolName)
    {
        if (NativeLibrary.TryGetExport(libraryHandle, symbolName, out var ptr))
            return Marshal.ReadIntPtr(ptr);
        return nint.Zero;
    }

    private static nint GetExportOrZero(nint libraryHandle, string symbolName)
    {
        if (NativeLibrary.TryGetExport(libraryHandle, symbolName, out var ptr))
            return ptr;
        return nint.Zero;
    }

    /// <summary>noErr: the OSStatus every VideoToolbox call returns on success.</summary>
    internal const int kVTSuccess = 0;

    // Codec types
    internal const uint kCMVideoCodecType_H264 = 0x61766331; // 'avc1'
    internal const uint kCMVideoCodecType_HEVC = 0x68766331; // 'hvc1'

    // ---------------------------------------------------------------
    // Convenience helpers
    // ---------------------------------------------------------------

    /// <summary>
    /// Creates a CFNumber from an int and returns its pointer.
    /// </summary>
    internal static nint CreateCFNumberInt32(int value)
    {
        // This returns an owned CFNumber that the caller must CFRelease.
        return CFNumberCreate(
            allocator: nint.Zero,
            theType: kCFNumberSInt32Type,
            value: ref value);
    }

    /// <summary>
    /// Creates a CFDictionary with a single force-keyframe entry.
    /// </summary>
    internal static nint CreateForceKeyFrameDictionary()
    {
        // This is called here so the keys are loaded even if the caller has never initialized.
        EnsureInitialized();
        var keys = new nint[] { kVTEncodeFrameOptionKey_ForceKeyFrame };
        var values = new nint[] { kCFBooleanTrue };
        // The type callbacks retain the key and value, and the caller owns the returned
        // dictionary.
        return CFDictionaryCreate(
            allocator: nint.Zero,
            keys: keys,
            values: values,
            numValues: 1,
            keyCallBacks: kCFTypeDictionaryKeyCallBacks,
            valueCallBacks: kCFTypeDictionaryValueCallBacks);
    }
}
