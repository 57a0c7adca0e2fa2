/*
 * Windows-only interop struct whose three uint fields keep sequential order to match the native
 * layout.
 */
using System.Runtime.Versioning;

namespace CyreMex.Avalonia.Services.VideoEncoding.Encoders.MediaFoundation;

[SupportedOSPlatform("windows")]
internal struct MFT_OUTPUT_STREAM_INFO
{
    public uint dwFlags;
    public uint cbSize;
    public uint cbAlignment;
}
