namespace CyreMex.Avalonia.ViewModels;

/// <summary>
/// Overall status values for the app.
/// </summary>
public enum AppStatus
{
    /// <summary>
    /// Values are ordered from least to most active.
    /// </summary>
    NotReady = 0,
    Ready = 1,
    Active = 2,
    Streaming = 3,
}
