/*
 * Enumerates X11 displays and windows as capture sources, and captures their pixels either as
 * small PNG or Avalonia thumbnails or as a stream of BGRA frames. Enumeration opens its own
 * short-lived connection and records each monitor's root-window rectangle in _displayGeometries;
 * later screen captures look that rectangle up by the source's handle. StartCaptureAsync opens a
 * long-lived connection in _display and starts CaptureLoop, which calls CaptureCurrentFrame about
 * 30 times a second, caches the result for CaptureFrameAsync and raises FrameCaptured. Display
 * frames use a shared-memory XShm image when possible and XGetImage otherwise, and
 * StopCaptureAsync stops the loop before freeing that state under _displayLock.
 */
using System.Diagnostics;
using Avalonia.Media.Imaging;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using SkiaSharp;
using CyreMex.Avalonia.Models;
using CyreMex.Avalonia.Services.Linux;
using CyreMex.Avalonia.Services.VideoEncoding;

namespace CyreMex.Avalonia.Services;

/// <summary>
/// Linux X11 capture service.
/// Uses X11 for screen capture.
/// </summary>
public class LinuxCaptureService : ICaptureService
{
	private readonly ILogger<LinuxCaptureService> _logger;
	/// <summary>
	/// Read by the capture loop on every iteration, so clearing it ends the loop even before
	/// cancellation is observed.
	/// </summary>
	private volatile bool _isCapturing;
	/// <summary>
	/// Source chosen by StartCaptureAsync and read under _displayLock by CaptureCurrentFrame, which
	/// returns null once StopCaptureAsync sets it to null.
	/// </summary>
	private volatile CaptureSource? _currentSource;
	/// <summary>
	/// Long-lived connection used only while capturing; enumeration and thumbnail methods open
	/// their own connections instead. It is zero whenever no capture is running.
	/// </summary>
	private nint _display;
	/// <summary>
	/// Set once Dispose(bool) has run, so repeated disposal does nothing.
	/// </summary>
	private volatile bool _disposed;

	// Periodic frame capture
	private CancellationTokenSource? _captureLoopCts;
	/// <summary>
	/// Task running CaptureLoop; StopCaptureAsync awaits it with a timeout.
	/// </summary>
	private Task? _captureLoopTask;
	/// <summary>
	/// Most recent successful frame from the loop. CaptureFrameAsync hands this same object out,
	/// and it is cleared on stop.
	/// </summary>
	private volatile CaptureFrame? _latestFrame;
	/// <summary>
	/// At 30 the loop aims for one frame every 33.3 ms, and it also uses this count as the
	/// threshold of consecutive failures for its warning.
	/// </summary>
	private const int TargetFrameRate = 30;

	// --- XRandR extern declarations ---

	private const string LibXrandrName = "libXrandr.so.2";

	/// <summary>
	/// Managed mirror of Xrandr's XRRMonitorInfo, read entry by entry from the array XRRGetMonitors
	/// returns. Field order and sizes must match the native struct, because the array stride is
	/// taken from Marshal.SizeOf of this type. name is an atom, x/y/width/height are root-window
	/// pixels, and outputs points to noutput output IDs.
	/// </summary>
	private struct XRRMonitorInfo
	{
		public nuint name;
		public int primary;
		public int automatic;
		public int noutput;
		public int x;
		public int y;
		public int width;
		public int height;
		public int mwidth;
		public int mheight;
		public nint outputs;
	}

	/// <summary>
	/// With get_active true only active monitors are returned; a non-zero result must be released
	/// with XRRFreeMonitors.
	/// </summary>
	[DllImport(LibXrandrName, EntryPoint = "XRRGetMonitors")]
	private static extern nint XRRGetMonitors(nint display, nint window, bool get_active, out int nmonitors);

	[DllImport(LibXrandrName, EntryPoint = "XRRFreeMonitors")]
	private static extern void XRRFreeMonitors(nint monitors);

	/// <summary>
	/// Returns the primary output ID, or 0 when none is set; MonitorContainsOutput treats 0 as no
	/// match.
	/// </summary>
	[DllImport(LibXrandrName, EntryPoint = "XRRGetOutputPrimary")]
	private static extern nuint XRRGetOutputPrimary(nint display, nint window);

	// --- XShm extern declarations ---

	internal const string LibXextName = "libXext.so.6";
	internal const string LibCName = "libc";

	/// <summary>
	/// Mirror of the native XShmSegmentInfo, passed by ref to XShmCreateImage, XShmAttach and
	/// XShmDetach; shmid and shmaddr are filled in from shmget and shmat.
	/// </summary>
	internal struct XShmSegmentInfo
	{
		public nuint shmseg;
		public int shmid;
		public nint shmaddr;
		public int readOnly;
	}

	[DllImport(LibXextName, EntryPoint = "XShmQueryExtension")]
	internal static extern int XShmQueryExtension(nint display);

	[DllImport(LibXextName, EntryPoint = "XShmAttach")]
	internal static extern int XShmAttach(nint display, ref XShmSegmentInfo shminfo);

	[DllImport(LibXextName, EntryPoint = "XShmDetach")]
	internal static extern int XShmDetach(nint display, ref XShmSegmentInfo shminfo);

	[DllImport(LibXextName, EntryPoint = "XShmCreateImage")]
	internal static extern nint XShmCreateImage(
		nint display, nint visual, uint depth, int format,
		nint data, ref XShmSegmentInfo shminfo, uint width, uint height);

	[DllImport(LibXextName, EntryPoint = "XShmGetImage")]
	internal static extern int XShmGetImage(
		nint display, nint drawable, nint image, int x, int y, ulong plane_mask);

	// --- libc shared memory ---

	internal const int IPC_PRIVATE = 0;
	internal const int IPC_CREAT = 512;
	internal const int IPC_RMID = 0;

