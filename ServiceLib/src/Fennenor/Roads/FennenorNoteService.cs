using ServiceLib.Common;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace ServiceLib.Fennenor.Roads;

/// <summary>Where a note that is currently in force came from.</summary>
public enum FennenorNoteSource { Baked, Cache, Network }

/// <summary>The note the app is running by right now: the document, the exact envelope
/// text, and where it came from.</summary>
public sealed record FennenorNoteInForce(FennenorNote Note, string EnvelopeJson, FennenorNoteSource Source)
{
    public long Version => Note.Version;
}

public sealed record FennenorNoteAcceptOutcome(FennenorNoteAcceptResult Result, string Reason, long? Version);

/// <summary>The disk cache file behind IFennenorNoteCacheFile. A missing, oversized or
/// unreadable file reads as absent (null); writes go through a temp file that replaces
/// the cache in one move.</summary>
public sealed class FennenorNoteCacheFile : IFennenorNoteCacheFile
{
    private const string Tag = "FennenorNoteCacheFile";

    /// <summary>Files larger than this are treated as absent.</summary>
    public const int MaxBytes = 81920;

    private readonly string _path;

    public FennenorNoteCacheFile(string path) => _path = path;

    public static string DefaultPath() => Path.Combine(Utils.StartupPath(), "guiConfigs", "fennenor_note.json");

    public string ReadText()
    {
        try
        {
            FileInfo info = new FileInfo(_path);
            if (!info.Exists) return null;
            // For example, a 90000-byte file exceeds 81920 and reads as absent rather than being
            // parsed.
            if (info.Length > MaxBytes)
            {
                Logging.SaveLog($"{Tag}: cache file is {info.Length} bytes (> {MaxBytes}) — treated as absent");
                return null;
            }
            return File.ReadAllText(_path, Encoding.UTF8);
        }
        catch (Exception ex)
        {
            Logging.SaveLog(Tag, ex);
            return null;
        }
    }

    public void WriteTextAtomic(string text)
    {
        // A unique temp name per write means two concurrent writers never share a temp file;
        // CreateNew fails rather than reuse one.
        string temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write))
            {
                byte[] buffer = new UTF8Encoding(false).GetBytes(text);
                stream.Write(buffer, 0, buffer.Length);
                // Flush(true) forces the bytes to disk before the move, so a crash cannot leave a
                // renamed but empty cache.
                stream.Flush(true);
            }
            // The overwriting move replaces the cache in one step; readers see the old file or the
            // new one, never a partial write.
            File.Move(temp, _path, overwrite: true);
        }
        catch (Exception ex)
        {
            Logging.SaveLog(Tag, ex);
            // On failure the temp file is removed and the old cache stays untouched; the error is
            // only logged.
            try { File.Delete(temp); } catch (Exception) { }
        }
    }
}

/// <summary>The single owner of “which note is in force”, and the network gate.
///
/// Never rolls back: AcceptFromNetwork runs the gate against Floor and writes the memory
/// copy + the cache only when the note is strictly newer.
///
/// Load and AcceptFromNetwork are no-ops returning null/Disabled while roads are off, so
/// nothing is read or written then.</summary>
public sealed class FennenorNoteService
{
    private const string Tag = "FennenorNoteService";
    private const int CacheSchema = 1;

    private readonly Func<bool> _useRoads;
    private readonly IReadOnlyDictionary<string, string> _keys;
    private readonly string _bakedEnvelope;
    private readonly IFennenorNoteCacheFile _cache;
    private readonly Func<DateTimeOffset> _now;
    private readonly object _gate = new object();

    /// <summary>Written only under _gate; read lock-free by InForce/Floor. Volatile publishes
    /// the whole immutable record, so a reader sees either the old note or the new one.</summary>
    private FennenorNoteInForce _inForce;
    /// <summary>
    /// Set before any loading work starts, so a failed baked or cache check is never retried.
    /// </summary>
    private bool _loaded;

    /// <summary>Handler failures swallowed by Deliver so far; see SubscriberFailures.</summary>
    private int _subscriberFailures;

    /// <summary>Single-drainer guard for the NoteChanged delivery loop (NotifySubscribers):
    /// Interlocked.CompareExchange claims the drain slot, Volatile.Write releases it.</summary>
    private int _draining;

    /// <summary>Last note delivered to NoteChanged so far.</summary>
    private FennenorNoteInForce _delivered;

    public FennenorNoteService(Func<bool> useRoads, IReadOnlyDictionary<string, string> pinnedKeysHex,
                             string bakedEnvelope, IFennenorNoteCacheFile cache, Func<DateTimeOffset> nowUtc)
    {
        _useRoads = useRoads;
        _keys = pinnedKeysHex;
        _bakedEnvelope = bakedEnvelope;
        _cache = cache;
        _now = nowUtc;
    }

