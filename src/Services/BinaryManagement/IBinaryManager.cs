namespace CyreMex.Avalonia.Services.BinaryManagement;

/// <summary>
/// A program the app needs that it can find on this machine or download into its own folder.
/// </summary>
public interface IBinaryManager
{
    string BinaryDisplayName { get; }

    /// <summary>Checks the configured path, else the managed copy; never downloads.</summary>
    Task<BinaryCheckResult> EnsureAvailableAsync();

    /// <summary>Downloads, extracts and verifies the managed copy.</summary>
    Task<BinaryCheckResult> DownloadAsync(IProgress<BinaryDownloadProgress>? progress, CancellationToken ct);
}

public enum BinaryCheckResult
{
    Available,
    /// <summary>Neither configured nor managed: a download is needed.</summary>
    NotFound,
    CustomPathInvalid,
    NetworkUnavailable,
    DownloadFailed,
    ExtractionFailed,
    UserCancelled
}
