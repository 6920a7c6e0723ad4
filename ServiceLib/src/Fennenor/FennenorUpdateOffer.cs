namespace ServiceLib.Fennenor;

/// <summary>
/// The update decision: status, version, PC block, freshness and an optional repair verdict.
/// </summary>
public sealed record FennenorUpdateOffer(
    FennenorOfferStatus Status,
    string? VersionName,
    FennenorPcBlock? Pc,
    FennenorFreshness Freshness,
    FennenorCoreFilesVerdict? RepairOf = null)
{
    /// <summary>
    /// An offer is a repair exactly when a core-files verdict is attached.
    /// </summary>
    public bool Repair => RepairOf is not null;
}