	[DllImport(LibCName, EntryPoint = "shmget")]
	internal static extern int shmget(int key, nuint size, int shmflg);

	[DllImport(LibCName, EntryPoint = "shmat")]
	internal static extern nint shmat(int shmid, nint shmaddr, int shmflg);

	[DllImport(LibCName, EntryPoint = "shmdt")]
	internal static extern int shmdt(nint shmaddr);

	[DllImport(LibCName, EntryPoint = "shmctl")]
	internal static extern int shmctl(int shmid, int cmd, nint buf);

	// SHM state
	private bool _shmAvailable;
	/// <summary>
	/// Set after the first probe so the extension query runs once per instance. It is never reset,
	/// so the result carries over across start/stop cycles.
	/// </summary>
	private bool _shmProbed;
	/// <summary>
	/// True only between a fully successful TryInitializeShm and the next CleanupShm, which uses it
	/// to skip a second cleanup.
	/// </summary>
	private bool _shmInitialized;
	private XShmSegmentInfo _shmInfo;
	/// <summary>
	/// Unmanaged copy of _shmInfo whose address is written into the image's obdata; it is freed in
	/// CleanupShm.
	/// </summary>
	private nint _shmInfoNative;
	private nint _shmImage;
	/// <summary>
	/// Size the current SHM image was built for; a different requested size rebuilds it.
	/// </summary>
	private int _shmWidth, _shmHeight;

	// Thread safety: protects _display from concurrent access
	// (_display is accessed by both CaptureLoop thread and StopCapture thread)
	private readonly object _displayLock = new();

	// Per-display geometries keyed by synthetic display handle (display_N → 1..N).
	// Updated when display enumeration runs.
	private volatile Dictionary<nint, DisplayGeometry> _displayGeometries = new();

	/// <summary>
	/// One rectangle per enumerated display in RootWindow coordinates, used both to crop captures
	/// and to place windows on a display.
	/// </summary>
	private record struct DisplayGeometry(
		nint RootWindow, int X, int Y, int Width, int Height);

	public string CaptureMethodName => "X11";
	public event EventHandler<FrameCapturedEventArgs>? FrameCaptured;
	public bool IsCapturing => _isCapturing;

	public LinuxCaptureService(ILogger<LinuxCaptureService> logger)
	{
		_logger = logger;
	}

	/// <summary>
	/// Frames are always CPU byte arrays copied out of X images.
	/// </summary>
	public bool SupportsGpuFrames => false;

	/// <summary>
	/// Runs the blocking X11 calls on a pool thread and returns displays first, then a separator
	/// entry, then windows. If libX11 is missing or no display opens, the list is empty; any other
	/// exception reaches the caller after the connection is closed.
	/// </summary>
	public async Task<IEnumerable<CaptureSource>> GetCaptureSourcesAsync(bool includeThumbnails = true)
	{
		return await Task.Run(() =>
		{
			var sources = new List<CaptureSource>();
			nint display = IntPtr.Zero;
			nint previousHandler = IntPtr.Zero;

			try
			{
				 try
				 {
					 display = X11Interop.XOpenDisplay(null);
				  }
				  catch (DllNotFoundException)
				  {
					 _logger.LogWarning("X11 library not found. Make sure libX11 is installed");
					 return sources;
				  }
				
						if (display == IntPtr.Zero)
						{
							_logger.LogWarning("Failed to open X11 display");
							return sources;
						}

						// A window destroyed during the walk fails its calls with BadWindow; with
						// errors ignored those calls return failure and the window is skipped.
						previousHandler = X11Interop.XSetErrorHandler(X11Interop.IgnoreErrors);

				// Must run before GetWindows, which reads the geometries this call stores to give
				// each window a DisplayId.
				sources.AddRange(GetDisplays(display, includeThumbnails));

				sources.Add(new CaptureSource
				{
					Id = "separator_windows",
					Type = CaptureSourceType.Separator,
					Name = "Windows"
				});

					var windows = GetWindows(display, includeThumbnails);
					_logger.LogDebug("Found {Count} windows", windows.Count);
					sources.AddRange(windows);
			}
			finally
			{
				// The error handler is installed only after a display opened, so restoring it
				// belongs under the same check.
				if (display != IntPtr.Zero)
				{
					X11Interop.XCloseDisplay(display);
					X11Interop.XSetErrorHandler(previousHandler);
				}
			}

			return sources;
		});
	}

	/// <summary>
	/// 使用 XRandR 枚举所有显示器。
	/// 多显示器系统（两台或更多显示器）使用 XRandR 枚举所有输出。
	/// 不可用时回退到单显示器枚举。
	/// </summary>
	private List<CaptureSource> GetDisplays(nint display, bool includeThumbnails)
	{
		// Only a missing libXrandr triggers the fallback here; an empty monitor list is handled
		// inside GetDisplaysViaXRandR.
		try
		{
			return GetDisplaysViaXRandR(display, includeThumbnails);
		}
		catch (DllNotFoundException)
		{
			_logger.LogInformation("libXrandr not found, falling back to single-display enumeration");
			return GetDisplaysFallback(display, includeThumbnails);
		}
	}