    internal static FennenorNoteService CreateDefault()
    {
        return new FennenorNoteService(
            () => FennenorRoadWorld.IsOn,
            FennenorBaked.NoteKeys,
            FennenorBaked.NoteEnvelope,
            new FennenorNoteCacheFile(FennenorNoteCacheFile.DefaultPath()),
            () => DateTimeOffset.UtcNow);
    }

    /// <summary>Handlers are invoked one by one so one subscriber throwing can't starve the
    /// rest; each handler runs on whichever thread committed.</summary>
    public event Action<FennenorNoteInForce> NoteChanged;

    /// <summary>The note currently in force (baked, cached, or network).</summary>
    public FennenorNoteInForce InForce => Volatile.Read(ref _inForce);

    /// <summary>NoteChanged handler invocations that threw and were swallowed.</summary>
    public int SubscriberFailures => Volatile.Read(ref _subscriberFailures);

    /// <summary>The never-rollback floor: the version the gate compares against (0 if
    /// nothing has been loaded yet).</summary>
    public long Floor => InForce?.Version ?? 0L;

    /// <summary>One-shot startup resolution: baked, then cache; the cache wins only when the
    /// baked note is rejected or the cache is strictly newer. Roads off ⇒ null, and nothing
    /// is read or written.</summary>
    public FennenorNoteInForce Load()
    {
        if (!_useRoads()) return null;
        FennenorNoteInForce current;
        lock (_gate)
        {
            // EnsureLoadedLocked runs here only on the first call; later calls just return the
            // note in force.
            EnsureLoadedLocked();
            current = _inForce;
        }
        // Subscribers are notified outside _gate, so a handler that calls back into the service
        // cannot deadlock on the lock.
        NotifySubscribers();
        return current;
    }

    /// <summary>The network gate: checks the envelope against Floor and commits and caches
    /// only a newer note.</summary>
    public FennenorNoteAcceptOutcome AcceptFromNetwork(string envelopeJson)
    {
        if (!_useRoads()) return new FennenorNoteAcceptOutcome(FennenorNoteAcceptResult.Disabled, null, null);
        FennenorNoteVerdict verdict;
        FennenorNoteAcceptResult result;
        lock (_gate)
        {
            // Loads first so that Floor reflects the baked or cached note before the gate compares
            // against it.
            EnsureLoadedLocked();
        }
        NotifySubscribers();
        // The check runs outside the lock against a Floor read now. CommitLocked re-checks the
        // version under the lock, so a newer note committed in between still wins.
        verdict = FennenorNoteGate.Check(envelopeJson, _keys, Floor);
        if (!verdict.Ok)
            return new FennenorNoteAcceptOutcome(
                verdict.Reason == FennenorNoteGate.OlderThanFloor ? FennenorNoteAcceptResult.Unchanged : FennenorNoteAcceptResult.Rejected,
                verdict.Reason, null);

        lock (_gate)
        {
            result = CommitLocked(verdict.Note, envelopeJson, FennenorNoteSource.Network);
            // The cache is written only for a strictly newer note, so a Confirm never rewrites the
            // file.
            if (result == FennenorNoteAcceptResult.New) WriteCacheIfNewerLocked(verdict.Note, envelopeJson);
        }
        NotifySubscribers();
        return new FennenorNoteAcceptOutcome(result, null, verdict.Note.Version);
    }

    /// <summary>Accept a note from a non-network source. Same floor rule as the network
    /// gate.</summary>
    internal FennenorNoteAcceptResult Commit(FennenorNote note, string envelopeJson, FennenorNoteSource source)
    {
        FennenorNoteAcceptResult result;
        lock (_gate) { result = CommitLocked(note, envelopeJson, source); }
        NotifySubscribers();
        return result;
    }

    private FennenorNoteAcceptResult CommitLocked(FennenorNote note, string envelopeJson, FennenorNoteSource source)
    {
        FennenorNoteInForce current = _inForce;
        // Never rollback: an older note leaves the note in force as it is, whatever its source.
        if (current is not null && note.Version < current.Version) return FennenorNoteAcceptResult.Older;
        if (current is not null && note.Version == current.Version)
        {
            // Equal version ⇒ Confirm. A network copy upgrades the source of a same-version
            // baked or cached note; nothing else changes it.
            if (source == FennenorNoteSource.Network && current.Source != FennenorNoteSource.Network)
                Publish(current with { Source = source });
            return FennenorNoteAcceptResult.Confirm;
        }
        Publish(new FennenorNoteInForce(note, envelopeJson, source));
        return FennenorNoteAcceptResult.New;
    }

    private void Publish(FennenorNoteInForce next) => Volatile.Write(ref _inForce, next);

