using CyreMex.Avalonia.Models;

namespace CyreMex.Avalonia.Services.Api;

/// <summary>
/// Positional record, so equality compares every field; every field but ChangeType defaults to null.
/// </summary>
public record StreamingStateChange(StreamingChangeType ChangeType, CaptureSource? Source = null, bool? IsStreaming = null, string? StreamUrl = null, string? ErrorMessage = null);

public enum StreamingChangeType
{
    SourceSelected,
    StreamingStarted,
    StreamingStopped,
    StreamingError
}