	/// <summary>
	/// Reads each monitor entry and builds a source with synthetic handle i + 1 and id display_i,
	/// storing its rectangle under that handle. The new dictionary replaces _displayGeometries only
	/// after the loop, so readers never see a half-filled map; when no monitors come back the
	/// single-display fallback is used.
	/// </summary>
	private List<CaptureSource> GetDisplaysViaXRandR(nint display, bool includeThumbnails)
	{
		var sources = new List<CaptureSource>();
		var newGeometries = new Dictionary<nint, DisplayGeometry>();
		nint rootWindow = X11Interop.XDefaultRootWindow(display);

		nint monitors = XRRGetMonitors(display, rootWindow, true, out int nmonitors);
		if (monitors == IntPtr.Zero || nmonitors == 0)
		{
			if (monitors != IntPtr.Zero)
				XRRFreeMonitors(monitors);
			return GetDisplaysFallback(display, includeThumbnails);
		}

		try
		{
			nuint primaryOutput = XRRGetOutputPrimary(display, rootWindow);
			int monitorSize = Marshal.SizeOf<XRRMonitorInfo>();

			for (int i = 0; i < nmonitors; i++)
			{
				// Entries are contiguous, so entry i lies i * monitorSize bytes past the array
				// start.
				var info = Marshal.PtrToStructure<XRRMonitorInfo>(monitors + i * monitorSize);

				// A zero or unresolvable name atom falls back to "Output N", numbered from 1.
				string name = GetAtomName(display, info.name) ?? $"Output {i + 1}";
				bool isPrimary = MonitorContainsOutput(info, primaryOutput);

				// Synthetic handle: display_0=1, display_1=2, ...
				nint displayHandle = new nint(i + 1);
				newGeometries[displayHandle] = new DisplayGeometry(
					rootWindow, info.x, info.y, info.width, info.height);

				string displayName = isPrimary
					? $"{name} - Primary ({info.width}x{info.height})"
					: $"{name} ({info.width}x{info.height})";

				// Thumbnails grab the monitor's region of the root window and scale it down to
				// 48x36 in CaptureXImageToPng.
				var thumbnail = includeThumbnails
					? CaptureXImageToBitmap(display, rootWindow, info.x, info.y,
						(uint)info.width, (uint)info.height, 48, 36)
					: null;

				sources.Add(new CaptureSource
				{
					Id      = $"display_{i}",
					Name    = displayName,
					Type    = CaptureSourceType.Display,
					WindowHandle = displayHandle,
					ScreenWidth  = info.width,
					ScreenHeight = info.height,
					IsPrimary    = isPrimary,
					X = info.x,
					Y = info.y,
					Thumbnail = thumbnail
				});
			}
		}
		finally
		{
			// Freed in finally, so an exception from a thumbnail grab or a name lookup still
			// releases the array.
			XRRFreeMonitors(monitors);
		}

		_displayGeometries = newGeometries;
		return sources;
	}

	/// <summary>
	/// Treats the whole root window as one display at origin 0,0. Unlike the XRandR path, the
	/// handle and geometry key here is the root window ID itself rather than 1, and
	/// CaptureScreenPng and CaptureCurrentFrame look it up under that key.
	/// </summary>
	private List<CaptureSource> GetDisplaysFallback(nint display, bool includeThumbnails)
	{
		nint rootWindow = X11Interop.XDefaultRootWindow(display);
		X11Interop.XGetGeometry(display, rootWindow,
			out _, out _, out _,
			out uint width, out uint height, out _, out _);

		nint displayHandle = rootWindow;
		_displayGeometries = new Dictionary<nint, DisplayGeometry>
		{
			[displayHandle] = new DisplayGeometry(rootWindow, 0, 0, (int)width, (int)height)
		};

		return new List<CaptureSource>(1)
		{
			new CaptureSource
			{
				Id       = "display_0",
				Name     = $"Display 1 ({width}x{height})",
				Type     = CaptureSourceType.Display,
				WindowHandle = displayHandle,
				ScreenWidth  = (int)width,
				ScreenHeight = (int)height,
				IsPrimary    = true,
				X = 0,
				Y = 0,
				Thumbnail = includeThumbnails
					? CaptureXImageToBitmap(display, rootWindow, 0, 0, width, height, 48, 36)
					: null
			}
		};
	}

	/// <summary>
	/// 将 X11 原子（如 "DP-1"）解析为其字符串名称。
	/// 使用 XFree 释放返回的字符串。
	/// </summary>
	private static string? GetAtomName(nint display, nuint atom)
	{
		// Atom 0 is X11's None, so there is no name to look up.
		if (atom == 0)
			return null;

		nint namePtr = X11Interop.XGetAtomName(display, atom);
		if (namePtr == IntPtr.Zero)
			return null;

		// The string is copied into managed memory before XFree releases the native buffer on the
		// next line.
		string? name = Marshal.PtrToStringAnsi(namePtr);
		X11Interop.XFree(namePtr);
		return name;
	}

	/// <summary>
	/// 检查 XRandR 显示器是否包含指定的输出原子。
	/// </summary>
	private static bool MonitorContainsOutput(XRRMonitorInfo monitor, nuint outputId)
	{
		// A primary ID of 0 means no primary output is set, so no monitor is marked primary.
		if (outputId == 0 || monitor.noutput == 0 || monitor.outputs == IntPtr.Zero)
			return false;

		for (int j = 0; j < monitor.noutput; j++)
		{
			// outputs is an array of pointer-sized output IDs, so element j sits at j *
			// IntPtr.Size.
			if (Marshal.ReadIntPtr(monitor.outputs, j * IntPtr.Size) == (nint)outputId)
				return true;
		}

		return false;
	}

	/// <summary>
	/// Walks the whole window tree from the root and tags each found window with the display
	/// holding its top-left corner. It then sorts by process name and then window name; the default
	/// string comparer puts a null process name first.
	/// </summary>
	private List<CaptureSource> GetWindows(nint display, bool includeThumbnails)
	{
		var sources = new List<CaptureSource>();
		nint rootWindow = X11Interop.XDefaultRootWindow(display);

		EnumerateWindows(display, rootWindow, sources, includeThumbnails);

		// Assign each window a DisplayId based on which display it belongs to.
		var geometries = _displayGeometries;
		foreach (var win in sources)
		{
			win.DisplayId = FindDisplayForWindow(display, rootWindow, win.WindowHandle, geometries);
		}

		return sources
			.OrderBy(w => w.ProcessName)
			.ThenBy(w => w.Name)
			.ToList();
	}

