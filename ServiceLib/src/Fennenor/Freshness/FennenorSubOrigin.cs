using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ServiceLib.Fennenor.Roads;
using ServiceLib.Common;
using ServiceLib.Manager;
using ServiceLib.Models.Entities;

namespace ServiceLib.Fennenor.Freshness
{
    /// <summary>
    /// Per-subscription proven origin truth: is THIS local Fennenor sub the row the last PROVEN
    /// success fetched? Keyed by h8 of the uuid and hardened by a fingerprint of the sub's rows.
    /// The sidecar never promotes an Unproven body over a confirmed one.
    /// </summary>
    public sealed class FennenorSubOrigin
    {
        public const string FileName = "fennenor_sub_origin.json";
        public const int MaxBytes = 4096;
        public const int MaxEntries = 8;
        public const bool UnprovenProfilesConnectStored = false;

        // Process-local mutex serializing the bulk import itself.
        private static readonly SemaphoreSlim ImportLock = new(1, 1);
        /// <summary>
        /// Negative, so it never collides with an import count; CommitImportAsync treats 0 and
        /// negatives alike as recording nothing.
        /// </summary>
        public const int RefusedByOrigin = -2;

        private readonly string _path;
        private readonly TimeProvider _time;

        public FennenorSubOrigin(string path, TimeProvider? time = null)
        {
            _path = path;
            _time = time ?? TimeProvider.System;
        }

        public static string DefaultPath() => Path.Combine(Utils.GetConfigPath(), FileName);

        /// <summary>The short identity of an Fennenor sub uuid.</summary>
        public static string H8(string subId) => FennenorRoadFn.SubH8(subId);

        public static bool AllowsStoredConnect(FennenorSubOriginState state)
            => AllowsStoredConnect(state, unprovenAllowed: false);

        /// <summary>
        /// Anything other than the three known states, None included, never allows a stored
        /// connect.
        /// </summary>
        public static bool AllowsStoredConnect(FennenorSubOriginState state, bool unprovenAllowed)
            => state switch
            {
                FennenorSubOriginState.Unconfirmed => unprovenAllowed,
                FennenorSubOriginState.Confirmed or FennenorSubOriginState.Inherited => true,
                _ => false,
            };

        /// <summary>Origin of a local Fennenor sub by uuid (subId derived; fp from current rows).</summary>
        public async Task<FennenorSubOriginState> StateAsync(string uuid)
        {
            if (uuid.IsNullOrEmpty())
            {
                return FennenorSubOriginState.None;
            }
            // A uuid with no matching local sub yields a null subId, which the overload below
            // reports as Unconfirmed when a record exists.
            var subId = await SubIdOfAsync(uuid).ConfigureAwait(false);
            return await StateAsync(subId, uuid).ConfigureAwait(false);
        }

        /// <summary>Origin of a specific sub row: sidecar record AND fingerprint-of-rows match.
        /// A matching record keeps its confirmed or inherited state; recorded unconfirmed stays
        /// Unconfirmed and any other state is None. A missing or stale fp ⇒ Unconfirmed.</summary>
        public async Task<FennenorSubOriginState> StateAsync(string? subId, string? uuid)
        {
            if (uuid.IsNullOrEmpty())
            {
                return FennenorSubOriginState.None;
            }
            var records = TryRead();
            var record = records?.GetValueOrDefault(H8(uuid));
            if (record is null)
            {
                return FennenorSubOriginState.None;
            }
            // The fingerprint ties the record to the exact rows that were recorded; any change to
            // a row's id, type, address or remarks makes it mismatch and downgrades the state to
            // Unconfirmed.
            var fp = subId.IsNullOrEmpty() ? null : await FingerprintAsync(subId!).ConfigureAwait(false);
            if (fp is null || !string.Equals(fp, record.Fp, StringComparison.Ordinal))
            {
                return FennenorSubOriginState.Unconfirmed;
            }
            return record.State switch
            {
                "confirmed" => FennenorSubOriginState.Confirmed,
                "inherited" => FennenorSubOriginState.Inherited,
                _ => UnconfirmedOrNone(record.State),
            };
        }

