namespace CyreMex.Avalonia.Models;

/// <summary>
/// A display, window or combined display that can be captured, as listed by a capture service.
/// A class, because capture services keep the current source in volatile fields.
/// </summary>
public class CaptureSource
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public CaptureSourceType Type { get; init; }

    /// <summary>X11 window id, synthetic display handle, or CoreGraphics display/window id.</summary>
    public nint WindowHandle { get; init; }
    public string? ProcessName { get; init; }

    /// <summary>48x36 preview shown in the source list.</summary>
    public global::Avalonia.Media.Imaging.Bitmap? Thumbnail { get; init; }

    public int? ScreenWidth { get; init; }
    public int? ScreenHeight { get; init; }
    public int? X { get; init; }
    public int? Y { get; init; }
    public bool? IsPrimary { get; init; }

    /// <summary>Id of the display a window lies on; set after enumeration.</summary>
    public string? DisplayId { get; set; }

    /// <summary>Second line of the source list entry: the owning process of a window.</summary>
    public string? Description => ProcessName;
}

public enum CaptureSourceType
{
    Display,
    Window,
    MultiDisplay,
    Separator
}
