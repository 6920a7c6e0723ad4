/*
 * Builds the HttpClient for each kind of app traffic in one of two shapes. When a
 * FennenorRoadRuntime is supplied, requests go through FennenorRoadHandler over the runtime's
 * layer, wrapped in FennenorDeadlineHandler, and Product sets the API base address and product
 * user agent. Without routes, the clients use stock handlers and the fixed legacy timeouts, and
 * some of them skip Product. The API client also places FennenorAuthHandler between the deadline
 * handler and the transport. RoadHandler and RoadInvoker build the low-level handler and invoker
 * from callbacks the caller supplies.
 */
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using ServiceLib.Common;
using ServiceLib.Helper;
using ServiceLib.Manager;
using ServiceLib.Services;

namespace ServiceLib.Fennenor.Roads;

/// <summary>Builds the HTTP handlers and clients the app uses.</summary>
public static class FennenorRoadClient
{
    /// <summary>
    /// Fallback timeouts for clients built without routes; routed clients switch off
    /// HttpClient.Timeout and use FennenorDeadlineHandler instead.
    /// </summary>
    public static readonly TimeSpan LegacyApiTimeout = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan LegacySubTimeout = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan LegacyReportTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Proxy, redirects, cookies and decompression are all turned off, so requests go out as built
    /// and responses come back as sent. Every certificate decision goes to validate.
    /// </summary>
    internal static SocketsHttpHandler RoadHandler(TimeSpan connectTimeout, bool reuseConnections,
        RemoteCertificateValidationCallback validate,
        Func<SocketsHttpConnectionContext, CancellationToken, ValueTask<Stream>>? connect,
        Func<SocketsHttpPlaintextStreamFilterContext, CancellationToken, ValueTask<Stream>>? plaintextFilter = null)
    {
        var handler = new SocketsHttpHandler
        {
            UseProxy = false,
            AllowAutoRedirect = false,
            UseCookies = false,
            AutomaticDecompression = DecompressionMethods.None,
            ConnectTimeout = connectTimeout,
            SslOptions = new SslClientAuthenticationOptions { RemoteCertificateValidationCallback = validate },
        };
        if (!reuseConnections)
        {
            // A zero pooled lifetime stops a connection from being reused once its request ends,
            // so each request opens a new connection.
            handler.PooledConnectionLifetime = TimeSpan.Zero;
        }

        // Each hook replaces the default only when one is given. Otherwise the handler connects
        // normally to the request's host.
        if (connect is not null)
        {
            handler.ConnectCallback = connect;
        }

        if (plaintextFilter is not null)
        {
            handler.PlaintextStreamFilter = plaintextFilter;
        }

        return handler;
    }

    internal static HttpMessageInvoker RoadInvoker(HttpMessageHandler handler)
    {
        return new HttpMessageInvoker(handler);
    }

    /// <summary>
    /// Client for the API. Requests are authenticated through the token store, with re-authentication
    /// on demand.
    /// </summary>
    public static HttpClient Api(FennenorRoadRuntime? roads,
        Account.FennenorTokenStore tokenStore,
        Func<CancellationToken, Task<string?>> reAuth)
    {
        // The auth handler sits inside the deadline handler, so anything it does, including
        // calling reAuth, runs within the deadline handler's send. Without routes, the transport
        // is a plain HttpClientHandler.
        var auth = new Account.FennenorAuthHandler(tokenStore, reAuth)
        {
            InnerHandler = roads is null ? new HttpClientHandler() : new FennenorRoadHandler(roads.Layer),
        };
        if (roads != null)
        {
            return Product(new HttpClient(new FennenorDeadlineHandler
            {
                InnerHandler = auth,
            })
            {
                Timeout = Timeout.InfiniteTimeSpan,
            });
        }

        // The legacy API client still gets the base address and product user agent, but only the
        // 15-second HttpClient timeout bounds it.
        return Product(new HttpClient(auth)
        {
            Timeout = LegacyApiTimeout,
        });
    }

    /// <summary>Client for the remaining non-API download paths.</summary>
    public static HttpClient Personal(FennenorRoadRuntime? roads, IWebProxy? legacyProxy = null)
    {
        if (roads != null)
        {
            return Product(new HttpClient(new FennenorDeadlineHandler
            {
                InnerHandler = new FennenorRoadHandler(roads.Layer),
            })
            {
                Timeout = Timeout.InfiniteTimeSpan,
            });
        }

        // The legacy client skips Product, so it has no base address and callers must pass
        // absolute URLs. It sends through legacyProxy only when one is given.
        var legacy = new HttpClient(new SocketsHttpHandler
        {
            Proxy = legacyProxy,
            UseProxy = legacyProxy is not null,
        })
        {
            Timeout = LegacySubTimeout,
        };
        return LegacySub(legacy);
    }