	/// <summary>
	/// 将窗口映射到包含其左上角的显示器。
	/// </summary>
	private string FindDisplayForWindow(nint display, nint rootWindow, nint windowHandle,
		Dictionary<nint, DisplayGeometry> geometries)
	{
		// Translates the window's origin into root coordinates; if the call fails the window is
		// assigned display_0.
		if (X11Interop.XTranslateCoordinates(display, windowHandle, rootWindow,
			0, 0, out int rootX, out int rootY, out _) == 0)
		{
			return "display_0";
		}

		// The index counts entries in the order the dictionary enumerates them and becomes a
		// display_N id. For example, if the second entry is a 1920-wide monitor at x = 1920, a
		// window whose corner is at root (2000, 100) gets display_1.
		int index = 0;
		foreach (var (_, geo) in geometries)
		{
			// Left and top edges are inclusive and right and bottom edges exclusive, so a point at
			// x = X + Width belongs to the next display.
			if (rootX >= geo.X && rootX < geo.X + geo.Width &&
				rootY >= geo.Y && rootY < geo.Y + geo.Height)
			{
				return $"display_{index}";
			}
			index++;
		}

		// Windows whose corner lies outside every display, such as one dragged to negative
		// coordinates, also map to display_0.
		return "display_0";
	}

	/// <summary>
	/// Depth-first recursion: the children of every child are visited whether or not the child
	/// itself was listed, so a named frame and named windows nested inside it can both appear.
	/// </summary>
	private void EnumerateWindows(nint display, nint window, List<CaptureSource> windows, bool includeThumbnails)
	{
		X11Interop.XQueryTree(display, window, out _, out _, out nint childrenPtr, out uint numChildren);

		if (childrenPtr != IntPtr.Zero)
		{
			for (int i = 0; i < numChildren; i++)
			{
				nint childWindow = Marshal.ReadIntPtr(childrenPtr, i * IntPtr.Size);

				var attrs = new X11Interop.XWindowAttributes();
				if (X11Interop.XGetWindowAttributes(display, childWindow, ref attrs) != 0)
				{
					// Check if window is mapped and visible
					if (attrs.map_state == X11Interop.IsViewable && attrs.width > 1 && attrs.height > 1)
					{
						// Skip our own app's windows using X11 standard property
						int? pid = X11WindowEnumerator.GetWindowPid(display, childWindow);
						// Windows owned by this process are never listed. Their children are still
						// searched, and continue skips the recursion at the loop end so that
						// subtree is not walked twice.
						if (pid == Environment.ProcessId)
						{
							EnumerateWindows(display, childWindow, windows, includeThumbnails);
							continue;
						}

						string? name = X11WindowEnumerator.GetWindowName(display, childWindow);
						string? processName = X11WindowEnumerator.GetProcessNameFromPid(pid);

						// Windows with no name are not listed.
						if (!string.IsNullOrEmpty(name))
						{
							_logger.LogDebug("Found window: {Name} (Process: {Process})", name, processName);

							windows.Add(new CaptureSource
							{
								Id = $"window_{childWindow.ToInt64()}",
								Name = name,
								ProcessName = processName,
								Type = CaptureSourceType.Window,
								WindowHandle = childWindow,
								Thumbnail = includeThumbnails
									? CaptureXImageToBitmap(display, childWindow, 0, 0, (uint)attrs.width, (uint)attrs.height, 48, 36)
									: null
							});
						}
					}
				}

				// Reached for every child that was not skipped above, listed or not.
				EnumerateWindows(display, childWindow, windows, includeThumbnails);
			}

			X11Interop.XFree(childrenPtr);
		}
	}

	// ── Frame capture ────────────────────────────────────────────────────────