        /// <summary>
        /// Commit point: under the process-local mutex, import, then persist confirmed (proven) or
        /// unconfirmed (Unproven) for this uuid/subId. 0/negative imports record NOTHING. Returns
        /// the import result, or RefusedByOrigin when a non-deciding row declares a different uuid,
        /// or when this body is Unproven while the uuid is already Confirmed (later Unprovens never
        /// demote confirmed truth).
        /// </summary>
        public async Task<int> CommitImportAsync(string subId, string uuid, FennenorRoadTrust trust,
            Func<Task<int>> import, string? rowUuid = null, bool? decides = null)
        {
            await ImportLock.WaitAsync().ConfigureAwait(false);
            try
            {
                var proven = FennenorRoadIdentity.IsProven(trust);
                // A row that declared a foreign (or empty) uuid must not be confirmed against this sub.
                if (!(decides ?? proven) && rowUuid is not null
                    && !string.Equals(rowUuid, uuid, StringComparison.OrdinalIgnoreCase))
                {
                    return RefusedByOrigin;
                }
                // An Unproven body only counts as demoting truth when the current rows still match
                // the Confirmed record; after the rows change, an Unproven import may go ahead.
                if (!proven && await StateAsync(subId, uuid).ConfigureAwait(false) == FennenorSubOriginState.Confirmed)
                {
                    return RefusedByOrigin;
                }
                var imported = await import().ConfigureAwait(false);
                // Imports of 0 or less leave the sidecar untouched, so a failed or empty import
                // never overwrites an earlier record.
                if (imported >= 1)
                {
                    // The fingerprint is taken after the import so the record matches the rows
                    // just written; an empty string for no rows never equals a later fingerprint,
                    // because FingerprintAsync returns null then.
                    var fp = await FingerprintAsync(subId).ConfigureAwait(false) ?? "";
                    var records = TryRead() ?? new Dictionary<string, OriginRecord>(StringComparer.Ordinal);
                    records[H8(uuid)] = new OriginRecord
                    {
                        State = proven ? "confirmed" : "unconfirmed",
                        Fp = fp,
                        Trust = FennenorRoadIdentity.WireName(trust),
                        At = Now(),
                    };
                    Write(records);
                }
                return imported;
            }
            finally
            {
                ImportLock.Release();
            }
        }

        /// <summary>First-run inheritance: when NO sidecar file exists, every local Fennenor
        /// sub's CURRENT set is marked INHERITED. Taken under the import mutex, so any committer
        /// after it sees the file and writes itself. Idempotent; an existing file is never
        /// overwritten.</summary>
        public async Task EnsureFirstRunAsync()
        {
            // Unlocked fast path; the check is repeated under the lock because another caller may
            // create the file in between.
            if (File.Exists(_path))
            {
                return;
            }
            await ImportLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (File.Exists(_path))
                {
                    return;
                }
                var records = new Dictionary<string, OriginRecord>(StringComparer.Ordinal);
                var subs = await AppManager.Instance.SubItems().ConfigureAwait(false) ?? [];
                foreach (var s in subs)
                {
                    var uuid = FennenorFreshnessService.TryParseSubUuid(s.Url);
                    // Only the first sub seen for each uuid short id is recorded; later duplicates
                    // are skipped.
                    if (uuid is not null && s.Id.IsNotEmpty() && !records.ContainsKey(H8(uuid)))
                    {
                        var fp = await FingerprintAsync(s.Id).ConfigureAwait(false);
                        // Subs with no rows get no record, so they read as None rather than
                        // Inherited.
                        if (fp is not null)
                        {
                            records[H8(uuid)] = new OriginRecord
                            {
                                State = "inherited",
                                Fp = fp,
                                Trust = "-",
                                At = Now(),
                            };
                        }
                    }
                }
                // The file is written even when empty, so first-run inheritance never runs again
                // once it has completed.
                Write(records);
            }
            finally
            {
                ImportLock.Release();
            }
        }

