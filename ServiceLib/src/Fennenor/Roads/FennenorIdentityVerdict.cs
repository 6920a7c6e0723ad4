using ServiceLib.Fennenor.Freshness;

namespace ServiceLib.Fennenor.Roads;

/// <summary>
/// 路身份判决的有型结果：接纳（带 trust），或带判决码的拒绝。
/// </summary>
public sealed record FennenorIdentityVerdict(bool Accepted, FennenorRoadTrust Trust, string? Refusal)
{
    /// <summary>路身份成立；trust 即判出的信任级别。</summary>
    public static FennenorIdentityVerdict Accept(FennenorRoadTrust trust)
        => new(true, trust, null);

    /// <summary>路身份不成立；outcome 是判决码，
    /// trust 填已经判到的那一级（缺省 None）。</summary>
    public static FennenorIdentityVerdict Refuse(string outcome,
                                               FennenorRoadTrust trust = FennenorRoadTrust.None)
        => new(false, trust, outcome);
}
