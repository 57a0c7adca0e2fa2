namespace CyreMex.Avalonia.Models.Configuration;

/// <summary>Which capture sources are listed. The zero member lets every source through.</summary>
public enum CaptureSourceFilter
{
    All,
    ScreensOnly,
    WindowsOnly
}

public enum TrackingMode
{
    None
}

public enum AudioChannelMode
{
    Mono,
    Stereo
}

public enum OpusApplicationMode
{
    Voice,
    Audio,
    LowDelay
}
