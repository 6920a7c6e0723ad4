namespace ServiceLib.Fennenor.Payment;

/// <summary>
/// Payment-specific polling decisions: probe cadence, wait window and per-run request budgets.
/// </summary>
public static class FennenorPaymentWaitPolicy
{
    /// <summary>Interval between probes once the fast phase is over.</summary>
    public const int SlowIntervalMs = 15000;

    /// <summary>Upper bound on the ladder count, guarding the counting loop.</summary>
    private const int LadderHardCeiling = 1_000;

    /// <summary>Requests reserved for user-triggered nudges, on top of the ladder.</summary>
    public const int NudgeReserve = 12;

    /// <summary>Maximum length for an API-supplied payment id before it may be persisted or copied.</summary>
    public const int MaxPaymentIdLength = 128;

    /// <summary>Tells whether the remaining per-run budget admits a request of the given kind: a ladder
    /// step may not consume a nudge slot, and nothing is charged past either cap.</summary>
    public static bool HasBudgetFor(PaymentRequestKind kind, int ladderSpent, int nudgeSpent) =>
        kind switch
        {
            PaymentRequestKind.Nudge => nudgeSpent < NudgeReserve,
            _ => ladderSpent < LadderRequests,
        };

    /// <summary>Delay before the next probe: 3 s inside the fast phase, then <see cref="SlowIntervalMs"/>.</summary>
    public static int NextDelayMs(TimeSpan age) =>
        age < FastRung ? 3000 : SlowIntervalMs;

    /// <summary>Tells whether polling should stop because the wait window closed.</summary>
    public static bool IsWindowExpired(TimeSpan age) => age >= WaitWindow;

    /// <summary>Whether an API-supplied payment id is suitable for persistence and clipboard copy:
    /// non-empty, not too long, and free of ASCII control characters. API responses are treated as
    /// untrusted input — upper bounds keep oversized values out of the persisted file and the UI surface.</summary>
    public static bool IsUsablePaymentId(string? paymentId)
    {
        // Null, empty and whitespace-only ids are rejected before the length check. Length counts
        // UTF-16 code units, so 128 is not a count of visible characters.
        if (string.IsNullOrWhiteSpace(paymentId) || paymentId.Length > MaxPaymentIdLength)
        {
            return false;
        }

        foreach (var character in paymentId)
        {
            // char.IsControl also matches C1 control characters (U+0080–U+009F), not only ASCII
            // ones, so those are rejected as well.
            if (char.IsControl(character))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Counts the ladder requests that fit the wait window by iterating <see cref="NextDelayMs"/>.</summary>
    private static int CountLadderRequests()
    {
        // This runs during static initialization, from the LadderRequests initializer. Static
        // initializers run in textual order, so FastRung and WaitWindow must stay declared above
        // LadderRequests. If they came after it, both would still be TimeSpan.Zero, the window
        // would count as already expired, and the budget would be 0.
        var age = TimeSpan.Zero;
        var count = 0;
        // The ceiling stops the loop if a zero delay would otherwise keep age from ever advancing.
        while (!IsWindowExpired(age) && count < LadderHardCeiling)
        {
            // With a 3-minute fast phase and a 10-minute window: 180 s / 3 s gives 60 probes, then
            // 420 s / 15 s gives 28 more. That is 88 ladder requests, and adding the 12 nudges
            // gives MaxRequestsPerWaitRun = 100.
            age += TimeSpan.FromMilliseconds(NextDelayMs(age));
            count++;
        }

        return count;
    }

    /// <summary>How long a stored payment attempt stays eligible for resuming.</summary>
    public static readonly TimeSpan RecordMaxAge = TimeSpan.FromHours(6);

    /// <summary>Tells whether a loaded attempt has outlived the eligibility window.</summary>
    public static bool IsRecordTooOld(TimeSpan age) => age >= RecordMaxAge;

    /// <summary>Length of the fast phase, during which probes run every 3 s.</summary>
    public static readonly TimeSpan FastRung = TimeSpan.FromMinutes(3);

    /// <summary>The wait window the limits are sized against.</summary>
    public static readonly TimeSpan WaitWindow = TimeSpan.FromMinutes(10);

    /// <summary>Ladder requests one run may spend, sized to the 10-minute wait window:
    /// as many probes as fit the window.</summary>
    public static int LadderRequests { get; } = CountLadderRequests();

    /// <summary>Maximum number of status requests one run may commit: ladder plus nudge reserve.</summary>
    public static int MaxRequestsPerWaitRun { get; } = LadderRequests + NudgeReserve;
}

/// <summary>Which budget a status request is charged to: the automatic ladder or a manual nudge.</summary>
public enum PaymentRequestKind
{
    Ladder,
    Nudge,
}

/// <summary>Answer to asking for a run's single request slot.</summary>
public enum PaymentRequestSlot
{
    Granted,
    Busy,
    BudgetSpent,
}
