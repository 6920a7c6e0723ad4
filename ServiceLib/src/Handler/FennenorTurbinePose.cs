namespace ServiceLib.Handler;

/// <summary>
/// The connect turbine's pose. The views and the status bar name the link states; the companion
/// names the same states by what the figure does (idle, park at the socket, carry the plug), so
/// each of its names stands for one link state.
/// </summary>
public enum FennenorTurbinePose
{
    Disconnected = 0,
    Connecting = 1,
    Connected = 2,
    Partial = 3,
    Failed = 4,
    KillSwitchBlocking = 5,

    Idle = Disconnected,
    Park = Connecting,
    Carry = Partial,
    Error = Failed,
    ConnectError = KillSwitchBlocking,
}

/// <summary>What each pose shows on the home screen and in the shell's banner slot.</summary>
public static class FennenorTurbinePolicy
{
    public static bool RendersConnected(FennenorTurbinePose pose) =>
        pose is FennenorTurbinePose.Connected or FennenorTurbinePose.Partial;

    public static bool RendersPartial(FennenorTurbinePose pose) => pose == FennenorTurbinePose.Partial;

    public static bool RendersFailed(FennenorTurbinePose pose) => pose == FennenorTurbinePose.Failed;

    public static bool RendersKillSwitchBlocking(FennenorTurbinePose pose) => pose == FennenorTurbinePose.KillSwitchBlocking;
}
