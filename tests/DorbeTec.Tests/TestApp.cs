using Avalonia;
using Avalonia.Headless;
using ReactiveUI.Avalonia;

[assembly: AvaloniaTestApplication(typeof(DorbeTec.Tests.TestAppBuilder))]

namespace DorbeTec.Tests;

public class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Avalonia.Application>().UseSkia().UseReactiveUI(_ => { }).UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
