/*
 * Checks ConfigurationService's layered settings. Each service reads a base directory that may
 * hold appsettings.json, a separate user file that SetValue writes to, and CyreMex__ environment
 * variables, which override both files. A service reads its sources when constructed, so a second
 * instance on the same user file sees earlier SetValue calls.
 */
using CyreMex.Avalonia.Models.Configuration;
using CyreMex.Avalonia.Services;
using Xunit;

namespace CyreMex.Avalonia.Tests;

public class ConfigurationServiceTests
{
    /// <summary>
    /// An empty temp directory holds no appsettings.json, so services built on it see only the
    /// built-in defaults.
    /// </summary>
    private readonly string _empty = Directory.CreateTempSubdirectory().FullName;

    [Fact]
    public void WithoutFilesTheDefaultsApplyAndTheShippedFileBindsTheSame()
    {
        var defaults = new ConfigurationService(_empty, X11CaptureTests.TempFile()).Configuration;
        var shipped = new ConfigurationService(AppContext.BaseDirectory, X11CaptureTests.TempFile()).Configuration;

        Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "appsettings.json")));
        // Running the same asserts on both objects ties the shipped file to the code defaults; a
        // value changed in only one of them fails here.
        foreach (var configuration in new[] { defaults, shipped })
        {
            Assert.Equal((8585, 9500), (configuration.Server.DefaultPort, configuration.Server.PortRangeEnd));
            Assert.Equal(CaptureSourceFilter.All, configuration.Capture.SourceFilter);
            Assert.Equal((AudioChannelMode.Mono, OpusApplicationMode.Audio), (configuration.Audio.ChannelMode, configuration.Audio.ApplicationMode));
        }
    }

    [Fact]
    public void SetValueIsWrittenToTheUserFileAndReadBack()
    {
        var userFile = X11CaptureTests.TempFile();
        var service = new ConfigurationService(_empty, userFile);

        Assert.Equal("", service.GetValue("Wayland:RestoreToken", ""));
        service.SetValue("Wayland:RestoreToken", "token-1");
        service.SetValue("Server:DefaultPort", 9001);

        var reloaded = new ConfigurationService(_empty, userFile);
        Assert.Equal("token-1", reloaded.GetValue("Wayland:RestoreToken", ""));
        Assert.Equal(9001, reloaded.Configuration.Server.DefaultPort);
        // The writing instance also reports the new port, so SetValue updates its bound
        // Configuration as well as the file.
        Assert.Equal(9001, service.Configuration.Server.DefaultPort);
    }

    [Fact]
    public void AnEnvironmentVariableOverridesTheFiles()
    {
        Environment.SetEnvironmentVariable("CyreMex__Performance__StatsUpdateIntervalMs", "250");
        try
        {
            Assert.Equal(250, new ConfigurationService(AppContext.BaseDirectory, X11CaptureTests.TempFile())
                .Configuration.Performance.StatsUpdateIntervalMs);
        }
        finally
        {
            // Clearing it in finally keeps the override from leaking into later tests in the same
            // process.
            Environment.SetEnvironmentVariable("CyreMex__Performance__StatsUpdateIntervalMs", null);
        }
    }
}
