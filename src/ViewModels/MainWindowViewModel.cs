using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.Input;
using CyreMex.Avalonia.Models;
using CyreMex.Avalonia.Services;

namespace CyreMex.Avalonia.ViewModels;

/// <summary>
/// The main window's content (the Debug page), the notifications its toast shows, and the commands of
/// its keyboard shortcuts.
/// </summary>
public partial class MainWindowViewModel
{
    public MainWindowViewModel(MainContentViewModel mainContent, INotificationService notificationService)
    {
        MainContent = mainContent;
        NotificationService = notificationService;
    }

    public MainContentViewModel MainContent { get; }

    public INotificationService NotificationService { get; }

    /// <summary>As the tray's Quit: TryShutdown lets App dispose the services and flush the log.</summary>
    [RelayCommand]
    private void Quit() =>
        (global::Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.TryShutdown();

    [RelayCommand]
    private void PreviousSource() => StepSource(-1);

    [RelayCommand]
    private void NextSource() => StepSource(1);

    /// <summary>Moves the Debug page's choice to the nearest source in that direction, skipping separators.</summary>
    private void StepSource(int step)
    {
        var sources = MainContent.CaptureSources;
        for (var i = sources.IndexOf(MainContent.SelectedCaptureSource!) + step; i >= 0 && i < sources.Count; i += step)
        {
            if (sources[i].Type != CaptureSourceType.Separator)
            {
                MainContent.SelectedCaptureSource = sources[i];
                return;
            }
        }
    }
}
