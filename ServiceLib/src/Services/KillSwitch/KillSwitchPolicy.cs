/*
 * Pure kill-switch decisions with no state: how to reconcile leftover filters, whether to offer
 * recovery or to engage at all, how to classify an exit, and how to turn a KillSwitchPlan into
 * ordered filter specs. Server addresses pass through two filters. BuildServerPermitSet keeps only
 * strict IP literals, in canonical form. BuildAllowList then keeps those whose family matches each
 * layer. DiffServerAllow compares canonical forms so that differently written equal addresses do
 * not count as changes.
 */
using System.Net;
using System.Net.Sockets;

namespace ServiceLib.Services.KillSwitch;

public static class KillSwitchPolicy
{
    public static Reconcile DecideReconcile(bool ksEnabled, bool connectedIntent, bool filtersPresent)
    {
        if (!filtersPresent)
        {
            // With no filters present there is nothing to keep or remove, whatever the two flags
            // say.
            return Reconcile.Noop;
        }

        // Filters survive only when both flags hold; for example (true, false, true) gives
        // RemoveAll.
        return ksEnabled && connectedIntent ? Reconcile.KeepAndRecover : Reconcile.RemoveAll;
    }

    /// <summary>当观察到在位（本次宣称或上次意图标记）且当前并不携带保护时给出救援提示。</summary>
    public static bool ShouldOfferUnstrand(bool markerArmed, bool engagedHere, bool carrying)
    {
        // For example, a marker armed by an earlier run with no protection carried now gives true;
        // carrying protection always gives false.
        return (markerArmed || engagedHere) && !carrying;
    }

    /// <summary>把当前已入墙的服务器地址规范化后求两侧差集：(Add, Remove)。Add＝目标里有而墙上没有的（优先放行），
    /// Remove＝墙上有而目标已无的（随后移除）。两端都规范化后再比，确保去重正确。</summary>
    public static (IReadOnlyList<string> Add, IReadOnlyList<string> Remove) DiffServerAllow(
        IReadOnlySet<string> current,
        IReadOnlySet<string> desired)
    {
        // Unparsable entries stay as their trimmed text, so they are compared verbatim rather than
        // dropped.
        var cur = Canonicalize(current);
        var des = Canonicalize(desired);

        // 顺序使用 Ordinal：既满足 CA1310 要求的不变比较，也让添加/移除顺序确定（便于测试与日志阅读）。
        var add = des.Where(ip => !cur.Contains(ip)).OrderBy(ip => ip, StringComparer.Ordinal).ToList();
        // For example, current {a, b} and desired {b, c} give Add [c] and Remove [a].
        var remove = cur.Where(ip => !des.Contains(ip)).OrderBy(ip => ip, StringComparer.Ordinal).ToList();
        return (add, remove);
    }

    /// <summary>从 KillSwitchPlan 构建过滤器规约序列（纯函数）。
    /// 权重：Loopback(15) &gt; Tun(14)* &gt; Server(13) &gt; Lan(12)* &gt; Dhcp(11) &gt; BlockAll(0)。
    /// 仅含与 layer 地址族匹配的服务器地址，非法地址跳过。</summary>
    public static IReadOnlyList<FilterSpec> BuildAllowList(KillSwitchPlan plan, ulong? tunLuid)
    {
        var filters = new List<FilterSpec>();
        AppendLayer(filters, plan, tunLuid, KsLayer.Ipv4);
        // With SealIpv6 off, no IPv6 filter of any kind is produced, including no IPv6 BlockAll.
        if (plan.SealIpv6)
        {
            AppendLayer(filters, plan, tunLuid, KsLayer.Ipv6);
        }
        return filters;
    }

    private static void AppendLayer(List<FilterSpec> filters, KillSwitchPlan plan, ulong? tunLuid, KsLayer layer)
    {
        // Specs are added in descending weight, and every permit outranks the weight-0 BlockAll
        // that closes each layer.
        filters.Add(new FilterSpec(KsFilterKind.Loopback, layer, KsAction.Permit, 15));
        // A Tun permit exists only once an adapter LUID is known; without it, tunnel traffic has
        // only the server, LAN and DHCP doors.
        if (tunLuid.HasValue)
        {
            filters.Add(new FilterSpec(KsFilterKind.Tun, layer, KsAction.Permit, 14, null, tunLuid));
        }
        foreach (var ip in ServerIpsForLayer(plan.ServerIps, layer))
        {
            filters.Add(new FilterSpec(KsFilterKind.Server, layer, KsAction.Permit, 13, ip));
        }
        if (plan.AllowLan)
        {
            filters.Add(new FilterSpec(KsFilterKind.Lan, layer, KsAction.Permit, 12));
        }
        filters.Add(new FilterSpec(KsFilterKind.Dhcp, layer, KsAction.Permit, 11));
        filters.Add(new FilterSpec(KsFilterKind.BlockAll, layer, KsAction.Block, 0));
    }

