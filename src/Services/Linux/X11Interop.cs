/*
 * Binds the libX11 calls used to walk the window tree, read window names, process ids, attributes
 * and geometry, and copy pixels, plus the XImage and XWindowAttributes layouts they fill. Each
 * call takes a display from XOpenDisplay; arrays, names and property data that Xlib returns are
 * released with XFree, and images with XDestroyImage. Because Xlib's default error handler ends
 * the process, callers install IgnoreErrors through XSetErrorHandler around work on windows that
 * can vanish.
 */
using System;
using System.Runtime.InteropServices;

namespace CyreMex.Avalonia.Services.Linux;

internal static class X11Interop
{
    internal const string LibX11Name = "libX11.so.6";
    /// <summary>
    /// map_state value for a window that is mapped and whose ancestors are all mapped.
    /// </summary>
    internal const int IsViewable = 2;
    /// <summary>
    /// XGetImage format that packs each pixel's bits together rather than one plane at a time.
    /// </summary>
    internal const int ZPixmap = 2;

    [DllImport("libX11.so.6", SetLastError = false)]
    internal static extern IntPtr XOpenDisplay(string? display);

    [DllImport("libX11.so.6", SetLastError = false)]
    internal static extern void XCloseDisplay(IntPtr display);

    [DllImport("libX11.so.6", SetLastError = false)]
    internal static extern IntPtr XDefaultRootWindow(IntPtr display);

    /// <summary>
    /// children is an Xlib-allocated array of nchildren window ids in bottom-to-top stacking order,
    /// freed with XFree; returns zero on failure.
    /// </summary>
    [DllImport("libX11.so.6", SetLastError = false)]
    internal static extern int XQueryTree(
        IntPtr display,
        IntPtr window,
        out IntPtr root,
        out IntPtr parent,
        out IntPtr children,
        out uint nchildren);

    [DllImport("libX11.so.6", SetLastError = false)]
    internal static extern int XFree(IntPtr data);

    /// <summary>
    /// Sets the process-wide Xlib error handler and returns the previous one. Xlib's default
    /// handler ends the process, e.g. on BadWindow for a window destroyed while it is read.
    /// </summary>
    [DllImport("libX11.so.6", SetLastError = false)]
    internal static extern IntPtr XSetErrorHandler(IntPtr handler);

    /// <summary>An error handler that ignores the error, so the failed call just returns its failure.</summary>
    internal static readonly unsafe IntPtr IgnoreErrors = (IntPtr)(delegate* unmanaged<IntPtr, IntPtr, int>)&IgnoreError;

    /// <summary>
    /// UnmanagedCallersOnly lets the address be taken as a native function pointer with no delegate
    /// to keep alive; Xlib ignores the returned value.
    /// </summary>
    [UnmanagedCallersOnly]
    private static int IgnoreError(IntPtr display, IntPtr errorEvent) => 0;

    /// <summary>
    /// Returns nonzero on success, zero when the window can't be read.
    /// </summary>
    [DllImport("libX11.so.6", SetLastError = false)]
    internal static extern int XGetWindowAttributes(
        IntPtr display,
        IntPtr window,
        ref XWindowAttributes attributes);

    /// <summary>
    /// Returns nonzero and a WM_NAME string to XFree, or zero when the window has none.
    /// </summary>
    [DllImport("libX11.so.6", SetLastError = false)]
    internal static extern int XFetchName(
        IntPtr display,
        IntPtr window,
        out IntPtr window_name);

    /// <summary>
    /// offset and length count 32-bit units; returns 0 (Success) with prop set to data to XFree,
    /// even when the property is empty.
    /// </summary>
    [DllImport("libX11.so.6", SetLastError = false)]
    internal static extern int XGetWindowProperty(
        IntPtr display,
        IntPtr window,
        IntPtr property,
        long offset,
        long length,
        bool delete,
        IntPtr req_type,
        out IntPtr actual_type,
        out int actual_format,
        out ulong nitems,
        out ulong bytes_after,
        out IntPtr prop);

    /// <summary>
    /// Creates the atom unless only_if_exists is true, in which case a missing atom gives zero.
    /// </summary>
    [DllImport("libX11.so.6", SetLastError = false)]
    internal static extern IntPtr XInternAtom(
        IntPtr display,
        string atom_name,
        bool only_if_exists);

    /// <summary>
    /// Returns an XImage * to free with XDestroyImage, or zero on failure.
    /// </summary>
    [DllImport("libX11.so.6", SetLastError = false)]
    internal static extern IntPtr XGetImage(
        IntPtr display,
        IntPtr drawable,
        int x,
        int y,
        uint width,
        uint height,
        ulong plane_mask,
        int format);

    [DllImport("libX11.so.6", SetLastError = false)]
    internal static extern void XDestroyImage(IntPtr image);

    /// <summary>
    /// x and y are relative to the parent; width and height exclude the border.
    /// </summary>
    [DllImport("libX11.so.6", SetLastError = false)]
    internal static extern int XGetGeometry(
        IntPtr display,
        IntPtr drawable,
        out IntPtr root,
        out int x,
        out int y,
        out uint width,
        out uint height,
        out uint border_width,
        out uint depth);

    [DllImport("libX11.so.6", SetLastError = false)]
    internal static extern IntPtr XGetAtomName(
        IntPtr display,
        nuint atom);

    /// <summary>
    /// Maps a point from src_w into dest_w, e.g. 0,0 of a window into the root gives its screen
    /// position; child is the dest_w child containing the point, or zero.
    /// </summary>
    [DllImport("libX11.so.6", SetLastError = false)]
    internal static extern int XTranslateCoordinates(
        IntPtr display,
        IntPtr src_w,
        IntPtr dest_w,
        int src_x,
        int src_y,
        out int dest_x,
        out int dest_y,
        out IntPtr child);

    /// <summary>
    /// Leading fields of Xlib's XImage. Pixel (x,y) starts at data + y*bytes_per_line +
    /// x*bits_per_pixel/8; at 32 bits with bytes_per_line 400, pixel (2,1) is at byte 408.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct XImage
    {
        public int width;
        public int height;
        public int xoffset;
        public int format;
        public IntPtr data;
        public int byte_order;
        public int bitmap_unit;
        public int bitmap_bit_order;
        public int bitmap_pad;
        public int depth;
        public int bytes_per_line;
        public int bits_per_pixel;
        public ulong red_mask;
        public ulong green_mask;
        public ulong blue_mask;
        public IntPtr obdata;
    }

    /// <summary>
    /// Mirrors the whole XWindowAttributes struct, since XGetWindowAttributes writes all of it; C
    /// long fields map to 64-bit long and ulong on Linux.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct XWindowAttributes
    {
        public int x;
        public int y;
        public int width;
        public int height;
        public int border_width;
        public int depth;
        public IntPtr visual;
        public IntPtr root;
        public int @class;
        public int bit_gravity;
        public int win_gravity;
        public int backing_store;
        public ulong backing_planes;
        public ulong backing_pixel;
        public int save_under;
        public IntPtr colormap;
        public int map_installed;
        public int map_state;
        public long all_event_masks;
        public long your_event_mask;
        public long do_not_propagate_mask;
        public int override_redirect;
        public IntPtr screen;
    }
}
