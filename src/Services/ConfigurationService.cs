/*
 * Loads settings from three layered sources, with later ones winning, and binds the CyreMex
 * section onto one AppConfiguration object. It also persists single changed values into the user's
 * JSON file. Writes go through a lock, reload the whole configuration root and rebind the same
 * object, so code holding Configuration sees the new values without fetching it again.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using CyreMex.Avalonia.Models.Configuration;
using Microsoft.Extensions.Configuration;

namespace CyreMex.Avalonia.Services;

/// <summary>
/// Settings from appsettings.json beside the program, then the user's copy in the application-data
/// folder (what <see cref="SetValue{T}"/> writes), then environment variables (CyreMex__Section__Key).
/// </summary>
public class ConfigurationService : IConfigurationService
{
    private readonly object _lock = new();
    private readonly string _userSettingsPath;
    private readonly IConfigurationRoot _root;

    public AppConfiguration Configuration { get; } = new();

    public ConfigurationService(string? settingsDirectory = null, string? userSettingsPath = null)
    {
        _userSettingsPath = userSettingsPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CyreMex", "appsettings.json");
        _root = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(settingsDirectory ?? AppContext.BaseDirectory, "appsettings.json"), optional: true)
            .AddJsonFile(Path.GetFullPath(_userSettingsPath), optional: true)
            .AddEnvironmentVariables()
            .Build();
        Section.Bind(Configuration);
    }

    private IConfigurationSection Section => _root.GetSection(AppConfiguration.ConfigurationKey);

    /// <summary>
    /// Reads the live section, so the result reflects the latest reload; the default applies when
    /// the key is missing.
    /// </summary>
    public T GetValue<T>(string key, T defaultValue) => Section.GetValue(key, defaultValue)!;

    public void SetValue<T>(string key, T value)
    {
        lock (_lock)
        {
            // A missing file, or a root that isn't a JSON object, starts from an empty object.
            // Malformed JSON makes Parse throw before anything is written.
            var document = File.Exists(_userSettingsPath)
                ? JsonNode.Parse(File.ReadAllText(_userSettingsPath)) as JsonObject ?? new JsonObject()
                : new JsonObject();
            var node = document;
            // Walks every path part except the last, creating nodes or replacing non-object ones.
            // For example, key "Server:DefaultPort" walks CyreMex, then Server, and sets
            // DefaultPort below them.
            foreach (var part in $"{AppConfiguration.ConfigurationKey}:{key}".Split(':')[..^1])
            {
                if (node[part] is not JsonObject child)
                    node[part] = child = new JsonObject();
                node = child;
            }
            node[key.Split(':')[^1]] = JsonSerializer.SerializeToNode(value);

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_userSettingsPath))!);
            File.WriteAllText(_userSettingsPath, document.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            // Reloading rereads every source, so an environment variable for the same key still
            // overrides the value just written; the rebind then copies the result into
            // Configuration.
            _root.Reload();
            Section.Bind(Configuration);
        }
    }
}
