using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(DorbeTec.Tests.TestAppBuilder))]

namespace DorbeTec.Tests;

public class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Avalonia.Application>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
