namespace ServiceLib.Fennenor;

/// <summary>What the core-files check found.</summary>
public enum FennenorCoreFilesState
{
    NoManifest,
    Consistent,
    Mismatch,
}

/// <summary>The update decision.</summary>
public enum FennenorOfferStatus
{
    Available,
    UpToDate,
    Failed,
}

/// <summary>The signed manifest's age: inside the soft window, in the hard grace, or past it.</summary>
public enum FennenorFreshness
{
    Fresh,
    Stale,
    HardExpired,
}

/// <summary>How one update run ended.</summary>
public enum FennenorUpdateRunOutcome
{
    UpToDate,
    Downloaded,
    DownloadFailed,
    CheckFailed,
}

/// <summary>What the startup subscription probe did.</summary>
public enum FennenorStartupProbeOutcome
{
    FlagOff,
    NoIdentityRow,
    FreshCapture,
    Stamped,
    NotStamped,
    Debounced,
}

/// <summary>Where the update check keeps its anti-replay and rollback state.</summary>
public interface IFennenorUpdateStateStore
{
    FennenorUpdateState Load();

    void Save(FennenorUpdateState state);
}
