using Avalonia;
using Avalonia.Headless;
using ReactiveUI.Avalonia;

[assembly: AvaloniaTestApplication(typeof(DorbeTec.Tests.TestAppBuilder))]

namespace DorbeTec.Tests;

public class TestAppBuilder
{
    /// <summary>
    /// Headless drawing is off, so rendering goes through Skia.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<v2rayN.Desktop.App>().UseReactiveUI(_ => { }).UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
