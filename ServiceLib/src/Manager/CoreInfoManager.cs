namespace ServiceLib.Manager;

/// <summary>The cores the program can run and the executable names each may ship under.</summary>
public sealed class CoreInfoManager
{
    private static readonly Lazy<CoreInfoManager> _instance = new(() => new CoreInfoManager());
    public static CoreInfoManager Instance => _instance.Value;

    private readonly List<CoreInfo> _coreInfo =
    [
        new() { CoreType = ECoreType.Xray, CoreExes = ["xray", "v2ray"] },
        new() { CoreType = ECoreType.sing_box, CoreExes = ["sing-box-client", "sing-box"] },
    ];

    public List<CoreInfo> GetCoreInfo() => _coreInfo;

    public CoreInfo? GetCoreInfo(ECoreType coreType) => _coreInfo.FirstOrDefault(t => t.CoreType == coreType);

    /// <summary>
    /// The name to check: the manifest's listed name when it is one of the core's names, else null;
    /// with no listed name, the first of the core's names.
    /// </summary>
    public static string? ListedCoreExe(List<string>? coreExes, Func<string, string> exeName, string? listed)
    {
        if (coreExes is not { Count: > 0 })
        {
            return null;
        }
        if (listed.IsNullOrEmpty())
        {
            return exeName(coreExes[0]);
        }
        return coreExes.Select(exeName).FirstOrDefault(n => string.Equals(n, listed, StringComparison.Ordinal));
    }

    /// <summary>
    /// The executable to start from <paramref name="dir"/>: the listed one if present, else the
    /// first of the core's names found there; null when none is.
    /// </summary>
    public static string? CoreExeToStart(string dir, List<string>? coreExes, Func<string, string> exeName, string? listed)
    {
        var first = ListedCoreExe(coreExes, exeName, listed);
        if (first != null && listed.IsNotEmpty())
        {
            var path = Path.Combine(dir, first);
            return File.Exists(path) ? path : null;
        }
        return (coreExes ?? []).Select(n => Path.Combine(dir, exeName(n))).FirstOrDefault(File.Exists);
    }
}
