namespace ServiceLib.Handler;

/// <summary>Why a connect failed.</summary>
public enum EFennenorLinkFailureReason
{
    CoreFilesMismatch,
    CoreFilesRepairing,
}

/// <summary>Whether the link is carrying traffic, as far as the probe can tell.</summary>
public enum EFennenorLinkTruth
{
    Unknown,
    Alive,
    Dead,
}

/// <summary>The state of a network adapter looked up by name.</summary>
public enum EAdapterProbe
{
    Unknown,
    Up,
    Down,
}

/// <summary>What a liveness snapshot rests on: a completed poll, or a probe that threw or could not tell.</summary>
public enum WitnessKind
{
    Poll,
    ProbeThrew,
}
