/*
 * Fetches text or files over a fresh HttpClient that NewClient builds for each call, going through
 * the given proxy or, with none, connecting directly. DownloadStringAsync logs any failure and
 * returns null, while DownloadFileAsync lets failures throw to its caller. Deadlines come only
 * from cancellation tokens, because the clients never time out by themselves.
 */
using System.Net;
using System.Net.Http;

namespace ServiceLib.Helper;

/// <summary>Plain downloads outside the roads: a string, or a file with progress.</summary>
public sealed class DownloaderHelper
{
    public static DownloaderHelper Instance { get; } = new();

    /// <summary>The body as text, or null on any failure or after the timeout.</summary>
    public async Task<string?> DownloadStringAsync(IWebProxy? proxy, string url, string? userAgent, int timeoutSeconds)
    {
        try
        {
            using var client = NewClient(proxy, userAgent);
            // This deadline covers the whole fetch, since the client's own timeout is infinite.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
            return await client.GetStringAsync(url, cts.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("DownloaderHelper", ex);
            return null;
        }
    }

    /// <summary>
    /// Downloads into <paramref name="dest"/>, reporting progress 0-100; throws when a block takes
    /// longer than <paramref name="blockTimeoutSeconds"/> or the answer is not a success.
    /// </summary>
    public async Task DownloadFileAsync(IWebProxy? proxy, string url, string dest, IProgress<double>? progress, int blockTimeoutSeconds)
    {
        using var client = NewClient(proxy, null);
        // One token guards the headers, the stream open and every block; its countdown restarts at
        // each loop pass.
        using var block = new CancellationTokenSource(TimeSpan.FromSeconds(blockTimeoutSeconds));
        using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, block.Token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // The total is -1 when no length is sent, so only the final 100 is reported; with a length
        // of 163840, 40960 bytes written reports 25.
        var total = response.Content.Headers.ContentLength ?? -1;
        await using var source = await response.Content.ReadAsStreamAsync(block.Token).ConfigureAwait(false);
        await using var file = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None);
        var buffer = new byte[81920];
        long written = 0;
        int read;
        while (true)
        {
            // Restarting the countdown per block bounds a stalled read without cutting a long but
            // steady download.
            block.CancelAfter(TimeSpan.FromSeconds(blockTimeoutSeconds));
            if ((read = await source.ReadAsync(buffer, block.Token).ConfigureAwait(false)) <= 0) break;
            await file.WriteAsync(buffer.AsMemory(0, read), block.Token).ConfigureAwait(false);
            written += read;
            if (total > 0) progress?.Report(written * 100.0 / total);
        }
        progress?.Report(100);
    }

    private static HttpClient NewClient(IWebProxy? proxy, string? userAgent)
    {
        // UseProxy false with no proxy keeps the system proxy out as well.
        var client = new HttpClient(new SocketsHttpHandler { Proxy = proxy, UseProxy = proxy is not null }) { Timeout = Timeout.InfiniteTimeSpan };
        if (!string.IsNullOrEmpty(userAgent)) client.DefaultRequestHeaders.UserAgent.TryParseAdd(userAgent);
        return client;
    }
}
