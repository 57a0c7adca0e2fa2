/*
 * Captures macOS displays and windows through ScreenCaptureKit by driving the Objective-C runtime
 * directly with selectors, blocks and a runtime-registered output class. GetCaptureSourcesAsync
 * asks ScreenCaptureKit for shareable content, caches retained display and window objects, and
 * turns them into CaptureSource entries whose WindowHandle carries the native display or window
 * ID. StartCaptureAsync looks that ID up in the same caches to build a content filter, stream
 * configuration and SCStream. Frames arrive on a serial dispatch queue through a static callback
 * that forwards to the instance stored in _currentInstance, which raises GpuFrameCaptured with a
 * retained pixel buffer and FrameCaptured with a packed BGRA copy that CaptureFrameAsync also
 * returns. StopCaptureAsync and DisposeAsync release the stream objects and then the cached
 * content, while separate CoreGraphics calls take one-off window or display snapshots and
 * re-encode them as PNG through SkiaSharp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SkiaSharp;
using CyreMex.Avalonia.Models;

namespace CyreMex.Avalonia.Services.macOS;

/// <summary>
/// Screen capture service using ScreenCaptureKit (macOS 12.3+).
/// Provides push-based frame capture with zero-copy CVPixelBuffer access.
/// </summary>
public class MacOSScreenCaptureKitService : ICaptureService, IAsyncDisposable, IDisposable
{
    /// <summary>
    /// Optional; every log call uses the null-conditional operator, so a service built without a
    /// logger runs silently.
    /// </summary>
    private readonly ILogger<MacOSScreenCaptureKitService>? _logger;

    // State
    private volatile bool _isCapturing;
    /// <summary>
    /// Assigned at the start of StartCaptureAsync, before any lookup can fail, and cleared to null
    /// at the end of StopCaptureAsync.
    /// </summary>
    private volatile CaptureSource? _currentSource;
    /// <summary>
    /// Set only at the end of DisposeAsync or Dispose; both return at once when it is already true.
    /// </summary>
    private volatile bool _disposed;
    /// <summary>
    /// Written from the dispatch queue that delivers frames and read by CaptureFrameAsync on any
    /// thread; each frame replaces the reference rather than mutating the previous frame.
    /// </summary>
    private volatile CaptureFrame? _latestFrame;
    /// <summary>
    /// Frames per second used for the stream's minimum frame interval; the constructor guarantees
    /// it is positive.
    /// </summary>
    private readonly int _targetFrameRate;

    // ScreenCaptureKit objects
    private nint _scStream;
    /// <summary>
    /// Instance of the runtime-registered output class for the current session;
    /// CleanupCaptureResources releases it together with the filter, configuration and stream.
    /// </summary>
    private nint _scStreamOutput;
    private nint _contentFilter;
    private nint _streamConfig;
    /// <summary>
    /// Retained SCShareableContent from the last successful refresh; each refresh releases the
    /// previous one before retaining the new one.
    /// </summary>
    private nint _shareableContent;
    /// <summary>
    /// Display descriptions from the last refresh, each holding a retained native display that
    /// StartCaptureAsync hands to the content filter. Null until the first successful refresh.
    /// </summary>
    private List<SCDisplayInfo>? _displays;
    /// <summary>
    /// Sorted window descriptions holding retained native windows; only titled, on-screen windows
    /// in layer 0 are kept.
    /// </summary>
    private List<SCWindowInfo>? _windows;

    // Cached delegate to prevent GC on stream output callback
    private static StreamOutputCallback? _streamOutputCallbackDelegate;
    // Cached completion callback delegates to prevent GC during async ObjC call
    private CompletionCallback? _startCompletionDelegate;
    /// <summary>
    /// Each completion delegate is kept in a field so the managed delegate behind its block stays
    /// reachable while ScreenCaptureKit may still call it.
    /// </summary>
    private CompletionCallback? _stopCompletionDelegate;

    // Singleton ObjC class for SCStreamOutput implementation
    private static nint _outputClass;
    /// <summary>
    /// Guards the one-time creation of the shared output class, since several instances may start
    /// capture on different threads.
    /// </summary>
    private static readonly object _classRegistrationLock = new();

    public string CaptureMethodName => "ScreenCaptureKit";

    /// <summary>
    /// Raised on the capture dispatch queue for each frame with a tightly packed BGRA copy of the
    /// pixels.
    /// </summary>
    public event EventHandler<FrameCapturedEventArgs>? FrameCaptured;
    /// <summary>
    /// Raised before FrameCaptured for each frame, carrying a retained CVPixelBuffer pointer rather
    /// than copied bytes.
    /// </summary>
    public event EventHandler<GpuFrameCapturedEventArgs>? GpuFrameCaptured;

    /// <summary>
    /// True because each frame's CVPixelBuffer is handed out through GpuFrameCaptured in addition
    /// to the CPU copy.
    /// </summary>
    public bool SupportsGpuFrames => true;

    /// <summary>
    /// Becomes true only inside the start completion handler after ScreenCaptureKit reports
    /// success, not when StartCaptureAsync is called.
    /// </summary>
    public bool IsCapturing => _isCapturing;

    // Selectors
    private static readonly nint SelGetShareableContent =
        ObjCInterop.sel_registerName("getShareableContentExcludingDesktopWindows:onScreenWindowsOnly:completionHandler:");
    private static readonly nint SelDisplays = ObjCInterop.sel_registerName("displays");
    private static readonly nint SelWindows = ObjCInterop.sel_registerName("windows");
    private static readonly nint SelDisplayID = ObjCInterop.sel_registerName("displayID");
    private static readonly nint SelWidth = ObjCInterop.sel_registerName("width");
    private static readonly nint SelHeight = ObjCInterop.sel_registerName("height");
    private static readonly nint SelFrame = ObjCInterop.sel_registerName("frame");
    private static readonly nint SelWindowID = ObjCInterop.sel_registerName("windowID");
    private static readonly nint SelTitle = ObjCInterop.sel_registerName("title");
    private static readonly nint SelOwningApplication = ObjCInterop.sel_registerName("owningApplication");
    private static readonly nint SelApplicationName = ObjCInterop.sel_registerName("applicationName");
    private static readonly nint SelProcessID = ObjCInterop.sel_registerName("processID");
    private static readonly nint SelIsOnScreen = ObjCInterop.sel_registerName("isOnScreen");
    private static readonly nint SelWindowLayer = ObjCInterop.sel_registerName("windowLayer");
    private static readonly nint SelInitWithDisplayExcludingWindows =
        ObjCInterop.sel_registerName("initWithDisplay:excludingWindows:");
    private static readonly nint SelInitWithDesktopIndependentWindow =
        ObjCInterop.sel_registerName("initWithDesktopIndependentWindow:");
    private static readonly nint SelSetWidth = ObjCInterop.sel_registerName("setWidth:");
    private static readonly nint SelSetHeight = ObjCInterop.sel_registerName("setHeight:");
    private static readonly nint SelSetMinimumFrameInterval = ObjCInterop.sel_registerName("setMinimumFrameInterval:");
    private static readonly nint SelSetPixelFormat = ObjCInterop.sel_registerName("setPixelFormat:");
    private static readonly nint SelSetShowsCursor = ObjCInterop.sel_registerName("setShowsCursor:");
    private static readonly nint SelSetQueueDepth = ObjCInterop.sel_registerName("setQueueDepth:");
    private static readonly nint SelSetScalesToFit = ObjCInterop.sel_registerName("setScalesToFit:");
    private static readonly nint SelInitWithFilterConfigDelegate =
        ObjCInterop.sel_registerName("initWithFilter:configuration:delegate:");
    private static readonly nint SelAddStreamOutput =
        ObjCInterop.sel_registerName("addStreamOutput:type:sampleHandlerQueue:error:");
    private static readonly nint SelStartCaptureWithCompletionHandler =
        ObjCInterop.sel_registerName("startCaptureWithCompletionHandler:");
    private static readonly nint SelStopCaptureWithCompletionHandler =
        ObjCInterop.sel_registerName("stopCaptureWithCompletionHandler:");
    private static readonly nint SelRemoveStreamOutput =
        ObjCInterop.sel_registerName("removeStreamOutput:type:error:");
    private static readonly nint SelStreamDidOutputSampleBuffer =
        ObjCInterop.sel_registerName("stream:didOutputSampleBuffer:ofType:");
    private static readonly nint SelUTF8String = ObjCInterop.sel_registerName("UTF8String");

    // Stream output type constants
    private const long SCStreamOutputTypeScreen = 0;

    // Classes: objc_getClass finds them only once the framework is loaded, so this initializer comes first.
    private static readonly bool ScreenCaptureKitLoaded =
        NativeLibrary.TryLoad("/System/Library/Frameworks/ScreenCaptureKit.framework/ScreenCaptureKit", out _);
    /// <summary>
    /// These lookups run after ScreenCaptureKitLoaded because static field initializers execute in
    /// declaration order; a zero handle means the class is not present in this process.
    /// </summary>
    private static readonly nint SCShareableContentClass = ObjCInterop.objc_getClass("SCShareableContent");
    private static readonly nint SCStreamClass = ObjCInterop.objc_getClass("SCStream");
    private static readonly nint SCStreamConfigurationClass = ObjCInterop.objc_getClass("SCStreamConfiguration");
    private static readonly nint SCContentFilterClass = ObjCInterop.objc_getClass("SCContentFilter");

    /// <summary>
    /// Data about a discovered SCDisplay.
    /// </summary>
    private record SCDisplayInfo(
        nint NativeDisplay,
        uint DisplayId,
        int Width,
        int Height,
        int X,
        int Y,
        bool IsPrimary);

    /// <summary>
    /// Data about a discovered SCWindow.
    /// </summary>
    private record SCWindowInfo(
        nint NativeWindow,
        uint WindowId,
        string? Title,
        string? OwnerName,
        int OwnerPid,
        int Width,
        int Height);

    /// <summary>
    /// Completion handler invoke signature: void (*invoke)(block, error)
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void CompletionCallback(nint block, nint error);

    /// <summary>
    /// Completion handler for getShareableContent: void (*invoke)(block, SCShareableContent*, NSError*)
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ShareableContentCompletionHandler(nint block, nint content, nint error);

    /// <summary>
    /// SCStreamOutput.stream(_:didOutput:of:) callback signature.
    /// (id self, SEL _cmd, SCStream *stream, CMSampleBuffer *buf, NSInteger type)
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void StreamOutputCallback(nint self, nint selector, nint stream, nint sampleBuffer, long outputType);

    // P/Invoke for dispatch_queue_create (needed for stream output queue)
    [DllImport("/usr/lib/libSystem.B.dylib")]
    private static extern nint dispatch_queue_create(string label, nint attr);

    [DllImport("/usr/lib/libSystem.B.dylib")]
    private static extern void dispatch_release(nint obj);

    public MacOSScreenCaptureKitService(
        ILogger<MacOSScreenCaptureKitService>? logger = null,
        int targetFrameRate = 30)
    {
        _logger = logger;
        // A zero or negative rate falls back to 30, so the CMTime built later never gets a
        // non-positive timescale.
        _targetFrameRate = targetFrameRate > 0 ? targetFrameRate : 30;
    }

    /// <summary>
    /// Checks whether ScreenCaptureKit is available (macOS 12.3+).
    /// </summary>
    public static bool IsAvailable()
    {
        // Reading the static class fields runs the type's static initializers; any exception
        // thrown while loading the framework or resolving classes is reported as unavailable.
        try
        {
            // SCContentFilterClass is not part of this check.
            return SCShareableContentClass != nint.Zero
                && SCStreamClass != nint.Zero
                && SCStreamConfigurationClass != nint.Zero;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Enumeration errors are logged rather than thrown, so the caller gets whatever was gathered
    /// before the failure, possibly an empty list.
    /// </summary>
    public async Task<IEnumerable<CaptureSource>> GetCaptureSourcesAsync(
        bool includeThumbnails = true)
    {
        var sources = new List<CaptureSource>();

        try
        {
            // Always re-fetches, so each call replaces the cached native objects that a later
            // StartCaptureAsync will search.
            await RefreshShareableContentAsync();

            if (_displays != null)
            {
                for (int i = 0; i < _displays.Count; i++)
                {
                    var display = _displays[i];
                    // Display numbers are 1-based list positions, e.g. the second entry at
                    // 2560x1440 is named "Display 2 (2560x1440)".
                    var name = display.IsPrimary
                        ? $"Display {i + 1} - Primary ({display.Width}x{display.Height})"
                        : $"Display {i + 1} ({display.Width}x{display.Height})";

                    // WindowHandle holds the CoreGraphics display ID here, which StartCaptureAsync
                    // and CaptureScreenPng cast back to uint; the Id is positional, so it can
                    // change between refreshes.
                    sources.Add(new CaptureSource
                    {
                        Id = $"display_{i}",
                        Name = name,
                        Type = CaptureSourceType.Display,
                        WindowHandle = new nint(display.DisplayId),
                        ScreenWidth = display.Width,
                        ScreenHeight = display.Height,
                        IsPrimary = display.IsPrimary,
                        X = display.X,
                        Y = display.Y
                    });
                }
            }

            // Added between displays and windows even when no window follows; consumers tell it
            // apart by its Separator type.
            sources.Add(new CaptureSource { Id = "separator_windows", Type = CaptureSourceType.Separator, Name = "Windows" });

            if (_windows != null)
            {
                foreach (var window in _windows)
                {
                    // Title is non-null here because the refresh drops windows with a null or
                    // empty title.
                    sources.Add(new CaptureSource
                    {
                        Id = $"window_{window.WindowId}",
                        Name = window.Title!,
                        ProcessName = window.OwnerName,
                        Type = CaptureSourceType.Window,
                        WindowHandle = new nint(window.WindowId),
                        ScreenWidth = window.Width,
                        ScreenHeight = window.Height
                    });
                }
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to enumerate ScreenCaptureKit sources");
        }

        return sources;
    }

    /// <summary>
    /// Fetches the latest shareable content (displays and windows) via ScreenCaptureKit.
    /// </summary>
    private Task RefreshShareableContentAsync()
    {
        // The task is only ever completed with a result, never faulted, so callers continue even
        // when enumeration fails and then see the previous caches or null.
        var tcs = new TaskCompletionSource();

        // Runs on the thread ScreenCaptureKit uses for completion handlers, so the cache fields
        // are replaced from that thread before the awaiting caller resumes.
        var handler = new ShareableContentCompletionHandler((_, content, error) =>
        {
            try
            {
                if (error != nint.Zero)
                {
                    _logger?.LogError("SCShareableContent enumeration failed");
                    tcs.TrySetResult();
                    return;
                }

                // Release previous content
                ObjCInterop.Release(_shareableContent);
                // The retain keeps the content object alive after the block returns, until the
                // next refresh or DisposeAsync releases it.
                _shareableContent = ObjCInterop.Retain(content);

                // Enumerate displays
                var displaysArray = ObjCInterop.msgSend(content, SelDisplays);
                var displayCount = ObjCInterop.ArrayCount(displaysArray);
                var displays = new List<SCDisplayInfo>();

                for (long i = 0; i < displayCount; i++)
                {
                    var display = ObjCInterop.ArrayObjectAtIndex(displaysArray, i);
                    var displayId = (uint)ObjCInterop.msgSend_ulong(display, SelDisplayID);
                    var width = (int)ObjCInterop.msgSend_long(display, SelWidth);
                    var height = (int)ObjCInterop.msgSend_long(display, SelHeight);
                    // Primary status comes from position alone: only index 0 is marked primary.
                    var isPrimary = i == 0; // main = first in list

                    // Each display is retained for NativeDisplay. The next refresh or DisposeAsync
                    // releases these retains.
                    displays.Add(new SCDisplayInfo(
                        ObjCInterop.Retain(display),
                        displayId,
                        width,
                        height,
                        0, 0, // Origin not read; 0,0 for every display
                        isPrimary));
                }
                // The old display retains are dropped only after the new list is complete, and
                // immediately before the field is swapped.
                _displays?.ForEach(d => ObjCInterop.Release(d.NativeDisplay));
                _displays = displays;

                // Enumerate windows
                var windowsArray = ObjCInterop.msgSend(content, SelWindows);
                var windowCount = ObjCInterop.ArrayCount(windowsArray);
                var windows = new List<SCWindowInfo>();

                for (long i = 0; i < windowCount; i++)
                {
                    var window = ObjCInterop.ArrayObjectAtIndex(windowsArray, i);
                    var isOnScreen = ObjCInterop.msgSend_bool_ret(window, SelIsOnScreen);
                    // Layer 0 is the normal window layer; menus, panels and other layers are
                    // skipped by the check below.
                    var windowLayer = (int)ObjCInterop.msgSend_long(window, SelWindowLayer);

                    // Only on-screen windows in the normal window layer, with a title.
                    if (!isOnScreen || windowLayer != 0)
                        continue;
                    {
                        var windowId = (uint)ObjCInterop.msgSend_ulong(window, SelWindowID);
                        var titleNSString = ObjCInterop.msgSend(window, SelTitle);
                        var title = GetNSString(titleNSString);

                        // Untitled windows are skipped before any retain, so nothing has to be
                        // released for them.
                        if (string.IsNullOrEmpty(title))
                            continue;

                        string? ownerName = null;
                        var owningApp = ObjCInterop.msgSend(window, SelOwningApplication);
                        // The owner name stays null when the window has no owning application.
                        if (owningApp != nint.Zero)
                        {
                            var appNameNSString = ObjCInterop.msgSend(owningApp, SelApplicationName);
                            ownerName = GetNSString(appNameNSString);
                        }

                        // frame is a CGRect: x64 needs the _stret call, arm64 plain objc_msgSend.
                        CGRect frame;
                        if (RuntimeInformation.ProcessArchitecture == Architecture.X64)
                            ObjCInterop.msgSend_stret_rect(out frame, window, SelFrame);
                        else
                            frame = ObjCInterop.msgSend_rect(window, SelFrame);

                        // Size is the window frame in points, truncated to int; OwnerPid is stored
                        // as 0 for every window.
                        windows.Add(new SCWindowInfo(
                            ObjCInterop.Retain(window),
                            windowId,
                            title,
                            ownerName,
                            0,
                            (int)frame.Width,
                            (int)frame.Height));
                    }
                }

                // Sorts by owner name, then title. The default string comparer puts windows with a
                // null OwnerName first. The windows of the previous list are released.
                _windows?.ForEach(w => ObjCInterop.Release(w.NativeWindow));
                // For example owners Mail and Finder put every Finder window before every Mail
                // window, and two Finder windows are then ordered by title.
                _windows = windows.OrderBy(w => w.OwnerName).ThenBy(w => w.Title).ToList();
                tcs.TrySetResult();
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error processing shareable content");
                tcs.TrySetResult();
            }
        });

        // The GCHandle keeps the delegate reachable while the block built from it may still be
        // invoked; it is freed only after tcs completes.
        var pinnedHandler = GCHandle.Alloc(handler);
        // "v@?@@" is the block type encoding: void return, the block itself, then two object
        // arguments for content and error.
        var blockPtr = ObjCInterop.CreateBlock(handler, "v@?@@");

        try
        {
            // The two 1 arguments are YES for excludingDesktopWindows and onScreenWindowsOnly; the
            // call returns at once and the handler completes tcs later.
            ObjCInterop.msgSend(SCShareableContentClass, SelGetShareableContent, (nint)1, (nint)1, blockPtr);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to call getShareableContent");
            pinnedHandler.Free();
            ObjCInterop.FreeBlock(blockPtr);
            tcs.TrySetResult();
            // Both are freed already, so the continuation below must not free them again.
            return tcs.Task;
        }

        // Freeing is chained to completion so the block and handle outlive the asynchronous
        // callback; the discarded task means errors in this continuation are not observed.
        _ = tcs.Task.ContinueWith(_ =>
        {
            pinnedHandler.Free();
            ObjCInterop.FreeBlock(blockPtr);
        });

        return tcs.Task;
    }

    /// <summary>
    /// Returns without throwing when already capturing, when the source is not in the cached lists,
    /// or when adding the stream output fails. Throws InvalidOperationException only when
    /// ScreenCaptureKit reports a start error. A timeout is logged, and _isCapturing is left false.
    /// When adding the output or starting fails, the stream objects made for it are released.
    /// </summary>
    public async Task StartCaptureAsync(CaptureSource source)
    {
        // A call while already capturing is a no-op; it does not switch to the new source.
        if (_isCapturing) return;
        _currentSource = source;

        // Fetches only when nothing is cached; otherwise the lookup uses whatever the last
        // GetCaptureSourcesAsync saw.
        if (_displays == null)
            await RefreshShareableContentAsync();

        // 1. Create content filter
        nint contentFilter;
        if (source.Type == CaptureSourceType.Display)
        {
            // Matches by native ID, which GetCaptureSourcesAsync stored in WindowHandle; e.g. a
            // display with ID 1 arrives as WindowHandle 1 and is cast back to 1u.
            var display = _displays?.FirstOrDefault(d => d.DisplayId == (uint)source.WindowHandle.ToInt64());
            if (display == null)
            {
                _logger?.LogError("Display not found: {DisplayId}", source.WindowHandle);
                // Returns before any native object is created, so nothing needs cleanup;
                // _currentSource still holds the source.
                return;
            }

            var emptyArray = ObjCInterop.CreateEmptyNSArray();
            contentFilter = ObjCInterop.msgSend(
                ObjCInterop.msgSend(SCContentFilterClass, ObjCInterop.SelAlloc),
                SelInitWithDisplayExcludingWindows,
                display.NativeDisplay,
                emptyArray);
            // The local reference to the empty exclusion array is dropped once the filter has been
            // initialised with it.
            ObjCInterop.Release(emptyArray);
        }
        else
        {
            var window = _windows?.FirstOrDefault(w => w.WindowId == (uint)source.WindowHandle.ToInt64());
            if (window == null)
            {
                _logger?.LogError("Window not found: {WindowId}", source.WindowHandle);
                return;
            }

            // A desktop-independent window filter captures that one window on its own.
            contentFilter = ObjCInterop.msgSend(
                ObjCInterop.msgSend(SCContentFilterClass, ObjCInterop.SelAlloc),
                SelInitWithDesktopIndependentWindow,
                window.NativeWindow);
        }
        // Stored immediately so CleanupCaptureResources can release it on any later failure path.
        _contentFilter = contentFilter;

        // 2. Create stream configuration
        var streamConfig = ObjCInterop.AllocInit(SCStreamConfigurationClass);
        // Falls back to 1920x1080 when the source has no positive size.
        var captureWidth = source.ScreenWidth is > 0 ? source.ScreenWidth.Value : 1920;
        // E.g. a display source reporting 2560x1440 configures the stream at that size, while a
        // window with ScreenHeight 0 gets a height of 1080.
        var captureHeight = source.ScreenHeight is > 0 ? source.ScreenHeight.Value : 1080;
        ObjCInterop.msgSend_void_ulong(streamConfig, SelSetWidth, (ulong)captureWidth);
        ObjCInterop.msgSend_void_ulong(streamConfig, SelSetHeight, (ulong)captureHeight);

        // Set frame interval (CMTime struct)
        var frameInterval = ObjCInterop.CMTime.Make(1, _targetFrameRate);
        // minimumFrameInterval is a CMTime property, so its setter takes the struct by value.
        ObjCInterop.msgSend_void_cmtime(streamConfig, SelSetMinimumFrameInterval, frameInterval);

        // Pixel format: kCVPixelFormatType_32BGRA = 'BGRA'
        ObjCInterop.msgSend_void_ulong(streamConfig, SelSetPixelFormat, ObjCInterop.kCVPixelFormatType_32BGRA);

        ObjCInterop.msgSend_void_bool(streamConfig, SelSetShowsCursor, true);
        // Queue depth 3 bounds how many frame surfaces the stream keeps in flight at once.
        ObjCInterop.msgSend_void_int(streamConfig, SelSetQueueDepth, 3);

        _streamConfig = streamConfig;

        // 3. Register SCStreamOutput protocol ObjC class and create instance
        EnsureOutputClassRegistered();
        // Each session gets its own output object, but all share the single registered class and
        // its static callback.
        var outputObj = ObjCInterop.AllocInit(_outputClass);
        _scStreamOutput = outputObj;

        // 4. Create and configure SCStream
        var scStream = ObjCInterop.msgSend(SCStreamClass, ObjCInterop.SelAlloc);
        // The delegate argument is nil, so stream stop or error notifications are not delivered to
        // this class.
        _scStream = ObjCInterop.msgSend(scStream, SelInitWithFilterConfigDelegate, contentFilter, streamConfig, nint.Zero);

        // 5. Add stream output on a serial dispatch queue
        var queue = dispatch_queue_create("com.cyremex.screencapture", nint.Zero);
        // A pointer-sized slot serves as the NSError** out-parameter; zeroing it first means any
        // non-zero value afterwards is an error set by the call.
        var errorPtr = Marshal.AllocHGlobal(nint.Size);
        Marshal.WriteIntPtr(errorPtr, nint.Zero);
        // Type 0 selects screen output; frames for this output are delivered on the queue passed
        // here.
        ObjCInterop.msgSend(_scStream, SelAddStreamOutput, outputObj, (nint)SCStreamOutputTypeScreen, queue, errorPtr);
        // The stream keeps its own reference to the queue; this one from dispatch_queue_create is
        // dropped.
        dispatch_release(queue);
        var error = Marshal.ReadIntPtr(errorPtr);
        Marshal.FreeHGlobal(errorPtr);
        if (error != nint.Zero)
        {
            _logger?.LogError("Failed to add stream output");
            // Releases the filter, configuration, output and stream built above; _isCapturing
            // stays false and no exception reaches the caller.
            CleanupCaptureResources();
            return;
        }

        // 6. Store static reference so callback can find us
        _currentInstance = this;

        // 7. Start capture
        var startTcs = new TaskCompletionSource();
        // Completes startTcs from ScreenCaptureKit's thread; on error _currentInstance is cleared
        // so no frame is forwarded to this instance.
        var startHandler = new CompletionCallback((_, error) =>
        {
            if (error != nint.Zero)
            {
                _logger?.LogError("SCStream startCapture failed");
                _currentInstance = null;
                startTcs.TrySetException(new InvalidOperationException("ScreenCaptureKit: startCapture failed"));
            }
            else
            {
                // Set before the task completes so the awaiting caller sees IsCapturing as true
                // once the await resumes.
                _isCapturing = true;
                _logger?.LogInformation("ScreenCaptureKit capture started for {Source} at {Fps}fps",
                    source.Name, _targetFrameRate);
                startTcs.TrySetResult();
            }
        });
        _startCompletionDelegate = startHandler;
        // "v@?@" encodes a void return, the block itself and one object argument, the NSError or
        // nil.
        var startBlock = ObjCInterop.CreateBlock(startHandler, "v@?@");
        ObjCInterop.msgSend_void(_scStream, SelStartCaptureWithCompletionHandler, startBlock);

        try
        {
            // WaitAsync stops waiting after ten seconds but does not cancel the native start; the
            // exception set by a start error propagates out of this await to the caller.
            await startTcs.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }
        catch (TimeoutException)
        {
            _logger?.LogError("SCStream startCapture timed out");
        }
        finally
        {
            // The block is freed whether start succeeded, failed or timed out.
            ObjCInterop.FreeBlock(startBlock);
            // A start error or timeout leaves nothing for StopCaptureAsync to stop, so the stream
            // objects are released here.
            if (!_isCapturing) CleanupCaptureResources();
        }
    }

    public async Task StopCaptureAsync()
    {
        // Without an active session or stream this only normalises the flag; no native call is
        // made.
        if (!_isCapturing || _scStream == nint.Zero)
        {
            _isCapturing = false;
            return;
        }

        // Stop capture
        var stopTcs = new TaskCompletionSource();
        // The error argument is ignored: any completion counts as stopped.
        var stopHandler = new CompletionCallback((_, _) =>
        {
            _isCapturing = false;
            _logger?.LogDebug("ScreenCaptureKit capture stopped");
            stopTcs.TrySetResult();
        });
        _stopCompletionDelegate = stopHandler;
        var stopBlock = ObjCInterop.CreateBlock(stopHandler, "v@?@");
        ObjCInterop.msgSend_void(_scStream, SelStopCaptureWithCompletionHandler, stopBlock);

        try
        {
            // Stop waits at most five seconds before giving up on the completion handler.
            await stopTcs.Task.WaitAsync(TimeSpan.FromSeconds(5));
        }
        catch (TimeoutException)
        {
            _logger?.LogWarning("SCStream stopCapture timed out");
            // On timeout the flag is forced false so OnStreamOutput drops any frames still
            // arriving.
            _isCapturing = false;
        }
        finally
        {
            ObjCInterop.FreeBlock(stopBlock);
        }

        // Cleared before the native objects are released so the static callback stops forwarding
        // frames to this instance.
        _currentInstance = null;
        CleanupCaptureResources();
        // From here CaptureFrameAsync returns null until a new capture delivers a frame.
        _latestFrame = null;
        _currentSource = null;
    }

    /// <summary>
    /// Registers the WVScreenCaptureOutput ObjC class that implements SCStreamOutput protocol.
    /// </summary>
    private void EnsureOutputClassRegistered()
    {
        lock (_classRegistrationLock)
        {
            // Once set, the class is shared by every instance for the life of the process.
            if (_outputClass != nint.Zero) return;

            // Create a new class that inherits from NSObject
            var cls = ObjCInterop.objc_allocateClassPair(ObjCInterop.NSObjectClass, "WVScreenCaptureOutput", nint.Zero);
            // objc_allocateClassPair returns nil when a class of that name is already registered,
            // in which case the registered class is looked up and reused.
            if (cls == nint.Zero)
            {
                // Class may already exist from a previous process lifetime or re-initialization
                _outputClass = ObjCInterop.objc_getClass("WVScreenCaptureOutput");
                if (_outputClass != nint.Zero)
                {
                    // The existing class is used as-is; no method or protocol is added to it.
                    return;
                }
                throw new InvalidOperationException("Failed to create ObjC class for SCStreamOutput");
            }

            // Pin the delegate to prevent GC — critical for stream output callback
            _streamOutputCallbackDelegate = OnStreamOutputStatic;
            // Stored in a static field so the delegate, and with it the function pointer, stays
            // valid for as long as the class can be called.
            var fp = Marshal.GetFunctionPointerForDelegate(_streamOutputCallbackDelegate);
            ObjCInterop.class_addMethod(cls, SelStreamDidOutputSampleBuffer, fp, "v@:@@q"); // void: self _cmd stream sampleBuffer type

            // Add SCStreamOutput protocol conformance
            var protocol = ObjCInterop.objc_getProtocol("SCStreamOutput");
            // Conformance is added only when the runtime knows the protocol; registration proceeds
            // either way.
            if (protocol != nint.Zero)
            {
                ObjCInterop.class_addProtocol(cls, protocol);
            }

            // Methods and protocols are added before objc_registerClassPair because the class is
            // fixed once registered.
            ObjCInterop.objc_registerClassPair(cls);
            _outputClass = cls;
        }
    }

    /// <summary>
    /// Static bridge for SCStreamOutput callback. Since we can't easily capture 'this'
    /// in a static unmanaged function pointer, we use a static reference.
    /// </summary>
    private static void OnStreamOutputStatic(nint self, nint selector, nint stream, nint sampleBuffer, long outputType)
    {
        // Only handle screen output type
        if (outputType != SCStreamOutputTypeScreen) return;

        // Frames go to whichever instance last stored itself in _currentInstance; when it is null
        // the buffer is ignored.
        _currentInstance?.OnStreamOutput(sampleBuffer);
    }

    /// <summary>
    /// Instance method called from the static stream output callback.
    /// Extracts the CVPixelBuffer from the CMSampleBuffer and delivers it.
    /// </summary>
    private unsafe void OnStreamOutput(nint sampleBuffer)
    {
        // Drops frames that arrive before the start handler sets the flag or after stop clears it.
        if (!_isCapturing || sampleBuffer == nint.Zero) return;

        try
        {
            // The image buffer is obtained without a retain, so it is used only within this call
            // unless retained below.
            var pixelBuffer = ObjCInterop.CMSampleBufferGetImageBuffer(sampleBuffer);
            if (pixelBuffer == nint.Zero) return;

            var width = (int)ObjCInterop.CVPixelBufferGetWidth(pixelBuffer);
            var height = (int)ObjCInterop.CVPixelBufferGetHeight(pixelBuffer);
            // Microseconds come from a millisecond clock, e.g. 5123 ms becomes 5123000 µs, so the
            // last three digits are always zero.
            var timestampUs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1000;

            // Emit zero-copy GPU frame
            if (GpuFrameCaptured != null)
            {
                try
                {
                    // Retain pixel buffer for the consumer
                    ObjCInterop.CFRetain(pixelBuffer);

                    // Only CVPixelBufferPtr carries data here; the texture, device, context and
                    // format fields are left zero.
                    var gpuFrame = new GpuCaptureFrame
                    {
                        TexturePtr = nint.Zero,
                        DevicePtr = nint.Zero,
                        ContextPtr = nint.Zero,
                        DxgiFormat = 0,
                        Width = width,
                        Height = height,
                        TimestampUs = timestampUs,
                        CVPixelBufferPtr = pixelBuffer
                    };

                    // The retain above is not released on success, so handlers receive one
                    // reference to release; if the invoke throws, the catch releases it instead.
                    GpuFrameCaptured(this, new GpuFrameCapturedEventArgs { GpuFrame = gpuFrame });
                }
                catch (Exception ex)
                {
                    ObjCInterop.CFRelease(pixelBuffer);
                    _logger?.LogDebug(ex, "Error emitting GPU frame");
                }
            }

            // Also keep a CPU frame for CaptureFrameAsync and emit it for preview/fallback
            {
                // Locks read-only. The unlock in finally must pass the same flag.
                ObjCInterop.CVPixelBufferLockBaseAddress(pixelBuffer, ObjCInterop.kCVPixelBufferLock_ReadOnly);
                try
                {
                    var baseAddress = ObjCInterop.CVPixelBufferGetBaseAddress(pixelBuffer);
                    // The return inside try still runs the finally, so the buffer is unlocked even
                    // when no frame is produced.
                    if (baseAddress == nint.Zero) return;

                    // CoreVideo rows may be padded beyond width * 4 bytes.
                    var bytesPerRow = (int)ObjCInterop.CVPixelBufferGetBytesPerRow(pixelBuffer);
                    var tightStride = width * 4;
                    // E.g. 1920x1080 gives a tight stride of 7680 and an 8,294,400-byte array.
                    var rawData = new byte[tightStride * height];

                    // BGRA format, copy row-by-row to strip padding
                    var src = (byte*)baseAddress.ToPointer();
                    fixed (byte* dst = rawData)
                    {
                        // With no padding the whole image is one contiguous block and is copied in
                        // a single call.
                        if (bytesPerRow == tightStride)
                        {
                            System.Buffer.MemoryCopy(src, dst, rawData.Length, tightStride * (long)height);
                        }
                        else
                        {
                            for (int y = 0; y < height; y++)
                            {
                                // E.g. width 1000 with 4032 bytes per row copies 4000 bytes from
                                // each row and skips its 32 padding bytes.
                                System.Buffer.MemoryCopy(src + y * bytesPerRow, dst + y * tightStride, tightStride, tightStride);
                            }
                        }
                    }

                    var frame = new CaptureFrame
                    {
                        Data = rawData,
                        Width = width,
                        Height = height,
                        Stride = tightStride,
                        PixelFormat = CapturePixelFormat.BGRA,
                        TimestampUs = timestampUs
                    };

                    // Published before FrameCaptured so handlers calling CaptureFrameAsync see
                    // this frame.
                    _latestFrame = frame;

                    FrameCaptured?.Invoke(this, new FrameCapturedEventArgs { Frame = frame });
                }
                finally
                {
                    ObjCInterop.CVPixelBufferUnlockBaseAddress(pixelBuffer, ObjCInterop.kCVPixelBufferLock_ReadOnly);
                }
            }
        }
        catch (Exception ex)
        {
            // Errors are logged at debug level and swallowed so a bad buffer does not throw back
            // into the dispatch queue callback.
            _logger?.LogDebug(ex, "Error processing SCStream sample buffer");
        }
    }

    // Static instance reference for callback bridging
    private static MacOSScreenCaptureKitService? _currentInstance;

    /// <summary>
    /// Returns null before the first frame and after stop.
    /// </summary>
    public Task<CaptureFrame?> CaptureFrameAsync()
    {
        // Completes synchronously with the most recent pushed frame; it never waits for a new one
        // and may return the same frame twice.
        return Task.FromResult(_latestFrame);
    }

    // P/Invoke for CoreGraphics window and display capture
    private const string CoreGraphicsLib = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";

    [DllImport(CoreGraphicsLib)]
    private static extern nint CGWindowListCreateImage(CGRect screenBounds, uint listOption, uint windowID, uint imageOption);

    /// <summary>
    /// Four doubles in x, y, width, height order, matching the 64-bit CoreGraphics rectangle passed
    /// by value to CGWindowListCreateImage and returned by the frame selector.
    /// </summary>
    internal struct CGRect
    {
        public double X;
        public double Y;
        public double Width;
        public double Height;

        /// <summary>
        /// An infinite origin with zero size is the CoreGraphics null rectangle; passed as bounds
        /// it requests the smallest rectangle enclosing the chosen window.
        /// </summary>
        public static CGRect Null => new() { X = double.PositiveInfinity, Y = double.PositiveInfinity, Width = 0, Height = 0 };
    }

    /// <summary>
    /// Bit flags combined with OR; IncludingWindow restricts the list to the single window ID
    /// given.
    /// </summary>
    private const uint kCGWindowListOptionIncludingWindow = 1 << 3;
    /// <summary>
    /// IgnoreFraming leaves out framing effects such as the shadow, and NominalResolution captures
    /// at point size rather than backing scale.
    /// </summary>
    private const uint kCGWindowImageBoundsIgnoreFraming = 1 << 0;
    private const uint kCGWindowImageNominalResolution = 1 << 4;

    [DllImport(CoreGraphicsLib)]
    private static extern ulong CGImageGetWidth(nint image);

    [DllImport(CoreGraphicsLib)]
    private static extern ulong CGImageGetHeight(nint image);

    [DllImport(CoreGraphicsLib)]
    private static extern ulong CGImageGetBytesPerRow(nint image);

    [DllImport(CoreGraphicsLib)]
    private static extern uint CGImageGetBitmapInfo(nint image);

    [DllImport(CoreGraphicsLib)]
    private static extern nint CGImageGetDataProvider(nint image);

    [DllImport(CoreGraphicsLib)]
    private static extern nint CGDataProviderCopyData(nint provider);

    [DllImport(CoreGraphicsLib)]
    private static extern void CGImageRelease(nint image);

    private const string CoreFoundationLib = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    [DllImport(CoreFoundationLib)]
    private static extern nint CFDataGetBytePtr(nint theData);

    [DllImport(CoreFoundationLib)]
    private static extern long CFDataGetLength(nint theData);

    [DllImport(CoreFoundationLib)]
    private static extern void CFRelease(nint cf);

    [DllImport(CoreGraphicsLib)]
    private static extern nint CGDisplayCreateImage(uint display);

    /// <summary>
    /// Capture a single window as PNG using CGWindowListCreateImage.
    /// Returns null if the window cannot be captured (e.g. removed or inaccessible).
    /// </summary>
    public byte[]? CaptureWindowThumbnailPng(nint windowHandle, int targetWidth, int targetHeight)
    {
        try
        {
            // Expects the window ID that GetCaptureSourcesAsync stored in WindowHandle.
            var windowId = (uint)windowHandle.ToInt64();
            var cgImage = CGWindowListCreateImage(CGRect.Null, kCGWindowListOptionIncludingWindow, windowId, kCGWindowImageBoundsIgnoreFraming | kCGWindowImageNominalResolution);
            if (cgImage == nint.Zero)
            {
                return null;
            }

            try
            {
                return CGImageToPng(cgImage, targetWidth, targetHeight);
            }
            finally
            {
                // The CGImage is released after encoding whether CGImageToPng returns or throws.
                CGImageRelease(cgImage);
            }
        }
        catch
        {
            // Any failure, including one from SkiaSharp, yields null.
            return null;
        }
    }

    /// <summary>
    /// Capture a full display/screen as PNG using CGDisplayCreateImage.
    /// </summary>
    public byte[]? CaptureScreenPng(nint hMonitor, int targetWidth, int targetHeight)
    {
        try
        {
            // Expects the display ID that GetCaptureSourcesAsync stored in WindowHandle.
            var displayId = (uint)hMonitor.ToInt64();
            var cgImage = CGDisplayCreateImage(displayId);
            if (cgImage == nint.Zero)
            {
                return null;
            }

            try
            {
                return CGImageToPng(cgImage, targetWidth, targetHeight);
            }
            finally
            {
                CGImageRelease(cgImage);
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the CGImage as 4 bytes per pixel, rewrites each pixel into an SKBitmap in B,G,R,A
    /// order with opaque alpha, scales when the requested size differs, and returns PNG bytes; null
    /// when pixel data or the resize is unavailable.
    /// </summary>
    private unsafe byte[]? CGImageToPng(nint cgImage, int targetWidth, int targetHeight)
    {
        // Get raw pixel data from CGImage
        var width = (int)CGImageGetWidth(cgImage);
        var height = (int)CGImageGetHeight(cgImage);
        var bytesPerRow = (int)CGImageGetBytesPerRow(cgImage);
        var dataProvider = CGImageGetDataProvider(cgImage);
        if (dataProvider == nint.Zero) return null;

        // The copied CFData is owned here and released in the outer finally.
        var data = CGDataProviderCopyData(dataProvider);
        if (data == nint.Zero) return null;

        try
        {
            var bytes = CFDataGetBytePtr(data);
            if (bytes == nint.Zero) return null;

            var bitmapInfo = CGImageGetBitmapInfo(cgImage);
            // PremultipliedFirst (2), First (4) and NoneSkipFirst (6) put alpha first, the rest last.
            var alphaInfo = bitmapInfo & 0x1Fu;
            var alphaFirst = alphaInfo is 2 or 4 or 6;
            // Only 32-bit little-endian (0x2000) reverses the bytes; any other order is read as big.
            // Memory order: B,G,R,A or A,B,G,R when little; A,R,G,B or R,G,B,A when big.
            var little = (bitmapInfo & 0x7000u) == 0x2000;
            // Worked cases: little with alpha first is B,G,R,A, so B at 0 and step 1 reads G at 1
            // and R at 2; big with alpha first is A,R,G,B, so B at 3 and step -1 reads G at 2 and
            // R at 1; big with alpha last is R,G,B,A, giving B 2, G 1, R 0.
            var bIdx = little ? (alphaFirst ? 0 : 1) : (alphaFirst ? 3 : 2);
            var step = little ? 1 : -1;

            // The using declaration disposes this bitmap when the method exits, after encoding.
            using var skBitmap = new SKBitmap(width, height, false);

            unsafe
            {
                byte* src = (byte*)bytes.ToPointer();
                byte* dst = (byte*)skBitmap.GetPixels().ToPointer();

                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        // Source rows advance by the image's bytesPerRow, destination rows by the
                        // packed width * 4.
                        int srcIdx = y * bytesPerRow + x * 4;
                        int dstIdx = (y * width + x) * 4;

                        dst[dstIdx + 0] = src[srcIdx + bIdx];            // B
                        dst[dstIdx + 1] = src[srcIdx + bIdx + step];     // G
                        dst[dstIdx + 2] = src[srcIdx + bIdx + 2 * step]; // R
                        dst[dstIdx + 3] = 255;                           // A (opaque)
                    }
                }
            }

            SKBitmap final;
            // A difference in either dimension triggers a linear resize to exactly the target
            // size, so the aspect ratio is not preserved.
            if (targetWidth != width || targetHeight != height)
            {
                var resized = skBitmap.Resize(
                    new SKImageInfo(targetWidth, targetHeight),
                    new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
                if (resized is null)
                {
                    return null;
                }
                final = resized;
            }
            else
            {
                final = skBitmap;
            }

            try
            {
                using var pngData = final.Encode(SKEncodedImageFormat.Png, 100);
                return pngData.ToArray();
            }
            finally
            {
                // Only the resized copy is disposed here; the original is disposed by its using
                // declaration.
                if (!ReferenceEquals(final, skBitmap))
                {
                    final.Dispose();
                }
            }
        }
        finally
        {
            CFRelease(data);
        }
    }

    /// <summary>
    /// Converts an NSString through its UTF-8 buffer; returns null for a nil string or a null
    /// buffer.
    /// </summary>
    private static string? GetNSString(nint nsString)
    {
        if (nsString == nint.Zero) return null;
        var utf8 = ObjCInterop.msgSend(nsString, SelUTF8String);
        if (utf8 == nint.Zero) return null;
        // The bytes are copied up to the terminating zero, so the managed string does not depend
        // on the NSString afterwards.
        return Marshal.PtrToStringUTF8(utf8);
    }

    /// <summary>
    /// Releases the session objects stream first; zeroing each field after its release means a
    /// repeat call passes zero handles rather than released ones.
    /// </summary>
    private void CleanupCaptureResources()
    {
        ObjCInterop.Release(_scStream);
        _scStream = nint.Zero;
        ObjCInterop.Release(_scStreamOutput);
        _scStreamOutput = nint.Zero;
        ObjCInterop.Release(_contentFilter);
        _contentFilter = nint.Zero;
        ObjCInterop.Release(_streamConfig);
        _streamConfig = nint.Zero;
    }

    /// <summary>
    /// Stops capture first so no frame uses the stream while the cached native objects are
    /// released.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        await StopCaptureAsync();

        if (_displays != null)
        {
            foreach (var d in _displays) ObjCInterop.Release(d.NativeDisplay);
            _displays = null;
        }

        if (_windows != null)
        {
            foreach (var w in _windows) ObjCInterop.Release(w.NativeWindow);
            _windows = null;
        }

        ObjCInterop.Release(_shareableContent);
        _shareableContent = nint.Zero;

        // Marked disposed only after every release above has run, so an exception leaves the flag
        // false.
        _disposed = true;
        GC.SuppressFinalize(this);
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Blocks on DisposeAsync, which stops and releases the display, window and shareable
        // content objects.
        try { DisposeAsync().AsTask().GetAwaiter().GetResult(); }
        catch (Exception ex) { _logger?.LogError(ex, "Error stopping capture during disposal"); }
        // Set even when DisposeAsync threw, so a failed disposal is not retried by the finalizer.
        _disposed = true;
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The finalizer takes the same blocking path as Dispose, including the stop call on the native
    /// stream.
    /// </summary>
    ~MacOSScreenCaptureKitService() => Dispose();
}
