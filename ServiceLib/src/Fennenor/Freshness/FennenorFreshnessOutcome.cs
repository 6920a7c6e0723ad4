namespace ServiceLib.Fennenor.Freshness;

// Typed outcome of the connect-time freshness gate.
public sealed record FennenorFreshnessOutcome(
    bool CanConnect,
    bool DidRefresh,
    FennenorFreshnessAbort Abort,
    string? NoticeText)
{
    /// <summary>
    /// Stock allows the connect without a refresh; Refreshed allows it after one; Aborted always
    /// forbids it and carries the reason and text to show.
    /// </summary>
    public static FennenorFreshnessOutcome Stock() => new(true, false, FennenorFreshnessAbort.None, null);

    public static FennenorFreshnessOutcome Refreshed() => new(true, true, FennenorFreshnessAbort.None, null);

    public static FennenorFreshnessOutcome Aborted(FennenorFreshnessAbort reason, string? noticeText) =>
        new(false, false, reason, noticeText);

    // Whether the connect may start from the stored data.
    public bool CanConnectStored { get; init; }

    public FennenorSubTransport? SubTransport { get; init; }

    public FennenorConnLine? Conn { get; init; }

    /// <summary>
    /// Like Stock, but also marks that the connect may proceed from stored data.
    /// </summary>
    public static FennenorFreshnessOutcome Stored() => new(true, false, FennenorFreshnessAbort.None, null) { CanConnectStored = true };
}

// The connect line carried by a freshness outcome.
public sealed record FennenorConnLine(
    string Source,
    string Reason,
    string Pick,
    long Ms,
    string? Origin = null);
