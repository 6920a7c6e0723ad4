namespace ServiceLib.Fennenor.Freshness
{
    /// <summary>
    /// One recorded Fennenor sub attempt: the fetched Body and the road Trust it came through.
    /// Status is the final HTTP status observed (null = transport failure); Outcome records whether
    /// the origin ANSWERED or was UNKNOWN (transport/decode/blank).
    /// </summary>
    public sealed record FennenorSubFetchResult(
        string? Body,
        int? Status,
        FennenorRoadTrust Trust,
        FennenorSubTransport Outcome,
        string? UserinfoHeader)
    {
        private readonly bool? _decides;

        /// <summary>Only the proven roads (LeRoot/NoteRoot/Pin) count as proven — the explicit,
        /// exhaustive set, so a future trust is opt-in.</summary>
        public bool IsProvenTrust => Trust is FennenorRoadTrust.LeRoot or FennenorRoadTrust.NoteRoot or FennenorRoadTrust.Pin;

        /// <summary>Whether this result decides feed-liveness mutation. Defaults to IsProvenTrust
        /// unless set explicitly.</summary>
        public bool Decides
        {
            get => _decides ?? IsProvenTrust;
            init => _decides = value;
        }

        /// <summary>
        /// A legacy body without a status is taken as a 200 answer over SysRoot, so it is never
        /// proven and does not decide by default; a null or empty body becomes a transport failure.
        /// </summary>
        public static FennenorSubFetchResult FromLegacy(string? body, string? userinfoHeader)
            => string.IsNullOrEmpty(body)
                ? new(null, null, FennenorRoadTrust.None, FennenorSubTransport.Unknown, null)
                : new(body, 200, FennenorRoadTrust.SysRoot, FennenorSubTransport.Answered, userinfoHeader);
    }
}
