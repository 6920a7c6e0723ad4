using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Models.CoreConfigs;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ServiceLib.Fennenor;

/// <summary>
/// What the hash check found.
/// </summary>
public sealed record FennenorCoreFilesVerdict(
    FennenorCoreFilesState State,
    string? File = null,
    string? Expected = null,
    string? Found = null)
{
    public static FennenorCoreFilesVerdict NoManifest { get; } = new(FennenorCoreFilesState.NoManifest);
    public static FennenorCoreFilesVerdict Consistent { get; } = new(FennenorCoreFilesState.Consistent);

    /// <summary>
    /// File, expected and found joined into one string — equal verdicts give the same signature.
    /// </summary>
    public string Signature => $"{File}|{Expected}|{Found}";

    /// <summary>
    /// The verdict in words, for the command-line verb.
    /// </summary>
    public string Describe() => State switch
    {
        FennenorCoreFilesState.NoManifest => "core files: no list of the build's cores next to the program — not checked",
        FennenorCoreFilesState.Consistent => "core files: as shipped",
        _ => $"core files MISMATCH: {File} — expected {Expected}, found {Found}",
    };
}

/// <summary>
/// One entry of the manifest: the run file of a core, its SHA-256 and its size.
/// </summary>
public sealed record FennenorCoreFile(string Path, string Sha256, long Size);

public static class FennenorCoreFiles
{
    public const string ManifestFileName = "fennenor-cores.json";

    /// <summary>
    /// Command-line verb that checks the installed core files and exits with the result.
    /// </summary>
    public const string CliVerb = "--fennenor-check-core-files";
    private const string Tag = "FennenorCoreFiles";

    // Anything that isn't a readable list — bad JSON, a missing or non-array "cores",
    // a bad entry or an empty list — is thrown as a FormatException.
    public static IReadOnlyList<FennenorCoreFile> Parse(string json)
    {
        try
        {
            // Bad JSON, a root that isn't an object or a "cores" that isn't an array all throw
            // here; the catch below turns them into FormatException.
            JsonArray cores = (JsonNode.Parse(json)?["cores"]?.AsArray())
                ?? throw new FormatException("no \"cores\" array");
            var list = new List<FennenorCoreFile>();
            foreach (JsonNode? node in cores)
            {
                string path = Norm((string?)node?["path"] ?? string.Empty);
                // Lowercased first so that an uppercase hash still passes the lowercase-only
                // pattern.
                string sha = ((string?)node?["sha256"] ?? string.Empty).ToLowerInvariant();
                // A missing size becomes 0, so the size check below rejects the entry.
                long size = (long?)node?["size"] ?? 0;
                // An entry must be bin/{core}/{file} with exactly three parts. For example,
                // "\bin\xray\xray.exe" becomes "bin/xray/xray.exe" and passes, while
                // "bin/xray/sub/xray" has four parts and is rejected. The hash must be 64 hex
                // digits and the size must be above zero.
                if (!path.StartsWith("bin/", StringComparison.OrdinalIgnoreCase)
                    || path.Contains("..", StringComparison.Ordinal)
                    || path.Split('/').Length != 3
                    || !Regex.IsMatch(sha, "^[0-9a-f]{64}$") || size <= 0)
                {
                    throw new FormatException($"bad entry: {path}");
                }
                list.Add(new FennenorCoreFile(path, sha, size));
            }
            // An empty list is rejected, so a manifest can't pass by listing nothing.
            return list.Count > 0 ? list : throw new FormatException("empty \"cores\"");
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or ArgumentException)
        {
            // Callers only have to catch FormatException, and the original message is kept.
            throw new FormatException(ex.Message, ex);
        }
    }

    /// <summary>
    /// The file name the manifest lists under bin/{core}/. null: no manifest, an unreadable
    /// one, or the core is not in the list.
    /// </summary>
    public static string ListedFileName(string? manifestJson, ECoreType coreType)
    {
        if (manifestJson == null)
        {
            return null;
        }
        try
        {
            string coreDir = coreType.ToString().ToLowerInvariant();
            // Only the first entry under a core's folder counts; later entries for the same core
            // are ignored. The folder is the lowercased enum name, e.g. sing_box gives "sing_box".
            FennenorCoreFile? file = Parse(manifestJson).FirstOrDefault(e =>
                e.Path.StartsWith($"bin/{coreDir}/", StringComparison.OrdinalIgnoreCase));
            return file == null ? null : System.IO.Path.GetFileName(file.Path);
        }
        catch (FormatException)
        {
            // Here an unreadable manifest counts the same as none, unlike Check, which reports it
            // as a mismatch.
            return null;
        }
    }

    /// <summary>
    /// The same, read from the installed manifest (fennenor-cores.json next to the program).
    /// </summary>
    public static string ListedFileNameInstalled(ECoreType coreType)
    {
        try
        {
            string manifest = System.IO.Path.Combine(Utils.StartupPath(), ManifestFileName);
            return ListedFileName(File.Exists(manifest) ? File.ReadAllText(manifest) : null, coreType);
        }
        catch (Exception ex)
        {
            Logging.SaveLog(Tag, ex);
            return null;
        }
    }

