using Avalonia.Controls;

namespace CyreMex.Avalonia.Views;

public partial class SplashWindow : Window
{
    /// <summary>True once startup has finished; closing the splash then no longer shuts down the app.</summary>
    internal bool IsStartupComplete { get; set; }

    public SplashWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Shutdown runs only while startup is unfinished and the reason is WindowClosing; other close
    /// reasons, or a non-desktop lifetime, just close the splash.
    /// </summary>
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // The user closed the splash while startup is still in progress → exit the app.
        if (!IsStartupComplete && e.CloseReason == WindowCloseReason.WindowClosing)
            (global::Avalonia.Application.Current?.ApplicationLifetime as global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.Shutdown();
        base.OnClosing(e);
    }
}
