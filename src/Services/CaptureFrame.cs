namespace CyreMex.Avalonia.Services;

/// <summary>
/// One captured picture in system memory. A class, because capture services cache the latest in a
/// volatile field. Data may be a pooled array longer than Stride * Height.
/// </summary>
public class CaptureFrame : IDisposable
{
    private int _disposed;

    public byte[] Data { get; init; } = [];
    public int Width { get; init; }
    public int Height { get; init; }
    public int Stride { get; init; }
    public CapturePixelFormat PixelFormat { get; init; }

    /// <summary>Data was rented from <see cref="BufferPool"/> and goes back there on Dispose.</summary>
    public bool IsPooled { get; init; }
    public long TimestampUs { get; init; }

    public void Dispose()
    {
        if (IsPooled && Interlocked.Exchange(ref _disposed, 1) == 0)
            BufferPool.Return(Data, false);
    }
}

public enum CapturePixelFormat
{
    BGRA
}

/// <summary>
/// A captured picture that stays on the GPU: a D3D11 texture, a CVPixelBuffer or a DMA-BUF.
/// Consumers call <see cref="Release"/> when done with it.
/// </summary>
public class GpuCaptureFrame
{
    private int _released;

    public nint TexturePtr { get; init; }
    public nint DevicePtr { get; init; }
    public nint ContextPtr { get; init; }
    public int DxgiFormat { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public long TimestampUs { get; init; }
    public nint CVPixelBufferPtr { get; init; }
    public int DmaBufFd { get; init; } = -1;
    public uint DrmFormat { get; init; }
    public uint DmaBufStride { get; init; }
    public uint DmaBufOffset { get; init; }

    public bool IsDmaBuf => DmaBufFd >= 0;

    /// <summary>Releases the texture reference, the CVPixelBuffer retain or the (duplicated) DMA-BUF fd, once.</summary>
    public void Release()
    {
        if (Interlocked.Exchange(ref _released, 1) != 0)
            return;
        if (TexturePtr != nint.Zero)
            System.Runtime.InteropServices.Marshal.Release(TexturePtr);
        if (CVPixelBufferPtr != nint.Zero)
            macOS.ObjCInterop.CFRelease(CVPixelBufferPtr);
        if (IsDmaBuf)
            close(DmaBufFd);
    }

    [System.Runtime.InteropServices.DllImport("libc")]
    private static extern int close(int fd);
}

public class GpuFrameCapturedEventArgs : EventArgs
{
    public required GpuCaptureFrame GpuFrame { get; init; }
}