    /// <summary>
    /// Each listed core goes through name, presence, size and then hash, in that order, so a file
    /// of the wrong size is reported without being hashed. The first mismatch ends the check, and
    /// later cores are not looked at.
    /// </summary>
    public static FennenorCoreFilesVerdict Check(
        string? manifestJson,
        string binDir,
        IEnumerable<CoreInfo> cores,
        Func<string, string> exeName,
        Func<string, string> sha256Of)
    {
        // No manifest → no check. An unreadable manifest is a mismatch.
        if (manifestJson == null)
        {
            return FennenorCoreFilesVerdict.NoManifest;
        }
        IReadOnlyList<FennenorCoreFile> files;
        try
        {
            files = Parse(manifestJson);
        }
        catch (FormatException ex)
        {
            // The parse message becomes part of the signature, so a different parse error counts
            // as a new mismatch for the repair marks.
            return new FennenorCoreFilesVerdict(
                FennenorCoreFilesState.Mismatch, ManifestFileName, "a readable list", $"unreadable ({ex.Message})");
        }
        foreach (CoreInfo core in cores)
        {
            string coreDir = core.CoreType.ToString().ToLowerInvariant();
            // A core whose file isn't in the list is not checked.
            FennenorCoreFile? file = files.FirstOrDefault(e =>
                e.Path.StartsWith($"bin/{coreDir}/", StringComparison.OrdinalIgnoreCase));
            if (file == null)
            {
                continue;
            }
            // A listed name that is not a name of the core is a mismatch.
            string listedName = Path.GetFileName(file.Path);
            if (Manager.CoreInfoManager.ListedCoreExe(core.CoreExes, exeName, listedName) == null)
            {
                return new FennenorCoreFilesVerdict(
                    FennenorCoreFilesState.Mismatch, ManifestFileName, "a name of the core", $"not a name of the core ({file.Path})");
            }
            string? exe = Manager.CoreInfoManager.CoreExeToStart(
                Path.Combine(binDir, coreDir), core.CoreExes, exeName, listedName);
            if (exe == null)
            {
                return new FennenorCoreFilesVerdict(FennenorCoreFilesState.Mismatch, file.Path, Short(file.Sha256), "no file");
            }
            // An exception thrown here goes to the caller; CheckInstalled turns it into
            // NoManifest.
            long size = new FileInfo(exe).Length;
            if (size != file.Size)
            {
                // This gives a signature such as "bin/xray/xray|1200 bytes|1100 bytes".
                return new FennenorCoreFilesVerdict(FennenorCoreFilesState.Mismatch, file.Path, $"{file.Size} bytes", $"{size} bytes");
            }
            string sha = sha256Of(exe);
            if (!sha.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                // Both hashes are cut to 12 characters, so the signature holds only these
                // prefixes.
                return new FennenorCoreFilesVerdict(FennenorCoreFilesState.Mismatch, file.Path, Short(file.Sha256), Short(sha));
            }
        }
        return FennenorCoreFilesVerdict.Consistent;
    }

    /// <summary>
    /// Hashes cached by path and by file state (size + modification time): only when both
    /// match is the cached hash used; a replaced or rewritten file is hashed again.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (long Size, DateTime Time, string Sha)> HashCache
        = new(StringComparer.OrdinalIgnoreCase);

    public static string Sha256Cached(string path)
    {
        // The size and time are read before hashing. If the file changes while it is hashed, the
        // stored state is the older one, so the next call hashes it again.
        FileInfo info = new(path);
        (long Size, DateTime Time) state = (info.Length, info.LastWriteTimeUtc);
        if (HashCache.TryGetValue(path, out var hit) && hit.Size == state.Size && hit.Time == state.Time)
        {
            return hit.Sha;
        }
        using var stream = File.OpenRead(path);
        // ToHexString gives uppercase, and the result is lowered to match the manifest's form.
        string sha = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        // If two calls race, the last write wins; both hashed the same file state.
        HashCache[path] = (state.Size, state.Time, sha);
        return sha;
    }

    /// <summary>
    /// The command-line half of the verb: checks the installed copy, prints the verdict and
    /// returns the exit code. null — the verb isn't in the arguments, the app goes on.
    /// </summary>
    public static int? TryHandleCliVerb(string[]? args)
    {
        // The verb is matched without regard to case, anywhere in the arguments.
        if (args == null || !args.Contains(CliVerb, StringComparer.OrdinalIgnoreCase))
        {
            return null;
        }
        FennenorCoreFilesVerdict verdict = CheckInstalled([ECoreType.Xray, ECoreType.sing_box]);
        Console.WriteLine(verdict.Describe());
        // Exit codes: 0 means as shipped, 2 means not checked (also after a read error), 3 means
        // mismatch.
        return verdict.State switch
        {
            FennenorCoreFilesState.NoManifest => 2,
            FennenorCoreFilesState.Consistent => 0,
            _ => 3,
        };
    }

