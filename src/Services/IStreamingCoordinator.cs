using CyreMex.Avalonia.Models;
using CyreMex.Avalonia.Services.Api;

namespace CyreMex.Avalonia.Services;

/// <summary>
/// The one place the UI and the API select a source and start or stop streaming.
/// </summary>
public interface IStreamingCoordinator
{
    bool IsStreaming { get; }
    CaptureSource? SelectedSource { get; }
    string StreamUrl { get; }

    event Action<StreamingStateChange>? StateChanged;

    Task<IReadOnlyList<CaptureSource>> GetCaptureSourcesAsync();
    Task<CaptureSource> SelectSourceAsync(string sourceId);
    Task<string> StartStreamingAsync();
    Task StopStreamingAsync();
}
