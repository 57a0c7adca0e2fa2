/*
 * Tests App's start-up FFmpeg check and FFmpegManager's validation of FFmpeg folders. CheckAsync
 * installs a one-service provider as Program.Services, shows the main window and invokes App's
 * private CheckDependenciesOnStartupAsync by reflection, returning its Task<bool>. The Lifetime
 * subclass records the exit code instead of shutting down. The first test shows that a valid
 * folder passes without a dialog. Through a full StartApp with an invalid configured path, it also
 * shows that start-up halts at an error dialog owned by the splash, leaves the server port closed
 * and exits with code 1 once the dialog closes.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using CyreMex.Avalonia.Services;
using CyreMex.Avalonia.Services.BinaryManagement;
using CyreMex.Avalonia.Services.FFmpeg;
using CyreMex.Avalonia.ViewModels;
using CyreMex.Avalonia.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace CyreMex.Avalonia.Tests;

/// <summary>
/// App's FFmpeg check at start-up (CheckDependenciesOnStartupAsync) over FFmpegManager, with the FFmpeg 7.1
/// build as a good folder. It swaps Program.Services, so it shares a collection with StartupTests.
/// </summary>
[Collection("Program.Services")]
public sealed class FFmpegCheckTests
{
    /// <summary>
    /// A desktop lifetime whose Shutdown, as App calls it, only records the code (the real one would end
    /// the test session's dispatcher); the splash is its main window.
    /// </summary>
    internal sealed class Lifetime : ClassicDesktopStyleApplicationLifetime, IClassicDesktopStyleApplicationLifetime
    {
        /// <summary>
        /// A plain Window as MainWindow gives CheckAsync something to show and to own dialogs.
        /// </summary>
        public Lifetime() => MainWindow = new Window();

        public int? ExitCode { get; private set; }

        /// <summary>
        /// new hides the base Shutdown, and re-implementing IClassicDesktopStyleApplicationLifetime
        /// on this class maps calls through that interface to this method.
        /// </summary>
        public new void Shutdown(int exitCode = 0) => ExitCode = exitCode;
    }

    /// <summary>
    /// configured goes into Advanced.FFmpegPath; managed is the folder handed to the constructor,
    /// which the last test shows being used when the configured path is empty.
    /// </summary>
    private static FFmpegManager Manager(string configured, string managed)
    {
        var config = new ConfigurationService(Path.GetTempPath(), X11CaptureTests.TempFile());
        config.Configuration.Advanced.FFmpegPath = configured;
        return new FFmpegManager(config, NullLogger<FFmpegManager>.Instance, managed);
    }

    private static string Folder() => Directory.CreateTempSubdirectory("cyremex-ffmpeg-").FullName;

    /// <summary>Starts App's check with the splash shown as the main window; runs until the check first waits.</summary>
    internal static Task<bool> CheckAsync(IFFmpegManager manager, Lifetime desktop)
    {
        // Overwrites Program.Services; callers save and restore it, and the shared collection
        // keeps other tests from seeing the swap.
        Program.Services = new ServiceCollection().AddSingleton(manager).BuildServiceProvider();
        desktop.MainWindow!.Show();
        return (Task<bool>)typeof(App).GetMethod("CheckDependenciesOnStartupAsync", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(Application.Current, [desktop, new SplashViewModel()])!;
    }

    [AvaloniaFact]
    public async Task AValidFolderPassesAndAnInvalidOneStopsStartUpAtTheErrorDialogEvenWithAManagedCopy()
    {
        var saved = Program.Services;
        var valid = new Lifetime();
        var port = StartupTests.FreePort();
        var config = new ConfigurationService(Path.GetTempPath(), X11CaptureTests.TempFile());
        config.Configuration.Advanced.FFmpegPath = Folder();
        (config.Configuration.Server.DefaultPort, config.Configuration.Server.PortRangeStart, config.Configuration.Server.PortRangeEnd) = (port, port, port);
        var services = Program.CreateServices(config);
        // Registered after CreateServices, these are what the provider resolves for the three
        // interfaces, since the last registration of a service wins.
        services.AddSingleton<IFFmpegManager>(new FFmpegManager(config, NullLogger<FFmpegManager>.Instance, VideoEncodingTests.FFmpegDir))
            .AddSingleton<IFirewallService>(new UnmanagedFirewallService()).AddSingleton<ICaptureService>(new MockCaptureService("test"));
        var invalid = new Lifetime();
        try
        {
            // The configured build passes with an empty managed folder, and no dialog is opened.
            Assert.True(await CheckAsync(Manager(VideoEncodingTests.FFmpegDir, Folder()), valid));
            Assert.Empty(valid.MainWindow!.OwnedWindows);

            // The whole start-up, as Program joins it.
            Program.Services = services.BuildServiceProvider();
            var splash = StartupTests.StartApp(invalid);
            await DebugPageTests.WaitUntil(() => splash.OwnedWindows.Count > 0);

            var dialog = Assert.Single(splash.OwnedWindows);
            Assert.Equal(new[]
            {
                "FFmpeg Not Available",
                "The configured FFmpeg path is invalid or does not contain the required binaries.\n\n" +
                "Please update the FFmpeg path in settings or clear it to use automatic download."
            }, ((StackPanel)dialog.Content!).Children.OfType<TextBlock>().Select(t => t.Text));
            Assert.IsType<SplashWindow>(invalid.MainWindow);
            Assert.Equal("Checking dependencies...", ((SplashViewModel)splash.DataContext!).StatusText);
            // Connect throwing shows the server was never started on the pinned port.
            Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, port));
            dialog.Close();
            // The exit code is only recorded after the dialog is closed.
            Assert.Equal(1, invalid.ExitCode);
        }
        finally
        {
            valid.MainWindow!.Close();
            invalid.MainWindow!.Close();
            // Disposes the provider built for the full start-up before putting the saved one back.
            await Program.Services.DisposeAsync();
            Program.Services = saved;
        }
    }

    [Fact]
    public async Task AFolderNeedsTheFFmpeg71LibrariesAndAnFFmpegThatRuns()
    {
        var noLibraries = Folder();
        // Here bin links to a working ffmpeg, but there is no lib folder.
        Directory.CreateSymbolicLink(Path.Combine(noLibraries, "bin"), Path.Combine(VideoEncodingTests.FFmpegDir, "bin"));
        var failingProgram = Folder();
        // Here the libraries are present, but bin/ffmpeg is a script that exits 1.
        Directory.CreateSymbolicLink(Path.Combine(failingProgram, "lib"), Path.Combine(VideoEncodingTests.FFmpegDir, "lib"));
        Directory.CreateDirectory(Path.Combine(failingProgram, "bin"));
        File.WriteAllText(Path.Combine(failingProgram, "bin", "ffmpeg"), "#!/bin/sh\nexit 1\n");
        File.SetUnixFileMode(Path.Combine(failingProgram, "bin", "ffmpeg"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        var managed = Manager("", VideoEncodingTests.FFmpegDir);

        // Either failing folder, when configured, yields CustomPathInvalid.
        Assert.Equal(BinaryCheckResult.CustomPathInvalid, await Manager(noLibraries, "").EnsureAvailableAsync());
        Assert.Equal(BinaryCheckResult.CustomPathInvalid, await Manager(failingProgram, "").EnsureAvailableAsync());
        Assert.Equal(BinaryCheckResult.Available, await managed.EnsureAvailableAsync());
        Assert.Equal(VideoEncodingTests.FFmpegDir, managed.FFmpegPath);
        // An invalid managed folder with nothing configured leaves FFmpegPath null.
        Assert.Null(Manager("", noLibraries).FFmpegPath);
    }
}
