namespace ServiceLib.Fennenor.Freshness;

/// <summary>Why the check before Connect stopped the connect.</summary>
public enum FennenorFreshnessAbort
{
    None,
    AlreadyRunning,
    SubscriptionInactive,
    FetchFailed,
    ImportFailed,
    ServerSaidNo,
    PickUnresolved,
}

/// <summary>What the subscription fetch said about the stored profiles.</summary>
public enum FennenorSubVerdict
{
    Fresh,
    NoAnswer,
    ServerSaidNo,
    Unknown,
}
