/*
 * Lists viewable, named X11 windows of other processes as CaptureSource entries. EnumerateWindows
 * opens the default display, installs the error-ignoring handler, walks the tree depth-first from
 * the root, then closes the display and restores the previous handler. A child is listed only if
 * its _NET_WM_PID isn't this process, it is viewable and larger than 1×1, and it has a nonempty
 * name. Every child's subtree is walked whether or not the child was listed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using CyreMex.Avalonia.Models;

namespace CyreMex.Avalonia.Services.Linux;

internal static class X11WindowEnumerator
{
    public static List<CaptureSource> EnumerateWindows()
    {
        var windows = new List<CaptureSource>();

        // Open display via XWayland
        var display = X11Interop.XOpenDisplay(null);
        // Without a reachable X server, the result is an empty list rather than an error.
        if (display == IntPtr.Zero)
        {
            return windows;
        }

        // A window destroyed during the walk fails its calls with BadWindow; with errors ignored
        // those calls return failure and the window is skipped.
        var previousHandler = X11Interop.XSetErrorHandler(X11Interop.IgnoreErrors);
        try
        {
            var root = X11Interop.XDefaultRootWindow(display);
            EnumerateWindowsRecursive(display, root, windows);
        }
        finally
        {
            // Closing first keeps errors from the final requests on this display going to the
            // ignoring handler.
            X11Interop.XCloseDisplay(display);
            X11Interop.XSetErrorHandler(previousHandler);
        }

        return windows;
    }

    private static void EnumerateWindowsRecursive(IntPtr display, IntPtr window, List<CaptureSource> windows)
    {
        X11Interop.XQueryTree(display, window, out _, out _, out var children, out var nchildren);
        if (children != IntPtr.Zero)
        {
            for (var i = 0; i < nchildren; i++)
            {
                // Entries are pointer-sized window ids; on 64-bit, entry 3 starts at byte 24.
                var child = Marshal.ReadIntPtr(children, i * IntPtr.Size);

                // Filter out our own process windows
                var pid = GetWindowPid(display, child);
                // This process's windows aren't listed, but their children are still walked.
                if (pid.HasValue && pid.Value == Environment.ProcessId)
                {
                    EnumerateWindowsRecursive(display, child, windows);
                    continue;
                }

                var attrs = new X11Interop.XWindowAttributes();
                if (X11Interop.XGetWindowAttributes(display, child, ref attrs) != 0)
                {
                    // A 1×1 or smaller window is skipped, as is any window that is unmapped or has
                    // an unmapped ancestor.
                    if (attrs is { map_state: X11Interop.IsViewable, width: > 1, height: > 1 })
                    {
                        var name = GetWindowName(display, child);
                        var processName = GetProcessNameFromPid(pid);

                        if (!string.IsNullOrEmpty(name))
                        {
                            windows.Add(new CaptureSource
                            {
                                Id = $"xwayland_window_{child.ToInt64()}",
                                Name = name,
                                ProcessName = processName,
                                Type = CaptureSourceType.Window,
                                WindowHandle = child
                            });
                        }
                    }
                }

                // Recursion covers every child, listed or not, since a named window can sit inside
                // an unnamed frame window.
                EnumerateWindowsRecursive(display, child, windows);
            }

            // Freed only after the loop, as each entry is read from this array.
            X11Interop.XFree(children);
        }
    }

    /// <summary>
    /// Tries WM_NAME through XFetchName, then _NET_WM_NAME as UTF8_STRING; returns null when
    /// neither gives data.
    /// </summary>
    public static string? GetWindowName(IntPtr display, IntPtr window)
    {
        if (X11Interop.XFetchName(display, window, out var namePtr) != 0 && namePtr != IntPtr.Zero)
        {
            var name = Marshal.PtrToStringAnsi(namePtr) ?? string.Empty;
            X11Interop.XFree(namePtr);
            return name;
        }

        // Fallback to UTF-8 _NET_WM_NAME
        var atomName = X11Interop.XInternAtom(display, "_NET_WM_NAME", false);
        var atomUtf8 = X11Interop.XInternAtom(display, "UTF8_STRING", false);
        // Length 1024 counts 32-bit units, so up to 4096 bytes of the name are read and longer
        // names are cut.
        var status = X11Interop.XGetWindowProperty(display, window, atomName, 0, 1024, false, atomUtf8, out _, out _, out var nitems, out _, out var prop);
        if (status == 0 && prop != IntPtr.Zero && nitems > 0)
        {
            // On Linux PtrToStringAnsi decodes UTF-8, matching UTF8_STRING; Xlib ends property
            // data with a zero byte, so the string stops there.
            var name = Marshal.PtrToStringAnsi(prop) ?? string.Empty;
            X11Interop.XFree(prop);
            return name;
        }

        // An empty or differently typed property still comes back in a buffer to free.
        if (status == 0 && prop != IntPtr.Zero)
            X11Interop.XFree(prop);
        return null;
    }

    /// <summary>
    /// Returns null when the window has no CARDINAL _NET_WM_PID or the read fails.
    /// </summary>
    public static int? GetWindowPid(IntPtr display, IntPtr window)
    {
        var netWmPid = X11Interop.XInternAtom(display, "_NET_WM_PID", false);
        var cardinal = X11Interop.XInternAtom(display, "CARDINAL", false);

        var status = X11Interop.XGetWindowProperty(display, window, netWmPid, 0, 1, false, cardinal, out _, out _, out var nitems, out _, out var prop);
        if (status == 0 && prop != IntPtr.Zero && nitems > 0)
        {
            // Format-32 items come back as C longs, 8 bytes on 64-bit; ReadInt32 takes the low
            // half, which holds the pid on little-endian machines.
            var pid = Marshal.ReadInt32(prop);
            X11Interop.XFree(prop);
            return pid;
        }
        // An empty or differently typed property still comes back in a buffer to free.
        if (status == 0 && prop != IntPtr.Zero)
            X11Interop.XFree(prop);
        return null;
    }

    /// <summary>
    /// Returns null for a null pid or when the process can't be read, e.g. it has exited.
    /// </summary>
    public static string? GetProcessNameFromPid(int? pid)
    {
        if (!pid.HasValue) return null;
        try
        {
            return Process.GetProcessById(pid.Value).ProcessName;
        }
        catch
        {
            return null;
        }
    }
}
