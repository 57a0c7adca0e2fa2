/*
 * Starts the program: it reads settings, sets up the Serilog file logger from them, builds the
 * dependency-injection container and then runs the Avalonia desktop app until something asks it to
 * shut down. The container is built before the UI starts and is kept in the static Services
 * property, so the rest of the app resolves its singletons from it. Most registrations are the
 * same on every platform. The operating system decides the capture and firewall implementations,
 * and on Linux also the audio service.
 */
using Avalonia;
using Avalonia.Controls;
using CyreMex.Avalonia.Models.Configuration;
using CyreMex.Avalonia.Services;
using CyreMex.Avalonia.Services.Api;
using CyreMex.Avalonia.Services.FFmpeg;
using CyreMex.Avalonia.Services.Linux;
using CyreMex.Avalonia.Services.WebRTC;
using CyreMex.Avalonia.Services.macOS;
using CyreMex.Avalonia.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Serilog.Events;

namespace CyreMex.Avalonia;

public static class Program
{
    /// <summary>The program's services; App disposes it on quit.</summary>
    public static ServiceProvider Services { get; internal set; } = null!;

    [STAThread]
    public static void Main(string[] args)
    {
        // Configuration is created by hand, outside the container, because the logger's directory,
        // level and retention come from it; the same instance is then registered as a singleton
        // below.
        var configuration = new ConfigurationService();
        // Assigned before the services are built, because AddSerilog without an explicit logger
        // writes through the static Log.Logger.
        Log.Logger = CreateLogger(configuration.Configuration.Logging);
        try
        {
            Services = CreateServices(configuration).BuildServiceProvider();
            // With OnExplicitShutdown, closing every window doesn't end the run; only an explicit
            // shutdown call returns from here.
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args, ShutdownMode.OnExplicitShutdown);
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "CyreMex terminated unexpectedly");
            // Rethrown after logging so the process still fails; the finally block flushes the
            // file sink in both cases.
            throw;
        }
        finally
        {
            Log.CloseAndFlush();
        }
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UsePlatformDetect()
        .WithInterFont()
        .LogToTrace();

    /// <summary>A daily file in LogDirectory (default: the CyreMex application-data folder's logs/).</summary>
    internal static Serilog.ILogger CreateLogger(LoggingConfiguration logging)
    {
        var directory = string.IsNullOrWhiteSpace(logging.LogDirectory)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CyreMex", "logs")
            : logging.LogDirectory;
        // An unknown or empty MinimumLevel falls back to Information, and parsing ignores case, so
        // "debug" gives Debug and "Verbose2" gives Information. The daily rolling sink puts the
        // day's date before the extension of cyremex-.log and keeps at most RetainedFileCountLimit
        // files.
        return new LoggerConfiguration()
            .MinimumLevel.Is(Enum.TryParse<LogEventLevel>(logging.MinimumLevel, true, out var level) ? level : LogEventLevel.Information)
            .WriteTo.File(Path.Combine(directory, "cyremex-.log"), rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: logging.RetainedFileCountLimit)
            .CreateLogger();
    }

    /// <summary>One registration per service; the capture, audio and firewall services by platform.</summary>
    internal static ServiceCollection CreateServices(IConfigurationService configuration)
    {
        var services = new ServiceCollection();
        // LibDataChannelService is registered once, and IWebRTCService and IWebRTCSignaling both
        // resolve to that one instance through factories, so both interfaces share one object and
        // its state.
        services.AddLogging(builder => builder.AddSerilog())
            .AddSingleton(configuration)
            .AddSingleton<INotificationService, NotificationService>()
            .AddSingleton<IThemeService, ThemeService>()
            .AddSingleton<IUpdateService, UpdateService>()
            .AddSingleton<CertificateManager>()
            .AddSingleton<IFFmpegManager, FFmpegManager>()
            .AddSingleton<LibDataChannelService>()
            .AddSingleton<IWebRTCService>(sp => sp.GetRequiredService<LibDataChannelService>())
            .AddSingleton<IWebRTCSignaling>(sp => sp.GetRequiredService<LibDataChannelService>())
            .AddSingleton<IStreamingCoordinator, StreamingCoordinator>()
            .AddSingleton<ApiService>()
            .AddSingleton<TrayIconViewModel>()
            .AddSingleton<MainContentViewModel>()
            .AddSingleton<MainWindowViewModel>();

        if (OperatingSystem.IsLinux())
        {
            services.AddSingleton<LinuxCaptureService>()
                .AddSingleton<IAudioCaptureService, LinuxAudioCaptureService>()
                .AddSingleton<IFirewallService, LinuxFirewallService>();
            // The session type is checked once, at registration. A Wayland session gets the
            // PipeWire capture; any other result gets the multi-display service.
            if (LinuxSessionDetector.DetectSession() == LinuxSessionDetector.LinuxSessionType.Wayland)
                services.AddSingleton<ICaptureService, WaylandPipeWireCaptureService>();
            else
                services.AddSingleton<ICaptureService, LinuxMultiDisplayCaptureService>();
        }
        else if (OperatingSystem.IsMacOS())
        {
            services.AddSingleton<ICaptureService, MacOSScreenCaptureKitService>()
                .AddSingleton<IFirewallService, UnmanagedFirewallService>();
        }
        else
        {
            // Any other OS, Windows included, gets a mock capture service built eagerly with the
            // platform's name, e.g. "Win32NT". Neither this branch nor the macOS one registers an
            // IAudioCaptureService.
            services.AddSingleton<ICaptureService>(new MockCaptureService(Environment.OSVersion.Platform.ToString()))
                .AddSingleton<IFirewallService, UnmanagedFirewallService>();
        }
        return services;
    }
}