	/// <summary>
	/// Captures the visible portion of an X11 drawable starting at (srcX, srcY), grabs the pixels,
	/// and optionally resizes to the target dimensions.
	/// Returns PNG-encoded bytes at the target resolution, or null on failure.
	/// </summary>
	internal unsafe byte[]? CaptureXImageToPng(
		nint display, nint drawable,
		int srcX, int srcY,
		uint srcWidth, uint srcHeight,
		int targetWidth, int targetHeight)
	{
		try
		{
			// Capture the region at full resolution starting from (srcX, srcY).
			nint ximagePtr = X11Interop.XGetImage(display, drawable,
				srcX, srcY, srcWidth, srcHeight,
				0xFFFFFFFFUL, X11Interop.ZPixmap);
			// A zero image means the grab failed, so no bitmap is built.
			if (ximagePtr == IntPtr.Zero) return null;

			try
			{
				var ximage = Marshal.PtrToStructure<X11Interop.XImage>(ximagePtr);
				int imageWidth = ximage.width;
				int imageHeight = ximage.height;

				// Copy pixels (a ZPixmap is B,G,R,X in memory, like the bitmap), forcing alpha to opaque.
				using var original = new SKBitmap(imageWidth, imageHeight, isOpaque: false);
				byte* srcPtr = (byte*)ximage.data;
				byte* dstPtr = (byte*)original.GetPixels();

				for (int y = 0; y < imageHeight; y++)
				{
					for (int x = 0; x < imageWidth; x++)
					{
						// Source rows are bytes_per_line apart and may carry padding, while the
						// bitmap rows are packed. For example, pixel (10, 2) reads from 2 *
						// bytes_per_line + 40 and writes to (2 * imageWidth + 10) * 4.
						int srcIdx = y * ximage.bytes_per_line + x * 4;
						int dstIdx = (y * imageWidth + x) * 4;
						dstPtr[dstIdx + 0] = srcPtr[srcIdx + 0]; // B
						dstPtr[dstIdx + 1] = srcPtr[srcIdx + 1]; // G
						dstPtr[dstIdx + 2] = srcPtr[srcIdx + 2]; // R
						// Alpha is forced to 255 instead of taking the fourth source byte.
						dstPtr[dstIdx + 3] = 255;
					}
				}

				// Downscale to target dimensions if needed
				SKBitmap? scaled = null;
				SKBitmap toEncode = original;
				// Thumbnails request 48x36, so a 1920x1080 grab is always resized; when the sizes
				// are equal the resize is skipped and the original is encoded.
				if (targetWidth != imageWidth || targetHeight != imageHeight)
				{
					scaled = original.Resize(new SKImageInfo(targetWidth, targetHeight), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
					// A failed resize yields null rather than an unscaled image.
					if (scaled is null) return null;
					toEncode = scaled;
				}

				// A using statement on a null scaled bitmap is allowed and disposes nothing.
				using (scaled)
				using (SKData data = toEncode.Encode(SKEncodedImageFormat.Png, quality: 100))
					return data.ToArray();
			}
			finally
			{
				// Runs on every path after a successful grab, including the early null return
				// after a failed resize.
				X11Interop.XDestroyImage(ximagePtr);
			}
		}
		catch (Exception ex)
		{
			// Any failure during conversion or encoding is logged and turned into null, so one bad
			// thumbnail does not abort enumeration.
			_logger.LogWarning(ex, "Failed to capture X image to PNG");
			return null;
		}
	}

	/// <summary>
	/// Captures the visible portion of an X11 drawable starting at (srcX, srcY) and converts it
	/// to an Avalonia Bitmap scaled to the target dimensions.
	/// </summary>
	private Bitmap? CaptureXImageToBitmap(
		nint display, nint drawable,
		int srcX, int srcY,
		uint srcWidth, uint srcHeight,
		int targetWidth, int targetHeight)
	{
		// Round-trips through PNG so the Avalonia Bitmap is built from encoded bytes, and returns
		// null whenever the PNG path does.
		byte[]? pngBytes = CaptureXImageToPng(display, drawable, srcX, srcY, srcWidth, srcHeight,
			targetWidth, targetHeight);
		if (pngBytes is null) return null;
		using var ms = new MemoryStream(pngBytes);
		return new Bitmap(ms);
	}

	// ── ICaptureService ──────────────────────────────────────────────────────

	public byte[]? CaptureWindowThumbnailPng(nint windowHandle, int targetWidth, int targetHeight)
	{
		// Uses its own display connection, separate from _display, and does not take _displayLock.
		// The grab area is the window's current size; a missing libX11, a failed connection or an
		// unreadable window gives null.
		nint display = IntPtr.Zero;
		try
		{
			display = X11Interop.XOpenDisplay(null);
			if (display == IntPtr.Zero)
				return null;

			var attrs = new X11Interop.XWindowAttributes();
			if (X11Interop.XGetWindowAttributes(display, windowHandle, ref attrs) == 0)
				return null;

			return CaptureXImageToPng(display, windowHandle, 0, 0, (uint)attrs.width, (uint)attrs.height, targetWidth, targetHeight);
		}
		catch (DllNotFoundException)
		{
			return null;
		}
		finally
		{
			if (display != IntPtr.Zero)
				X11Interop.XCloseDisplay(display);
		}
	}

	/// <summary>
	/// Captures a screen region as PNG data.
	/// Uses the stored DisplayGeometry for the display to get its root window,
	/// position, and size — capturing only that display's region.
	/// </summary>
	public byte[]? CaptureScreenPng(nint hMonitor, int targetWidth, int targetHeight)
	{
		// Needs geometries from an earlier GetCaptureSourcesAsync; an unknown handle returns null
		// without touching X11.
		if (!_displayGeometries.TryGetValue(hMonitor, out var geo))
			return null;

		nint display = IntPtr.Zero;
		try
		{
			display = X11Interop.XOpenDisplay(null);
			if (display == IntPtr.Zero) return null;

			return CaptureXImageToPng(display, geo.RootWindow, geo.X, geo.Y, (uint)geo.Width, (uint)geo.Height, targetWidth, targetHeight);
		}
		catch (DllNotFoundException)
		{
			return null;
		}
		finally
		{
			if (display != IntPtr.Zero)
				X11Interop.XCloseDisplay(display);
		}
	}

	// ── SHM helpers ──────────────────────────────────────────────────────────

	private void ProbeShmAvailability(nint display)
	{
		// Runs at most once per instance; see _shmProbed.
		if (_shmProbed) return;
		_shmProbed = true;

		try
		{
			_shmAvailable = XShmQueryExtension(display) != 0;
			_logger.LogInformation("MIT-SHM extension available: {Available}", _shmAvailable);
		}
		catch (DllNotFoundException)
		{
			// After this, _shmAvailable stays false, so every frame uses XGetImage.
			_logger.LogInformation("libXext not found, MIT-SHM unavailable");
			_shmAvailable = false;
		}
	}

	/// <summary>
	/// Builds a ZPixmap XShm image of width x height backed by a new SysV shared-memory segment
	/// attached to the X server. An existing image of the same size is reused, and a size change
	/// tears it down first. Each failure step undoes what earlier steps created and returns false,
	/// leaving _shmAvailable set so the next frame retries; only an exception turns SHM off for the
	/// rest of the instance's life.
	/// </summary>
	private bool TryInitializeShm(nint display, nint visual, uint depth, int width, int height)
	{
		if (_shmInitialized)
		{
			if (_shmWidth != width || _shmHeight != height)
				CleanupShm(display); // size changed, re-create
		}
		if (_shmInitialized) return true;

		try
		{
			_shmInfo = new XShmSegmentInfo();

			_shmImage = XShmCreateImage(display, visual, depth, X11Interop.ZPixmap,
				IntPtr.Zero, ref _shmInfo, (uint)width, (uint)height);
			if (_shmImage == IntPtr.Zero)
			{
				_logger.LogWarning("XShmCreateImage failed");
				return false;
			}

			var ximage = Marshal.PtrToStructure<X11Interop.XImage>(_shmImage);
			// The segment holds one full image. For example, 7680-byte lines times 1080 rows give
			// 8,294,400 bytes.
			nuint segmentSize = (nuint)(ximage.bytes_per_line * height);

			_shmInfo.shmid = shmget(IPC_PRIVATE, segmentSize, IPC_CREAT | 0x180);
			if (_shmInfo.shmid < 0)
			{
				_logger.LogWarning("shmget failed");
				X11Interop.XDestroyImage(_shmImage);
				_shmImage = IntPtr.Zero;
				return false;
			}

			_shmInfo.shmaddr = shmat(_shmInfo.shmid, IntPtr.Zero, 0);
			// shmat reports failure with -1 rather than zero.
			if (_shmInfo.shmaddr == new IntPtr(-1))
			{
				_logger.LogWarning("shmat failed");
				shmctl(_shmInfo.shmid, IPC_RMID, IntPtr.Zero);
				X11Interop.XDestroyImage(_shmImage);
				_shmImage = IntPtr.Zero;
				return false;
			}

			// Point the XImage's data pointer at our shared segment
			_shmInfo.readOnly = 0; // False
			int dataOffset = (int)Marshal.OffsetOf<X11Interop.XImage>("data");
			// Without this, the image's data pointer stays null, as it was passed to
			// XShmCreateImage.
			Marshal.WriteIntPtr(_shmImage, dataOffset, _shmInfo.shmaddr);

			if (XShmAttach(display, ref _shmInfo) == 0)
			{
				_logger.LogWarning("XShmAttach failed");
				shmdt(_shmInfo.shmaddr);
				shmctl(_shmInfo.shmid, IPC_RMID, IntPtr.Zero);
				X11Interop.XDestroyImage(_shmImage);
				_shmImage = IntPtr.Zero;
				return false;
			}

			// Mark segment for deletion — freed when last client detaches
			shmctl(_shmInfo.shmid, IPC_RMID, IntPtr.Zero);

			// XShmCreateImage kept a pointer to _shmInfo in obdata, but the GC moves this object's
			// fields: XShmGetImage reads the segment from a native copy instead.
			_shmInfoNative = Marshal.AllocHGlobal(Marshal.SizeOf<XShmSegmentInfo>());
			Marshal.StructureToPtr(_shmInfo, _shmInfoNative, false);
			Marshal.WriteIntPtr(_shmImage, (int)Marshal.OffsetOf<X11Interop.XImage>("obdata"), _shmInfoNative);

			// The size is recorded only after every step succeeded, so a partial setup is never
			// mistaken for a reusable one.
			_shmWidth = width;
			_shmHeight = height;
			_shmInitialized = true;
			_logger.LogDebug("MIT-SHM initialized: {Width}x{Height}, shmid={ShmId}", width, height, _shmInfo.shmid);
			return true;
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "SHM initialization failed");
			_shmAvailable = false;
			return false;
		}
	}

