/*
 * Sets the application's requested theme variant on the UI thread; the returned task completes
 * once that assignment has run there.
 */
using Avalonia.Styling;
using Avalonia.Threading;

namespace CyreMex.Avalonia.Services;

public class ThemeService : IThemeService
{
    /// <summary>System follows the platform's setting (ThemeVariant.Default).</summary>
    public Task SetThemeAsync(ThemeMode mode) => Dispatcher.UIThread.InvokeAsync(() =>
        global::Avalonia.Application.Current!.RequestedThemeVariant = mode switch
        {
            ThemeMode.Light => ThemeVariant.Light,
            ThemeMode.Dark => ThemeVariant.Dark,
            _ => ThemeVariant.Default
        }).GetTask();
}
