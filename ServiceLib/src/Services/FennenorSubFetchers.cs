using System;
using System.Threading;
using System.Threading.Tasks;
using ServiceLib.Fennenor.Freshness;
using ServiceLib.Fennenor.Roads;
using ServiceLib.Common;
using ServiceLib.Models.Entities;
using ServiceLib.Services;

namespace ServiceLib.Services;

/// <summary>
/// The fetcher the registry serves, resolved toward the roads at each call.
/// </summary>
public sealed class FennenorProgramSubFetcher : ISubBodyFetcher
{
    private readonly DefaultSubBodyFetcher _legacy = new();

    /// <summary>
    /// The roads fetcher now, or the default fetcher where the roads are not up — read at
    /// the call, never cached.
    /// </summary>
    public ISubBodyFetcher Resolve()
    {
        // This is read on every call, so a fetcher built while the roads were down never sticks
        // once they come up.
        ISubBodyFetcher? roads = FennenorSubFetchers.Roads();
        return roads ?? _legacy;
    }

    /// <summary>
    /// Whether the fetcher it serves can report the road's own identity judgement —
    /// resolved now.
    /// </summary>
    public bool ReportsRoadTrust => Resolve().ReportsRoadTrust;

    /// <summary>Where that answer is found (<see cref="FennenorSubFetchers.Roads"/>).</summary>
    public FennenorSubOrigin Origin => Resolve().Origin;

    /// <inheritdoc />
    public Task<string?> FetchAsync(string url, bool blProxy = false)
        => Resolve().FetchAsync(url, blProxy);

    /// <inheritdoc />
    public Task<FennenorSubFetch> FetchWithUserinfoAsync(string url, bool blProxy = false)
        => Resolve().FetchWithUserinfoAsync(url, blProxy);

    /// <inheritdoc />
    public Task<FennenorSubFetchResult> FetchResultAsync(string url, bool blProxy = false)
        => Resolve().FetchResultAsync(url, blProxy);

    /// <inheritdoc />
    public Task<FennenorSubFetchResult> FetchResultAsync(
        string url, bool blProxy, TimeSpan deadline, CancellationToken cancellationToken)
        => Resolve().FetchResultAsync(url, blProxy, deadline, cancellationToken);
}

/// <summary>
/// Which subscription fetcher this program serves: the fetcher bound to the running roads, or
/// none before those roads stand.
/// </summary>
/// <remarks>
/// The fetcher is held per roads runtime and per origin path; a new one is built where
/// either has changed.
/// </remarks>
public static class FennenorSubFetchers
{
    private static RoadsKept? s_roads;

    /// <summary>
    /// The fetcher bound to the process’s running roads, kept exactly as long as that
    /// roads instance stands; null where the roads are not on — and that is the seam.
    /// </summary>
    /// <remarks>
    /// A new instance where either the roads, or the origin path, has changed.
    /// </remarks>
    public static FennenorSubFetcherViaRoads? Roads()
    {
        var roads = FennenorRoadWorld.Current;
        if (roads is null)
        {
            return null;
        }

        var origin = OriginPath();
        // Volatile reads and writes publish a fully built record. Two threads racing may each
        // build a fetcher; the last write wins, and each caller still gets a working fetcher.
        var held = Volatile.Read(ref s_roads);
        // The roads are compared by reference, so a restarted runtime gets a new fetcher even if
        // it looks equal to the old one. The path is compared by value.
        if (held is not null && ReferenceEquals(held.World, roads) && held.Origin == origin)
        {
            return held.Fetcher;
        }

        // Each new fetcher gets a fresh origin object, so changing the path never reuses state
        // kept for the old path.
        var fetcher = new FennenorSubFetcherViaRoads(roads, new FennenorSubOrigin(origin));
        Volatile.Write(ref s_roads, new RoadsKept(roads, origin, fetcher));
        return fetcher;
    }

    /// <summary>
    /// Resolved toward the roads at each call — the registry’s fetcher, never a
    /// snapshot of what the roads answered when the registry was set.
    /// </summary>
    public static ISubBodyFetcher ForProgram() => new FennenorProgramSubFetcher();

    /// <summary>
    /// Whether this program serves the given subscription fetch through the owned roads:
    /// only where there is no convert target and no more address, and the address is an
    /// own <c>/sub</c> address.
    /// </summary>
    public static bool RidesRoads(SubItem item)
        => item.ConvertTarget.IsNullOrEmpty()
           && item.MoreUrl.TrimEx().IsNullOrEmpty()
           && FennenorSubFetcherViaRoads.IsOwnSub(item.Url.TrimEx());

    /// <summary>
    /// Where the origin record lives. Defaults to <see cref="FennenorSubOrigin.DefaultPath"/>;
    /// replaced in tests so they never write the real one.
    /// </summary>
    internal static Func<string?> OriginPath { get; set; } = FennenorSubOrigin.DefaultPath;

    /// <summary>
    /// What holds one roads instance: its fetcher, and the origin path the fetcher was
    /// built against.
    /// </summary>
    private sealed record RoadsKept(
        FennenorRoadRuntime World, string? Origin, FennenorSubFetcherViaRoads Fetcher);
}
