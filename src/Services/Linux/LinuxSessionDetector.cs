using System.Diagnostics;

namespace CyreMex.Avalonia.Services.Linux;

/// <summary>
/// Detects the current Linux display server session (X11 or Wayland).
/// </summary>
public static class LinuxSessionDetector
{
    public enum LinuxSessionType
    {
        Unknown,
        X11,
        Wayland
    }

    /// <summary>
    /// Detects whether the current session is X11 or Wayland.
    /// </summary>
    public static LinuxSessionType DetectSession()
    {
        // XDG_SESSION_TYPE, when it holds one of the two known values, takes precedence over the
        // display variables.
        var xdgSessionType = Environment.GetEnvironmentVariable("XDG_SESSION_TYPE");
        if (string.Equals(xdgSessionType, "wayland", StringComparison.OrdinalIgnoreCase))
            return LinuxSessionType.Wayland;
        if (string.Equals(xdgSessionType, "x11", StringComparison.OrdinalIgnoreCase))
            return LinuxSessionType.X11;

        // Fall back to checking display/wayland env vars
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY")))
            return LinuxSessionType.Wayland;
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            return LinuxSessionType.X11;

        return LinuxSessionType.Unknown;
    }

    /// <summary>
    /// Checks if the xdg-desktop-portal ScreenCast interface is available on the session bus.
    /// </summary>
    public static bool IsPortalAvailable()
    {
        try
        {
            // Query the portal's ScreenCast properties via dbus-send
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "dbus-send",
                    Arguments = "--session --dest=org.freedesktop.portal.Desktop --type=method_call --print-reply " +
                                "/org/freedesktop/portal/desktop org.freedesktop.DBus.Properties.Get " +
                                "string:org.freedesktop.portal.ScreenCast string:AvailableSourceTypes",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            process.Start();
            // If the process has not exited within 5 seconds, reading ExitCode throws and the
            // catch reports false.
            process.WaitForExit(5000);
            // Exit code 0 means dbus-send got a reply to the property read.
            return process.ExitCode == 0;
        }
        catch
        {
            // A missing dbus-send or any start failure counts as no portal.
            return false;
        }
    }

    /// <summary>
    /// Checks if XWayland is available for X11 compatibility mode on Wayland sessions.
    /// </summary>
    public static bool IsXWaylandAvailable()
    {
        // A DISPLAY value inside a Wayland session is taken as a sign that an X server is
        // reachable through XWayland.
        return DetectSession() == LinuxSessionType.Wayland &&
               !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"));
    }
}
