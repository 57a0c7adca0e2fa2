using System;
using System.Runtime.InteropServices;

namespace CyreMex.Avalonia.Services.macOS;

/// <summary>
/// Low-level P/Invoke declarations for Objective-C runtime, AVFoundation,
/// VideoToolbox, CoreMedia and CoreFoundation.
/// </summary>
internal static class ObjCInterop
{
    // ---------------------------------------------------------------
    // Library paths
    // ---------------------------------------------------------------

    private const string LibObjC = "/usr/lib/libobjc.dylib";

    // ---------------------------------------------------------------
    // Struct layouts for blocks (ObjC closures)
    // ---------------------------------------------------------------

    // Block literal flag bits
    private const int BLOCK_HAS_COPY_DISPOSE = 1 << 25;  // 0x02000000
    /// <summary>
    /// Bit 29 is not set by CreateBlock, so a block built here must not be handed to an API that
    /// returns a struct by value.
    /// </summary>
    private const int BLOCK_HAS_STRET        = 1 << 29;  // 0x20000000
    /// <summary>
    /// CreateBlock sets only this bit, so its descriptor carries the signature (and a null layout)
    /// right after the size.
    /// </summary>
    private const int BLOCK_HAS_SIGNATURE    = 1 << 30;  // 0x40000000

    [StructLayout(LayoutKind.Sequential)]
    internal struct BlockDescriptor
    {
        /// <summary>
        /// All descriptor fields are 64-bit, matching the pointer-sized fields the block ABI
        /// expects on 64-bit macOS. Signature and Layout are the part BLOCK_HAS_SIGNATURE requires.
        /// </summary>
        public ulong Reserved;
        public ulong Size;
        public nint Signature;
        public nint Layout;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct BlockLiteral
    {
        /// <summary>
        /// Field order and sizes must match the native block layout exactly: isa, two 32-bit ints,
        /// then two pointers, 32 bytes in all on 64-bit.
        /// </summary>
        public nint Isa;
        public int Flags;
        public int Reserved;
        public nint Invoke;
        public nint Descriptor;
    }

    // The block "isa" symbol for global blocks (no captured variables).
    // On macOS Apple Silicon this is _NSConcreteGlobalBlock.
    private static nint _globalBlockIsa;

    /// <summary>
    /// This declaration is not called by CreateBlock, which resolves the block isa through
    /// GetGlobalBlockIsa.
    /// </summary>
    [DllImport("/usr/lib/libSystem.B.dylib")]
    private static extern nint _NSConcreteStackBlock_ptr();

    /// <summary>
    /// The global block isa is a data symbol, so GetGlobalBlockIsa takes its export address rather
    /// than calling it as a function.
    /// </summary>
    [DllImport("/usr/lib/libSystem.B.dylib", EntryPoint = "_NSConcreteGlobalBlock")]
    private static extern nint GetNSConcreteGlobalBlock();
    private const string CoreFoundationLib = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private const string CoreMediaLib = "/System/Library/Frameworks/CoreMedia.framework/CoreMedia";
    private const string CoreVideoLib = "/System/Library/Frameworks/CoreVideo.framework/CoreVideo";

    // Common pixel format types
    internal const uint kCVPixelFormatType_32BGRA = 0x42475241; // 'BGRA'

    // ---------------------------------------------------------------
    // Objective-C Runtime
    // ---------------------------------------------------------------

    [DllImport(LibObjC)]
    internal static extern nint objc_getClass(string name);

    [DllImport(LibObjC)]
    internal static extern nint objc_getProtocol(string name);

    [DllImport(LibObjC)]
    internal static extern nint sel_registerName(string name);

    /// <summary>
    /// Each overload binds the one objc_msgSend entry point to a fixed signature. The argument and
    /// return types must match the target method exactly, because the runtime does no conversion.
    /// </summary>
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    internal static extern nint msgSend(nint receiver, nint selector);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    internal static extern nint msgSend(nint receiver, nint selector, nint arg1);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    internal static extern nint msgSend(nint receiver, nint selector, nint arg1, nint arg2);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    internal static extern nint msgSend(nint receiver, nint selector, nint arg1, nint arg2, nint arg3);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    internal static extern nint msgSend(nint receiver, nint selector, nint arg1, nint arg2, nint arg3, nint arg4);