    /// <summary>挑出与 layer 地址族一致的服务器 IP，规范化并去重。非法/错族直接跳过（不抛）。</summary>
    private static IEnumerable<string> ServerIpsForLayer(IReadOnlySet<string> serverIps, KsLayer layer)
    {
        // Every layer other than Ipv6 is treated as IPv4.
        var wantFamily = layer == KsLayer.Ipv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var raw in serverIps)
        {
            // A null entry becomes a null string after Trim, fails TryParse and is skipped.
            if (!IPAddress.TryParse(raw?.Trim(), out var ip) || ip.AddressFamily != wantFamily)
            {
                continue;
            }
            var canonical = ip.ToString(); // 规范化，让同一地址的不同写法不会重复；保持产出顺序
            if (seen.Add(canonical))
            {
                yield return canonical;
            }
        }
    }

    /// <summary>把边缘服务器地址与当前节点地址归拢成服务器放行集合：只保留 IP 字面量（规范化、去重），
    /// 域名丢弃，这里不做 DNS。nodeAddress 是当前节点的地址（可能是域名或 IP 字面量）。</summary>
    public static IReadOnlySet<string> BuildServerPermitSet(IEnumerable<string> edgeServerIps, string nodeAddress)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        if (edgeServerIps is not null)
        {
            foreach (var raw in edgeServerIps)
            {
                AddIfIpLiteral(set, raw);
            }
        }

        // The node address goes in last; a duplicate of an edge address collapses, because both
        // are in canonical form.
        AddIfIpLiteral(set, nodeAddress);
        return set;
    }

    private static void AddIfIpLiteral(HashSet<string> set, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        if (TryCanonicalizeIpLiteral(StripHostCidrSuffix(value.Trim())) is { } canonical)
        {
            set.Add(canonical);
        }
    }

    /// <summary>只接受 IP 字面量（可带方括号的 IPv6）；域名/垃圾值返回 null。</summary>
    private static string? TryCanonicalizeIpLiteral(string host)
    {
        // Null arrives here when StripHostCidrSuffix rejected the prefix.
        if (host is null)
        {
            return null;
        }

        var stripped = StripIpv6Brackets(host.Trim());
        if (!IsIpv4Literal(stripped) && !IsIpv6Literal(stripped))
        {
            return null;
        }

        if (!IPAddress.TryParse(stripped, out var ip))
        {
            return null;
        }

        // 扩展 IPv4 / 带作用域的 IPv6 这类 .NET 能解析、却不是规范字面量的输入一律丢弃
        if (!string.Equals(ip.ToString(), stripped, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // An accepted IPv4-mapped IPv6 literal is stored in its IPv4 form, so it merges with the
        // plain IPv4 entry.
        return (ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip).ToString();
    }

    /// <summary>把 [..] 剥成裸 IPv6；非包裹的输入原样返回。括号不配对（"[" 或 "[::1"）保持原样，留给后续判断丢弃。</summary>
    private static string StripIpv6Brackets(string value)
    {
        // "[]" becomes an empty string, which the literal checks then reject.
        return value.Length > 1 && value[0] == '[' && value[value.Length - 1] == ']'
            ? value[1..^1]
            : value;
    }

    private static string? StripHostCidrSuffix(string value)
    {
        // Only the first slash splits the value; "::1/128" yields "::1".
        var slash = value.IndexOf('/');
        if (slash < 0)
        {
            return value;
        }

        var address = value[..slash];
        var prefix = value[(slash + 1)..];
        return (IsIpv4Literal(address) && prefix == "32") || (IsIpv6Literal(address) && prefix == "128")
            ? address
            : null;
    }

    private static bool IsIpv4Literal(string? host)
    {
        if (string.IsNullOrEmpty(host))
        {
            return false;
        }

        // 要求解析为 IPv4 且正好四段（三个点），拒绝 "10.1" 这类缩写写法。
        var trimmed = host.Trim();
        // "10.1" parses as IPv4 but has one dot, so it is rejected.
        return IPAddress.TryParse(trimmed, out var ip)
            && ip.AddressFamily == AddressFamily.InterNetwork
            && trimmed.Count(c => c == '.') == 3;
    }

    private static bool IsIpv6Literal(string? host)
    {
        // 只要求能解析为 IPv6；是否规范由 TryCanonicalizeIpLiteral 再比对。
        return IPAddress.TryParse(host, out var ip) && ip.AddressFamily == AddressFamily.InterNetworkV6;
    }

    /// <summary>有任何服务器放行地址就 ArmWithDoors；集合为空则 Refuse。</summary>
    public static KsEngageDecision DecideEngage(IReadOnlySet<string> serverPermitSet)
    {
        // Engaging with an empty set would block every server, so an empty set is refused.
        return serverPermitSet.Count > 0 ? KsEngageDecision.ArmWithDoors : KsEngageDecision.Refuse;
    }

    /// <summary>纯分类：本次停止的原因 ⇒ 主动 / 非主动。
    /// 列出的主动信号 ⇒ Deliberate；其余一切（含未知原因） ⇒ Unexpected。</summary>
    public static ExitKind ClassifyExit(ExitSignal signal)
    {
        // CoreExited, and any value outside the declared members, map to Unexpected.
        return signal switch
        {
            ExitSignal.DisconnectTurbine or
            ExitSignal.DisconnectAsync or
            ExitSignal.AppExitRequested or
            ExitSignal.OsShutdownRequested or
            ExitSignal.KillSwitchToggledOff => ExitKind.Deliberate,

            // every other value
            _ => ExitKind.Unexpected
        };
    }

    /// <summary>规范化一组 IP 字符串：trim、去重。已是标准写法的保持不变；解析失败的保留 trim 后的原串。</summary>
    private static HashSet<string> Canonicalize(IReadOnlySet<string> ips)
    {
        // CA1310 要求字符串比较指定 StringComparer；规范化后的 IP 本身就是 Ordinal 不变比较。
        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (var raw in ips)
        {
            // Null and blank entries are skipped; unlike ServerIpsForLayer, unparsable text is
            // kept after trimming.
            if (raw is null)
            {
                continue;
            }
            var trimmed = raw.Trim();
            if (trimmed.Length == 0)
            {
                continue;
            }
            set.Add(IPAddress.TryParse(trimmed, out var ip) ? ip.ToString() : trimmed);
        }
        return set;
    }
}