        /// <summary>Ordinal SHA256 over (indexId,type,addr,remarks) rows, U+001F/U+001E framed,
        /// first 32 hex chars lower-case. Null when the sub has no rows.</summary>
        internal static async Task<string?> FingerprintAsync(string subId)
        {
            var profiles = await AppManager.Instance.ProfileItems(subId).ConfigureAwait(false);
            if (profiles is not { Count: > 0 })
            {
                return null;
            }
            // Ordinal sorting makes the fingerprint independent of the order the rows are returned
            // in; U+001F and U+001E separate the fields and the rows.
            var rows = profiles
                .Select(p => $"{p.IndexId}\u001F{(int)p.ConfigType}\u001F{p.Address}\u001F{p.Remarks}")
                .OrderBy(r => r, StringComparer.Ordinal);
            var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\u001E', rows)));
            // 32 hex characters keep the first 16 bytes of the hash, e.g. 64 hex chars "AB12…"
            // become "ab12…" of length 32.
            return Convert.ToHexString(bytes)[..32].ToLowerInvariant();
        }

        private static FennenorSubOriginState UnconfirmedOrNone(string? state)
            => state == "unconfirmed" ? FennenorSubOriginState.Unconfirmed : FennenorSubOriginState.None;

        private static async Task<string?> SubIdOfAsync(string uuid)
        {
            var subs = await AppManager.Instance.SubItems().ConfigureAwait(false);
            var wanted = H8(uuid);
            return subs?.FirstOrDefault(s =>
            {
                var u = FennenorFreshnessService.TryParseSubUuid(s.Url);
                return u is not null && H8(u) == wanted && s.Id.IsNotEmpty();
            })?.Id;
        }

        private string Now() => _time.GetUtcNow().ToString("O", CultureInfo.InvariantCulture);

        private Dictionary<string, OriginRecord>? TryRead()
        {
            try
            {
                using var fs = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                // Same one-byte-over cap as the snapshot reader; any read or parse failure returns
                // null, which callers treat as no records.
                if (fs.Length > MaxBytes)
                {
                    return null;
                }
                var buf = new byte[MaxBytes + 1];
                var total = 0;
                int n;
                while (total < buf.Length && (n = fs.Read(buf, total, buf.Length - total)) > 0)
                {
                    total += n;
                }
                if (total > MaxBytes)
                {
                    return null;
                }
                var file = JsonSerializer.Deserialize<OriginFile>(buf.AsSpan(0, total));
                // The dictionary is copied with an ordinal comparer so lookups by short id do not
                // depend on how the deserializer built it.
                return file?.Subs is null ? null : new Dictionary<string, OriginRecord>(file.Subs, StringComparer.Ordinal);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private void Write(Dictionary<string, OriginRecord> records)
        {
            // At is a round-trip ("O") UTC timestamp, so ordinal descending order keeps the newest
            // MaxEntries records; e.g. 10 records keep the 8 newest.
            var capped = records.Count <= MaxEntries
                ? records
                : records.OrderByDescending(r => r.Value.At, StringComparer.Ordinal)
                         .Take(MaxEntries).ToDictionary(r => r.Key, r => r.Value, StringComparer.Ordinal);
            var tmp = $"{_path}.{Guid.NewGuid():N}.tmp";
            try
            {
                File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(new OriginFile { Subs = capped }));
                File.Move(tmp, _path, overwrite: true);
            }
            catch (Exception e)
            {
                // Only the exception type name is logged.
                Logging.SaveLog("Fennenor sub origin write: " + e.GetType().Name);
                try { File.Delete(tmp); } catch { /* best-effort */ }
            }
        }

        private sealed class OriginFile
        {
            [JsonPropertyName("subs")]
            public Dictionary<string, OriginRecord>? Subs { get; set; }
        }

        private sealed class OriginRecord
        {
            [JsonPropertyName("state")]
            public string? State { get; set; }
            [JsonPropertyName("fp")]
            public string? Fp { get; set; }
            [JsonPropertyName("trust")]
            public string? Trust { get; set; }
            [JsonPropertyName("at")]
            public string? At { get; set; }
        }
    }
}
