using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyreMex.Avalonia.Models;
using CyreMex.Avalonia.Services;
using CyreMex.Avalonia.Services.Api;
using CyreMex.Avalonia.Services.WebRTC;
using Microsoft.Extensions.Logging;

namespace CyreMex.Avalonia.ViewModels;

/// <summary>
/// The Debug page: choose a capture source and preview it, start or stop streaming, watch the stream's
/// statistics. Nothing loads until App calls <see cref="AllowInitialization"/> once the main window is up.
/// </summary>
public partial class MainContentViewModel : ObservableObject
{
    private readonly IStreamingCoordinator _streamingCoordinator;
    private readonly IWebRTCService _webRtcService;
    private readonly ICaptureService _captureService;
    private readonly IConfigurationService _configurationService;
    private readonly INotificationService _notificationService;
    private readonly ILogger<MainContentViewModel> _logger;

    /// <summary>Filled in turn, so the preview gets a new instance each frame without allocating one.</summary>
    private readonly WriteableBitmap?[] _previewBitmaps = new WriteableBitmap?[2];
    private IDisposable? _previewTimer;
    private bool _isPreviewing;
    private CaptureSource? _selectedCaptureSource;

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isStreaming;
    [ObservableProperty] private bool _isStarting;
    [ObservableProperty] private string _statusText = "Not streaming";
    [ObservableProperty] private string _codec = string.Empty;
    [ObservableProperty] private double _frameRate;
    [ObservableProperty] private string _networkStatus = string.Empty;
    [ObservableProperty] private int _connectedClients;
    [ObservableProperty] private IImage? _previewSource;

    public MainContentViewModel(
        IStreamingCoordinator streamingCoordinator,
        IWebRTCService webRtcService,
        ICaptureService captureService,
        IConfigurationService configurationService,
        INotificationService notificationService,
        ILogger<MainContentViewModel> logger)
    {
        _streamingCoordinator = streamingCoordinator;
        _webRtcService = webRtcService;
        _captureService = captureService;
        _configurationService = configurationService;
        _notificationService = notificationService;
        _logger = logger;
    }

    public ObservableCollection<CaptureSource> CaptureSources { get; } = [];

    /// <summary>The source previewed and streamed. A separator is refused: the choice before it stays.</summary>
    public CaptureSource? SelectedCaptureSource
    {
        get => _selectedCaptureSource;
        set
        {
            if (value?.Type == CaptureSourceType.Separator)
            {
                // The list's binding ignores a change to the value it last saw, so once its own write-back
                // is over it is told of null, then of the kept choice.
                var kept = _selectedCaptureSource;
                Dispatcher.UIThread.Post(() =>
                {
                    SetProperty(ref _selectedCaptureSource, null, nameof(SelectedCaptureSource));
                    SetProperty(ref _selectedCaptureSource, kept, nameof(SelectedCaptureSource));
                });
                return;
            }

            // A source the coordinator already has (after a refresh, or chosen through the API) is only shown.
            if (SetProperty(ref _selectedCaptureSource, value) && value != null && value.Id != _streamingCoordinator.SelectedSource?.Id)
                _ = SelectSourceAsync(value);
        }
    }

    /// <summary>Loads the sources and starts the preview and the listeners; later calls do nothing.</summary>
    public void AllowInitialization()
    {
        if (_previewTimer != null)
            return;

        _streamingCoordinator.StateChanged += OnStateChanged;
        _webRtcService.StatsUpdated += OnStatsUpdated;
        _previewTimer = DispatcherTimer.Run(() =>
        {
            _ = UpdatePreviewAsync();
            return true;
        }, TimeSpan.FromMilliseconds(_configurationService.Configuration.Capture.PreviewUpdateIntervalMs));
        RefreshCaptureSourcesCommand.Execute(null);
    }