    private void NotifySubscribers()
    {
        // Only one thread drains at a time. A thread that loses the claim returns at once, and the
        // drainer picks up its publish.
        while (Interlocked.CompareExchange(ref _draining, 1, 0) == 0)
        {
            try
            {
                FennenorNoteInForce current;
                while ((current = InForce) is not null && !ReferenceEquals(current, _delivered))
                {
                    // _delivered is set before delivery, so a handler that commits a newer note
                    // does not get the same note twice.
                    _delivered = current;
                    Deliver(current);
                }
            }
            finally
            {
                Volatile.Write(ref _draining, 0);
            }
            // Re-claim only when something was published after the drain released;
            // otherwise this invocation is done.
            FennenorNoteInForce latest = InForce;
            // A note published between the drain loop ending and the release would be missed, so
            // check again and re-claim if one is waiting.
            if (latest is null || ReferenceEquals(latest, _delivered)) return;
        }
    }

    /// <summary>Invokes NoteChanged's subscribers individually rather than as one multicast
    /// call, so a subscriber throwing does not stop the others.</summary>
    private void Deliver(FennenorNoteInForce note)
    {
        // The delegate is read into a local once, so changes to the subscriber list during
        // delivery affect only the next note.
        Action<FennenorNoteInForce> changed = NoteChanged;
        if (changed is null) return;
        foreach (Action<FennenorNoteInForce> handler in changed.GetInvocationList().Cast<Action<FennenorNoteInForce>>())
        {
            try { handler(note); }
            catch (Exception ex)
            {
                // The failure is counted and logged; the note stays committed.
                Interlocked.Increment(ref _subscriberFailures);
                Logging.SaveLog($"{Tag}: a NoteChanged subscriber failed ({ex.GetType().Name}); note v{note.Version} stays in force");
            }
        }
    }

    private void EnsureLoadedLocked()
    {
        if (_loaded) return;
        _loaded = true;
        // The baked note is checked against floor 0, since nothing is in force yet.
        FennenorNoteVerdict bakedVerdict = FennenorNoteGate.Check(_bakedEnvelope, _keys, 0L);
        if (!bakedVerdict.Ok) Logging.SaveLog("FennenorNoteService: baked note rejected (" + bakedVerdict.Reason + ")");
        (FennenorNote Note, string Envelope)? cached = ReadCacheLocked();
        // The cache wins when the baked note is rejected or the cache is strictly newer. At an
        // equal version (say both are 5) the baked copy is used.
        if (cached is not null && (!bakedVerdict.Ok || cached.Value.Note.Version > bakedVerdict.Note.Version))
        {
            CommitLocked(cached.Value.Note, cached.Value.Envelope, FennenorNoteSource.Cache);
            return;
        }
        // If both the baked note and the cache fail, nothing is in force and Floor stays 0.
        if (bakedVerdict.Ok) CommitLocked(bakedVerdict.Note, _bakedEnvelope, FennenorNoteSource.Baked);
    }

    private (FennenorNote Note, string Envelope)? ReadCacheLocked()
    {
        string text = _cache.ReadText();
        if (text is null) return null;
        CacheRecord record;
        try
        {
            record = JsonSerializer.Deserialize<CacheRecord>(text);
            // A different cache_schema makes the record read as absent instead of failing.
            if (record?.Envelope is null || record.CacheSchema != CacheSchema) return null;
            FennenorNoteVerdict verdict = FennenorNoteGate.Check(record.Envelope, _keys, 0L);
            // The stored version must match the signed note, so a record whose version field was
            // edited is ignored.
            if (!verdict.Ok || verdict.Note.Version != record.Version)
            {
                Logging.SaveLog("FennenorNoteService: cache rejected (" + (verdict.Reason ?? "version_mismatch") + ") — treated as absent");
                return null;
            }
            return (verdict.Note, record.Envelope);
        }
        catch (Exception)
        {
            // An unreadable cache is treated as absent so the baked note still loads.
            Logging.SaveLog("FennenorNoteService: cache unreadable — treated as absent");
            return null;
        }
    }

    private void WriteCacheIfNewerLocked(FennenorNote note, string envelopeJson)
    {
        (FennenorNote Note, string Envelope)? existing = ReadCacheLocked();
        // Re-reads the cache so a file already holding this version or a newer one is never
        // overwritten with an older note.
        if (existing is not null && existing.Value.Note.Version >= note.Version) return;
        CacheRecord record = new CacheRecord
        {
            CacheSchema = CacheSchema,
            Envelope = envelopeJson,
            Version = note.Version,
            CachedAtUtc = _now().ToString("o", CultureInfo.InvariantCulture),
            Source = "network",
        };
        _cache.WriteTextAtomic(JsonSerializer.Serialize(record));
    }

    private sealed class CacheRecord
    {
        [JsonPropertyName("cache_schema")] public int CacheSchema { get; set; }
        [JsonPropertyName("envelope")] public string Envelope { get; set; }
        [JsonPropertyName("version")] public long Version { get; set; }
        [JsonPropertyName("cached_at")] public string CachedAtUtc { get; set; }
        [JsonPropertyName("source")] public string Source { get; set; }
    }
}