	/// <summary>
	/// Fills the attached image from the drawable starting at (x, y) at the size it was created
	/// with. The pixels are then copied out of the shared segment into a pooled buffer packed at
	/// width * 4 bytes per row, using the image's own width and height.
	/// </summary>
	private unsafe CaptureFrame? CaptureViaSHM(nint display, nint drawable, int x, int y, uint width, uint height)
	{
		if (XShmGetImage(display, drawable, _shmImage, x, y, 0xFFFFFFFFUL) == 0)
			return null;

		var ximage = Marshal.PtrToStructure<X11Interop.XImage>(_shmImage);
		int imageWidth = ximage.width;
		int stride = imageWidth * 4;
		int len = stride * ximage.height;

		var buf = BufferPool.Rent(len);
		byte* src = (byte*)_shmInfo.shmaddr;
		fixed (byte* dst = buf)
		{
			// When rows carry no padding the whole image is copied at once (for example 1920 * 4 =
			// 7680-byte rows); otherwise each row is copied separately and the padding dropped.
			if (ximage.bytes_per_line == stride)
			{
				Buffer.MemoryCopy(src, dst, len, len);
			}
			else
			{
				for (int row = 0; row < ximage.height; row++)
				{
					Buffer.MemoryCopy(
						src + row * ximage.bytes_per_line,
						dst + row * stride,
						stride, stride);
				}
			}
		}

		// IsPooled marks the buffer as rented from BufferPool. TimestampUs has only millisecond
		// resolution, scaled to microseconds.
		return new CaptureFrame
		{
			Data = buf,
			Width = ximage.width,
			Height = ximage.height,
			Stride = stride,
			PixelFormat = CapturePixelFormat.BGRA,
			IsPooled = true,
			TimestampUs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1000L
		};
	}

	/// <summary>
	/// Undoes TryInitializeShm. It detaches the server when a connection remains, destroys the
	/// image after clearing its data pointer, and detaches the segment locally. The segment was
	/// marked for removal at setup, so this last detach lets it be freed.
	/// </summary>
	private void CleanupShm(nint display)
	{
		if (!_shmInitialized) return;

		try
		{
			if (display != IntPtr.Zero)
				XShmDetach(display, ref _shmInfo);

			if (_shmImage != IntPtr.Zero)
			{
				// Prevent XDestroyImage from freeing our manually-managed shmaddr
				int dataOffset = (int)Marshal.OffsetOf<X11Interop.XImage>("data");
				Marshal.WriteIntPtr(_shmImage, dataOffset, IntPtr.Zero);
				X11Interop.XDestroyImage(_shmImage);
				_shmImage = IntPtr.Zero;
			}
				
				if (_shmInfo.shmaddr != IntPtr.Zero && _shmInfo.shmaddr != new IntPtr(-1))
				shmdt(_shmInfo.shmaddr);
			}
			catch (Exception ex)
			{
				_logger.LogWarning(ex, "SHM cleanup error");
			}

		// Fields are reset even when a native step threw, so the next TryInitializeShm starts from
		// scratch.
		_shmInfo = default;
		Marshal.FreeHGlobal(_shmInfoNative);
		_shmInfoNative = IntPtr.Zero;
		_shmInitialized = false;
		_shmWidth = 0;
		_shmHeight = 0;
	}

