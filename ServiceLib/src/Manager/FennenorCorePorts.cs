/*
 * Picks and tracks the local port for a loopback SOCKS inbound, and rewrites core JSON configs to
 * match. Choose tries the configured port and its upward neighbours before falling back to an
 * OS-assigned port. MoveOff and Restore replace that pick, and all three write _session, which
 * Socks and Session read. The static JSON helpers find loopback SOCKS inbounds through
 * IsLoopbackSocks and PortOf, then move one inbound, add password auth, or report a port.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Models.CoreConfigs;
using ServiceLib.Models.Entities;

namespace ServiceLib.Manager;

public sealed class FennenorCorePorts
{
    /// <summary>
    /// Spacing between candidate ports, e.g. configured 10808 gives 10808, 10818, 10828, 10838,
    /// 10848.
    /// </summary>
    public const int NeighbourStep = 10;

    public const int NeighbourTries = 4;
    /// <summary>
    /// How many OS-assigned ports Ephemeral asks for before it stops requiring that one passes
    /// Bindable.
    /// </summary>
    private const int EphemeralTries = 8;

    /// <summary>
    /// The internal setter lets code in this assembly swap in an instance built with other probes.
    /// </summary>
    public static FennenorCorePorts Current { get; internal set; } = new();

    /// <summary>
    /// _free says whether a port is usable and _any supplies a fallback port; the constructor fills
    /// in real socket probes when none are given.
    /// </summary>
    private readonly Func<int, bool> _free;
    private readonly Func<int> _any;

    /// <summary>
    /// Holds the last picked port, with 0 meaning none; it is volatile because it is read and
    /// written without a lock.
    /// </summary>
    private volatile int _session;

    public FennenorCorePorts(Func<int, bool>? free = null, Func<int>? any = null)
    {
        _free = free ?? Bindable;
        _any = any ?? Ephemeral;
    }

    public int? Session => _session <= 0 ? null : _session;

    public int Socks(int configured) => _session > 0 ? _session : configured;

    /// <summary>
    /// A port equal to own is accepted without probing, since a port this caller already holds
    /// would fail a bind test. An invalid configured port yields no candidates, so the result comes
    /// straight from _any.
    /// </summary>
    public int Choose(int configured, int? own = null)
    {
        foreach (var port in Candidates(configured))
        {
            if (port == own || _free(port))
            {
                _session = port;
                return port;
            }
        }

        return _session = _any();
    }

    /// <summary>
    /// Makes only one redraw, so a second draw is returned even if it still equals taken.
    /// </summary>
    public int MoveOff(int taken)
    {
        var next = _any();
        if (next == taken)
        {
            next = _any();
        }

        _session = next;
        return next;
    }

    /// <summary>
    /// Null or out-of-range input clears the session, after which Session is null and Socks returns
    /// the configured port.
    /// </summary>
    public void Restore(int? previous) => _session = previous is > 0 and <= 65535 ? previous.Value : 0;

    /// <summary>
    /// Neighbours above 65535 are skipped, e.g. 65530 yields only 65530.
    /// </summary>
    public static IEnumerable<int> Candidates(int configured)
    {
        if (!Valid(configured))
        {
            yield break;
        }

        yield return configured;
        for (var index = 1; index <= NeighbourTries; index++)
        {
            var candidate = configured + (index * NeighbourStep);
            if (Valid(candidate))
            {
                yield return candidate;
            }
        }
    }

    /// <summary>
    /// Matches common listen-error phrases regardless of case. "bind:" must match case exactly and
    /// counts only when "listen" also appears.
    /// </summary>
    public static bool IsBindFailure(string? output) => output != null && (output.Contains("failed to listen", StringComparison.OrdinalIgnoreCase)
        || output.Contains("address already in use", StringComparison.OrdinalIgnoreCase)
        || output.Contains("Only one usage of each socket address", StringComparison.OrdinalIgnoreCase)
        || (output.Contains("bind:", StringComparison.Ordinal) && output.Contains("listen", StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Returns null whenever nothing changes: malformed JSON, no inbounds array, no matching
    /// inbound, or the inbound already on the target port. Only the first match is edited.
    /// </summary>
    public static string? RetargetLoopbackSocks(string json, int? from, int to)
    {
        try
        {
            var root = JsonNode.Parse(json);
            if (root?["inbounds"] is not JsonArray inbounds)
            {
                return null;
            }

            var inbound = inbounds.OfType<JsonObject>()
                .Where(IsLoopbackSocks)
                .FirstOrDefault(i => from == null || PortOf(i) == from);
            if (inbound == null || PortOf(inbound) == to)
            {
                return null;
            }

            // Writes a number even when the old port was a numeric string.
            inbound["port"] = to;
            return root.ToJsonString();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Puts the session's user and password on every loopback SOCKS inbound, so only this
    /// program's requests pass it. Returns null when the JSON is malformed or has no such inbound.
    /// </summary>
    public static string? GuardLoopbackSocks(string json, LoopbackSocksCredential credential)
    {
        try
        {
            var root = JsonNode.Parse(json);
            var socks = (root?["inbounds"] as JsonArray)?.OfType<JsonObject>().Where(IsLoopbackSocks).ToList();
            if (socks is not { Count: > 0 })
            {
                return null;
            }

            foreach (var inbound in socks)
            {
                if (inbound["settings"] is not JsonObject settings)
                {
                    // A settings value that is not an object is replaced too.
                    inbound["settings"] = settings = new JsonObject();
                }

                settings["auth"] = "password";
                // Overwrites any existing accounts with this single account.
                settings["accounts"] = new JsonArray(new JsonObject { ["user"] = credential.User, ["pass"] = credential.Pass });
            }

            return root!.ToJsonString();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// When preferred is given and no inbound has that port, this returns null rather than falling
    /// back to another inbound.
    /// </summary>
    public static int? LoopbackSocksPort(string json, int? preferred)
    {
        try
        {
            var inbounds = JsonNode.Parse(json)?["inbounds"] as JsonArray;
            var inbound = inbounds?.OfType<JsonObject>()
                .Where(IsLoopbackSocks)
                .FirstOrDefault(i => preferred == null || PortOf(i) == preferred);
            return inbound == null ? null : PortOf(inbound);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The node is deep-copied so the original context keeps its port. If the copy fails, or the
    /// node is not a loopback SOCKS node, the original context comes back unchanged.
    /// </summary>
    public static CoreConfigContext? RetargetPreSocks(CoreConfigContext? pre, int to)
    {
        if (pre?.Node is not { ConfigType: EConfigType.SOCKS } node || node.Address != Global.Loopback || node.Port == to)
        {
            return pre;
        }

        var clone = JsonUtils.DeepCopy(node);
        if (clone == null)
        {
            return pre;
        }

        clone.Port = to;
        return pre with { Node = clone };
    }

    /// <summary>
    /// A port counts as free only if both the loopback and the any-address binds succeed.
    /// </summary>
    public static bool Bindable(int port) => Valid(port) && BindsOn(IPAddress.Loopback, port) && BindsOn(IPAddress.Any, port);

    /// <summary>
    /// Binding to port 0 makes the OS assign a port, which is released and re-probed. After all
    /// tries fail, the last assigned port is returned anyway.
    /// </summary>
    public static int Ephemeral()
    {
        var port = 0;
        for (var attempt = 0; attempt < EphemeralTries; attempt++)
        {
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            port = ((IPEndPoint)socket.LocalEndPoint!).Port;
            socket.Close();
            if (Bindable(port))
            {
                return port;
            }
        }

        return port;
    }

    private static bool BindsOn(IPAddress address, int port)
    {
        try
        {
            using var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            // Off Windows, ReuseAddress lets a port in TIME_WAIT pass. On Windows that option
            // would allow sharing a port in active use, so it is left off there.
            if (!OperatingSystem.IsWindows())
            {
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            }

            socket.Bind(new IPEndPoint(address, port));
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    private static bool Valid(int port) => port is > 0 and <= 65535;

    private static bool IsLoopbackSocks(JsonObject inbound)
    {
        if (!string.Equals(inbound["protocol"]?.ToString(), Global.InboundSocks, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var listen = inbound["listen"]?.ToString();
        // A missing or empty listen counts as loopback, and the address names are compared
        // case-sensitively.
        return string.IsNullOrEmpty(listen) || listen is Global.Loopback or "localhost" or "::1";
    }

    /// <summary>
    /// Accepts a JSON number or a numeric string, e.g. "10808" gives 10808; any other shape gives
    /// null.
    /// </summary>
    private static int? PortOf(JsonObject inbound)
    {
        if (inbound["port"] is not JsonValue value)
        {
            return null;
        }

        if (value.TryGetValue(out int number))
        {
            return number;
        }

        return value.TryGetValue(out string? text) && int.TryParse(text, out number) ? number : null;
    }
}
