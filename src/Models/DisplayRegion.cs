namespace CyreMex.Avalonia.Models;

/// <summary>
/// Describes a sub-region (one side) of the display that should receive the streamed feed.
/// Multiple regions can be active simultaneously (e.g., a trifold in landscape splits
/// the feed across two spatially-coherent halves).
/// </summary>
public class DisplayRegion
{
    /// <summary>
    /// Id and Name are required, so a region cannot be created through an object initializer
    /// without both.
    /// </summary>
    public required string Id { get; init; }
    public required string Name { get; init; }

    /// <summary>Pixel offset of the region's left edge within the streamed frame.</summary>
    public int OffsetX { get; init; }

    /// <summary>Pixel offset of the region's top edge within the streamed frame.</summary>
    public int OffsetY { get; init; }

    /// <summary>Pixel width of the region at the current scale factor.</summary>
    public int Width { get; init; }

    /// <summary>Pixel height of the region at the current scale factor.</summary>
    public int Height { get; init; }

    /// <summary>Physical (unscaled) pixel width of this region's native surface.</summary>
    public int NativeWidth { get; init; }

    /// <summary>Physical (unscaled) pixel height of this region's native surface.</summary>
    public int NativeHeight { get; init; }

    /// <summary>Whether this is the primary region.</summary>
    public bool IsPrimary { get; init; }
}
