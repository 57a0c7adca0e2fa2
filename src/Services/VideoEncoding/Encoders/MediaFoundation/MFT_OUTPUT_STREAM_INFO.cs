using System.Runtime.Versioning;
using System.Runtime.CompilerServices;
using SkiaSharp;

namespace CyreMex.Avalonia.Services.VideoEncoding.Encoders.MediaFoundation;

[SupportedOSPlatform("windows")]
internal unsafe struct MFT_OUTPUT_STREAM_INFO
{
    public uint dwFlags;
    public uint cbSize;
    public uint cbAlignment;
}
