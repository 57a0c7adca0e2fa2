using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using CyreMex.Avalonia.Services;
using CyreMex.Avalonia.ViewModels;

namespace CyreMex.Avalonia.Views;

/// <summary>
/// Hosts the Debug page, the notification toast and the shortcuts overlay (F1), and binds the keyboard
/// shortcuts that overlay lists, but for the pages of another version (Home, Settings). Closing it only
/// hides it: the program stays in the tray until Quit.
/// </summary>
public partial class MainWindow : Window
{
    private INotificationService? _notificationService;

    public MainWindow()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (_notificationService != null)
            _notificationService.NotificationRequested -= OnNotificationRequested;
        _notificationService = (DataContext as MainWindowViewModel)?.NotificationService;
        if (_notificationService != null)
            _notificationService.NotificationRequested += OnNotificationRequested;
    }

    private void OnNotificationRequested(object? sender, NotificationEventArgs e) =>
        Dispatcher.UIThread.Post(() => _ = Toast.ShowAsync(e.Message, e.Type, e.Duration));

    /// <summary>
    /// The shortcuts that act on the window itself; those that reach a command are its KeyBindings.
    /// Alt+2 shows the Debug page, the window's only page: it closes the overlay over it.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Handled)
            return;
        e.Handled = true;
        switch (e.Key, e.KeyModifiers)
        {
            case (Key.F1, KeyModifiers.None):
                ShortcutsOverlay.IsVisible = true;
                break;
            case (Key.F7, KeyModifiers.None):
                ShowQRCode();
                break;
            case (Key.F11, KeyModifiers.None):
                WindowState = WindowState == WindowState.FullScreen ? WindowState.Normal : WindowState.FullScreen;
                break;
            case (Key.M, KeyModifiers.Control):
                WindowState = WindowState.Minimized;
                break;
            case (Key.D2, KeyModifiers.Alt):
            case (Key.Escape, KeyModifiers.None) when ShortcutsOverlay.IsVisible:
                ShortcutsOverlay.IsVisible = false;
                break;
            case (Key.Escape, KeyModifiers.None) when WindowState == WindowState.FullScreen:
                WindowState = WindowState.Normal;
                break;
            default:
                e.Handled = false;
                break;
        }
    }

    /// <summary>The stream's address as a QR code, full screen on the monitor this window is on.</summary>
    private void ShowQRCode()
    {
        if ((DataContext as MainWindowViewModel)?.MainContent.GetStreamUrl() is { } url
            && (Screens.ScreenFromWindow(this) ?? Screens.Primary) is { } screen)
            new QRCodeDialog(url, screen.Bounds, screen.Scaling).Show(this);
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        if (e.CloseReason == WindowCloseReason.WindowClosing && !e.IsProgrammatic)
        {
            e.Cancel = true;
            Hide();
        }
    }
}
