namespace ServiceLib.Handler;

/// <summary>The admin verbs ElevationTaskHandler runs in a short-lived elevated process.</summary>
public enum EElevationCliVerb
{
    None,
    Install,
    Uninstall,
    StopApp,
    DeleteTask,
    ReconcileTask,
    KillSwitchDisable,
}

/// <summary>How the UAC-prompted install of the elevation task ended.</summary>
public enum EElevationInstallResult
{
    Installed,
    Declined,
    Failed,
}
