using System.Buffers;

namespace CyreMex.Avalonia.Services;

/// <summary>
/// Shared pool for frame-sized byte arrays; a rented array may be longer than asked for.
/// </summary>
public static class BufferPool
{
    public static byte[] Rent(int minimumLength) => ArrayPool<byte>.Shared.Rent(minimumLength);

    public static void Return(byte[] buffer, bool clearArray) => ArrayPool<byte>.Shared.Return(buffer, clearArray);
}
