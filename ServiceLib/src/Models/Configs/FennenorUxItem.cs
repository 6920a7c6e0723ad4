/*
 * Serializable bag of UI switches, server selections and pending payment records. Every bool
 * starts false and every string null, so a new instance has every switch off.
 */
namespace ServiceLib.Models.Configs;

[Serializable]
public class FennenorUxItem
{
    public bool UseShell { get; set; }

    public bool UseConnect { get; set; }

    public bool UseServers { get; set; }

    public bool UseSub { get; set; }

    public bool UseSettings { get; set; }

    public bool UseStatusBar { get; set; }

    public bool UseProfile { get; set; }

    public bool UseFreshConnect { get; set; }

    public bool UseStoredConnect { get; set; }

    public bool UseSubUserinfo { get; set; }

    /// <summary>
    /// Both server code lists start empty rather than null, so callers can add to them right after
    /// construction.
    /// </summary>
    public List<string> FavoriteServerCodes { get; set; } = [];

    public List<string> RecentServerCodes { get; set; } = [];

    public bool UsePurchase { get; set; }

    public bool UseSupportChat { get; set; }

    public bool UseUpdateGate { get; set; }

    public bool UseForcedUpdate { get; set; }

    public string? SelectedServerCode { get; set; }

    public string? SelectedServerRemarks { get; set; }

    public bool TraySeedV1Applied { get; set; }

    public bool UsePaymentWatch { get; set; }

    public bool UseRoads { get; set; }

    public bool NameTrustStrict { get; set; }

    /// <summary>
    /// Each pending, unconfirmed or undelivered entry pairs an id with a long timestamp, and both
    /// start at their defaults.
    /// </summary>
    public string? PendingPaymentId { get; set; }

    public long PendingPaymentCreatedAtUtcMs { get; set; }

    public string? UnconfirmedPaymentId { get; set; }

    public long UnconfirmedPaymentCreatedAtUtcMs { get; set; }

    public string? UndeliveredOutcomeId { get; set; }

    public long UndeliveredOutcomeCreatedAtUtcMs { get; set; }

    public int UndeliveredOutcomeKind { get; set; }

    public bool TunFirstV1Applied { get; set; }
}
