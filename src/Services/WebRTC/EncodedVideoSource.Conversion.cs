namespace CyreMex.Avalonia.Services.WebRTC;

public partial class EncodedVideoSource
{
    /// <summary>
    /// Managed BGRA to I420 (BT.601, limited range) at the same size: Y per pixel, U and V from the
    /// average of each 2x2 block. <paramref name="stride"/> is the BGRA row length in bytes.
    /// </summary>
    internal static void ConvertBGRAToI420Core(byte[] bgra, byte[] i420, int width, int height, int stride, int lumaSize, int chromaSize)
    {
        for (int y = 0; y < height; y++)
        {
            for (int x = 0, p = y * stride; x < width; x++, p += 4)
                i420[y * width + x] = (byte)(((66 * bgra[p + 2] + 129 * bgra[p + 1] + 25 * bgra[p] + 128) >> 8) + 16);
        }

        int chromaWidth = width / 2;
        for (int y = 0; y < height / 2; y++)
        {
            for (int x = 0; x < chromaWidth; x++)
            {
                int p = 2 * y * stride + 8 * x, q = p + stride;
                int b = bgra[p] + bgra[p + 4] + bgra[q] + bgra[q + 4];
                int g = bgra[p + 1] + bgra[p + 5] + bgra[q + 1] + bgra[q + 5];
                int r = bgra[p + 2] + bgra[p + 6] + bgra[q + 2] + bgra[q + 6];
                // The sums are four pixels, so the shift is 8 + 2.
                i420[lumaSize + y * chromaWidth + x] = (byte)(((-38 * r - 74 * g + 112 * b + 512) >> 10) + 128);
                i420[lumaSize + chromaSize + y * chromaWidth + x] = (byte)(((112 * r - 94 * g - 18 * b + 512) >> 10) + 128);
            }
        }
    }
}