    /// <summary>
    /// I1 marshalling passes a one-byte value to match the ObjC BOOL ABI, instead of the four-byte
    /// default for bool.
    /// </summary>
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    internal static extern nint msgSend_bool(nint receiver, nint selector,
        [MarshalAs(UnmanagedType.I1)] bool arg1);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    internal static extern nint msgSend_bool_bool(nint receiver, nint selector,
        [MarshalAs(UnmanagedType.I1)] bool arg1,
        [MarshalAs(UnmanagedType.I1)] bool arg2);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    internal static extern void msgSend_void(nint receiver, nint selector);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    internal static extern void msgSend_void(nint receiver, nint selector, nint arg1);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    internal static extern void msgSend_void_long(nint receiver, nint selector, long arg1);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    internal static extern void msgSend_void_ulong(nint receiver, nint selector, ulong arg1);

    /// <summary>
    /// The double travels in a floating-point register on arm64, so this needs its own overload
    /// rather than an nint one.
    /// </summary>
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    internal static extern void msgSend_void_double(nint receiver, nint selector, double arg1);

    /// <summary>
    /// A CMTime setter takes the 24-byte struct by value: on the stack on x64, through a pointer to
    /// a caller-made copy on arm64. The marshaller passes it either way.
    /// </summary>
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    internal static extern void msgSend_void_cmtime(nint receiver, nint selector, CMTime arg1);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    internal static extern void msgSend_void_int(nint receiver, nint selector, int arg1);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    internal static extern void msgSend_void_bool(nint receiver, nint selector,
        [MarshalAs(UnmanagedType.I1)] bool arg1);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    internal static extern long msgSend_long(nint receiver, nint selector);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    internal static extern ulong msgSend_ulong(nint receiver, nint selector);

    /// <summary>
    /// A double return comes back in a floating-point register, so reading it through the nint
    /// overload would give garbage.
    /// </summary>
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    internal static extern double msgSend_double(nint receiver, nint selector);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool msgSend_bool_ret(nint receiver, nint selector);

    /// <summary>
    /// On x64 a CGRect (32 bytes) is returned through a hidden pointer, the first argument of
    /// objc_msgSend_stret.
    /// </summary>
    [DllImport(LibObjC, EntryPoint = "objc_msgSend_stret")]
    internal static extern void msgSend_stret_rect(out MacOSScreenCaptureKitService.CGRect result, nint receiver, nint selector);

    /// <summary>
    /// On arm64 a CGRect comes back in four floating-point registers from plain objc_msgSend,
    /// which has no _stret variant there.
    /// </summary>
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    internal static extern MacOSScreenCaptureKitService.CGRect msgSend_rect(nint receiver, nint selector);

    [DllImport(LibObjC)]
    internal static extern nint objc_allocateClassPair(nint superclass, string name, nint extraBytes);

    [DllImport(LibObjC)]
    internal static extern void objc_registerClassPair(nint cls);

