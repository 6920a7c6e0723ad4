/*
 * Requests a subscription URL and returns one named response header, reading only the headers and
 * optionally going through a local proxy; an empty URL, a non-success status or a thrown error
 * yields null.
 */
using System.Net.Http.Headers;
using ServiceLib.Fennenor.Roads;

namespace ServiceLib.Services;

public sealed class DefaultSubUserinfoFetcher : ISubUserinfoFetcher
{
    public async Task<string?> FetchHeaderAsync(string url, bool blProxy = false)
    {
        if (url.IsNullOrEmpty())
        {
            return null;
        }

        url = Utils.GetPunycode(url);

        try
        {
            var proxy = await FennenorRoadClient.LegacyLocalProxyAsync(blProxy);

            using var client = FennenorRoadClient.Personal(null, proxy);
            using var cts = new CancellationTokenSource();
            cts.CancelAfter(FennenorRoadClient.LegacySubTimeout);
            // Only headers are awaited and the body is never read, so the timeout bounds the
            // response start alone.
            using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            // A non-success status returns null without looking at the header.
            return response.IsSuccessStatusCode
                ? DefaultSubBodyFetcher.HeaderOf(response, DefaultSubBodyFetcher.FennenorSubUserinfoHeaderName)
                : null;
        }
        catch (Exception ex)
        {
            // Errors, including the cancellation thrown when the timeout fires, are logged and
            // returned as null, so callers get null instead of an exception.
            Logging.SaveLog("DownloadService", ex);
            return null;
        }
    }
}
