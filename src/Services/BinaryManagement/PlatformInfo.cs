using System.Diagnostics;
using System.Runtime.InteropServices;

namespace CyreMex.Avalonia.Services.BinaryManagement;

/// <summary>
/// Centralized platform detection utilities.
/// </summary>
public static class PlatformInfo
{
    public static bool IsWindows => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
    public static bool IsLinux => RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
    public static bool IsMacOS => RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
    /// <summary>
    /// This covers both 32- and 64-bit Arm. It is based on the OS architecture, not the process's.
    /// </summary>
    public static bool IsArm => RuntimeInformation.OSArchitecture is Architecture.Arm64 or Architecture.Arm;

    public static void MakeExecutable(string filePath)
    {
        // Windows has no execute bit, so nothing is done there.
        if (!IsWindows)
        {
            using var chmod = Process.Start(new ProcessStartInfo("chmod") { ArgumentList = { "+x", filePath } });
            // Waiting ensures the bit is set before the caller runs the file. The exit code is not
            // examined.
            chmod?.WaitForExit();
        }
    }

    /// <summary>
    /// Gets the platform name for binary distribution.
    /// </summary>
    public static string GetPlatform() => IsWindows ? "win" : IsLinux ? "linux" : IsMacOS ? "osx" : "unknown";

    /// <summary>
    /// Gets the architecture string for binary distribution.
    /// </summary>
    public static string GetArchitecture() => RuntimeInformation.OSArchitecture switch
    {
        Architecture.X64 => "x64",
        Architecture.X86 => "x86",
        Architecture.Arm64 => "arm64",
        Architecture.Arm => "arm",
        _ => "x64"
    };

    /// <summary>
    /// Gets a human-readable platform string for display.
    /// </summary>
    public static string GetDisplayPlatform()
    {
        var platform = GetPlatform() switch
        {
            "win" => "Windows",
            "linux" => "Linux",
            "osx" => "macOS",
            _ => "Unknown"
        };

        var arch = RuntimeInformation.OSArchitecture switch
        {
            Architecture.X64 => "x64",
            Architecture.X86 => "x86",
            Architecture.Arm64 => "ARM64",
            Architecture.Arm => "ARM",
            _ => GetArchitecture()
        };

        return $"{platform} {arch}";
    }

    /// <summary>
    /// Gets display string with x64 fallback indicator for ARM platforms without native builds.
    /// </summary>
    public static string GetDisplayPlatformWithFallback(bool hasNativeArm64)
    {
        var display = GetDisplayPlatform();

        // Only Arm64 gets the marker, e.g. "macOS ARM64 → x64"; 32-bit Arm is shown as is.
        if (RuntimeInformation.OSArchitecture == Architecture.Arm64 && !hasNativeArm64)
        {
            return $"{display} → x64";
        }

        return display;
    }

    /// <summary>
    /// Finds a DRI render node path for Linux hardware acceleration (VAAPI, QSV, DMA-BUF capture).
    /// Returns null on non-Linux or when no render nodes are available.
    /// </summary>
    public static string? FindRenderNode()
    {
        if (!IsLinux)
        {
            return null;
        }

        // Only renderD128 and then renderD129 are probed; higher-numbered nodes are never
        // returned.
        if (File.Exists("/dev/dri/renderD128"))
        {
            return "/dev/dri/renderD128";
        }

        if (File.Exists("/dev/dri/renderD129"))
        {
            return "/dev/dri/renderD129";
        }

        return null;
    }

    /// <summary>
    /// Returns the primary cache path for a given binary name, using platform-appropriate paths.
    /// Windows: %LOCALAPPDATA%\CyreMex\{binaryName}\
    /// macOS:   ~/Library/Application Support/CyreMex/{binaryName}/
    /// Linux:   $XDG_DATA_HOME/CyreMex/{binaryName}/ (fallback: ~/.local/share/CyreMex/{binaryName}/)
    /// </summary>
    public static string GetCachePath(string binaryName)
    {
        string baseDir;
        if (IsWindows)
        {
            baseDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }
        else if (IsMacOS)
        {
            baseDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library", "Application Support");
        }
        else // Linux and other Unix
        {
            // When XDG_DATA_HOME is unset, the XDG default under the home directory is used.
            baseDir = Environment.GetEnvironmentVariable("XDG_DATA_HOME")
                ?? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    ".local", "share");
        }

        return Path.Combine(baseDir, "CyreMex", binaryName);
    }

    /// <summary>
    /// Returns the bin directory inside the cache path for a given binary name.
    /// </summary>
    public static string GetBinPath(string binaryName)
    {
        return Path.Combine(GetCachePath(binaryName), "bin");
    }

    /// <summary>
    /// Returns the manifest.json file path inside the cache path for a given binary name.
    /// </summary>
    public static string GetManifestPath(string binaryName)
    {
        return Path.Combine(GetCachePath(binaryName), "manifest.json");
    }

    /// <summary>
    /// Gets the executable file extension for the current platform.
    /// </summary>
    public static string ExecutableExtension => IsWindows ? ".exe" : "";

    /// <summary>
    /// Gets the dynamic library extension for the current platform.
    /// </summary>
    public static string SharedLibraryExtension => IsWindows ? ".dll" : IsMacOS ? ".dylib" : ".so";
}