	// ── ICaptureService lifecycle ─────────────────────────────────────────────

	public Task StartCaptureAsync(CaptureSource source)
	{
		// A second start while capturing is ignored, including a different source passed in;
		// StopCaptureAsync must run first to switch sources.
		if (_isCapturing)
		{
			return Task.CompletedTask;
		}

		_currentSource = source;

		try
		{
			_display = X11Interop.XOpenDisplay(null);
		}
		catch (DllNotFoundException)
		{
			// Both connection failures surface as InvalidOperationException while _isCapturing is
			// still false.
			throw new InvalidOperationException(
				"X11 library not found. Make sure libX11 is installed on your Linux system.");
		}

			if (_display == IntPtr.Zero)
			{
				throw new InvalidOperationException("Failed to open X11 display. Make sure you're running in a graphical environment.");
			}

			ProbeShmAvailability(_display);

			// Set before the loop starts because CaptureLoop exits as soon as it sees this flag
			// false.
			_isCapturing = true;

			// Start periodic frame capture loop
			_captureLoopCts = new CancellationTokenSource();
		_captureLoopTask = Task.Run(() => CaptureLoop(_captureLoopCts.Token));

		return Task.CompletedTask;
	}

	public async Task StopCaptureAsync()
	{
		// Clearing these first makes the loop condition fail and any later CaptureCurrentFrame
		// call return null, even before cancellation is seen.
		_isCapturing = false;
		_currentSource = null;

		// Stop capture loop first
		if (_captureLoopCts != null)
		{
			_captureLoopCts.Cancel();

			if (_captureLoopTask != null)
			{
				try
				{
					// Waits at most 3 seconds. If the loop is still running after that, the lock
					// below serializes it with the close, and a later iteration sees _display as
					// zero and returns null.
					await _captureLoopTask.WaitAsync(TimeSpan.FromSeconds(3));
				}
				catch (TimeoutException)
				{
					_logger.LogWarning("Capture loop did not stop within 3 seconds");
				}
				catch (OperationCanceledException)
				{
					// Expected
				}
			}

			_captureLoopCts.Dispose();
			_captureLoopCts = null;
			_captureLoopTask = null;
		}

		_latestFrame = null;

		// Now safe to close display (capture loop is stopped)
		lock (_displayLock)
		{
			// Detach SHM before closing display
			CleanupShm(_display);

			if (_display != IntPtr.Zero)
			{
				X11Interop.XCloseDisplay(_display);
				_display = IntPtr.Zero;
			}
		}
	}

	/// <summary>
	/// Returns the loop's latest frame object itself, so callers get the same instance
	/// FrameCaptured delivered. Before the loop's first frame it captures one on a pool thread, and
	/// it returns null when not capturing.
	/// </summary>
	public Task<CaptureFrame?> CaptureFrameAsync()
	{
		if (!_isCapturing || _currentSource == null || _display == IntPtr.Zero)
			return Task.FromResult<CaptureFrame?>(null);

		// Use latest cached frame from capture loop for instant access
		var cached = _latestFrame;
		if (cached != null)
			return Task.FromResult<CaptureFrame?>(cached);

		// Fallback: synchronous capture if no cached frame
		return Task.Run(() => CaptureCurrentFrame());
	}


