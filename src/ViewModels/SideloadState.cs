namespace CyreMex.Avalonia.ViewModels;

/// <summary>
/// Represents the current state of the sideload operation in the UI.
/// </summary>
public enum SideloadState
{
    /// <summary>Card is hidden (No headset detected).</summary>
    Hidden,
    /// <summary>Checking what is on the device.</summary>
    Checking,
    /// <summary>Streamer not found on device.</summary>
    NotInstalled,
    /// <summary>Older version found on device.</summary>
    UpdateAvailable,
    /// <summary>Correct version found on device.</summary>
    UpToDate,
    /// <summary>Version on device is newer than this app.</summary>
    NewerOnDevice,
    /// <summary>Headset not detected via ADB.</summary>
    NotDetected,
    /// <summary>Installation in progress.</summary>
    Installing,
    /// <summary>Installation finished successfully.</summary>
    InstallComplete,
    /// <summary>Installation failed or update check failed.</summary>
    Error,
}
