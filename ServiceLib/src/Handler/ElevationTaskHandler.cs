using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using Microsoft.Win32.TaskScheduler;
using ServiceLib.Common;
using ServiceLib.Handler.SysProxy;
using ServiceLib.Manager;
using ServiceLib.Services.KillSwitch;

namespace ServiceLib.Handler;

/// <summary>
/// Optional Task Scheduler elevation for TUN mode so users don't see a UAC prompt on every launch.
/// Install once (user clicks "Yes" on UAC to run --install-elevation-task), then every launch
/// uses the scheduled task — which runs elevated without prompting. --stop-app kills running
/// v2rayN.exe (and its cores) before uninstall so users don't have to quit manually.
/// </summary>
public static class ElevationTaskHandler
{
    private static readonly string _tag = "ElevationTaskHandler";
    public const int ElevatedRelaunchConfirmMs = 5000;
    public const int ElevatedRelaunchPollMs = 100;
    public const int ElevationInstallTimeoutMs = 120000;
    public const int KillSwitchDisableTimeoutMs = 60000;

    /// <summary>
    /// The name is keyed on the MD5 of the startup path, so each install directory gets its own
    /// task and a copy installed elsewhere never reuses it.
    /// </summary>
    public static string BuildTaskName(string startupPath) =>
        "DorbeTecElevated_" + Utils.GetMd5(startupPath);

    public static string GetTaskName() => BuildTaskName(Utils.StartupPath());

