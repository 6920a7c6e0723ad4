using Avalonia;
using ReactiveUI.Avalonia;
using ServiceLib.Fennenor;
using ServiceLib.Fennenor.Account;
using ServiceLib.Fennenor.Roads;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Services.KillSwitch;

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
        // --stop-app reads the launcher's pid, so it is taken before the verbs run.
        ElevationTaskHandler.TakeLauncherPidFromEnvironment();
        var verb = ElevationTaskHandler.TryHandleCliVerb(args) ?? FennenorCoreFiles.TryHandleCliVerb(args);
        if (verb is { } exitCode)
        {
            return exitCode;
        }
        // On Windows the run may be handed to the elevation task; elsewhere each of these is false.
        if (ElevationTaskHandler.TryStartupRelaunchElevatedViaTask(args)
            || ElevationTaskHandler.TryStartupRelaunchViaTask(args)
            || ElevationTaskHandler.TryStartupSelfHealElevationTask(args))
        {
            return 0;
        }

        // One instance per install: the event ElevationTaskHandler.LiveInstanceExists looks for.
        EventWaitHandle? instance = null;
        if (OperatingSystem.IsWindows())
        {
            instance = new EventWaitHandle(false, EventResetMode.AutoReset,
                ServiceLib.Common.Utils.GetMd5(ServiceLib.Common.Utils.GetExePath()), out var createdNew);
            if (!createdNew && !ElevationTaskHandler.ShouldBypassSingleInstance(args))
            {
                return 0;
            }
        }

        var config = ConfigHandler.LoadConfig() ?? new ServiceLib.Models.Configs.Config();
        StartParts(config);

        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        // The stop keeps the pending payment's id, so the next start resumes it.
        FennenorPendingPaymentService.Instance.StopAsync().GetAwaiter().GetResult();
        GC.KeepAlive(instance);
        return 0;
    }

    /// <summary>The parts that run beside the window, started over the loaded config before it opens.</summary>
    internal static void StartParts(ServiceLib.Models.Configs.Config config)
    {
        AppManager.Instance.InitApp(config);
        // With roads on, the note ladder runs, so a newer signed note replaces the shipped one.
        FennenorNoteRuntime.Start();
        // Made before the watch starts, so an outcome it replays waits for the window.
        Views.MainWindow.Payments = new FennenorPaymentAnnouncer(FennenorPendingPaymentService.Instance);
        // An unfinished payment is watched again; the watch checks UsePaymentWatch itself.
        _ = FennenorPendingPaymentService.Instance.StartAsync(config);
        // A kill switch left engaged by an earlier run is brought in line with the config.
        _ = KillSwitchService.Instance.ReconcileAsync(config);
        FennenorUpdateWatcher.Instance.Start(config);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .UseReactiveUI(_ => { })
            .LogToTrace();
}
