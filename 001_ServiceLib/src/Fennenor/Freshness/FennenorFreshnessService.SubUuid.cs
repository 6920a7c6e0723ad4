namespace ServiceLib.Fennenor.Freshness;

// The own-subscription address rules of FennenorFreshnessService, which the roads' fetchers use.
public sealed partial class FennenorFreshnessService
{
    public static string? TryParseSubUuid(string? url)
    {
        if (url.IsNullOrEmpty())
        {
            return null;
        }

        var u = Utils.TryUri(url);
        if (u is null || !IsFennenorHost(u.IdnHost))
        {
            return null;
        }

        // The path must be /sub/{guid}[/...] on an own host. Example: "/sub/<guid>/x" splits to
        // ["sub", "<guid>", "x"]. The uuid is normalised to lowercase hyphenated "D" form so
        // comparisons with /Connection uuids match.
        var segments = u.AbsolutePath.Trim('/').Split('/');
        if (segments.Length < 2 || !segments[0].Equals("sub", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return Guid.TryParse(segments[1], out var g) ? g.ToString("D") : null;
    }

    internal static bool IsFennenorHost(string? host) =>
        Roads.FennenorBaked.OwnHosts.Any(h => host.Equals(h, StringComparison.OrdinalIgnoreCase));
}
