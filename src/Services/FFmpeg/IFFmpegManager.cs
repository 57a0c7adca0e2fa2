using CyreMex.Avalonia.Services.BinaryManagement;

namespace CyreMex.Avalonia.Services.FFmpeg;

public interface IFFmpegManager : IBinaryManager
{
    /// <summary>The managed FFmpeg folder when it holds a copy, else null.</summary>
    string? FFmpegPath { get; }
}
