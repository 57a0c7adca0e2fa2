using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.Input;

namespace CyreMex.Avalonia.ViewModels;

/// <summary>The tray icon's commands (App's DataContext): show the main window, and quit.</summary>
public partial class TrayIconViewModel
{
    private static IClassicDesktopStyleApplicationLifetime? Desktop =>
        global::Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;

    [RelayCommand]
    private void ShowMainWindow()
    {
        if (Desktop?.MainWindow is not { } window)
            return;
        window.Show();
        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;
        window.Activate();
    }

    /// <summary>TryShutdown raises ShutdownRequested, so App disposes the services and flushes the log.</summary>
    [RelayCommand]
    private void Quit() => Desktop?.TryShutdown();
}
