using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(CyreMex.Avalonia.Tests.TestApp))]

namespace CyreMex.Avalonia.Tests;

/// <summary>Headless Avalonia with Skia, so bitmaps and views render for real in tests.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<Application>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
