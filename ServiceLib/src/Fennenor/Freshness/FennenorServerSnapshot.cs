using System.IO;
using System.Text.Json;
using ServiceLib.Fennenor.Account;
using ServiceLib.Fennenor.Account.Models;
using ServiceLib.Common;

namespace ServiceLib.Fennenor.Freshness
{
    /// <summary>
    /// The cached servers answer, persisted as a size-capped JSON file. It is strictly a display
    /// face: the list never blanks while a fresh answer is pending; the fresh answer replaces it.
    /// </summary>
    public sealed class FennenorServerSnapshot
    {
        public const string FileName = "fennenor_servers_snapshot.json";
        public const int MaxBytes = 256 * 1024;

        private readonly string _path;

        public FennenorServerSnapshot(string path)
        {
            _path = path;
        }

        /// <summary>Last cached answer, or null when there is none (missing / corrupt /
        /// oversized / empty). Never throws.</summary>
        public ServerListResponse? TryRead()
        {
            try
            {
                if (!File.Exists(_path))
                {
                    return null;
                }
                // FileShare.ReadWrite | FileShare.Delete lets a concurrent TryWrite replace the
                // file by rename while this read still holds it open.
                using var fs = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                // The length check rejects an oversized file before any bytes are read; the byte
                // count below still guards a file that grows after this check.
                if (fs.Length > MaxBytes)
                {
                    return null;
                }
                // One byte beyond MaxBytes is allocated so a file that grew past the cap fills the
                // buffer to MaxBytes + 1 and is rejected instead of being silently cut off.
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
                var snap = JsonSerializer.Deserialize<ServerListResponse>(buf.AsSpan(0, total), FennenorApiClient.JsonOptions);
                // A body with a null or empty server list counts as no snapshot, so an empty
                // answer never replaces the displayed list.
                return snap?.Servers is { Count: > 0 } ? snap : null;
            }
            catch (Exception e)
            {
                Logging.SaveLog("Fennenor servers snapshot read", e);
                return null;
            }
        }

        /// <summary>Best-effort temp+rename write of the latest servers body.
        /// Failures are swallowed here; the fresh in-memory list is never blocked on disk.</summary>
        public void TryWrite(ServerListResponse servers)
        {
            // A unique temp name per call keeps two concurrent writers from sharing one temp file;
            // the rename then replaces the snapshot whole, so a reader sees either the old or the
            // new file.
            var tmp = $"{_path}.{Guid.NewGuid():N}.tmp";
            try
            {
                File.WriteAllText(tmp, JsonSerializer.Serialize(servers, FennenorApiClient.JsonOptions));
                File.Move(tmp, _path, overwrite: true);
            }
            catch (Exception e)
            {
                Logging.SaveLog("Fennenor servers snapshot write", e);
                // Deleting the temp file after a failure keeps failed writes from leaving debris
                // beside the snapshot.
                try { File.Delete(tmp); } catch { /* best-effort */ }
            }
        }
    }
}