	/// <summary>
	/// Chooses the drawable and rectangle under _displayLock. A display source with stored geometry
	/// grabs its region of the root window; anything else grabs a window at its current size from
	/// (0,0). Display sources try the SHM image first and fall back to XGetImage when SHM is
	/// unavailable, its setup fails or the grab fails. Any exception is logged and gives null, so
	/// the loop keeps running.
	/// </summary>
	private unsafe CaptureFrame? CaptureCurrentFrame()
	{
		try
		{
			lock (_displayLock)
			{
				if (_display == IntPtr.Zero || _currentSource == null) return null;

				nint drawable;
				int ox = 0, oy = 0; // ox/oy: offset into drawable
				uint width, height;

				// For Display sources, capture only this display's region using its
				// stored geometry (root window + X/Y offset + size).
				if (_currentSource.Type == CaptureSourceType.Display &&
				    _displayGeometries.TryGetValue(_currentSource.WindowHandle, out var geo))
				{
					drawable = geo.RootWindow;
					ox = geo.X;
					oy = geo.Y;
					width = (uint)geo.Width;
					height = (uint)geo.Height;
				}
				else
				{
					// Window capture: capture the window's own pixel dimensions
					drawable = _currentSource.WindowHandle;
					if (drawable == IntPtr.Zero) return null;

					var winAttrs = new X11Interop.XWindowAttributes();
					if (X11Interop.XGetWindowAttributes(_display, drawable, ref winAttrs) == 0)
						return null;

					width = (uint)winAttrs.width;
					height = (uint)winAttrs.height;
				}

				// Try SHM path first (display sources only)
				if (_shmAvailable && _currentSource.Type == CaptureSourceType.Display)
				{
					var attrs = new X11Interop.XWindowAttributes();
					// The drawable's visual and depth are read on every frame because the SHM
					// image is created from them; width and height come from the chosen geometry.
					if (X11Interop.XGetWindowAttributes(_display, drawable, ref attrs) != 0 &&
					    TryInitializeShm(_display, attrs.visual, (uint)attrs.depth, (int)width, (int)height))
					{
						var shmFrame = CaptureViaSHM(_display, drawable, ox, oy, width, height);
						if (shmFrame != null)
							return shmFrame;
					}
				}

				// Standard XGetImage fallback
				nint img = X11Interop.XGetImage(_display, drawable, ox, oy,
					width, height, 0xFFFFFFFFUL, X11Interop.ZPixmap);
				if (img == IntPtr.Zero) return null;

				try
				{
					var ximage = Marshal.PtrToStructure<X11Interop.XImage>(img);
					// Output rows are packed at width * 4 bytes, whatever the source's
					// bytes_per_line is.
					int stride = ximage.width * 4;
					var buf = BufferPool.Rent(stride * ximage.height);
					byte* src = (byte*)ximage.data.ToPointer();

					fixed (byte* dst = buf)
					{
						if (ximage.bytes_per_line == stride)
						{
							// Copies stride * height bytes, with buf.Length as the destination
							// bound.
							Buffer.MemoryCopy(src, dst, buf.Length, stride * (long)ximage.height);
						}
						else
						{
							for (int row = 0; row < ximage.height; row++)
							{
								Buffer.MemoryCopy(
									src + row * ximage.bytes_per_line,
									dst + row * stride,
									stride, stride);
							}
						}
					}

					return new CaptureFrame
					{
						Data = buf,
						Width = ximage.width,
						Height = ximage.height,
						Stride = stride,
						PixelFormat = CapturePixelFormat.BGRA,
						IsPooled = true,
						TimestampUs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1000L
					};
				}
				finally
				{
					// Frees the image and its pixel data once the copy is done, on every path.
					X11Interop.XDestroyImage(img);
				}
			}
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Failed to capture frame");
			return null;
		}
	}


	/// <summary>
	/// Runs on a pool thread until it is cancelled or _isCapturing is cleared. Each pass captures
	/// one frame, stores it in _latestFrame, raises FrameCaptured on this thread, and then sleeps
	/// for what remains of the 33.3 ms interval. A 10 ms capture sleeps about 23.3 ms; a capture
	/// longer than 33.3 ms starts the next one at once.
	/// </summary>
	private void CaptureLoop(CancellationToken ct)
	{
		var targetInterval = TimeSpan.FromMilliseconds(1000.0 / TargetFrameRate);
		var sw = Stopwatch.StartNew();
		int frameCount = 0;
		int nullCount = 0;

		_logger.LogDebug("Capture loop started, target interval: {Interval}ms", targetInterval.TotalMilliseconds);

		while (!ct.IsCancellationRequested && _isCapturing)
		{
			var frameStart = sw.Elapsed;

			var frame = CaptureCurrentFrame();
			if (frame != null)
			{
				nullCount = 0;
				_latestFrame = frame;
				frameCount++;

				// Raise FrameCaptured event
				FrameCaptured?.Invoke(this, new FrameCapturedEventArgs { Frame = frame });

				// Logs frames 1 to 3 and then every 300th, about once every 10 seconds at 30 fps.
				if (frameCount <= 3 || frameCount % 300 == 0)
				{
					_logger.LogDebug("Capture loop frame #{Count}: {Width}x{Height}",
						frameCount, frame.Width, frame.Height);
				}
			}
			else
			{
				nullCount++;
				// Testing for equality logs once per streak: the warning fires after 30
				// consecutive failures and can fire again only after a successful frame resets the
				// count.
				if (nullCount == TargetFrameRate) // Log once per second of consecutive nulls
				{
					_logger.LogWarning("Capture loop: {Count} consecutive null frames", nullCount);
				}
			}

			// Maintain target frame rate
			var frameEnd = sw.Elapsed;
			var frameDuration = frameEnd - frameStart;
			var sleepTime = targetInterval - frameDuration;

			if (sleepTime > TimeSpan.Zero)
			{
				// Thread.Sleep does not watch the token, so cancellation is noticed at the next
				// loop check, at most one interval later.
				Thread.Sleep(sleepTime);
			}
		}

		_logger.LogDebug("Capture loop ended after {Count} frames", frameCount);
	}


	/// <summary>
	/// Stops capture asynchronously, then runs Dispose(false) for the remaining native cleanup,
	/// which finds SHM and the connection already released.
	/// </summary>
	public async ValueTask DisposeAsync()
	{
		await StopCaptureAsync();
		Dispose(false);
		GC.SuppressFinalize(this);
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	/// <summary>
	/// With disposing true it first stops capture synchronously and logs, rather than throws, any
	/// failure. In both cases it then releases SHM and closes the capture connection if still open,
	/// and marks the instance disposed so later calls do nothing.
	/// </summary>
	protected virtual void Dispose(bool disposing)
	{
		if (!_disposed)
		{
			if (disposing)
			{
				// Stop capture gracefully first
				try
				{
					// Blocks on the async stop, which can wait up to the 3-second loop timeout.
					StopCaptureAsync().GetAwaiter().GetResult();
				}
				catch (Exception ex)
				{
					_logger.LogWarning(ex, "Error stopping capture during disposal");
				}
			}

			// These are already handled by StopCaptureAsync, but ensure they're freed
			CleanupShm(_display);
			if (_display != IntPtr.Zero)
			{
				X11Interop.XCloseDisplay(_display);
				_display = IntPtr.Zero;
			}

			_disposed = true;
		}
	}

	/// <summary>
	/// The finalizer skips stopping the loop and only frees the SHM state and the connection.
	/// </summary>
	~LinuxCaptureService()
	{
		Dispose(false);
	}
}
