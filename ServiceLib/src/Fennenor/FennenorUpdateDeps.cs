namespace ServiceLib.Fennenor;

// How CheckAndPrepareAsync gets its world: keys, manifest channels, fetch and
// download hooks, state store, clock and installed version.
public sealed record FennenorUpdateDeps(
    IReadOnlyDictionary<string, string> PinnedKeysHex,
    IReadOnlyList<string> ManifestUrls,
    Func<string, CancellationToken, Task<string>> FetchManifest,
    Func<string, string, IProgress<int>, CancellationToken, Task<bool>> DownloadFile,
    IFennenorUpdateStateStore Store,
    Func<DateTimeOffset> NowUtc,
    Func<string> InstalledVersionName)
{
    // The channels used by the recovery button.
    public FennenorUpdateRoadSources Sources { get; init; }

    // Signals that the host has begun app exit.
    public IObservable<System.Reactive.Unit> ExitRequested { get; init; }

    // The probe used to repair the core files.
    public FennenorCoreRepairProbe CoreRepair { get; init; }
}
