using System.Runtime.CompilerServices;

namespace CyreMex.Avalonia.Tests;

internal static class TestEnvironment
{
    /// <summary>
    /// Points SpecialFolder.ApplicationData (XDG_CONFIG_HOME on Linux) and the application-data folder of
    /// downloads (XDG_DATA_HOME: PlatformInfo.GetCachePath) at a fresh temp directory before any test code
    /// runs, so nothing persisted there (e.g. server.pfx, a downloaded FFmpeg) touches the real profile.
    /// </summary>
#pragma warning disable CA2255 // module initializer is intended here: it must run before any test
    [ModuleInitializer]
    internal static void Init()
    {
        var dir = Directory.CreateTempSubdirectory("cyremex-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(dir, "data"));
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(dir, true); } catch (IOException) { } };
    }
#pragma warning restore CA2255
}
