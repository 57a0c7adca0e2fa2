using CyreMex.Avalonia.Models;

namespace CyreMex.Avalonia.Services.Api;

/// <summary>
/// Positional record, so equality compares every field; ErrorMessage defaults to null.
/// </summary>
public record StreamingStateChange(StreamingChangeType ChangeType, CaptureSource Source, bool? IsStreaming, string? StreamUrl, string? ErrorMessage = null);