    /// <summary>
    /// True when the task's Exec action does not point at the current executable.
    /// A path that differs only in CASING is NOT stale — Windows paths are case-insensitive.
    /// </summary>
    public static bool IsTaskActionStale(string actionPath, string currentExePath)
    {
        var actionNorm = NormalizeActionPath(actionPath);
        var currentNorm = NormalizeActionPath(currentExePath);
        // An empty path on either side counts as stale, so a task with no Exec action, or an
        // unreadable one, is never treated as pointing at this executable.
        if (actionNorm.Length == 0 || currentNorm.Length == 0)
        {
            return true;
        }

        return !string.Equals(actionNorm, currentNorm, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Trims whitespace, strips a SINGLE pair of wrapping quotes, and forces the
    /// path-separator to '\\' so an Exec action arg that slipped through CLI
    /// shell-quoting (or used '/' separators) doesn't register as stale against
    /// the current path.
    /// </summary>
    private static string NormalizeActionPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        var trimmed = path.Trim();
        if (trimmed.Length >= 2 && trimmed[0] == '"' && trimmed[^1] == '"')
        {
            // Only one outer pair of quotes is stripped, then the inside is trimmed again, so a
            // path like `" C:\x.exe "` compares equal to `C:\x.exe`.
            trimmed = trimmed[1..^1].Trim();
        }

        return trimmed.Replace('/', '\\');
    }

    /// <summary>
    /// Maps the admin elevation CLI verbs to a kind so the caller can branch before starting
    /// the desktop. These verbs run in a short-lived admin process.
    /// </summary>
    public static EElevationCliVerb ParseCliVerb(IEnumerable<string>? args)
    {
        var list = args?.ToList() ?? [];
        // Verbs are checked in this fixed order, so when several are present the earlier one wins:
        // an install verb beats uninstall, and uninstall beats stop-app.
        if (list.Contains("--install-elevation-task"))
            return EElevationCliVerb.Install;
        if (list.Contains("--uninstall-elevation-task"))
            return EElevationCliVerb.Uninstall;
        if (list.Contains("--stop-app"))
            return EElevationCliVerb.StopApp;
        if (list.Contains("--delete-elevation-task"))
            return EElevationCliVerb.DeleteTask;
        if (list.Contains("--reconcile-elevation-task"))
        {
            return EElevationCliVerb.ReconcileTask;
        }
        if (list.Contains("--killswitch-disable"))
        {
            return EElevationCliVerb.KillSwitchDisable;
        }
        return EElevationCliVerb.None;
    }

    /// <summary>
    /// True when a desktop process should relaunch itself via the scheduled task instead of
    /// staying elevated: Windows, not already admin, no opt-out flags, task exists.
    /// </summary>
    public static bool ShouldRelaunchViaTask(
        bool isWindows,
        bool isElevated,
        IEnumerable<string>? args,
        bool taskExists)
    {
        if (!isWindows || isElevated || !taskExists)
            return false;
        return !ContainsElevationOptOut(args);
    }

    /// <summary>
    /// The UI verb to forward to the scheduled-task process so it still honors
    /// rebootas. Any other argument is dropped.
    /// </summary>
    public static string? ForwardedUiArg(IEnumerable<string>? args)
    {
        return args?.Contains("rebootas") == true ? "rebootas" : null;
    }

    /// <summary>True when the arguments carry the rebootas resume marker.</summary>
    public static bool IsElevatedRelaunchResume(IEnumerable<string>? args)
    {
        return args?.Contains("rebootas") == true;
    }

    /// <summary>
    /// Relaunch-loop safety on top of ShouldRelaunchViaTask: a rebootas handoff always relaunches,
    /// otherwise only when no other live instance owns the single-instance event.
    /// </summary>
    public static bool ShouldRelaunchViaTaskDefensive(bool shouldRelaunch, bool liveInstanceExists, bool isRebootAsHandoff)
    {
        if (!shouldRelaunch)
            return false;
        if (isRebootAsHandoff)
            return true;
        return !liveInstanceExists;
    }

    /// <summary>
    /// True when an already-elevated process should hand over to the scheduled task:
    /// Windows, elevated, no opt-out flags, not a resume, the task is usable and no other
    /// live instance owns the single-instance event.
    /// </summary>
    public static bool ShouldRelaunchElevatedViaTask(
        bool isWindows,
        bool isElevated,
        IEnumerable<string>? args,
        Func<bool> taskUsable,
        Func<bool> liveInstanceExists)
    {
        if (!isWindows || !isElevated || ContainsElevationOptOut(args) || IsElevatedRelaunchResume(args))
            return false;
        return taskUsable() && !liveInstanceExists();
    }

    /// <summary>
    /// Relaunches via the scheduled task unless this is a rebootas handoff or another instance is
    /// already live. Returns false so the caller continues normal startup.
    /// </summary>
    public static bool TryStartupRelaunchViaTask(string[] args)
    {
        if (!Utils.IsWindows())
            return false;

        // The task's existence is passed as true here only to get past the cheap checks. The real
        // TaskExists query runs later, after the live-instance check has had a chance to bail out.
        if (!ShouldRelaunchViaTask(Utils.IsWindows(), Utils.IsAdministrator(), args, taskExists: true))
            return false;

        var isRebootAsHandoff = args?.Contains("rebootas") == true;
        // A rebootas handoff skips the event probe entirely. The instance being replaced may still
        // hold the single-instance event, and counting it would block the relaunch.
        var liveInstanceExists = !isRebootAsHandoff && LiveInstanceExists();
        if (!ShouldRelaunchViaTaskDefensive(true, liveInstanceExists, isRebootAsHandoff))
            return false;

        if (!TaskExists())
            return false;

        return TryRunElevatedViaTask(ForwardedUiArg(args));
    }

    /// <summary>
    /// The OS probes used by StartupRelaunchElevatedViaTask, injectable as delegates.
    /// </summary>
    internal sealed record ElevatedStartSeams(
        Func<bool> IsWindows,
        Func<bool> IsElevated,
        Func<bool> TaskUsable,
        Func<bool> CopyOwnsEvent,
        Func<string, bool> RunViaTask,
        Func<long> NowMs,
        Action<int> Sleep);

    internal static readonly ElevatedStartSeams OsElevatedStartSeams = new(
        Utils.IsWindows,
        Utils.IsAdministrator,
        ElevationTaskUsable,
        LiveInstanceExists,
        TryRunElevatedViaTask,
        () => Environment.TickCount64,
        Thread.Sleep);

    /// <summary>
    /// Runs the task and waits up to ~5 s, polling, for the task copy to own the instance event.
    /// Returns true when the copy owns the instance event.
    /// </summary>
    internal static bool RelaunchViaTaskAndYield(
        string[] args,
        Func<string, bool> runViaTask,
        Func<bool> taskInstanceOwnsEvent,
        Func<long> nowMs,
        Action<int> sleep)
    {
        // If the task can't be started, the method returns at once without waiting, and the caller
        // stays in this process.
        if (!runViaTask(ForwardedUiArg(args)))
            return false;

        var start = nowMs();
        // The loop stops polling once about 5000 ms have passed, sleeping 100 ms between probes.
        // That gives roughly 50 checks. The final probe after the loop catches an owner that
        // appeared during the last sleep.
        while (nowMs() - start < ElevatedRelaunchConfirmMs)
        {
            if (taskInstanceOwnsEvent())
                return true;
            sleep(ElevatedRelaunchPollMs);
        }
        return taskInstanceOwnsEvent();
    }

    internal static bool StartupRelaunchElevatedViaTask(string[] args, ElevatedStartSeams os)
    {
        try
        {
            // The ownership probe is passed in as a delegate here, and the task probe is too, so
            // an existing live instance stops the handover before the task is ever run.
            if (!ShouldRelaunchElevatedViaTask(os.IsWindows(), os.IsElevated(), args, os.TaskUsable, os.CopyOwnsEvent))
                return false;

            var handedOver = RelaunchViaTaskAndYield(args, os.RunViaTask, os.CopyOwnsEvent, os.NowMs, os.Sleep);
            if (!handedOver)
            {
                Logging.SaveLog($"{_tag}: direct elevated start — the task copy did not take over within {ElevatedRelaunchConfirmMs} ms, staying");
            }
            return handedOver;
        }
        catch (Exception ex)
        {
            Logging.SaveLog(_tag, ex);
            return false;
        }
    }

    /// <summary>
    /// When an already-elevated process qualifies, host the work via the scheduled task
    /// rather than co-exist. False → the caller continues normal startup. Exceptions degrade to false.
    /// </summary>
    public static bool TryStartupRelaunchElevatedViaTask(string[] args)
    {
        return StartupRelaunchElevatedViaTask(args, OsElevatedStartSeams);
    }

    /// <summary>
    /// True when an event named after the MD5 of this executable's path already exists —
    /// i.e. some other process already owns the single-instance event.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static bool LiveInstanceExists()
    {
        try
        {
            var name = Utils.GetMd5(Utils.GetExePath());
            // The event is only opened, never created, so this probe never claims the
            // single-instance name. The handle is disposed at once because only its existence
            // matters.
            if (EventWaitHandle.TryOpenExisting(name, out var handle))
            {
                handle.Dispose();
                return true;
            }
            return false;
        }
        catch (Exception ex)
        {
            Logging.SaveLog(_tag, ex);
            return false;
        }
    }

    /// <summary>
    /// Non-elevated, TUN intended, no usable task: one-shot UAC install then elevated relaunch.
    /// Declined → persist TunElevationDeclined so the prompt never recurs. Exceptions degrade to false.
    /// </summary>
    public static bool TryStartupSelfHealElevationTask(string[] args)
    {
        try
        {
            if (!Utils.IsWindows() || Utils.IsAdministrator() || ContainsElevationOptOut(args))
                return false;

            if (ElevationTaskUsable())
                return false;

            var config = ConfigHandler.LoadConfig();
            if (config == null)
                return false;

            // A kill-switch marker on disk counts as TUN intent.
            var tunIntent = config.TunModeItem.EnableTun || KillSwitchMarker.IsArmed();
            // The task-usable argument is passed as false because ElevationTaskUsable just
            // returned false.
            if (!ShouldSelfInstallElevationTask(Utils.IsWindows(), Utils.IsAdministrator(), taskUsable: false, tunIntent, config.TunModeItem.TunElevationDeclined, args))
                return false;

            var result = RunElevatedInstallTask();
            if (result == EElevationInstallResult.Declined)
            {
                config.TunModeItem.TunElevationDeclined = true;
                // Saving is blocked on synchronously. The flag has to be on disk before returning,
                // or the next launch would prompt again.
                ConfigHandler.SaveConfig(config).ConfigureAwait(false).GetAwaiter().GetResult();
                return false;
            }
            if (result != EElevationInstallResult.Installed)
                return false;

            return TryRunElevatedViaTask(ForwardedUiArg(args));
        }
        catch (Exception ex)
        {
            Logging.SaveLog(_tag, ex);
            return false;
        }
    }

    /// <summary>Non-elevated + TUN on + no task → prompt to install (once).</summary>
    public static bool ShouldSelfInstallElevationTask(
        bool isWindows,
        bool isElevated,
        bool taskUsable,
        bool tunDesired,
        bool userDeclined,
        IEnumerable<string>? args)
    {
        if (!isWindows || isElevated || taskUsable || !tunDesired || userDeclined)
            return false;
        return !ContainsElevationOptOut(args);
    }

    private static bool ContainsElevationOptOut(IEnumerable<string>? args)
    {
        var list = args?.ToList() ?? [];
        return list.Contains("--elevated-via-task") || list.Contains("--no-elevate");
    }

    /// <summary>
    /// Runs an elevation CLI verb. Null when no verb is present; otherwise the process exit code
    /// (0 on success, 1 on failure or a non-Windows platform).
    /// </summary>
    public static int? TryHandleCliVerb(string[] args)
    {
        var verb = ParseCliVerb(args);
        if (verb == EElevationCliVerb.None)
            return null;

        if (!Utils.IsWindows())
            return 1;

        var ok = verb switch
        {
            EElevationCliVerb.Install => InstallTask(),
            EElevationCliVerb.Uninstall => UninstallTaskWithStop(),
            EElevationCliVerb.StopApp => StopRunningAppAndCores(),
            EElevationCliVerb.DeleteTask => UninstallTask(),
            EElevationCliVerb.ReconcileTask => ReconcileTask(),
            EElevationCliVerb.KillSwitchDisable => DisableKillSwitch(),
            _ => false,
        };
        return ok ? 0 : 1;
    }

    /// <summary>
    /// Removes the kill-switch WFP filters and the firewall fallback group; clears the
    /// persisted state and marker once the filters are gone.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static bool DisableKillSwitch()
    {
        // Both removals run unconditionally, and the result uses a non-short-circuit `&`, so the
        // firewall group is deleted even when WFP removal fails.
        var wfpRemoved = KillSwitchWfpEngine.RemoveAllStatic();
        var firewallRemoved = WindowsFirewallFallback.DeleteGroupStatic();
        try
        {
            // State and marker are cleared only when the WFP filters are gone. Otherwise the armed
            // marker keeps counting as TUN intent at startup.
            if (wfpRemoved)
            {
                KillSwitchState.Clear();
                KillSwitchMarker.Disarm();
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog(_tag, ex);
        }
        return wfpRemoved & firewallRemoved;
    }

    /// <summary>
    /// One forwarded-UI-verb gate for every path that forwards a UI verb to the
    /// elevated scheduled task. 'rebootas' ONLY; any other verb is treated as absent.
    /// </summary>
    public static bool IsAcceptedForwardedArg(string? arg)
    {
        return arg != null && _acceptedForwardedArgs.Contains(arg);
    }

    private static readonly string[] _acceptedForwardedArgs = ["rebootas"];

    /// <summary>
    /// True when the arguments carry an accepted rebootas relaunch, in which case the
    /// single-instance forwarder is bypassed.
    /// </summary>
    public static bool ShouldBypassSingleInstance(IEnumerable<string>? args)
    {
        // The `a == "rebootas"` test is exact and case-sensitive, matching the case-sensitive
        // Contains used elsewhere for this marker.
        return args?.Any(a => IsAcceptedForwardedArg(a) && a == "rebootas") == true;
    }

    /// <summary>
    /// Given live (pid, imagePath) candidates, pick those whose image lives UNDER
    /// <paramref name="installDir"/>, whose image file name is allow-listed in
    /// <paramref name="allowedImageNames"/> (exe suffix trimmed, case-insensitive),
    /// and whose pid is not <paramref name="selfPid"/>.
    /// </summary>
    public static IReadOnlyList<int> SelectPidsUnderInstallDir(
        IEnumerable<(int pid, string? imagePath)> candidates,
        string installDir,
        int selfPid,
        IEnumerable<string> allowedImageNames)
    {
        if (string.IsNullOrWhiteSpace(installDir))
            return [];

        var allowed = allowedImageNames
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Select(TrimExeSuffix)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (allowed.Count == 0)
            return [];

        // A trailing separator is forced so the prefix test matches whole directory names. A path
        // under a sibling directory whose name starts the same way won't match. Subfolders of the
        // install directory still match.
        var dir = installDir.Replace('/', '\\').TrimEnd('\\') + "\\";
        return candidates
            .Where(c => c.pid != selfPid && !string.IsNullOrEmpty(c.imagePath))
            .Select(c => (c.pid, path: c.imagePath!.Replace('/', '\\')))
            .Where(c => c.path.StartsWith(dir, StringComparison.OrdinalIgnoreCase)
                && allowed.Contains(TrimExeSuffix(c.path[(c.path.LastIndexOf('\\') + 1)..])))
            .Select(c => c.pid)
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// The launcher pid read from the environment at process start.
    /// </summary>
    public static string? LauncherPidAtStart { get; private set; }

    public static string? TakeLauncherPidFromEnvironment()
    {
        LauncherPidAtStart = Environment.GetEnvironmentVariable("FENNENOR_LAUNCHER_PID");
        // The variable is cleared after being read, so child processes started later don't inherit
        // it. Only the value seen at start is kept.
        Environment.SetEnvironmentVariable("FENNENOR_LAUNCHER_PID", null);
        return LauncherPidAtStart;
    }

    /// <summary>
    /// Returns the launcher pid only if it is a live v2rayN.exe process whose image lives
    /// DIRECTLY under <paramref name="installDir"/>.
    /// </summary>
    public static int? TrustedLauncherPid(
        string? envValue,
        IEnumerable<(int pid, string? imagePath)> candidates,
        string? installDir)
    {
        // NumberStyles.None rejects signs, whitespace and separators. Zero and negative pids are
        // refused as well.
        if (string.IsNullOrWhiteSpace(installDir) || !int.TryParse(envValue, NumberStyles.None, CultureInfo.InvariantCulture, out var pid) || pid <= 0)
            return null;

        var launcher = installDir.Replace('/', '\\').TrimEnd('\\') + "\\v2rayN.exe";
        // The pid must match a live process whose image is exactly v2rayN.exe in the install
        // directory itself. A copy in a subfolder does not qualify.
        var matched = candidates.Any(c => c.pid == pid
            && string.Equals(c.imagePath?.Replace('/', '\\'), launcher, StringComparison.OrdinalIgnoreCase));

        return matched ? pid : null;
    }

    /// <summary>
    /// Allow-list of image names to stop: the desktop UI binary and every core exe name
    /// known to CoreInfoManager.
    /// </summary>
    public static List<string> BuildStopImageAllowList()
    {
        var names = new List<string> { "v2rayN" };

        // Actual executable filename.
        var actual = Path.GetFileName(Utils.GetExePath());
        if (!string.IsNullOrEmpty(actual))
            names.Add(actual);

        // Cores that list no executables contribute nothing. A null CoreExes is treated as empty.
        names.AddRange(CoreInfoManager.Instance.GetCoreInfo().SelectMany(t => t.CoreExes ?? []));
        return names;
    }

    private static string TrimExeSuffix(string name)
    {
        return name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? name[..^4]
            : name;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static bool InstallTask()
    {
        try
        {
            var exePath = Utils.GetExePath();
            var taskName = GetTaskName();

            using var ts = new TaskService();
            var td = ts.NewTask();
            td.RegistrationInfo.Description = "Fennenor VPN elevated launch (TUN mode, no per-launch UAC)";
            td.Settings.DisallowStartIfOnBatteries = false;
            td.Settings.StopIfGoingOnBatteries = false;
            td.Settings.RunOnlyIfIdle = false;
            td.Settings.IdleSettings.StopOnIdleEnd = false;
            td.Settings.ExecutionTimeLimit = TimeSpan.Zero;
            td.Settings.Priority = ProcessPriorityClass.Normal;
            // IgnoreNew means running the task while a task instance is still running starts
            // nothing new. Run still returns without error in that case.
            td.Settings.MultipleInstances = TaskInstancesPolicy.IgnoreNew;
            td.Principal.RunLevel = TaskRunLevel.Highest;

            // `$(Arg0)` is filled from the first value passed to Run, so the forwarded UI verb
            // reaches the new process after --elevated-via-task. That flag makes the elevated copy
            // an opt-out and stops it from relaunching again.
            td.Actions.Add(new ExecAction(
                Extension.AppendQuotes(exePath),
                "--elevated-via-task $(Arg0)",
                Path.GetDirectoryName(exePath)));

            ts.RootFolder.RegisterTaskDefinition(
                taskName,
                td,
                TaskCreation.CreateOrUpdate,
                null,
                null,
                TaskLogonType.InteractiveToken);

            return true;
        }
        catch (Exception ex)
        {
            Logging.SaveLog(_tag, ex);
            return false;
        }
    }

    /// <summary>
    /// The path of the task's first Exec action, or null when there is none.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    internal static string? TryReadTaskActionPath(Microsoft.Win32.TaskScheduler.Task task)
    {
        // Only the first action is examined, and any action that isn't an Exec yields null, which
        // IsTaskActionStale treats as stale.
        return task.Definition.Actions.FirstOrDefault() is ExecAction exec ? exec.Path : null;
    }

    /// <summary>
    /// Reconciles the task-action binding against the live exe: a stale task is deleted;
    /// an absent or current task is left as it is.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static bool ReconcileTask()
    {
        try
        {
            using var ts = new TaskService();
            var existing = ts.GetTask(GetTaskName());
            // A missing task counts as already reconciled, so the verb succeeds with nothing to
            // do.
            if (existing is null)
                return true;
            if (!IsTaskActionStale(TryReadTaskActionPath(existing), Utils.GetExePath()))
                return true;

            Logging.SaveLog(_tag + ": elevation task inherited from a prior install points elsewhere — deleting it");
            return UninstallTask();
        }
        catch (Exception ex)
        {
            Logging.SaveLog(_tag, ex);
            return false;
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static bool UninstallTask()
    {
        try
        {
            using var ts = new TaskService();
            ts.RootFolder.DeleteTask(GetTaskName(), exceptionOnNotExists: false);
            return true;
        }
        catch (Exception ex)
        {
            Logging.SaveLog(_tag, ex);
            return false;
        }
    }

    /// <summary>Kills core children and any running v2rayN.exe instance, disables the kill switch, then uninstalls the task.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static bool UninstallTaskWithStop()
    {
        try
        {
            // The stop step and the kill-switch step each swallow their own failures, so task
            // removal is always attempted. The result reflects only the removal.
            StopRunningAppAndCores();
        }
        catch (Exception ex)
        {
            Logging.SaveLog(_tag, ex);
        }

        try
        {
            DisableKillSwitch();
        }
        catch (Exception ex)
        {
            Logging.SaveLog(_tag, ex);
        }

        return UninstallTask();
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static bool StopRunningAppAndCores()
    {
        // Clear the system proxy BEFORE the core kills. Best-effort; never
        // blocks the kill path.
        try
        {
            // Clearing the proxy first means it is unset even when later kills fail.
            ProxySettingWindows.UnsetProxy();
        }
        catch (Exception ex)
        {
            Logging.SaveLog(_tag, ex);
        }

        // Process.MainModule/FileName throws for system/protected processes — enumerate
        // image paths defensively so one unreadable process can't abort the stop sweep.
        var exeDir = Path.GetDirectoryName(Utils.GetExePath());
        var candidates = SafeEnumerateProcessImages();

        // The validated launcher pid is spared.
        int? launcherPid = TrustedLauncherPid(LauncherPidAtStart, candidates, exeDir);

        // This process and the validated launcher are both excluded, so a verb started by the
        // desktop UI doesn't kill itself or its caller.
        var pidsToKill = SelectPidsUnderInstallDir(candidates, exeDir, Environment.ProcessId, BuildStopImageAllowList())
            .Where(pid => pid != launcherPid)
            .ToList();

        foreach (var pid in pidsToKill)
        {
            try
            {
                using var proc = Process.GetProcessById(pid);
                proc.Kill();
                // The 3000 ms wait is per process. A process that outlives it is left running and
                // the sweep moves on. The method returns true regardless of kill results.
                proc.WaitForExit(3000);
            }
            catch (Exception ex)
            {
                Logging.SaveLog(_tag, ex);
            }
        }

        return true;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static List<(int pid, string? imagePath)> SafeEnumerateProcessImages()
    {
        var candidates = new List<(int pid, string? imagePath)>();
        foreach (var proc in Process.GetProcesses())
        {
            try
            {
                // A process whose main module is unreadable is left out of the list entirely, so
                // it can never be chosen for a kill.
                candidates.Add((proc.Id, proc.MainModule?.FileName));
            }
            catch
            {
                // system/protected process — image unreadable, skipped
            }
            finally
            {
                // Every Process object is disposed here, including those skipped. Callers only get
                // the pid and path copied out.
                proc.Dispose();
            }
        }
        return candidates;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static bool TaskExists()
    {
        try
        {
            using var ts = new TaskService();
            return ts.GetTask(GetTaskName()) != null;
        }
        catch (Exception ex)
        {
            Logging.SaveLog(_tag, ex);
            return false;
        }
    }

    /// <summary>
    /// True only when the installed task exists and its Exec action
    /// still points at this executable.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static bool ElevationTaskUsable()
    {
        // Unlike TaskExists, this lets Task Scheduler exceptions propagate to the caller.
        using var ts = new TaskService();
        var task = ts.GetTask(GetTaskName());
        if (task is null)
            return false;
        return !IsTaskActionStale(TryReadTaskActionPath(task), Utils.GetExePath());
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static bool TryRunElevatedViaTask(string? uiArg = null)
    {
        try
        {
            using var ts = new TaskService();
            var task = ts.GetTask(GetTaskName());
            if (task == null)
                return false;

            // A task registered without highest run level is refused, because running it would not
            // give elevation.
            if (task.Definition.Principal.RunLevel != TaskRunLevel.Highest)
                return false;

            if (IsTaskActionStale(TryReadTaskActionPath(task), Utils.GetExePath()))
            {
                Logging.SaveLog(_tag + ": elevation task action does not point at this exe — deleting the stale task");
                // The stale task is removed as a side effect, so a later self-heal finds no usable
                // task and can offer a fresh install.
                UninstallTask();
                return false;
            }

            // A single argument is always passed, an empty string when there is no verb, so
            // `$(Arg0)` always gets a value.
            task.Run(new[] { uiArg ?? string.Empty });
            return true;
        }
        catch (Exception ex)
        {
            Logging.SaveLog(_tag, ex);
            return false;
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static EElevationInstallResult RunElevatedInstallTask()
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                UseShellExecute = true,
                Verb = "runas",
                FileName = Extension.AppendQuotes(Utils.GetExePath()),
                Arguments = "--install-elevation-task",
                WorkingDirectory = Utils.StartupPath(),
            };
            using var proc = Process.Start(psi);
            if (proc == null)
                return EElevationInstallResult.Failed;

            // The 120000 ms timeout covers the time the user spends on the UAC prompt as well as
            // the install itself. On timeout, the elevated process is left running.
            if (!proc.WaitForExit(ElevationInstallTimeoutMs))
            {
                Logging.SaveLog($"{_tag}: RunElevatedInstallTask timed out after {ElevationInstallTimeoutMs}ms");
                return EElevationInstallResult.Failed;
            }

            return proc.ExitCode == 0
                ? EElevationInstallResult.Installed
                : EElevationInstallResult.Failed;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            return EElevationInstallResult.Declined;
        }
        catch (Exception ex)
        {
            Logging.SaveLog(_tag, ex);
            return EElevationInstallResult.Failed;
        }
    }

    /// <summary>
    /// Launches <c>--killswitch-disable</c> elevated via UAC and waits. False = UAC declined,
    /// timed out or the removal didn't complete — the block remains.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static bool RunElevatedKillSwitchDisable()
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                UseShellExecute = true,
                Verb = "runas",
                FileName = Extension.AppendQuotes(Utils.GetExePath()),
                Arguments = "--killswitch-disable",
                WorkingDirectory = Utils.StartupPath(),
            };
            using var proc = Process.Start(psi);
            if (proc == null)
                return false;

            if (!proc.WaitForExit(KillSwitchDisableTimeoutMs))
            {
                Logging.SaveLog($"{_tag}: RunElevatedKillSwitchDisable timed out after {KillSwitchDisableTimeoutMs}ms");
                return false;
            }

            // The child's exit code comes from TryHandleCliVerb, so 0 means both the WFP and
            // firewall removals succeeded.
            return proc.ExitCode == 0;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            Logging.SaveLog($"{_tag}: RunElevatedKillSwitchDisable declined at the UAC prompt — the block is still up");
            return false;
        }
        catch (Exception ex)
        {
            Logging.SaveLog(_tag, ex);
            return false;
        }
    }
}
