namespace ServiceLib.Fennenor;

/// <summary>
/// Turns update checks and run outcomes into user-facing text. Only CheckAsync touches the service;
/// the other members are pure mappings.
/// </summary>
public sealed class FennenorUpdatePresenter
{
    private const string Tag = "FennenorUpdatePresenter";

    private readonly ServiceLib.Models.Configs.Config _config;

    public FennenorUpdatePresenter(ServiceLib.Models.Configs.Config config)
    {
        _config = config;
    }

    // Never throws out: any internal failure shows as a failed check.
    public async Task<FennenorUpdateOffer> CheckAsync(CancellationToken ct = default)
    {
        try
        {
            // The progress callback is a no-op, so a check reports nothing while it runs.
            var svc = new FennenorUpdateService(_config, (_, _) => Task.CompletedTask);
            return await svc.CheckOfferAsync(ct);
        }
        catch (Exception ex)
        {
            // The exception is logged here because the caller only ever sees the failed offer.
            Logging.SaveLog(Tag, ex);
            // A thrown check maps to Failed with HardExpired freshness and no version or PC pair,
            // so StatusText shows the check-failed line.
            return new FennenorUpdateOffer(
                FennenorOfferStatus.Failed, null, null, FennenorFreshness.HardExpired, null);
        }
    }

    // The only text shown for any update status.
    public static string StatusText(FennenorUpdateOffer offer) => offer.Status switch
    {
        FennenorOfferStatus.Available => string.Format(ResUI.FennenorUpdateAvailable, offer.VersionName),
        FennenorOfferStatus.UpToDate => ResUI.FennenorUpdateUpToDate,
        _ => ResUI.FennenorUpdateCheckFailed
    };

    // Force applies only to an available offer that carries a PC pair.
    public static bool ShouldForce(FennenorUpdateOffer offer, bool forcedFlag)
        => forcedFlag && offer.Status == FennenorOfferStatus.Available && offer.Pc != null;

    // Text for every non-ready run outcome.
    public static string FailureText(FennenorUpdateRunOutcome outcome) => outcome switch
    {
        FennenorUpdateRunOutcome.CheckFailed => ResUI.FennenorUpdateCheckFailed,
        FennenorUpdateRunOutcome.UpToDate => ResUI.FennenorUpdateUpToDate,
        _ => ResUI.FennenorUpdateDownloadFailed
    };
}
