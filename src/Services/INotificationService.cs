namespace CyreMex.Avalonia.Services;

/// <summary>
/// Short messages for the user, shown by the main window as a toast. Without a duration, the
/// configured default for the type applies; messages longer than the configured maximum are cut.
/// </summary>
public interface INotificationService
{
    event EventHandler<NotificationEventArgs>? NotificationRequested;

    void ShowSuccess(string message, int? durationMs = null);
    void ShowError(string message, int? durationMs = null);
    void ShowWarning(string message, int? durationMs = null);
    void ShowInfo(string message, int? durationMs = null);
}
