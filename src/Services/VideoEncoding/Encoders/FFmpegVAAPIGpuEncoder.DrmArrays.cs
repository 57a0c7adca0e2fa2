using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace CyreMex.Avalonia.Services.VideoEncoding.Encoders;

/// <summary>
/// Indexers of the four-entry DRM descriptor arrays; they return by ref so fields are set in place.
/// </summary>
public sealed partial class FFmpegVAAPIGpuEncoder
{
    private partial struct AVDRMObjectDescriptorArray4
    {
        [UnscopedRef] public ref AVDRMObjectDescriptor this[int index] => ref MemoryMarshal.CreateSpan(ref e0, 4)[index];
    }

    private partial struct AVDRMLayerDescriptorArray4
    {
        [UnscopedRef] public ref AVDRMLayerDescriptor this[int index] => ref MemoryMarshal.CreateSpan(ref e0, 4)[index];
    }

    private partial struct AVDRMPlaneDescriptorArray4
    {
        [UnscopedRef] public ref AVDRMPlaneDescriptor this[int index] => ref MemoryMarshal.CreateSpan(ref e0, 4)[index];
    }
}
