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
