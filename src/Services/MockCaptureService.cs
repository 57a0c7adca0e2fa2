/*
 * Simulates a capture backend with a fixed list of sources and synthetic frames, so the rest of
 * the app can run without a platform capture API. StartCaptureAsync records the source, sets the
 * capturing flag, then starts a background timer loop; on each tick the loop calls
 * CaptureFrameAsync and raises FrameCaptured with the result. StopCaptureAsync cancels that loop
 * and clears the flag and source that CaptureFrameAsync checks, so frames are produced only
 * between a start and a stop. Each frame is a newly allocated 1920x1080 BGRA buffer with a colour
 * gradient and a white bar across the middle.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CyreMex.Avalonia.Models;
using CyreMex.Avalonia.Services;

namespace CyreMex.Avalonia.Services;

/// <summary>
/// Mock 捕获服务（用于跨平台开发）
/// </summary>
public class MockCaptureService : ICaptureService
{
    private readonly string _platform;
    private bool _isCapturing = false;
    private CaptureSource? _currentSource;
    /// <summary>
    /// Cancels the frame loop started by StartCaptureAsync; it is null when no loop has been
    /// started or after a stop.
    /// </summary>
    private CancellationTokenSource? _captureLoopCts;
    /// <summary>
    /// Gives a timer period of 1000 / 30 ≈ 33.3 ms, so about 30 FrameCaptured events per second
    /// while capturing.
    /// </summary>
    private const int TargetFrameRate = 30;

    public string CaptureMethodName => $"Mock ({_platform})";

    public bool IsCapturing => _isCapturing;

    public event EventHandler<FrameCapturedEventArgs>? FrameCaptured;

    protected virtual void OnFrameCaptured(FrameCapturedEventArgs e)
    {
        // Called from the background loop, so handlers run on a thread-pool thread rather than the
        // thread that started capture.
        FrameCaptured?.Invoke(this, e);
    }

    public MockCaptureService(string platform)
    {
        _platform = platform;
    }

    /// <summary>
    /// Returns the same four entries whatever the argument: one display, a Separator entry that
    /// only divides the list, and two windows, each with a zero handle.
    /// </summary>
    public Task<IEnumerable<CaptureSource>> GetCaptureSourcesAsync(bool includeThumbnails = true)
    {
        // 返回假的捕获源列表
        var sources = new List<CaptureSource>
        {
            new CaptureSource
            {
                Id = "mock_display_1",
                Name = $"Mock Display 1 ({_platform})",
                Type = CaptureSourceType.Display,
                WindowHandle = IntPtr.Zero,
                Thumbnail = null
            },
            new CaptureSource
            {
                Id = "separator_windows",
                Type = CaptureSourceType.Separator,
                Name = "Windows"
            },
            new CaptureSource
            {
                Id = "mock_window_1",
                Name = $"Mock Window - Browser ({_platform})",
                ProcessName = "MockBrowser",
                Type = CaptureSourceType.Window,
                WindowHandle = IntPtr.Zero,
                Thumbnail = null
            },
            new CaptureSource
            {
                Id = "mock_window_2",
                Name = $"Mock Window - Editor ({_platform})",
                ProcessName = "MockEditor",
                Type = CaptureSourceType.Window,
                WindowHandle = IntPtr.Zero,
                Thumbnail = null
            }
        };

        return Task.FromResult<IEnumerable<CaptureSource>>(sources);
    }

    public Task StartCaptureAsync(CaptureSource source)
    {
        // A second start while capturing is ignored, so the first source and loop stay in effect.
        if (_isCapturing)
        {
            return Task.CompletedTask;
        }

        _currentSource = source;
        _isCapturing = true;

        // Like the real services, frames are pushed to FrameCaptured at the target rate.
        _captureLoopCts = new CancellationTokenSource();
        var token = _captureLoopCts.Token;
        // The loop's task is discarded, so this method returns at once while frames keep arriving
        // through the event.
        _ = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(1000.0 / TargetFrameRate));
            // Cancelling the token in StopCaptureAsync makes this wait throw
            // OperationCanceledException, which ends the loop.
            while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
            {
                // CaptureFrameAsync returns null once a stop has cleared the state, so a tick that
                // overlaps a stop raises no event.
                if (await CaptureFrameAsync() is { } frame)
                    OnFrameCaptured(new FrameCapturedEventArgs { Frame = frame });
            }
        }, token);
        return Task.CompletedTask;
    }

    public Task StopCaptureAsync()
    {
        // With no loop running, the null-conditional skips the cancel and the lines below only
        // reset the fields.
        _captureLoopCts?.Cancel();
        _captureLoopCts = null;
        _isCapturing = false;
        _currentSource = null;
        return Task.CompletedTask;
    }

    public Task<CaptureFrame?> CaptureFrameAsync()
    {
        // Outside a start/stop window callers get null instead of a frame or an exception.
        if (!_isCapturing || _currentSource == null)
        {
            return Task.FromResult<CaptureFrame?>(null);
        }

        // 创建假的帧数据（1920x1080 的测试图案）
        var width = InputValidation.DefaultWidth;
        var height = InputValidation.DefaultHeight;
        // Four bytes per pixel: 1920 * 4 = 7680 bytes per row, and 7680 * 1080 = 8,294,400 bytes
        // per frame.
        var stride = width * 4; // BGRA
        var data = new byte[stride * height];

        // 生成简单的测试图案（彩色渐变）
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                var offset = y * stride + x * 4;
                // Integer division keeps the value below 255: at x = 1919, 1919 * 255 / 1920 =
                // 254.
                data[offset] = (byte)((x * 255) / width);       // B
                data[offset + 1] = (byte)((y * 255) / height);   // G
                // x + y peaks at 1919 + 1079 = 2998, and 2998 * 255 / 3000 = 254.
                data[offset + 2] = (byte)(((x + y) * 255) / (width + height)); // R
                data[offset + 3] = 255;                            // A
            }
        }

        // 添加文本标识区域（在画面中央绘制白色条带）
        var text = System.Text.Encoding.UTF8.GetBytes($"{_platform} - Mock Capture");
        // Fixed at 540, half of the default height, rather than computed from height.
        var textY = 540; // 垂直居中
        // Uses the UTF-8 byte count times 8; a 20-byte label gives a 160 px bar and textX = (1920
        // - 160) / 2 = 880.
        var textX = (width - text.Length * 8) / 2; // 水平居中（每个字符8像素宽）

        // Fills a solid block 16 rows tall; no glyphs are drawn.
        for (int i = 0; i < text.Length * 8; i++)
        {
            for (int dy = 0; dy < 16; dy++)
            {
                // Skips pixels outside the frame, which matters when a long label makes textX
                // negative.
                if (textX + i >= 0 && textX + i < width && textY + dy >= 0 && textY + dy < height)
                {
                    var offset = (textY + dy) * stride + (textX + i) * 4;
                    data[offset] = 255;       // B
                    data[offset + 1] = 255;   // G
                    data[offset + 2] = 255;   // R
                    data[offset + 3] = 255;   // A
                }
            }
        }

        // The timestamp is in microseconds but has only millisecond resolution, since milliseconds
        // are multiplied by 1000.
        return Task.FromResult<CaptureFrame?>(new CaptureFrame
        {
            Data = data,
            Width = width,
            Height = height,
            Stride = stride,
            PixelFormat = CapturePixelFormat.BGRA,
            TimestampUs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1000
        });
    }
}
