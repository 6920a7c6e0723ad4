/*
 * Builds the ordered list of routes for update downloads: a loopback SOCKS5 tunnel first when one
 * answers, then a direct connection. ResolveAsync reads the configured SOCKS port and loopback
 * credential, probes the port with a TCP connect bounded by two seconds, and hands the port to
 * Build only if the connect succeeds.
 */
using System.Net;
using System.Net.Sockets;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Manager;

namespace ServiceLib.Fennenor;

public sealed record FennenorUpdateRoute(string Name, WebProxy? Proxy);

public static class FennenorUpdateRoutes
{
    private const string Tag = nameof(FennenorUpdateRoutes);

    public const string TunnelName = "tunnel";
    public const string DirectName = "direct";

    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(2);

    public static IReadOnlyList<FennenorUpdateRoute> Build(int? listeningSocksPort, LoopbackSocksCredential? pair)
    {
        var direct = new FennenorUpdateRoute(DirectName, null);
        // Null, zero, negative or out-of-range ports skip the tunnel; for example 0 or 70000
        // return only the direct route.
        if (listeningSocksPort is not (> 0 and <= 65535))
        {
            return [direct];
        }

        var proxy = new WebProxy($"socks5://127.0.0.1:{listeningSocksPort.Value}");
        if (pair != null)
        {
            proxy.Credentials = new NetworkCredential(pair.User, pair.Pass);
        }

        // The tunnel comes first, so a caller that tries routes in order attempts the proxy before
        // direct.
        return [new FennenorUpdateRoute(TunnelName, proxy), direct];
    }

    public static async Task<IReadOnlyList<FennenorUpdateRoute>> ResolveAsync(CancellationToken ct = default)
    {
        var port = AppManager.Instance.GetLocalPort(EInboundProtocol.socks);
        var pair = AppManager.Instance.LoopbackSocksCredential;
        var listening = await IsListeningAsync(port, ct) ? port : (int?) null;
        return Build(listening, pair);
    }

    private static async Task<bool> IsListeningAsync(int port, CancellationToken ct)
    {
        try
        {
            using var probe = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // The linked source ends the connect on caller cancellation or after ProbeTimeout,
            // whichever comes first.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(ProbeTimeout);
            await probe.ConnectAsync(IPAddress.Parse("127.0.0.1"), port, cts.Token);
            return true;
        }
        catch (Exception ex)
        {
            // Timeout and caller cancellation also land here, so the probe reports false instead
            // of throwing.
            Logging.SaveLog($"{Tag}: local SOCKS :{port} not answering ({ex.GetType().Name}) — direct only");
            return false;
        }
    }
}
