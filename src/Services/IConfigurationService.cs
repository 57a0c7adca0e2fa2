using CyreMex.Avalonia.Models.Configuration;

namespace CyreMex.Avalonia.Services;

/// <summary>
/// The program's settings: <see cref="Configuration"/> bound from the "CyreMex" section, and single
/// values read and persisted by key (relative to that section, ':'-separated).
/// </summary>
public interface IConfigurationService
{
    AppConfiguration Configuration { get; }
    T GetValue<T>(string key, T defaultValue);
    void SetValue<T>(string key, T value);
}
