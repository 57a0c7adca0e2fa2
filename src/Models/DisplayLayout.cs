namespace CyreMex.Avalonia.Models;

/// <summary>
/// Geometry of the combined "all displays" capture: the bounding size and each display's region in it.
/// </summary>
public class DisplayLayout
{
    public int TotalWidth { get; init; }
    public int TotalHeight { get; init; }
    public int DisplayCount { get; init; }
    public List<DisplayRegion> Displays { get; init; } = [];
}
