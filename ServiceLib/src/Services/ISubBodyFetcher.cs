using ServiceLib.Fennenor.Freshness;

namespace ServiceLib.Services;

/// <summary>
/// The fetched subscription body together with the value of an optional
/// <c>userinfo</c> response header.
/// </summary>
public sealed record FennenorSubFetch(string Body, string? UserinfoHeader);

public interface ISubBodyFetcher
{
    Task<string> FetchAsync(string url, bool blProxy = false);

    /// <summary>
    /// The fetched body together with the captured <c>userinfo</c> value.
    /// The default implementation reports no captured header.
    /// </summary>
    async Task<FennenorSubFetch> FetchWithUserinfoAsync(string url, bool blProxy = false)
        => new(await FetchAsync(url, blProxy), UserinfoHeader: null);

    /// <summary>
    /// The fetched body as a fetch result. The default implementation builds it from
    /// <see cref="FetchWithUserinfoAsync"/>.
    /// </summary>
    async Task<FennenorSubFetchResult> FetchResultAsync(string url, bool blProxy = false)
    {
        var fetched = await FetchWithUserinfoAsync(url, blProxy);
        return FennenorSubFetchResult.FromLegacy(fetched.Body, fetched.UserinfoHeader);
    }

    /// <summary>
    /// Defaults to false unless an implementation overrides it.
    /// </summary>
    bool ReportsRoadTrust => false;

    /// <summary>
    /// The default ignores deadline and cancellationToken and just calls the two-argument overload,
    /// so an implementation must override this to honour either.
    /// </summary>
    Task<FennenorSubFetchResult> FetchResultAsync(
        string url,
        bool blProxy,
        TimeSpan deadline,
        CancellationToken cancellationToken)
        => FetchResultAsync(url, blProxy);

    /// <summary>
    /// Null by default, so no origin is reported.
    /// </summary>
    FennenorSubOrigin? Origin => null;

}
