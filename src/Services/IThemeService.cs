namespace CyreMex.Avalonia.Services;

public enum ThemeMode
{
    Light,
    Dark,
    System
}

/// <summary>Switches the application between the Light and Dark variants of its resources.</summary>
public interface IThemeService
{
    Task SetThemeAsync(ThemeMode mode);
}