    [DllImport(LibObjC)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool class_addMethod(nint cls, nint selector, nint imp, string types);

    [DllImport(LibObjC)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool class_addProtocol(nint cls, nint protocol);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    internal static extern nint msgSend_retain(nint receiver, nint selector);

    // Commonly used selectors - must be resolved at runtime
    internal static readonly nint SelAlloc = sel_registerName("alloc");
    /// <summary>
    /// These statics run sel_registerName on first use of the class, so the first touch of
    /// ObjCInterop needs libobjc to load.
    /// </summary>
    internal static readonly nint SelInit = sel_registerName("init");
    internal static readonly nint SelRelease = sel_registerName("release");
    internal static readonly nint SelRetain = sel_registerName("retain");
    internal static readonly nint SelAutorelease = sel_registerName("autorelease");
    internal static readonly nint SelCount = sel_registerName("count");
    internal static readonly nint SelObjectAtIndex = sel_registerName("objectAtIndex:");

    // Common class names
    internal static readonly nint NSObjectClass = objc_getClass("NSObject");
    internal static readonly nint NSArrayClass = objc_getClass("NSArray");
    internal static readonly nint NSMutableArrayClass = objc_getClass("NSMutableArray");

    /// <summary>
    /// Allocates and initializes an Objective-C object.
    /// </summary>
    internal static nint AllocInit(nint cls)
    {
        // Alloc and init are sent as two steps because init may return a different object from
        // alloc. Only the init result is used.
        var obj = msgSend(cls, SelAlloc);
        return msgSend(obj, SelInit);
    }

    /// <summary>
    /// Releases an Objective-C object.
    /// </summary>
    internal static void Release(nint obj)
    {
        // Zero handles are skipped so callers can release fields that may never have been set.
        if (obj != nint.Zero)
            msgSend_void(obj, SelRelease);
    }

    /// <summary>
    /// Retains an Objective-C object.
    /// </summary>
    internal static nint Retain(nint obj)
    {
        if (obj == nint.Zero) return nint.Zero;
        return msgSend_retain(obj, SelRetain);
    }

    /// <summary>
    /// Gets count of an NSArray.
    /// </summary>
    internal static long ArrayCount(nint nsArray)
    {
        return msgSend_long(nsArray, SelCount);
    }

    /// <summary>
    /// Gets an object at index from an NSArray.
    /// </summary>
    internal static nint ArrayObjectAtIndex(nint nsArray, long index)
    {
        // The index is narrowed to nint, which is 64 bits on macOS, so no values are lost.
        return msgSend(nsArray, SelObjectAtIndex, (nint)index);
    }

    /// <summary>
    /// Creates an empty NSMutableArray.
    /// </summary>
    internal static nint CreateEmptyNSArray()
    {
        // This returns an owned +1 object, so the caller must Release it.
        return AllocInit(NSMutableArrayClass);
    }

    // ---------------------------------------------------------------
    // CoreMedia time
    // ---------------------------------------------------------------

    internal struct CMTime
    {
        /// <summary>
        /// The layout is 24 bytes: int64 value, int32 timescale, uint32 flags, int64 epoch. It is
        /// passed by value to VideoToolbox, so the order must not change.
        /// </summary>
        public long Value;
        public int Timescale;
        public uint Flags;
        public long Epoch;

        /// <summary>
        /// For example, Make(1, 30) is one frame at 30 fps, that is 1/30 s. Without the Valid flag
        /// VideoToolbox treats the time as invalid.
        /// </summary>
        public static CMTime Make(long value, int timescale) => new()
        {
            Value = value,
            Timescale = timescale,
            Flags = 1, // kCMTimeFlags_Valid
            Epoch = 0,
        };
        
    }

    // ---------------------------------------------------------------
    // Block creation
    // ---------------------------------------------------------------

    /// <summary>
    /// Creates an Objective-C block from a C# delegate.
    /// The delegate must be a static method for P/Invoke compatibility.
    /// The signature is the block's type encoding, e.g. "v@?@" for void (^)(NSError *).
    /// </summary>
    internal static nint CreateBlock(Delegate invokeDelegate, string signature)
    {
        // Create a heap-allocated block literal
        var descriptor = new BlockDescriptor
        {
            Reserved = 0,
            Size = (ulong)Marshal.SizeOf<BlockLiteral>(),
            Signature = Marshal.StringToHGlobalAnsi(signature)
        };

        // The descriptor and its signature sit in unmanaged memory so their addresses stay fixed
        // while native code holds the block. FreeBlock frees them.
        var descriptorPtr = Marshal.AllocHGlobal(Marshal.SizeOf<BlockDescriptor>());
        Marshal.StructureToPtr(descriptor, descriptorPtr, false);

        var block = new BlockLiteral
        {
            Isa = GetGlobalBlockIsa(),
            Flags = BLOCK_HAS_SIGNATURE,
            Reserved = 0,
            Invoke = Marshal.GetFunctionPointerForDelegate(invokeDelegate),
            Descriptor = descriptorPtr,
        };

        // The block is built in unmanaged memory and not copied by the runtime, so it lives until
        // FreeBlock. The caller must keep the delegate alive for that long, or the function
        // pointer dangles.
        var blockPtr = Marshal.AllocHGlobal(Marshal.SizeOf<BlockLiteral>());
        Marshal.StructureToPtr(block, blockPtr, false);

        return blockPtr;
    }

    /// <summary>
    /// Frees a block created with CreateBlock.
    /// </summary>
    internal static void FreeBlock(nint blockPtr)
    {
        if (blockPtr == nint.Zero) return;

        // The descriptor pointer is read back from the block itself, so freeing the block first
        // would lose it.
        var block = Marshal.PtrToStructure<BlockLiteral>(blockPtr);
        if (block.Descriptor != nint.Zero)
        {
            Marshal.FreeHGlobal(Marshal.PtrToStructure<BlockDescriptor>(block.Descriptor).Signature);
            Marshal.FreeHGlobal(block.Descriptor);
        }
        Marshal.FreeHGlobal(blockPtr);
    }

    private static nint GetGlobalBlockIsa()
    {
        // A zero result is not cached, so a failed lookup is retried on the next call. The
        // check-then-set is not synchronized, but every racing thread writes the same address.
        if (_globalBlockIsa != nint.Zero) return _globalBlockIsa;

        var libHandle = NativeLibrary.Load("/usr/lib/libSystem.B.dylib");
        // The isa is the address of the exported class object itself, so it is taken as the export
        // address and not dereferenced.
        _globalBlockIsa = NativeLibrary.GetExport(libHandle, "_NSConcreteGlobalBlock");
        return _globalBlockIsa;
    }
    
    // ---------------------------------------------------------------
    // CoreMedia
    // ---------------------------------------------------------------

    [DllImport(CoreMediaLib)]
    internal static extern nint CMSampleBufferGetImageBuffer(nint sampleBuffer);

    // ---------------------------------------------------------------
    // CoreVideo
    // ---------------------------------------------------------------

    [DllImport(CoreFoundationLib)]
    internal static extern nint CFRetain(nint cf);

    /// <summary>
    /// The caller must balance every CFRetain and every Create result with one CFRelease.
    /// </summary>
    [DllImport(CoreFoundationLib)]
    internal static extern void CFRelease(nint cf);

    /// <summary>
    /// The base address may only be read between lock and unlock, using the same flags for both.
    /// </summary>
    [DllImport(CoreVideoLib)]
    internal static extern int CVPixelBufferLockBaseAddress(nint pixelBuffer, ulong lockFlags);

    [DllImport(CoreVideoLib)]
    internal static extern int CVPixelBufferUnlockBaseAddress(nint pixelBuffer, ulong lockFlags);

    [DllImport(CoreVideoLib)]
    internal static extern nint CVPixelBufferGetBaseAddress(nint pixelBuffer);

    [DllImport(CoreVideoLib)]
    internal static extern ulong CVPixelBufferGetWidth(nint pixelBuffer);

    [DllImport(CoreVideoLib)]
    internal static extern ulong CVPixelBufferGetHeight(nint pixelBuffer);

    /// <summary>
    /// Rows may be padded, so step through rows by this value, not by width times 4.
    /// </summary>
    [DllImport(CoreVideoLib)]
    internal static extern ulong CVPixelBufferGetBytesPerRow(nint pixelBuffer);

    [DllImport(CoreVideoLib)]
    internal static extern uint CVPixelBufferGetPixelFormatType(nint pixelBuffer);

    /// <summary>
    /// A read-only lock must be unlocked with this same flag value.
    /// </summary>
    internal const ulong kCVPixelBufferLock_ReadOnly = 0x00000001;
}