    /// <summary>
    /// The installed manifest (fennenor-cores.json next to the program) against the given cores.
    /// </summary>
    public static FennenorCoreFilesVerdict CheckInstalled(IEnumerable<ECoreType> coreTypes)
        => CheckInstalled(Utils.StartupPath(), coreTypes);

    internal static FennenorCoreFilesVerdict CheckInstalled(string installDir, IEnumerable<ECoreType> coreTypes)
    {
        try
        {
            string manifest = Path.Combine(installDir, ManifestFileName);
            string? manifestJson = File.Exists(manifest) ? File.ReadAllText(manifest) : null;
            // Distinct keeps a core from being checked twice. OfType drops cores with no info,
            // which then go unchecked.
            var cores = coreTypes.Distinct()
                .Select(t => Manager.CoreInfoManager.Instance.GetCoreInfo(t))
                .OfType<CoreInfo>()
                .ToList();
            // The bin folder here matches the "bin/" prefix every manifest entry must have.
            return Check(manifestJson, Path.Combine(installDir, "bin"), cores, Utils.GetExeName, Sha256Cached);
        }
        catch (Exception ex)
        {
            // A read error is logged and reported as no check.
            Logging.SaveLog(Tag, ex);
            return FennenorCoreFilesVerdict.NoManifest;
        }
    }

    /// <summary>
    /// Forward slashes, no leading slash.
    /// </summary>
    private static string Norm(string path) => path.Replace('\\', '/').TrimStart('/');

    /// <summary>The first 12 — enough to tell them apart, short enough to read in a log.</summary>
    private static string Short(string sha) => sha.Length <= 12 ? sha : sha[..12];
}

/// <summary>
/// Which failure reason a core-file mismatch gives.
/// </summary>
public static class FennenorCoreRepair
{
    /// <summary>
    /// CoreFilesMismatch after a hand-off or when the offer is up to date; otherwise
    /// CoreFilesRepairing.
    /// </summary>
    public static ServiceLib.Handler.EFennenorLinkFailureReason ReasonFor(
        FennenorUpdateOffer offer, bool handedOffBefore)
        => handedOffBefore || offer?.Status == FennenorOfferStatus.UpToDate
            ? ServiceLib.Handler.EFennenorLinkFailureReason.CoreFilesMismatch
            : ServiceLib.Handler.EFennenorLinkFailureReason.CoreFilesRepairing;
}

/// <summary>
/// The mark of a repair attempt for a mismatched core-files verdict.
/// </summary>
public sealed class FennenorCoreRepairMark
{
    /// <summary>The verdict's signature — file, expected, found — not the file only.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("mismatch")]
    public string Mismatch { get; set; }
}

/// <summary>
/// The file store of the mark: written to a temp file, then moved; failures are only logged.
/// </summary>
public sealed class FennenorCoreRepairMarks
{
    private const string Tag = "FennenorCoreRepairMarks";
    private readonly string _path;

    public FennenorCoreRepairMarks(string path)
    {
        _path = path;
    }

    public static FennenorCoreRepairMarks Production()
        => new(Path.Combine(Utils.StartupPath(), "guiConfigs", "fennenorCoreRepair.json"));

    public FennenorCoreRepairMark Load()
    {
        try
        {
            // A missing file gives null, and so does a file holding JSON null.
            return File.Exists(_path)
                ? JsonSerializer.Deserialize<FennenorCoreRepairMark>(File.ReadAllText(_path))
                : null;
        }
        catch (Exception ex)
        {
            Logging.SaveLog(Tag, ex);
            return null;
        }
    }

    /// <summary>
    /// Whether a repair was already attempted for this verdict's signature.
    /// </summary>
    public bool AttemptedFor(FennenorCoreFilesVerdict verdict)
        => Load()?.Mismatch == verdict.Signature;

    /// <summary>
    /// Remembers the verdict's signature as one attempt.
    /// </summary>
    public void Save(FennenorCoreFilesVerdict verdict)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // The text is written in full under a unique name before it replaces the mark, so two
            // saves never share a temp file.
            string tmp = _path + "." + Utils.GetGuid(false) + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(new FennenorCoreRepairMark { Mismatch = verdict.Signature }));
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception ex)
        {
            // A failed save is only logged, so AttemptedFor stays false and the same repair may be
            // tried again.
            Logging.SaveLog(Tag, ex);
        }
    }
}

/// <summary>
/// The current core-files verdict and the store of repair marks.
/// </summary>
public sealed record FennenorCoreRepairProbe(
    Func<FennenorCoreFilesVerdict> Verdict,
    FennenorCoreRepairMarks Marks)
{
    /// <summary>
    /// These are the same two cores the command-line verb checks.
    /// </summary>
    public static FennenorCoreRepairProbe Production()
        => new(() => FennenorCoreFiles.CheckInstalled([ECoreType.Xray, ECoreType.sing_box]), FennenorCoreRepairMarks.Production());
}
