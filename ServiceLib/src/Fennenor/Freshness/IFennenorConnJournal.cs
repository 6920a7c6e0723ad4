using ServiceLib.Fennenor.Journal;
using ServiceLib.Common;

namespace ServiceLib.Fennenor.Freshness
{
    /// <summary>One CONN line per winning download (source, reason, pick, ms) plus the journal.</summary>
    public interface IFennenorConnJournal
    {
        void Conn(string source, string reason, string pick, long ms);

        /// <summary>Same CONN line, plus an optional trailing "origin=" token.</summary>
        void Conn(string source, string reason, string pick, long ms, string? origin)
        {
            Conn(source, reason, pick, ms);
        }
    }

    public sealed class FennenorConnLogJournal : IFennenorConnJournal
    {
        public static readonly FennenorConnLogJournal Instance = new();

        /// <summary>
        /// Routes through the five-argument form so the journal and the log always get the same
        /// line.
        /// </summary>
        public void Conn(string source, string reason, string pick, long ms)
            => Conn(source, reason, pick, ms, origin: null);

        public void Conn(string source, string reason, string pick, long ms, string? origin)
        {
            FennenorJournal.Current.Conn(source, reason, pick, ms, origin);
            Logging.SaveLog($"Fennenor CONN source={source} reason={reason} pick={pick} ms={ms}" + (origin is null ? "" : " origin=" + origin));
        }
    }
}
