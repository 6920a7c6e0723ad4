namespace ServiceLib.Services.KillSwitch;

public enum KsAction
{
    Permit,
    Block,
}

public enum KsFilterKind
{
    Loopback,
    Tun,
    Server,
    Lan,
    Dhcp,
    BlockAll,
}

public enum KsLayer
{
    Ipv4,
    Ipv6,
}

public enum Reconcile
{
    Noop,         // 没有保护：直接退出
    KeepAndRecover, // 保持阻断 + 尝试恢复连接
    RemoveAll,    // 立即移除保护
}

/// <summary>本次连接停止原因的分类：主动 / 非主动。</summary>
public enum ExitKind
{
    Deliberate,
    Unexpected,
}

/// <summary>
/// BuildAllowList sets RemoteIp only on Server filters and TunLuid only on Tun filters.
/// </summary>
public sealed record FilterSpec(
    KsFilterKind Kind,
    KsLayer Layer,
    KsAction Action,
    byte Weight,
    string? RemoteIp = null,   // Server 过滤器用（IP 字面量）
    ulong? TunLuid = null,     // Tun 过滤器用（当前 TUN 适配器 LUID）
    bool ClearActionRight = false);

/// <summary>
/// ServerIps may hold entries of either family or invalid ones; each layer keeps only valid
/// addresses of its own family.
/// </summary>
public sealed record KillSwitchPlan(
    IReadOnlySet<string> ServerIps,
    bool AllowLan,
    bool SealIpv6);

/// <summary>Whether a connect may arm the kill switch: only with at least one server permit.</summary>
public enum KsEngageDecision
{
    ArmWithDoors,
    Refuse,
}

/// <summary>What stopped the connection; ClassifyExit names the deliberate ones.</summary>
public enum ExitSignal
{
    DisconnectTurbine,
    DisconnectAsync,
    AppExitRequested,
    OsShutdownRequested,
    KillSwitchToggledOff,
    CoreExited,
}
