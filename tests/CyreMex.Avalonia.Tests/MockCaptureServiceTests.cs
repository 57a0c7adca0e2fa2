/*
 * Starts the mock on its first source, waits for one frame through the helper the X11 tests use,
 * stops capture, then checks that the frame is 1920×1080 BGRA.
 */
using CyreMex.Avalonia.Services;
using Xunit;

namespace CyreMex.Avalonia.Tests;

public class MockCaptureServiceTests
{
    [Fact]
    public async Task CapturedFramesArePushedLikeTheRealServices()
    {
        var mock = new MockCaptureService("test");
        await mock.StartCaptureAsync((await mock.GetCaptureSourcesAsync()).First());

        var frame = await X11CaptureTests.NextFrameAsync(mock);
        await mock.StopCaptureAsync();

        Assert.Equal((1920, 1080, CapturePixelFormat.BGRA), (frame.Width, frame.Height, frame.PixelFormat));
    }
}
