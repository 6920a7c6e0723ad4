namespace ServiceLib.Fennenor.Account;

/// <summary>Which finished payments get a window raised for them by the background watcher:
/// an activated, declined or not-found payment does; one still processing does not.</summary>
public static class FennenorPaymentAnnouncePolicy
{
    /// <summary>
    /// Outcomes not listed here, including any added later, raise no window.
    /// </summary>
    public static bool ShouldRaiseWindow(FennenorPaymentWatchOutcome outcome) =>
        outcome switch
        {
            FennenorPaymentWatchOutcome.Activated => true,
            FennenorPaymentWatchOutcome.Declined => true,
            FennenorPaymentWatchOutcome.NotFound => true,
            FennenorPaymentWatchOutcome.StillProcessing => false,
            _ => false,
        };
}
