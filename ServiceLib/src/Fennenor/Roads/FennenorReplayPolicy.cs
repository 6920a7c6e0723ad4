namespace ServiceLib.Fennenor.Roads;

/// <summary>The request list, the repeat rule and the waits.</summary>
/// <remarks>
/// The pause before a repeat on busy or timeout is fixed, without a header and without jitter.
/// </remarks>
public static class FennenorReplayPolicy
{
    /// <summary>The wait before the repeat on busy or timeout.</summary>
    public static readonly TimeSpan BusyPause = TimeSpan.FromSeconds(2);

    /// <summary>Two attempts in all: the first, and one repeat.</summary>
    public const int MaxAttempts = 2;

    public const string PathPing = "/api/web/ping";
    public const string PrefixSub = "/sub/";
    public const string PrefixSigned = "/m/";
    public const string PrefixMedia = "/media/";
    public const string PrefixSupportMedia = "/api/web/support/media/";

    /// <summary>
    /// Stands for the number in the address of a payment method.
    /// Only <c>/api/web/payment-methods/{id}</c> and <c>{id}/primary</c> have a number in the address.
    /// </summary>
    private const string IdSegment = "/{id}";

    /// <summary>The whole register. Keys are <c>METHOD /path</c>.</summary>
    private static readonly Dictionary<string, FennenorReplayClass> Exact =
        new(StringComparer.Ordinal)
        {
            // Reads. The same request answers again.
            ["GET /api/web/me"] = FennenorReplayClass.Get,
            ["GET /api/web/connection"] = FennenorReplayClass.Get,
            ["GET /api/web/servers"] = FennenorReplayClass.Get,
            ["GET /api/web/plans"] = FennenorReplayClass.Get,
            ["GET /api/web/payments/history"] = FennenorReplayClass.Get,
            ["GET /api/web/payment-methods"] = FennenorReplayClass.Get,
            ["GET /api/web/payment/status"] = FennenorReplayClass.Get,
            ["GET /api/web/slots/quote"] = FennenorReplayClass.Get,
            ["GET /api/web/support/messages"] = FennenorReplayClass.Get,
            ["GET /api/web/news"] = FennenorReplayClass.Get,
            ["GET /api/web/ping"] = FennenorReplayClass.Get,

            ["POST /api/web/auth/device"] = FennenorReplayClass.SafeRepeat,

            // Setting or deleting a thing. The same data ends up in the same place.
            ["DELETE /api/web/payment-methods/{id}"] = FennenorReplayClass.SafeRepeat,
            ["POST /api/web/payment-methods/{id}/primary"] = FennenorReplayClass.SafeRepeat,
            ["POST /api/web/auto-renew/toggle"] = FennenorReplayClass.SafeRepeat,
            ["POST /api/web/support/read"] = FennenorReplayClass.SafeRepeat,

            // A repeat does the thing twice.
            ["POST /api/web/activate-code"] = FennenorReplayClass.NoReplay,
            ["POST /api/web/support/messages"] = FennenorReplayClass.NoReplay,
            ["POST /api/web/support/quick-reply"] = FennenorReplayClass.NoReplay,
            ["POST /api/web/crash-report"] = FennenorReplayClass.NoReplay,

            // Paying. A repeat can charge twice.
            ["POST /api/web/payment/create"] = FennenorReplayClass.Money,
            ["POST /api/web/quick-pay"] = FennenorReplayClass.Money,
            ["POST /api/web/slots/quick-pay"] = FennenorReplayClass.Money,
        };

    /// <summary>Address prefixes of downloads that are read with GET.</summary>
    private static readonly string[] GetPrefixes =
        [PrefixSub, PrefixSigned, PrefixMedia, PrefixSupportMedia];

    /// <summary>
    /// What the request is, looking it up in the list.
    /// </summary>
    /// <remarks>
    /// <c>..</c> and <c>//</c> give <see cref="FennenorReplayClass.Unknown"/>, instead of being found at <see cref="GetPrefixes"/>.
    /// A payment method's address is read against <c>{id}</c>.
    /// </remarks>
    public static FennenorReplayClass ClassOf(string method, string pathAndQuery,
        bool bothServersRep1 = false)
    {
        // A null key means empty input or a path with a traversal form; such a request is never
        // matched, not even by a download prefix.
        string? key = Key(method, pathAndQuery);
        if (key is null) return FennenorReplayClass.Unknown;
        if (Exact.TryGetValue(key, out FennenorReplayClass c))
        {
            // With bothServersRep1 set, activating a code may be repeated; every other no-repeat
            // entry stays as listed.
            if (c == FennenorReplayClass.NoReplay && bothServersRep1
                && key == "POST /api/web/activate-code")
                return FennenorReplayClass.SafeRepeat;
            return c;
        }

        // A prefix alone is not enough: the path must go on past it, so "GET /sub/" by itself
        // stays Unknown. The 4 is the length of "GET ".
        return key.StartsWith("GET ", StringComparison.Ordinal)
            && GetPrefixes.Any(p =>
                key.Length > 4 + p.Length && key[4..].StartsWith(p, StringComparison.Ordinal))
                ? FennenorReplayClass.Get
                : FennenorReplayClass.Unknown;
    }