    [RelayCommand]
    private async Task RefreshCaptureSourcesAsync()
    {
        IsLoading = true;
        try
        {
            var sources = await _streamingCoordinator.GetCaptureSourcesAsync();
            CaptureSources.Clear();
            foreach (var source in sources)
                CaptureSources.Add(source);
            SelectedCaptureSource = CaptureSources.FirstOrDefault(s => s.Id == _streamingCoordinator.SelectedSource?.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to list capture sources");
            _notificationService.ShowError($"Could not list capture sources: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task ToggleStreamingAsync()
    {
        try
        {
            if (_streamingCoordinator.IsStreaming)
            {
                await Task.Run(_streamingCoordinator.StopStreamingAsync);
            }
            else
            {
                IsStarting = true;
                UpdateStatus();
                await Task.Run(_streamingCoordinator.StartStreamingAsync);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start or stop streaming");
            _notificationService.ShowError($"Streaming failed: {ex.Message}");
        }
        finally
        {
            IsStarting = false;
            UpdateStatus();
        }
    }

    /// <summary>The stream URL the coordinator publishes; until streaming first starts there is none, and this warns.</summary>
    public string? GetStreamUrl()
    {
        var url = _streamingCoordinator.StreamUrl;
        if (!string.IsNullOrEmpty(url))
            return url;
        _notificationService.ShowWarning("The stream has no address yet.");
        return null;
    }

    [RelayCommand]
    private void OpenInBrowser()
    {
        if (GetStreamUrl() is not { } url)
            return;

        try
        {
            // With UseShellExecute the system opens the URL: the default browser, through xdg-open on Linux.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to open {Url}", url);
            _notificationService.ShowError($"Could not open {url}: {ex.Message}");
        }
    }

    private async Task SelectSourceAsync(CaptureSource source)
    {
        try
        {
            await Task.Run(() => _streamingCoordinator.SelectSourceAsync(source.Id));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to select {Source}", source.Name);
            _notificationService.ShowError($"Could not select {source.Name}: {ex.Message}");
        }
    }

    private void UpdateStatus()
    {
        IsStreaming = _streamingCoordinator.IsStreaming;
        StatusText = IsStarting ? "Starting..." : IsStreaming ? "Streaming" : "Not streaming";
    }

    /// <summary>Follows changes made elsewhere too (the API); raised on any thread.</summary>
    private void OnStateChanged(StreamingStateChange change) => Dispatcher.UIThread.Post(() =>
    {
        if (change.ChangeType == StreamingChangeType.StreamingError && change.ErrorMessage != null)
            _notificationService.ShowError(change.ErrorMessage);
        if (change.ChangeType == StreamingChangeType.SourceSelected)
            SelectedCaptureSource = CaptureSources.FirstOrDefault(s => s.Id == change.Source?.Id) ?? SelectedCaptureSource;
        UpdateStatus();
    });

    /// <summary>Raised on a pool thread about once a second while streaming.</summary>
    private void OnStatsUpdated(object? sender, StreamingStatsEventArgs e) => Dispatcher.UIThread.Post(() =>
    {
        Codec = _webRtcService.SelectedCodec?.Name ?? e.Stats.CodecName ?? string.Empty;
        FrameRate = e.Stats.FrameRate;
        NetworkStatus = $"{e.Stats.Bitrate / 1_000_000:F1} Mbps";
        ConnectedClients = _webRtcService.ConnectedClients;
    });

    private async Task UpdatePreviewAsync()
    {
        if (_isPreviewing || SelectedCaptureSource == null)
            return;

        _isPreviewing = true;
        try
        {
            if (await _captureService.CaptureFrameAsync() is { } frame)
                PreviewSource = ToBitmap(frame);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Preview frame failed");
        }
        finally
        {
            _isPreviewing = false;
        }
    }

    private WriteableBitmap ToBitmap(CaptureFrame frame)
    {
        var index = ReferenceEquals(PreviewSource, _previewBitmaps[0]) ? 1 : 0;
        var bitmap = _previewBitmaps[index];
        if (bitmap == null || bitmap.PixelSize != new PixelSize(frame.Width, frame.Height))
        {
            bitmap?.Dispose();
            // Opaque: on X11 the fourth byte of a pixel is padding, not alpha.
            _previewBitmaps[index] = bitmap = new WriteableBitmap(
                new PixelSize(frame.Width, frame.Height), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Opaque);
        }

        using var buffer = bitmap.Lock();
        for (var y = 0; y < frame.Height; y++)
            Marshal.Copy(frame.Data, y * frame.Stride, buffer.Address + y * buffer.RowBytes, frame.Width * 4);
        return bitmap;
    }
}
