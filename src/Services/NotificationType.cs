namespace CyreMex.Avalonia.Services;

/// <summary>The names are the toast's style classes.</summary>
public enum NotificationType
{
    Success,
    Error,
    Warning,
    Info
}
