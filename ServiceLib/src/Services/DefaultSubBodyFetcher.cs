/*
 * Downloads subscription text over HTTP, optionally through a local proxy, and retries directly
 * when the proxied attempt yields nothing. FetchAsync returns only the body, while
 * FetchWithUserinfoAsync also captures the Subscription-Userinfo header and falls back to
 * FetchAsync, without that header, when it gets no body. Both convert the URL to punycode first,
 * and credentials embedded in the URL are sent as Basic authorization. Exceptions in the request
 * paths are logged and become null results.
 */
using System.Net;
using System.Net.Http.Headers;
using ServiceLib.Fennenor.Roads;

namespace ServiceLib.Services;

public sealed class DefaultSubBodyFetcher : ISubBodyFetcher
{
    private const string Tag = "DownloadService";

    internal const string FennenorSubUserinfoHeaderName = "Subscription-Userinfo";

    public static string SubUserAgent => Utils.GetVersion(false) + FennenorBaked.UaSuffix;

    public async Task<string?> FetchAsync(string url, bool blProxy = false)
    {
        if (url.IsNullOrEmpty())
        {
            return null;
        }

        url = Utils.GetPunycode(url);

        var fetched = await TryBodyAsync(url, blProxy);
        // The direct retry runs only after a proxied attempt, since repeating a direct request
        // would change nothing.
        if (blProxy && fetched.IsNullOrEmpty())
        {
            fetched = await TryBodyAsync(url, false);
        }

        return fetched;
    }

    public async Task<FennenorSubFetch> FetchWithUserinfoAsync(string url, bool blProxy = false)
    {
        if (url.IsNullOrEmpty())
        {
            return new FennenorSubFetch(null, null);
        }

        var punyUrl = Utils.GetPunycode(url);
        var (body, userinfo) = await TryBodyWithHeaderAsync(punyUrl, blProxy);
        if (body.IsNullOrEmpty() && blProxy)
        {
            (body, userinfo) = await TryBodyWithHeaderAsync(punyUrl, false);
        }

        if (body.IsNullOrEmpty())
        {
            // The original URL is passed and FetchAsync converts it again; this path adds the
            // second-try request that the header-aware path lacks, but it cannot see headers, so
            // userinfo is cleared.
            body = await FetchAsync(url, blProxy);
            userinfo = null;
        }

        return new FennenorSubFetch(body, userinfo);
    }

    private static async Task<string?> TryBodyAsync(string url, bool blProxy)
    {
        // Both attempts below share this proxy; an empty body counts as failure and falls through
        // to the next attempt, ending in null.
        var proxy = await FennenorRoadClient.LegacyLocalProxyAsync(blProxy);

        try
        {
            using var client = FennenorRoadClient.Personal(null, proxy);
            ApplyUserInfo(client, url);
            var body = await client.GetStringAsync(url);
            if (body.IsNotEmpty())
            {
                return body;
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog(Tag, ex);
        }

        try
        {
            var second = await FennenorRoadClient.LegacySubSecondTryAsync(proxy, url);
            if (second.IsNotEmpty())
            {
                return second;
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog(Tag, ex);
        }

        return null;
    }

    private static async Task<(string? Body, string? Userinfo)> TryBodyWithHeaderAsync(string url, bool blProxy)
    {
        var proxy = await FennenorRoadClient.LegacyLocalProxyAsync(blProxy);

        try
        {
            using var client = FennenorRoadClient.Personal(null, proxy);
            ApplyUserInfo(client, url);
            using var cts = new CancellationTokenSource();
            cts.CancelAfter(FennenorRoadClient.LegacySubTimeout);
            // Reading only headers first lets the userinfo header be taken before the body, and
            // the same token bounds both reads with one timeout.
            using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            if (!response.IsSuccessStatusCode)
            {
                // Non-success yields a null body, which makes FetchWithUserinfoAsync try its
                // fallbacks.
                return (null, null);
            }

            var userinfo = HeaderOf(response, FennenorSubUserinfoHeaderName);
            var body = await response.Content.ReadAsStringAsync(cts.Token);
            return (body, userinfo);
        }
        catch (Exception ex)
        {
            Logging.SaveLog(Tag, ex);
            return (null, null);
        }
    }

    private static void ApplyUserInfo(HttpClient client, string url)
    {
        var uri = new Uri(url);
        if (uri.UserInfo.IsNotEmpty())
        {
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Utils.Base64Encode(uri.UserInfo, false));
        }
    }

    internal static string? HeaderOf(HttpResponseMessage response, string headerName)
    {
        // Response headers are checked before content headers, and only the first value is kept.
        if (response.Headers.TryGetValues(headerName, out var values))
        {
            return values.FirstOrDefault();
        }

        if (response.Content.Headers.TryGetValues(headerName, out var contentValues))
        {
            return contentValues.FirstOrDefault();
        }

        return null;
    }
}
