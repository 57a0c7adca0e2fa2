/*
 * Runs the desktop app's start-up and shutdown. A splash window shows status while certificate,
 * firewall and FFmpeg checks run. The API server then starts and the main window replaces the
 * splash. If the FFmpeg check or download fails, an error dialog ends the app with exit code 1.
 * The first shutdown request is cancelled and replaced by a graceful path that disposes the
 * service container and flushes Serilog before the real shutdown.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using CyreMex.Avalonia.Services;
using CyreMex.Avalonia.Services.Api;
using CyreMex.Avalonia.Services.BinaryManagement;
using CyreMex.Avalonia.Services.FFmpeg;
using CyreMex.Avalonia.Services.VideoEncoding;
using CyreMex.Avalonia.ViewModels;
using CyreMex.Avalonia.Views;

namespace CyreMex.Avalonia;

public partial class App : Application
{
    /// <summary>
    /// Resolved at the start of OnFrameworkInitializationCompleted, so it is null before then;
    /// every use goes through ?. for that reason.
    /// </summary>
    private Microsoft.Extensions.Logging.ILogger<App>? _logger;
    /// <summary>
    /// Set by the first ShutdownRequested event and never cleared, so only that first request is
    /// cancelled and turned into ShutdownGracefullyAsync; later requests pass through.
    /// </summary>
    private bool _isShuttingDown;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override async void OnFrameworkInitializationCompleted()
    {
        _logger = Program.Services.GetRequiredService<Microsoft.Extensions.Logging.ILogger<App>>();
        ApplyConfiguration();

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            DisableAvaloniaDataAnnotationValidation();

            // The first close request is cancelled and the cleanup task is started without being
            // awaited. The Shutdown call that the cleanup makes at its end is not cancelled again
            // because the flag is already set.
            desktop.ShutdownRequested += (_, e) =>
            {
                if (!_isShuttingDown)
                {
                    e.Cancel = true;
                    _isShuttingDown = true;
                    _ = ShutdownGracefullyAsync(desktop);
                }
            };

            // With explicit shutdown, closing the splash window after start-up does not end the
            // process. Only the Shutdown calls in this class end it.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            var splashViewModel = new SplashViewModel();
            var splashWindow = new SplashWindow
            {
                DataContext = splashViewModel
            };
            desktop.MainWindow = splashWindow;
            // The base call comes after MainWindow is set to the splash, so the splash is the
            // first window the lifetime shows.
            base.OnFrameworkInitializationCompleted();

            // Yielding returns control to the dispatcher, so the splash can appear before the rest
            // of this method runs as a continuation.
            await Task.Yield();

            // This sets the DataContext on the Application object itself, not on any window.
            DataContext = Program.Services.GetRequiredService<TrayIconViewModel>();

            splashViewModel.StatusText = "Preparing certificates...";
            var certManager = Program.Services.GetRequiredService<CertificateManager>();
            // The certificate and firewall work run on pool threads. That keeps the UI thread free
            // to repaint the splash status text between steps.
            await Task.Run(() => certManager.EnsureCertificate());

            splashViewModel.StatusText = "Checking firewall...";
            var firewallService = Program.Services.GetRequiredService<IFirewallService>();
            await Task.Run(() => firewallService.EnsureFirewallRules(_logger));

            splashViewModel.StatusText = "Checking dependencies...";
            // A failed check posts an error dialog, whose Exit ends the app with exit code 1, and
            // start-up stops here.
            if (!await CheckDependenciesOnStartupAsync(desktop, splashViewModel))
            {
                return;
            }

            // A failure here is only logged and start-up continues, because the log message states
            // that encoders retry the load on use.
            try
            {
                var ffmpegManager = Program.Services.GetRequiredService<IFFmpegManager>();
                var configurationService = Program.Services.GetRequiredService<IConfigurationService>();
                FFmpegNativeLibraryLoader.Initialize(
                    ffmpegManager.FFmpegPath,
                    configurationService.Configuration.Advanced?.FFmpegPath,
                    _logger);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "FFmpeg native library initialization failed (encoders will retry on use)");
            }

            splashViewModel.StatusText = "Starting API server...";
            var apiService = Program.Services.GetRequiredService<ApiService>();
            // The result is kept but not acted on yet. A false result is reported only after the
            // main window exists, so the notification has a window to appear in.
            var apiStarted = await apiService.StartAsync();

            splashViewModel.StatusText = "Ready!";

            var mainViewModel = Program.Services.GetRequiredService<MainWindowViewModel>();
            var mainWindow = new MainWindow
            {
                DataContext = mainViewModel
            };
            desktop.MainWindow = mainWindow;
            mainWindow.Show();
            
            // The flag is set before Close, so it is already true when the splash window's close
            // handling runs.
            splashWindow.IsStartupComplete = true;
            splashWindow.Close();

            // Called only after the main window is shown and the splash is closed.
            Program.Services.GetRequiredService<MainContentViewModel>().AllowInitialization();

            try
            {
                var updateService = Program.Services.GetRequiredService<IUpdateService>();
                updateService.StartUpdateLoop();
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Auto-update check initialization failed");
            }

            if (!apiStarted)
            {
                _logger?.LogError("REST API could not bind to any port. API unavailable.");
                var notificationService = Program.Services.GetRequiredService<INotificationService>();
                notificationService.ShowWarning(
                    "REST API could not start. Mobile control unavailable. Check port conflicts.",
                    4000);
            }

            return;
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Returns false only after an error dialog has been posted that will shut the app down.
    /// CustomPathInvalid skips the download because the user chose that path. Any other result that
    /// is not Available starts a download.
    /// </summary>
    private async Task<bool> CheckDependenciesOnStartupAsync(
        IClassicDesktopStyleApplicationLifetime desktop,
        SplashViewModel splashViewModel)
    {
        var ffmpegManager = Program.Services.GetRequiredService<IFFmpegManager>();

        _logger?.LogInformation("Checking FFmpeg availability...");
        
        var ffmpegResult = await ffmpegManager.EnsureAvailableAsync();
        _logger?.LogInformation("FFmpeg: {FFmpeg}", ffmpegResult);
        
        if (ffmpegResult == BinaryCheckResult.CustomPathInvalid)
        {
            ShowBinaryErrorAndExit(desktop, ffmpegManager.BinaryDisplayName, ffmpegResult);
            return false;
        }

        if (ffmpegResult != BinaryCheckResult.Available)
        {
            splashViewModel.StatusText = "Downloading FFmpeg...";
            
            var success = await ShowBinaryDownloadDialogAsync(
                ffmpegManager,
                desktop,
                "FFmpeg Setup",
                "FFmpeg Required",
                "CyreMex requires FFmpeg for video encoding. It will be downloaded automatically.");
            
            if (!success)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The download is started without awaiting it, so the modal dialog is shown while it runs. The
    /// ShowDialog await ends when the dialog closes. If it closes before Completed fires, or no
    /// MainWindow exists to own it, the task is unfinished and the case is treated as
    /// UserCancelled.
    /// </summary>
    private async Task<bool> ShowBinaryDownloadDialogAsync(
        IBinaryManager manager,
        IClassicDesktopStyleApplicationLifetime desktop,
        string dialogTitle,
        string headerText,
        string descriptionText)
    {
        var binaryName = manager.BinaryDisplayName;
        
        _logger?.LogInformation("{Binary} not found, showing download dialog...", binaryName);
        
        var dialog = new BinaryDownloadDialog();
        var viewModel = new BinaryDownloadViewModel(manager, dialogTitle, headerText, descriptionText);
        dialog.DataContext = viewModel;

        var tcs = new TaskCompletionSource<BinaryCheckResult>();
        viewModel.Completed += (_, result) =>
        {
            _logger?.LogInformation("{Binary} download completed with result: {Result}", binaryName, result);
            // TrySetResult, not SetResult, so a second Completed event cannot throw.
            tcs.TrySetResult(result);
            // The close is posted to the UI thread because Completed may be raised from the
            // download's thread.
            global::Avalonia.Threading.Dispatcher.UIThread.Post(() => dialog.Close());
        };

        viewModel.StartDownloadAsync();

        if (desktop.MainWindow != null)
        {
            await dialog.ShowDialog(desktop.MainWindow);
        }

        if (tcs.Task.IsCompleted)
        {
            var result = await tcs.Task;
            if (result != BinaryCheckResult.Available)
            {
                ShowBinaryErrorAndExit(desktop, binaryName, result);
                return false;
            }
        }
        else
        {
            ShowBinaryErrorAndExit(desktop, binaryName, BinaryCheckResult.UserCancelled);
            return false;
        }

        return true;
    }
    
    private void ShowBinaryErrorAndExit(
        IClassicDesktopStyleApplicationLifetime desktop,
        string binaryName,
        BinaryCheckResult result)
    {
        // The text is picked by result. For example, ExtractionFailed gives the corrupted-file
        // message, while Available or any unlisted value falls to the generic default.
        var message = result switch
        {
            BinaryCheckResult.NetworkUnavailable =>
                $"{binaryName} could not be downloaded because no network connection is available.\n\n" +
                "Please ensure you have an internet connection and restart the application.",
            
            BinaryCheckResult.DownloadFailed =>
                $"{binaryName} download failed. Please check your internet connection and try again.",
            
            BinaryCheckResult.CustomPathInvalid =>
                $"The configured {binaryName} path is invalid or does not contain the required binaries.\n\n" +
                $"Please update the {binaryName} path in settings or clear it to use automatic download.",
            
            BinaryCheckResult.ExtractionFailed =>
                $"{binaryName} extraction failed. The downloaded file may be corrupted.\n\nPlease try again.",
            
            BinaryCheckResult.UserCancelled =>
                $"{binaryName} setup was cancelled. The application cannot continue without {binaryName}.",
            
            _ =>
                $"{binaryName} is required but could not be obtained. The application cannot continue."
        };
        
        _logger?.LogError("{Binary} Error: {Message}", binaryName, message);
        
        // The dialog is built and shown on the UI thread by a posted callback. The caller returns
        // false at once without waiting for the user.
        global::Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
        {
            var errorDialog = new Window
            {
                Title = $"{binaryName} Required",
                Width = 450,
                Height = 220,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                CanResize = false,
                Content = new StackPanel
                {
                    Margin = new global::Avalonia.Thickness(24),
                    Children =
                    {
                        new TextBlock
                        {
                            Text = $"{binaryName} Not Available",
                            FontSize = 18,
                            FontWeight = global::Avalonia.Media.FontWeight.SemiBold,
                            Margin = new global::Avalonia.Thickness(0, 0, 0, 16)
                        },
                        new TextBlock
                        {
                            Text = message,
                            TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
                            Margin = new global::Avalonia.Thickness(0, 0, 0, 24)
                        },
                        new Button
                        {
                            Content = "Exit",
                            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Right,
                            Width = 80
                        }
                    }
                }
            };
            
            ((Button)((StackPanel)errorDialog.Content).Children[2]).Click += (_, _) =>
            {
                errorDialog.Close();
                desktop.Shutdown(1);
            };
            
            // Closed covers closing by the title bar as well as the Exit button. The Exit path
            // closes the window too, so it reaches this handler as well.
            errorDialog.Closed += (_, _) => desktop.Shutdown(1);
            
            // During start-up MainWindow is still the splash, so the error dialog is modal over
            // it. Without an owner it is shown as a plain window.
            if (desktop.MainWindow != null)
                await errorDialog.ShowDialog(desktop.MainWindow);
            else
                errorDialog.Show();
        });
    }

    /// <summary>
    /// The finally block runs whether disposal throws or not, so logs are flushed before the
    /// process ends. The closing Shutdown call is the real one, because _isShuttingDown is already
    /// true.
    /// </summary>
    private async Task ShutdownGracefullyAsync(IClassicDesktopStyleApplicationLifetime desktop)
    {
        try
        {
            await Program.Services.DisposeAsync();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error during shutdown cleanup");
        }
        finally
        {
            Serilog.Log.CloseAndFlush();
        }

        desktop.Shutdown();
    }

    /// <summary>
    /// Removes Avalonia's DataAnnotations validator from the global binding plugins. The matches
    /// are copied with ToArray first, because removing items while enumerating DataValidators
    /// itself would change the collection mid-loop.
    /// </summary>
    private void DisableAvaloniaDataAnnotationValidation()
    {
        var dataValidationPluginsToRemove =
            BindingPlugins.DataValidators.OfType<DataAnnotationsValidationPlugin>().ToArray();

        foreach (var plugin in dataValidationPluginsToRemove)
        {
            BindingPlugins.DataValidators.Remove(plugin);
        }
    }

    /// <summary>
    /// Runs before any window exists, so the theme is set before the splash is created.
    /// </summary>
    private void ApplyConfiguration()
    {
        var configurationService = Program.Services.GetRequiredService<IConfigurationService>();
        var themeService = Program.Services.GetRequiredService<IThemeService>();

        // The match is exact and case-sensitive. "Dark" gives ThemeMode.Dark, but "dark", an empty
        // string or any unknown text falls back to ThemeMode.System.
        var themeMode = configurationService.Configuration.Theme.DefaultMode switch
        {
            "Light" => ThemeMode.Light,
            "Dark" => ThemeMode.Dark,
            _ => ThemeMode.System
        };

        themeService.SetThemeAsync(themeMode);
    }
}
