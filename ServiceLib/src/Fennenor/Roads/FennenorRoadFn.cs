/*
 * Turns a request method and path into a short route-class name, and turns a path into a form that
 * can be journaled. Of strips the query and fragment, upper-cases the method and rewrites a
 * numeric payment-method id into {id} before looking in the exact table. Only GET requests fall
 * through to the prefix rules after that. JournalPath uses the same PathOnly and Templated steps,
 * but replaces subscription tokens and media paths with an eight-hex-character SHA-256 prefix.
 */
using System.Security.Cryptography;
using System.Text;

namespace ServiceLib.Fennenor.Roads;

/// <summary>Maps a request method and path to its route class.</summary>
public static class FennenorRoadFn
{
    private const string SubPathPrefix = "/sub/";
    private const string MediaPathMarker = "/media/";
    private const string PaymentMethodsPathPrefix = "/api/web/payment-methods/";

    /// <summary>
    /// Keys are an upper-case method, a space and a path, compared ordinally, so path case matters.
    /// The two {id} keys match only after Templated has rewritten the path.
    /// </summary>
    private static readonly Dictionary<string, string> Exact = new(StringComparer.Ordinal)
    {
        ["GET /api/web/ping"] = "probe",
        ["GET /m/manifest.json"] = "note",
        ["GET /m/pc.json"] = "pc.json",
        ["POST /api/web/auth/device"] = "auth.device",
        ["GET /api/web/me"] = "me",
        ["GET /api/web/connection"] = "connection",
        ["GET /api/web/servers"] = "servers",
        ["GET /api/web/plans"] = "plans",
        ["POST /api/web/activate-code"] = "code.activate",
        ["POST /api/web/auto-renew/toggle"] = "autorenew",
        ["GET /api/web/payments/history"] = "pay.history",
        ["GET /api/web/payment-methods"] = "pay.methods",
        ["DELETE /api/web/payment-methods/{id}"] = "pay.method.delete",
        ["POST /api/web/payment-methods/{id}/primary"] = "pay.method.primary",
        ["POST /api/web/payment/create"] = "pay.create",
        ["POST /api/web/quick-pay"] = "pay.quick",
        ["GET /api/web/payment/status"] = "pay.status",
        ["GET /api/web/slots/quote"] = "slots.quote",
        ["POST /api/web/slots/quick-pay"] = "slots.quick",
        ["GET /api/web/support/messages"] = "chat.list",
        ["POST /api/web/support/messages"] = "chat.send",
        ["POST /api/web/support/read"] = "chat.read",
        ["POST /api/web/support/quick-reply"] = "chat.quick",
        ["GET /api/web/news"] = "news",
        ["POST /api/web/crash-report"] = "crash",
    };

    /// <summary>Returns the route class of a request, or null when it has none.</summary>
    public static string? Of(string method, string pathAndQuery)
    {
        var path = PathOnly(pathAndQuery);
        var upper = method.ToUpperInvariant();
        // For example, "delete" with "/api/web/payment-methods/42?x=1" gives the path
        // "/api/web/payment-methods/42", the method "DELETE" and the template
        // "/api/web/payment-methods/{id}", so the result is "pay.method.delete".
        if (Exact.TryGetValue(upper + " " + Templated(path), out var fn))
        {
            return fn;
        }

        if (upper != "GET")
        {
            return null;
        }

        // The media check here needs "/media/" at the start of the path, while JournalPath accepts
        // it anywhere. Any other path under "/m/" that is not in the exact table, such as
        // "/m/x.zip", gets "zip".
        if (path.StartsWith(SubPathPrefix, StringComparison.Ordinal))
        {
            return "sub";
        }

        if (path.StartsWith(MediaPathMarker, StringComparison.Ordinal) || path.StartsWith("/api/web/support/media/", StringComparison.Ordinal))
        {
            return "chat.media";
        }

        return path.StartsWith("/m/", StringComparison.Ordinal) ? "zip" : null;
    }

    /// <summary>
    /// The form a path takes in the journal. Token-bearing paths are reduced to a short digest,
    /// so the same subscription still compares equal without leaking the token.
    /// </summary>
    public static string JournalPath(string pathAndQuery)
    {
        var path = PathOnly(pathAndQuery);
        if (path.StartsWith(SubPathPrefix, StringComparison.Ordinal))
        {
            // Everything after "/sub/", including any further segments, is hashed. Trimming and
            // lower-casing make "/sub/ABC" and "/sub/abc" journal the same digest.
            return SubPathPrefix + SubH8(path[SubPathPrefix.Length..]);
        }

        // The whole path is hashed, and the result always uses the "/media/" prefix, even for
        // "/uploads/" paths.
        if (path.Contains(MediaPathMarker, StringComparison.Ordinal) || path.Contains("/uploads/", StringComparison.Ordinal))
        {
            return MediaPathMarker + H8(path);
        }

        // For example, "/api/web/payment-methods/42/primary" becomes ".../{id}/primary" and then
        // "/api/web/payment-methods/id/primary".
        return Templated(path).Replace(IdSegment, "/id", StringComparison.Ordinal);
    }

    private const string IdSegment = "/{id}";

    internal static string PathOnly(string pathAndQuery)
    {
        // The path is cut at the first '?' or '#', whichever comes first, so "/a?b#c" gives "/a".
        var cut = pathAndQuery.IndexOfAny(['?', '#']);
        return cut < 0 ? pathAndQuery : pathAndQuery[..cut];
    }

    private static string Templated(string path)
    {
        if (!path.StartsWith(PaymentMethodsPathPrefix, StringComparison.Ordinal))
        {
            return path;
        }

        var rest = path[PaymentMethodsPathPrefix.Length..];
        var slash = rest.IndexOf('/');
        var segment = slash < 0 ? rest : rest[..slash];
        // Only a non-empty, all-ASCII-digit first segment is templated. "abc", or an empty segment
        // as in "/api/web/payment-methods/", leaves the path unchanged.
        return segment.Length > 0 && segment.All(char.IsAsciiDigit)
            ? PaymentMethodsPathPrefix + "{id}" + (slash < 0 ? "" : rest[slash..])
            : path;
    }

    public static string SubH8(string subscriptionId)
    {
        return H8(subscriptionId.Trim().ToLowerInvariant());
    }

    private static string H8(string s)
    {
        // The SHA-256 hex string is 64 upper-case characters. Only the first 8, lower-cased, are
        // kept, which gives a 32-bit digest.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s)))[..8].ToLowerInvariant();
    }
}
