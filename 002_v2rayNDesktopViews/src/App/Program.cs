using Avalonia;
using ReactiveUI.Avalonia;
using ServiceLib.Fennenor;
using ServiceLib.Fennenor.Roads;
using ServiceLib.Handler;
using ServiceLib.Manager;

namespace v2rayN.Desktop;

internal static class Program
{
    /// <summary>
    /// Command-line verbs (elevation task, core files check) are answered first and end the run
    /// with their exit code; otherwise the config is loaded and the window opens.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        var verb = ElevationTaskHandler.TryHandleCliVerb(args) ?? FennenorCoreFiles.TryHandleCliVerb(args);
        if (verb is { } exitCode)
        {
            return exitCode;
        }

        var config = ConfigHandler.LoadConfig() ?? new ServiceLib.Models.Configs.Config();
        AppManager.Instance.InitApp(config);
        // With roads on, the note ladder runs, so a newer signed note replaces the shipped one.
        FennenorNoteRuntime.Start();

        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        return 0;
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .UseReactiveUI(_ => { })
            .LogToTrace();
}
