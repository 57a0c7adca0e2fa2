using Avalonia;
using Avalonia.Headless;
using CyreMex.Avalonia.Services;
using Microsoft.Extensions.DependencyInjection;

[assembly: AvaloniaTestApplication(typeof(CyreMex.Avalonia.Tests.TestApp))]

namespace CyreMex.Avalonia.Tests;

/// <summary>
/// Headless Avalonia with Skia, so bitmaps and views render for real in tests, on the program's App
/// (its theme and resources). Outside a desktop lifetime App only reads its logger and theme from
/// Program.Services, which holds the program's services with the shipped settings.
/// </summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        Program.Services = Program.CreateServices(new ConfigurationService(AppContext.BaseDirectory, X11CaptureTests.TempFile()))
            .BuildServiceProvider();
        return AppBuilder.Configure<App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }
}
