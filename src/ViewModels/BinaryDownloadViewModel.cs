using CommunityToolkit.Mvvm.ComponentModel;
using CyreMex.Avalonia.Services.BinaryManagement;

namespace CyreMex.Avalonia.ViewModels;

/// <summary>
/// Drives <see cref="Views.BinaryDownloadDialog"/>: runs the manager's download, shows its progress and
/// reports the result through <see cref="Completed"/>. <see cref="Cancel"/> stops the download.
/// </summary>
public partial class BinaryDownloadViewModel : ObservableObject
{
    private readonly IBinaryManager _manager;
    private readonly CancellationTokenSource _cancellation = new();

    [ObservableProperty]
    private BinaryDownloadProgress _progress = BinaryDownloadProgress.Indeterminate("Preparing download...");

    public BinaryDownloadViewModel(IBinaryManager manager, string dialogTitle, string headerText, string descriptionText)
    {
        _manager = manager;
        DialogTitle = dialogTitle;
        HeaderText = headerText;
        DescriptionText = descriptionText;
    }

    public string DialogTitle { get; }
    public string HeaderText { get; }
    public string DescriptionText { get; }

    /// <summary>Raised once with the download's result.</summary>
    public event EventHandler<BinaryCheckResult>? Completed;

    public async Task StartDownloadAsync()
    {
        // Created here, so reports reach Progress on the caller's (UI) thread.
        var progress = new Progress<BinaryDownloadProgress>(p => Progress = p);
        BinaryCheckResult result;
        try
        {
            result = await _manager.DownloadAsync(progress, _cancellation.Token);
        }
        catch (Exception)
        {
            result = _cancellation.IsCancellationRequested ? BinaryCheckResult.UserCancelled : BinaryCheckResult.DownloadFailed;
        }
        Completed?.Invoke(this, result);
    }

    public void Cancel() => _cancellation.Cancel();
}
