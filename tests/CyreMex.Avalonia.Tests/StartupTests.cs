/*
 * Tests App's start-up and quit by building the program's service container with test doubles,
 * swapping it into the static Program.Services, and restoring the previous container afterwards.
 * RunAppAsync is the shared harness: it starts a fresh App on a recording desktop lifetime and
 * logs each splash status text. It polls until a MainWindow replaces the splash, runs the test
 * body, then closes the window and disposes the container. Config and FreePort give each run its
 * own two-port API range. Other tests cover the configured theme, toast notifications, and the
 * update check against a local appcast feed served by HttpListener.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using CyreMex.Avalonia.Services;
using CyreMex.Avalonia.ViewModels;
using CyreMex.Avalonia.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace CyreMex.Avalonia.Tests;

/// <summary>App's start-up and quit, and the services it starts. It swaps Program.Services.</summary>
[Collection("Program.Services")]
public class StartupTests
{
    /// <summary>Records the splash's text when App asks for the firewall rules.</summary>
    private sealed class RecordingFirewall(List<string> steps) : IFirewallService
    {
        public string FirewallName => "test";
        /// <summary>
        /// steps[^1] is the latest splash status recorded before App asks, so the entry shows which
        /// step was on screen; on an empty list the index throws.
        /// </summary>
        public void EnsureFirewallRules(ILogger logger) => steps.Add("firewall during: " + steps[^1]);
        public FirewallStatus GetStatus() => new();
    }

    /// <summary>
    /// Builds settings over a fresh temp file and narrows the API to two ports. For example,
    /// apiPort 5000 gives DefaultPort 5000 and range 5000–5001. It turns the automatic update check
    /// off; the update test switches it back on.
    /// </summary>
    private static ConfigurationService Config(int apiPort)
    {
        var config = new ConfigurationService(AppContext.BaseDirectory, X11CaptureTests.TempFile());
        var server = config.Configuration.Server;
        (server.DefaultPort, server.PortRangeStart, server.PortRangeEnd) = (apiPort, apiPort, apiPort + 1);
        config.Configuration.Advanced.FFmpegPath = VideoEncodingTests.FFmpegDir;
        config.Configuration.Update.EnableAutoCheck = false;
        return config;
    }

    /// <summary>
    /// Binding port 0 lets the OS choose a free loopback port, which is read back and released
    /// before return so the caller can bind it later.
    /// </summary>
    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// A desktop lifetime whose Shutdown, as App calls it, only records the code (the real one would
    /// end the test session's dispatcher).
    /// </summary>
    private sealed class Lifetime : ClassicDesktopStyleApplicationLifetime, IClassicDesktopStyleApplicationLifetime
    {
        /// <summary>
        /// Completes with the exit code of the first Shutdown call; TrySetResult ignores any later
        /// calls.
        /// </summary>
        public TaskCompletionSource<int> ShutDown { get; } = new();

        /// <summary>
        /// Because the class re-implements IClassicDesktopStyleApplicationLifetime, calls made
        /// through that interface reach this hiding method and not the base Shutdown.
        /// </summary>
        public new void Shutdown(int exitCode = 0) => ShutDown.TrySetResult(exitCode);
    }

    /// <summary>
    /// Runs App's start-up with the program's services (mock capture, a recording firewall) until
    /// the main window replaces the splash, then <paramref name="then"/>.
    /// </summary>
    private static async Task RunAppAsync(ConfigurationService config, Func<Lifetime, List<string>, Task> then)
    {
        // Shared by the firewall double and the splash listener, so both write into one ordered
        // log.
        var steps = new List<string>();
        var services = Program.CreateServices(config);
        // Registered after CreateServices, so these later singletons are the ones resolved for
        // IFirewallService and ICaptureService.
        services.AddSingleton<IFirewallService>(new RecordingFirewall(steps));
        services.AddSingleton<ICaptureService>(new MockCaptureService("test"));
        // Kept so the finally block can put back the container that other tests rely on.
        var saved = Program.Services;
        Program.Services = services.BuildServiceProvider();
        var desktop = new Lifetime();
        try
        {
            var splash = StartApp(desktop);
            ((SplashViewModel)splash.DataContext!).PropertyChanged += (s, _) => steps.Add(((SplashViewModel)s!).StatusText);
            // Polls for up to 300 × 50 ms = 15 s; the type check is left to each test body.
            for (var i = 0; i < 300 && desktop.MainWindow is not MainWindow; i++)
                await Task.Delay(50);
            Assert.False(splash.IsVisible);
            await then(desktop, steps);
        }
        finally
        {
            // The window is closed before the container is disposed, and the container is disposed
            // before Program.Services is restored, so the test's services are released while still
            // reachable.
            desktop.MainWindow?.Close();
            await Program.Services.DisposeAsync();
            Program.Services = saved;
        }
    }

    /// <summary>
    /// Starts a second App on <paramref name="desktop"/> (the headless one can't take a desktop lifetime once
    /// set up) and shows its splash, which it returns; the start-up steps go on from there.
    /// </summary>
    internal static Window StartApp(IClassicDesktopStyleApplicationLifetime desktop)
    {
        // Initialize loads App's XAML and resources. OnFrameworkInitializationCompleted then puts
        // the splash into desktop.MainWindow, which the next line assumes is set.
        var app = new App { ApplicationLifetime = desktop };
        app.Initialize();
        app.OnFrameworkInitializationCompleted();
        desktop.MainWindow!.Show();
        return desktop.MainWindow;
    }

    [AvaloniaFact]
    public Task StartupRunsItsStepsInOrderThenShowsTheMainWindow() => RunAppAsync(Config(FreePort()), (desktop, steps) =>
    {
        // The firewall entry falls between "Checking firewall..." and "Checking dependencies...",
        // which proves the rules are ensured while that status shows.
        Assert.Equal(new[]
        {
            "Preparing certificates...", "Checking firewall...", "firewall during: Checking firewall...",
            "Checking dependencies...", "Starting API server...", "Ready!"
        }, steps);
        var window = Assert.IsType<MainWindow>(desktop.MainWindow);
        Assert.True(window.IsVisible);
        // The WebRTC service's URL is read from the same container App used, which shows the API
        // came up over HTTPS.
        Assert.StartsWith("https://", Program.Services.GetRequiredService<Services.WebRTC.IWebRTCService>().ServerUrl);
        return Task.CompletedTask;
    });

    [AvaloniaFact]
    public async Task WhenNoApiPortBindsTheMainWindowWarns()
    {
        var port = FreePort();
        // Dual-mode IPv6 listeners hold both ports of the configured range for IPv4 and IPv6, so
        // every API bind fails.
        var taken = new[] { port, port + 1 }.Select(p => new TcpListener(IPAddress.IPv6Any, p) { Server = { DualMode = true } }).ToList();
        taken.ForEach(listener => listener.Start());
        try
        {
            await RunAppAsync(Config(port), async (desktop, _) =>
            {
                var toast = ((MainWindow)desktop.MainWindow!).Toast;
                // The toast may appear after the main window does, so the test polls for up to 200
                // × 50 ms = 10 s.
                for (var i = 0; i < 200 && !toast.IsVisible; i++)
                    await Task.Delay(50);
                Assert.True(toast.IsVisible);
                Assert.Equal("REST API could not start. Mobile control unavailable. Check port conflicts.",
                    toast.FindControl<TextBlock>("MessageText")!.Text);
                Assert.Contains("Warning", toast.FindControl<Border>("ToastBorder")!.Classes);
            });
        }
        finally
        {
            taken.ForEach(listener => listener.Stop());
        }
    }

    [AvaloniaFact]
    public async Task QuitDisposesTheServicesAndFlushesTheLog()
    {
        // A fresh log directory means the single file read at the end can only be this run's log.
        var (port, logs) = (FreePort(), Directory.CreateTempSubdirectory("cyremex-logs-").FullName);
        var config = Config(port);
        config.Configuration.Logging.LogDirectory = logs;
        // Sets the global Serilog logger so the test can later check that App swapped it out on
        // quit.
        var logger = Serilog.Log.Logger = Program.CreateLogger(config.Configuration.Logging);
        await RunAppAsync(config, async (desktop, _) =>
        {
            // TryShutdown returns false because App cancels the request and runs its own quit,
            // which ends in Lifetime.Shutdown.
            Assert.False(desktop.TryShutdown()); // what the tray's Quit does: App takes over
            Assert.Equal(0, await desktop.ShutDown.Task.WaitAsync(TimeSpan.FromSeconds(10)));

            // A disposed container throws on resolve, which proves quit disposed the services.
            Assert.Throws<ObjectDisposedException>(() => Program.Services.GetService<IThemeService>());
            // The connect fails because the API listener on this port was stopped.
            await Assert.ThrowsAnyAsync<SocketException>(() => new TcpClient().ConnectAsync(IPAddress.Loopback, port));
            Assert.NotSame(logger, Serilog.Log.Logger);
            // Reading the file only works once the log has been flushed, which proves the quit
            // wrote out buffered entries.
            Assert.Contains("Checking FFmpeg availability", File.ReadAllText(Directory.GetFiles(logs).Single()));
        });
    }

    [AvaloniaFact]
    public void TheConfiguredThemeIsApplied()
    {
        // Port 0 suffices because nothing in this test starts the API.
        var config = Config(0);
        config.Configuration.Theme.DefaultMode = "Dark";
        var saved = Program.Services;
        Program.Services = Program.CreateServices(config).BuildServiceProvider();
        try
        {
            // Reruns the headless App's start-up against the swapped container; outside a desktop
            // lifetime it only applies the logger and the theme.
            Application.Current!.OnFrameworkInitializationCompleted();
            // Runs the queued dispatcher work so the theme change is applied before it is read.
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(ThemeVariant.Dark, Application.Current.ActualThemeVariant);
        }
        finally
        {
            // Resetting the variant stops the dark theme from leaking into later tests on the
            // shared App.
            Application.Current!.RequestedThemeVariant = ThemeVariant.Default;
            Program.Services = saved;
        }
    }

    [AvaloniaFact]
    public async Task EachNotificationTypeShowsTheToastInItsColourWithItsDuration()
    {
        var config = Config(0);
        // With a 12-character limit, "Success happened just now" shows as "Success happ".
        config.Configuration.Notifications.MaxMessageLength = 12;
        var notifications = new NotificationService(config);
        var durations = new List<int>();
        notifications.NotificationRequested += (_, e) => durations.Add(e.Duration);
        // The NotificationService is built directly so its event can be watched, while the content
        // view model comes from the container.
        var window = new MainWindow { DataContext = new MainWindowViewModel(Program.Services.GetRequiredService<MainContentViewModel>(), notifications) };
        window.Show();
        var border = window.Toast.FindControl<Border>("ToastBorder")!;
        var text = window.Toast.FindControl<TextBlock>("MessageText")!;

        foreach (var (show, type) in new (Action<string, int?>, NotificationType)[]
        {
            (notifications.ShowSuccess, NotificationType.Success), (notifications.ShowError, NotificationType.Error),
            (notifications.ShowWarning, NotificationType.Warning), (notifications.ShowInfo, NotificationType.Info)
        })
        {
            // A null duration makes the service use the configured default for the type; each
            // default is collected in durations.
            show($"{type} happened just now", null);
            Dispatcher.UIThread.RunJobs();

            Assert.True(window.Toast.IsVisible);
            Assert.Equal($"{type} happened just now"[..12], text.Text);
            // Looks up the type's brush, such as "SuccessBrush", for the window's current theme
            // variant.
            window.TryFindResource($"{type}Brush", window.ActualThemeVariant, out var brush);
            Assert.Equal(((ISolidColorBrush)brush!).Color, ((ISolidColorBrush)border.Background!).Color);
            Assert.Equal(Colors.White, ((ISolidColorBrush)text.Foreground!).Color);
        }
        // Waits until the border's top margin has animated to 0.
        await DebugPageTests.WaitUntil(() => border.Margin.Top == 0); // the slide-in has ended
        window.UpdateLayout(); // the toast sits below the window's top
        // In window coordinates, the border's top should equal the Toast's own top margin.
        Assert.Equal(window.Toast.Margin.Top, border.TranslatePoint(default, window)!.Value.Y);
        notifications.ShowWarning("x", 1234);
        var defaults = config.Configuration.Notifications.DefaultDurationMs;
        // The four defaults arrive in the loop's order, followed by the explicit 1234.
        Assert.Equal(new[] { defaults.Success, defaults.Error, defaults.Warning, defaults.Info, 1234 }, durations);
        window.Close();
    }

    /// <summary>
    /// A plain Fact suffices: the update check needs no UI thread.
    /// </summary>
    [Fact]
    public async Task TheUpdateCheckNotifiesOnlyWhenTheFeedOffersANewerVersion()
    {
        var current = typeof(UpdateService).Assembly.GetName().Version!;
        var newer = new Version(current.Major + 1, 0);
        // The server lambda captures offered, so the reassignment below changes what later
        // requests receive.
        var offered = newer;
        var port = FreePort();
        using var feed = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        feed.Start();
        // Answers every request with a one-item appcast whose sparkle:version is the current value
        // of offered, until the listener stops.
        _ = Task.Run(async () =>
        {
            while (feed.IsListening)
            {
                var context = await feed.GetContextAsync();
                var appcast = "<rss version=\"2.0\" xmlns:sparkle=\"http://www.andymatuschak.org/xml-namespaces/sparkle\"><channel>" +
                    $"<item><enclosure url=\"http://127.0.0.1/cyremex.tar.gz\" sparkle:version=\"{offered}\" /></item></channel></rss>";
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(appcast));
                context.Response.Close();
            }
        });
        var config = Config(0);
        config.Configuration.Update.EnableAutoCheck = true;
        config.Configuration.Update.FeedUrl = $"http://127.0.0.1:{port}/appcast.xml";
        var notifications = new NotificationService(config);
        var shown = new List<NotificationEventArgs>();
        var first = new TaskCompletionSource();
        // The first notification completes first; every notification is kept so the test can check
        // that the later check added none.
        notifications.NotificationRequested += (_, e) => { shown.Add(e); first.TrySetResult(); };
        using var updates = new UpdateService(config, notifications, NullLogger<UpdateService>.Instance);

        // The loop's first check should see the newer version and raise an Info notification.
        updates.StartUpdateLoop();
        await first.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // With the feed offering the running version, the explicit check must not notify, so
        // exactly one notification remains.
        offered = current;
        await updates.CheckAsync(default);

        var info = Assert.Single(shown);
        Assert.Equal(NotificationType.Info, info.Type);
        Assert.Contains(newer.ToString(), info.Message);
    }
}
