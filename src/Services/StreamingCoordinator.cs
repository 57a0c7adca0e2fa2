/*
 * Serializes source selection and WebRTC streaming behind one semaphore so that UI pages share a
 * single state. SelectSourceAsync restarts capture on the chosen source and, if a stream was live,
 * stops it first and restarts it afterwards. StartStreamingAsync and StopStreamingAsync check the
 * current state and then call the private core methods. The core methods assume that the semaphore
 * is already held. Each change is announced through StateChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using CyreMex.Avalonia.Models;
using CyreMex.Avalonia.Models.Configuration;
using CyreMex.Avalonia.Services.Api;
using CyreMex.Avalonia.Services.WebRTC;

namespace CyreMex.Avalonia.Services;

/// <summary>
/// Coordinates capture and WebRTC streaming state across UI pages
/// </summary>
public class StreamingCoordinator : IStreamingCoordinator
{
    /// <summary>
    /// Allows one holder at a time and is not reentrant, so code holding it must call the core
    /// methods and not the public ones, or it would wait on itself.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(1, 1);

    private readonly ICaptureService _captureService;
    private readonly IWebRTCService _webRtcService;
    private readonly IConfigurationService _configurationService;
    private readonly ILogger<StreamingCoordinator> _logger;

    private CaptureSource? _selectedSource;
    private bool _isStreaming;
    /// <summary>
    /// Not cleared when streaming stops, so StreamUrl keeps the last address after a stop.
    /// </summary>
    private string _streamUrl = string.Empty;

    public bool IsStreaming => _isStreaming;
    public CaptureSource? SelectedSource => _selectedSource;
    public string StreamUrl => _streamUrl;

    /// <summary>
    /// Raised synchronously while the semaphore is held, so handlers run on the calling thread
    /// before the operation returns.
    /// </summary>
    public event Action<StreamingStateChange>? StateChanged;

    public StreamingCoordinator(
        ICaptureService captureService,
        IWebRTCService webRtcService,
        IConfigurationService configurationService,
        ILogger<StreamingCoordinator> logger)
    {
        _captureService = captureService;
        _webRtcService = webRtcService;
        _configurationService = configurationService;
        _logger = logger;
    }

    public async Task<IReadOnlyList<CaptureSource>> GetCaptureSourcesAsync()
    {
        var sources = await _captureService.GetCaptureSourcesAsync(includeThumbnails: true);

        // Apply capture source filter from configuration
        var filter = _configurationService.Configuration.Capture.SourceFilter;

        // Separator entries pass both narrowing filters; any other filter value keeps every
        // source.
        return sources
            .Where(s => filter switch
            {
                CaptureSourceFilter.ScreensOnly => s.Type is
                    CaptureSourceType.Display or
                    CaptureSourceType.MultiDisplay or
                    CaptureSourceType.Separator,
                CaptureSourceFilter.WindowsOnly => s.Type is
                    CaptureSourceType.Window or
                    CaptureSourceType.Separator,
                _ => true
            })
            .ToList()
            .AsReadOnly();
    }

    public async Task<CaptureSource> SelectSourceAsync(string sourceId)
    {
        await _semaphore.WaitAsync();
        try
        {
            // Sources are fetched again with the configured filter, so an id hidden by the filter
            // throws here like an unknown id.
            var sources = await GetCaptureSourcesAsync();
            var source = sources.FirstOrDefault(s => s.Id == sourceId)
                ?? throw new ArgumentException($"Source not found: {sourceId}");

            if (source.Type == CaptureSourceType.Separator)
                throw new ArgumentException("Cannot select a separator");

            var wasStreaming = _isStreaming;

            // Stop streaming while switching sources
            if (wasStreaming)
            {
                // This sets _isStreaming to false, so wasStreaming is the only record that a
                // restart is due.
                await StopStreamingCoreAsync();
            }

            // Start capture from new source; a capture service ignores a start while it captures
            await _captureService.StopCaptureAsync();
            // If this throws, the exception propagates, _selectedSource keeps the previous source,
            // capture stays stopped and any earlier stream is not resumed.
            await _captureService.StartCaptureAsync(source);
            _selectedSource = source;

            _logger.LogInformation("Selected source: {SourceName} ({SourceId})",
                source.Name, source.Id);

            // Event order for a live switch: StreamingStopped, SourceSelected, then
            // StreamingStarted or StreamingError.
            StateChanged?.Invoke(new StreamingStateChange(
                StreamingChangeType.SourceSelected, source));

            // If we were streaming, resume with the new source
            if (wasStreaming)
            {
                // A restart failure is reported only through the event, and the new source is
                // still returned; _isStreaming stays false because the core start sets it only
                // after both WebRTC calls succeed.
                try
                {
                    await StartStreamingCoreAsync();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to restart streaming after source change to {SourceName}", source.Name);
                    StateChanged?.Invoke(new StreamingStateChange(
                        StreamingChangeType.StreamingError, source,
                        IsStreaming: false,
                        ErrorMessage: $"Streaming failed to restart after switching to {source.Name}: {ex.Message}"));
                }
            }

            return source;
        }
        finally
        {
            _semaphore.Release();
        }
    }

    public async Task<string> StartStreamingAsync()
    {
        await _semaphore.WaitAsync();
        try
        {
            if (_selectedSource == null)
                throw new InvalidOperationException("No source selected");

            // Repeated calls are harmless and return the existing URL without touching the WebRTC
            // service.
            if (_isStreaming)
                return _streamUrl;

            await StartStreamingCoreAsync();
            return _streamUrl;
        }
        finally
        {
            _semaphore.Release();
        }
    }

    public async Task StopStreamingAsync()
    {
        await _semaphore.WaitAsync();
        try
        {
            if (!_isStreaming)
                return;

            await StopStreamingCoreAsync();
        }
        finally
        {
            _semaphore.Release();
        }
    }

    private async Task StartStreamingCoreAsync()
    {
        if (_selectedSource == null)
            throw new InvalidOperationException("No source selected");

        // Start WebRTC server if not running
        if (!_webRtcService.IsRunning)
        {
            // The port is read only when the server is not yet running; stopping a stream leaves
            // the server up, so a later start reuses it.
            var port = _configurationService.Configuration.Server.DefaultPort;
            await _webRtcService.StartServerAsync(port);
        }

        // Start streaming
        await _webRtcService.StartStreamingAsync(_selectedSource);

        // Set only after StartStreamingAsync completes, so a throw leaves the coordinator marked
        // as not streaming.
        _isStreaming = true;
        _streamUrl = _webRtcService.ServerUrl;

        _logger.LogInformation("Streaming started: {Url}", _streamUrl);

        StateChanged?.Invoke(new StreamingStateChange(
            StreamingChangeType.StreamingStarted,
            _selectedSource,
            IsStreaming: true,
            StreamUrl: _streamUrl));
    }

    private async Task StopStreamingCoreAsync()
    {
        // Only the stream is stopped, not the WebRTC server or the capture, which keeps running on
        // the selected source.
        await _webRtcService.StopStreamingAsync();

        _isStreaming = false;

        _logger.LogInformation("Streaming stopped");

        StateChanged?.Invoke(new StreamingStateChange(
            StreamingChangeType.StreamingStopped,
            IsStreaming: false));
    }
}
