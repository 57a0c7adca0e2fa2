namespace CyreMex.Avalonia.Services.BinaryManagement;

/// <summary>
/// One step of a download: a message, and the bytes so far when the total is known.
/// </summary>
public sealed record BinaryDownloadProgress(string Message, long BytesDownloaded = 0, long TotalBytes = 0)
{
    public bool IsIndeterminate => TotalBytes <= 0;
    public double Percent => IsIndeterminate ? 0 : 100.0 * BytesDownloaded / TotalBytes;

    public static BinaryDownloadProgress Indeterminate(string message) => new(message);

    public static BinaryDownloadProgress Determinate(string message, long bytesDownloaded, long totalBytes) =>
        new(message, bytesDownloaded, totalBytes);
}
