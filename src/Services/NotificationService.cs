/*
 * Turns each Show call into one NotificationRequested event. The notification settings are read
 * from configuration on every call, so changed settings apply to the next message. The message is
 * cut to the configured maximum length, and the duration is either the caller's or the default for
 * the type.
 */
namespace CyreMex.Avalonia.Services;

public class NotificationService : INotificationService
{
    private readonly IConfigurationService _configurationService;

    public NotificationService(IConfigurationService configurationService)
    {
        _configurationService = configurationService;
    }

    public event EventHandler<NotificationEventArgs>? NotificationRequested;

    public void ShowSuccess(string message, int? durationMs = null) => Show(message, NotificationType.Success, durationMs);
    public void ShowError(string message, int? durationMs = null) => Show(message, NotificationType.Error, durationMs);
    public void ShowWarning(string message, int? durationMs = null) => Show(message, NotificationType.Warning, durationMs);
    public void ShowInfo(string message, int? durationMs = null) => Show(message, NotificationType.Info, durationMs);

    private void Show(string message, NotificationType type, int? durationMs)
    {
        var settings = _configurationService.Configuration.Notifications;
        var defaults = settings.DefaultDurationMs;
        // For example, with MaxMessageLength 100 a 150-character message arrives as its first 100
        // characters. An explicit durationMs, even 0, replaces the default, and any type not
        // matched falls to the Info default.
        NotificationRequested?.Invoke(this, new NotificationEventArgs
        {
            Message = message.Length > settings.MaxMessageLength ? message[..settings.MaxMessageLength] : message,
            Type = type,
            Duration = durationMs ?? type switch
            {
                NotificationType.Success => defaults.Success,
                NotificationType.Error => defaults.Error,
                NotificationType.Warning => defaults.Warning,
                _ => defaults.Info
            }
        });
    }
}
