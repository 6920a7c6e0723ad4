using System.Runtime.Versioning;
using ServiceLib.Common;

namespace ServiceLib.Services.KillSwitch;

/// <summary>
/// Un-strand for a kill switch that is still armed (marker present) after the in-process service
/// could not lift it. Escalates to an elevated host-disable hop via
/// <see cref="ServiceLib.Handler.ElevationTaskHandler.TryRunElevatedViaTask"/> with the
/// <c>--killswitch-disable</c> verb, falling back to
/// <see cref="ServiceLib.Handler.ElevationTaskHandler.RunElevatedKillSwitchDisable"/>.
/// No-op on non-Windows and when no marker is armed.
/// </summary>
public static class KillSwitchUnstrand
{
    /// <summary>
    /// Confirmation window for the elevated un-strand verb: the teardown may complete after the
    /// elevated hop returns, so the marker is polled until this deadline.
    /// </summary>
    private const int VerbConfirmTimeoutMs = 20_000;
    private const int VerbPollIntervalMs = 200;

    /// <summary>
    /// Static, so serialization covers every caller in the process, not just one instance.
    /// </summary>
    private static readonly SemaphoreSlim _liftGate = new(1, 1);

    /// <summary>
    /// Ensures no strand survives the disable paths. Tries the in-process lift first; if that does
    /// not lift the switch AND the marker remains armed, escalates.
    /// Returns true if the switch is lifted (disabled cleanly or marker confirmed gone), false if a
    /// strand may survive.
    /// Serialized so two clicks never run two elevated helpers concurrently.
    /// </summary>
    public static async Task<bool> EnsureLiftedAsync()
    {
        if (await KillSwitchService.Instance.DisengageAsync().ConfigureAwait(false))
        {
            return true;
        }

        // Without an armed marker there is no known strand, so a failed disengage still counts as
        // lifted.
        if (!Utils.IsWindows() || !KillSwitchMarker.IsArmed())
        {
            return true;
        }

        await _liftGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Another caller may have lifted it while this one waited.
            if (!KillSwitchMarker.IsArmed())
            {
                return true;
            }
            return await EscalateAsync().ConfigureAwait(false);
        }
        finally
        {
            _liftGate.Release();
        }
    }

    /// <summary>
    /// Runs the elevated disable verb and waits for the marker to clear; if that fails, runs the
    /// elevated kill-switch disable directly. Falls back to the marker's state as the verdict.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static async Task<bool> EscalateAsync()
    {
        var ok = await Task.Run(() => ServiceLib.Handler.ElevationTaskHandler.TryRunElevatedViaTask("--killswitch-disable")).ConfigureAwait(false);
        if (ok)
        {
            // A true result from the elevated hop only means it launched. Success is taken only
            // when the marker actually clears.
            ok = await AwaitCrumbClearedAsync().ConfigureAwait(false);
        }
        if (ok)
        {
            return true;
        }

        // Used when the elevated hop failed or the marker stayed armed until the deadline.
        if (await Task.Run(ServiceLib.Handler.ElevationTaskHandler.RunElevatedKillSwitchDisable).ConfigureAwait(false))
        {
            return true;
        }

        // The final verdict rests only on the marker. The in-process state is not consulted.
        return !KillSwitchMarker.IsArmed();
    }

    /// <summary>Polls the marker until it is disarmed or <see cref="VerbConfirmTimeoutMs"/> elapses.</summary>
    private static async Task<bool> AwaitCrumbClearedAsync()
    {
        var deadline = Environment.TickCount64 + VerbConfirmTimeoutMs;
        do
        {
            // Delays before the first check, so the earliest possible confirmation comes after 200
            // ms. About 100 polls fit in 20 s.
            await Task.Delay(VerbPollIntervalMs).ConfigureAwait(false);
            if (!KillSwitchMarker.IsArmed())
            {
                return true;
            }
        } while (Environment.TickCount64 < deadline);

        Logging.SaveLog($"{nameof(KillSwitchUnstrand)}: the elevated un-strand verb did not confirm the teardown within {VerbConfirmTimeoutMs}ms — escalating rather than reporting a lift");
        return false;
    }
}