    private static HttpClient LegacySub(HttpClient client)
    {
        // TryParseAdd leaves the header unset when the value fails to parse, instead of throwing.
        client.DefaultRequestHeaders.UserAgent.TryParseAdd(DefaultSubBodyFetcher.SubUserAgent);
        return client;
    }

    public static async Task<IWebProxy?> LegacyLocalProxyAsync(bool blProxy)
    {
        if (!blProxy) return null;
        // The socket only probes whether the local SOCKS port accepts a TCP connection and is
        // disposed at once. A refused or failed connect yields null, so callers go direct.
        var port = AppManager.Instance.GetLocalPort(Enums.EInboundProtocol.socks);
        try
        {
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            await socket.ConnectAsync(new IPEndPoint(IPAddress.Parse(Global.Loopback), port)).ConfigureAwait(false);
        }
        catch (Exception)
        {
            return null;
        }

        return new WebProxy($"socks5://{Global.Loopback}:{port}");
    }

    public static Task<string?> LegacySubSecondTryAsync(IWebProxy? legacyProxy, string url)
    {
        // The checked cast turns 15 seconds into 15 and throws OverflowException only if the value
        // exceeds int range.
        return DownloaderHelper.Instance.DownloadStringAsync(legacyProxy, url, DefaultSubBodyFetcher.SubUserAgent, checked((int)LegacySubTimeout.TotalSeconds));
    }

    public static HttpClient PersonalAttachment(FennenorRoadRuntime? roads, Account.FennenorTokenStore tokenStore, Func<CancellationToken, Task<string?>> reAuth)
    {
        // This client is the same as the API client, with the same auth and route wiring.
        return Api(roads, tokenStore, reAuth);
    }

    /// <summary>Crash-log forwarder. Without routes it uses a short timeout of its own.</summary>
    public static HttpClient Report(FennenorRoadRuntime? roads)
    {
        if (roads != null)
        {
            return Product(new HttpClient(new FennenorDeadlineHandler
            {
                InnerHandler = new FennenorRoadHandler(roads.Layer),
            })
            {
                Timeout = Timeout.InfiniteTimeSpan,
            });
        }

        // Without routes there is no base address, so relative paths cannot be used with this
        // client.
        return new HttpClient(new HttpClientHandler())
        {
            Timeout = LegacyReportTimeout,
        };
    }

    internal static async Task SendTrustReportAsync(FennenorRoadRuntime? roads, string line)
    {
        // Trust reports are sent only over routes. Because of this, the relative crash-report path
        // below always resolves against the base address set by Product.
        if (roads == null)
        {
            return;
        }

        try
        {
            using var client = Report(roads);
            using var content = new StringContent(line, Encoding.UTF8, "application/json");
            // The response is disposed without being read. Any exception is logged here and never
            // reaches the caller.
            using var _ = await client.PostAsync("/api/web/crash-report", content).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Fennenor trust report", ex);
        }
    }

    /// <summary>
    /// Streams the response body of the request into the destination without buffering it, up to maxBytes.
    /// </summary>
    public static void StreamBodyTo(HttpRequestMessage request, Stream destination, long maxBytes)
    {
        // This only attaches the sink to the request's options under BodySinkOption. Nothing is
        // written to destination until the request is sent.
        request.Options.Set(FennenorRoadLayer.BodySinkOption, new FennenorRoadBodySink(destination, maxBytes));
    }

    /// <summary>Unauthenticated client for the in-app updater.</summary>
    public static HttpClient UpdateRoute(IWebProxy? proxy)
    {
        // There is no Product and no timeout set here, so the stock HttpClient timeout applies and
        // callers must pass absolute URLs.
        var client = new HttpClient(new SocketsHttpHandler
        {
            Proxy = proxy,
            UseProxy = proxy is not null,
        });
        client.DefaultRequestHeaders.UserAgent.TryParseAdd("Fennenor VPN");
        return client;
    }

    public static Task UpdateRouteDownloadAsync(IWebProxy? proxy, string url, string dest, IProgress<double>? progress, int blockTimeoutSeconds)
    {
        return DownloaderHelper.Instance.DownloadFileAsync(proxy, url, dest, progress, blockTimeoutSeconds);
    }

    private static HttpClient Product(HttpClient client)
    {
        // Unlike TryParseAdd, ParseAdd throws if the baked user-agent string fails to parse.
        client.BaseAddress = new Uri(Global.FennenorApiBase);
        client.DefaultRequestHeaders.UserAgent.ParseAdd(FennenorBaked.ProductUserAgent);
        return client;
    }
}