    /// <summary>
    /// Whether the request is one the client sends at all.
    /// </summary>
    public static bool IsListed(string method, string pathAndQuery)
    {
        // Exact.ContainsKey also catches Unknown entries of the register, which ClassOf cannot
        // tell apart from unlisted paths.
        string? key = Key(method, pathAndQuery);
        return key is not null && (Exact.ContainsKey(key)
               || ClassOf(method, pathAndQuery) != FennenorReplayClass.Unknown);
    }

    /// <summary>
    /// What happens after an attempt that did not succeed.
    /// </summary>
    /// <param name="attempt">Which attempt this was, counting from 1.</param>
    /// <returns>
    /// Nothing sent: another server right away.
    /// Maybe sent: another server right away, only if the request is safe to repeat.
    /// Answered 502–504: another server after <see cref="BusyPause"/>, only if the request is safe to repeat.
    /// Otherwise no repeat.
    /// </returns>
    public static FennenorRetry Decide(FennenorReplayClass replayClass,
        FennenorAttemptVerdict verdict, int attempt)
    {
        // Attempts count from 1, so zero or a negative count is a caller's mistake rather than a
        // reason to stop.
        if (attempt < 1) throw new ArgumentOutOfRangeException(nameof(attempt),
            attempt, "attempts are counted from 1");
        // With MaxAttempts at 2, only attempt 1 can lead to a repeat; attempt 2 and later always
        // get No.
        if (attempt >= MaxAttempts) return FennenorRetry.No;

        // Money, NoReplay and Unknown are treated alike here: they are never repeated once the
        // request may have left.
        bool isSafe = replayClass is FennenorReplayClass.Get or FennenorReplayClass.SafeRepeat;
        // NotSent repeats whatever the class, since the service never saw the request.
        return verdict.Kind switch
        {
            FennenorAttemptKind.NotSent => FennenorRetry.OtherServerNow,
            FennenorAttemptKind.MaybeSent when isSafe => FennenorRetry.OtherServerNow,
            FennenorAttemptKind.Answered when isSafe
                && verdict.Status is 502 or 503 or 504 => FennenorRetry.OtherServerAfterPause,
            _ => FennenorRetry.No,
        };
    }

    /// <summary>
    /// <c>METHOD /path</c>, without query and fragment, with a payment method's number replaced by <c>{id}</c>.
    /// </summary>
    /// <remarks>
    /// Empty input and paths with <c>..</c>, <c>//</c>, <c>\</c>, <c>%2e</c> or <c>/./</c> give <c>null</c>.
    /// </remarks>
    private static string? Key(string method, string pathAndQuery)
    {
        if (string.IsNullOrEmpty(method) || string.IsNullOrEmpty(pathAndQuery))
            return null;

        string path = pathAndQuery;
        // Query and fragment are cut first, so a '..' or '//' inside the query does not make the
        // key null.
        int q = path.IndexOfAny(['?', '#']);
        if (q >= 0) path = path[..q];

        // Only paths starting with '/' are looked up; a percent-encoded dot in either case also
        // gives null, so an encoded traversal cannot reach a prefix match.
        if (path.Length == 0 || path[0] != '/'
            || path.Contains("..", StringComparison.Ordinal)
            || path.Contains("//", StringComparison.Ordinal)
            || path.Contains('\\')
            || path.Contains("%2e", StringComparison.OrdinalIgnoreCase)
            || path.Contains("/./", StringComparison.Ordinal))
            return null;

        // The trailing slash keeps "/api/web/payment-methods" itself out of this branch, so the
        // list read stays its own key.
        const string payments = "/api/web/payment-methods/";
        if (path.StartsWith(payments, StringComparison.Ordinal))
        {
            string rest = path[payments.Length..];
            int slash = rest.IndexOf('/');
            string id = slash < 0 ? rest : rest[..slash];
            // Only an all-ASCII-digit id is folded into {id};
            // "/api/web/payment-methods/42/primary" becomes
            // "/api/web/payment-methods/{id}/primary", while "abc" stays as it is and so finds no
            // entry.
            if (id.Length > 0 && id.All(char.IsAsciiDigit))
                path = "/api/web/payment-methods" + IdSegment + (slash < 0 ? "" : rest[slash..]);
        }

        // The method is upper-cased, so "get" and "GET" give the same key; the path keeps its case
        // and is compared ordinally.
        return method.ToUpperInvariant() + " " + path;
    }
}
