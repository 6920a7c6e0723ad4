using System.Net;
using System.Runtime.Versioning;
using ServiceLib.Common;
using ServiceLib.Models.Configs;

namespace ServiceLib.Services.KillSwitch;

/// <summary>
/// Outcome of an engage attempt: whether the lockdown is now up, and whether this platform/runtime
/// can (therefore) provide it at all.
/// </summary>
/// <param name="Engaged">The block-all Phase-1 filter set is installed (or was already installed).</param>
/// <param name="Supported">False off-Windows or unelevated — the engine will not run on this host.</param>
public sealed record KillSwitchEngageResult(bool Engaged, bool Supported);

/// <summary>
/// Outcome of a reconcile pass: the classifier decision and whether any filter mutation ran.
/// </summary>
/// <param name="Decision">What the policy decided for this config</param>
/// <param name="Supported">False off-Windows or unelevated — no engine work was attempted</param>
/// <param name="Mutated">True when the strand sweep removed the installed filters</param>
public sealed record ReconcileOutcome(Reconcile Decision, bool Supported, bool Mutated);

/// <summary>
/// The Kill Switch feature layer — exactly one instance per process. Owns the WFP engine handle,
/// the persisted intent state and the marker crumb, and composes the phases:
/// <list type="bullet">
///   <item><b>Connect</b> → <see cref="EngageAsync"/> (Phase 1 block-all) → <see cref="AddTunPermitAsync"/>
///         (Phase 2 allow-all inside TUN)</item>
///   <item><b>Server switch</b> → <see cref="UpdateServerAllowListAsync"/></item>
///   <item><b>Disable</b> → <see cref="DisengageAsync"/></item>
///   <item><b>Service start</b> → <see cref="ReconcileAsync"/></item>
/// </list>
/// Every catch path is logged and returns instead of throwing.
/// </summary>
public sealed class KillSwitchService
{
    /// <summary>
    /// Lazy gives one thread-safe construction, so every caller shares the same gate, engine handle
    /// and engaged flags.
    /// </summary>
    private static readonly Lazy<KillSwitchService> _instance = new(() => new KillSwitchService());

    public static KillSwitchService Instance => _instance.Value;

    // Default filter toggles used when no persisted value is available.
    public const bool DefaultAllowLan = true;
    public const bool DefaultSealIpv6 = true;
    public const string DefaultTunAlias = "singbox_tun";

    /// <summary>
    /// Ceiling for the TUN-permit wait. Wall-clock (TickCount64), not attempt count.
    /// </summary>
    public const int TunPermitMaxWaitMs = 15000;

    /// <summary>Poll cadence of that wait.</summary>
    public const int TunPermitPollMs = 500;

    /// <summary>
    /// One permit: every engine mutation and every change to the installed set, the engaged flag
    /// and the permit flag runs under this gate, one at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private KillSwitchWfpEngine? _engine;
    /// <summary>
    /// Volatile because the fast-path checks read these flags outside the gate.
    /// </summary>
    private volatile bool _isEngaged;
    private volatile bool _tunPermitPresent;

    // The materialized server allow-set: every canonical IP whose permit is currently installed.
    // This is the source of truth for UpdateServerAllowListAsync's add/remove diff and for what
    // the persisted intent records.
    private IReadOnlySet<string> _installedServerIps = new HashSet<string>(StringComparer.Ordinal);

    private KillSwitchService()
    {
    }

    /// <summary>Whether the block-all lockdown is currently installed.</summary>
    public bool IsEngaged => _isEngaged;

    /// <summary>Windows + admin: the precondition for the WFP engine to run at all in this host.</summary>
    private static bool Supported() => Utils.IsWindows() && Utils.IsAdministrator();

    /// <summary>Lazily creates the engine handle.</summary>
    [SupportedOSPlatform("windows")]
    private KillSwitchWfpEngine Engine => _engine ??= new KillSwitchWfpEngine();

    /// <summary>
    /// Engages Phase 1 block-all, reading the toggles from the supplied plan. Persists the intent
    /// (ConnectedIntent + server seed) only after a successful engage; a failed engage reports the
    /// current engaged state so the caller can back the control off.
    /// </summary>
    /// <param name="plan">Server seed + toggles (one snapshot for the whole attempt)</param>
    public async Task<KillSwitchEngageResult> EngageAsync(KillSwitchPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        if (!Supported())
        {
            return new KillSwitchEngageResult(Engaged: false, Supported: false);
        }

        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // The engine call blocks, so it runs off the caller's thread. If it throws, nothing
            // below runs, so the intent and the marker only change after a successful engage.
            await Task.Run(() => Engine.EngagePhase1(plan.ServerIps, plan.AllowLan, plan.SealIpv6)).ConfigureAwait(false);

            _installedServerIps = CanonicalizeIps(plan.ServerIps);
            _isEngaged = true;
            // A new block-all epoch starts with no TUN permit, so EnsureTunPermitAsync will add it
            // again.
            _tunPermitPresent = false; // a FRESH block-all epoch starts with no TUN permit yet
            WriteIntent();
            KillSwitchMarker.Arm();

            return new KillSwitchEngageResult(Engaged: true, Supported: true);
        }
        catch (Exception e)
        {
            Logging.SaveLog($"{nameof(KillSwitchService)}.{nameof(EngageAsync)}", e);
            // On failure this reports whatever was already engaged, for example an earlier epoch,
            // rather than a plain false.
            return new KillSwitchEngageResult(Engaged: _isEngaged, Supported: true);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Adds the Phase 2 allow-all permit for the TUN interface, retrying for up to
    /// <see cref="TunPermitMaxWaitMs"/> against a monotonic deadline. Returns false when the
    /// budget is exhausted or the lockdown was lifted meanwhile.
    /// </summary>
    /// <param name="tunAlias">TUN adapter name — must match sing-box's <c>interface_name</c></param>
    public async Task<bool> AddTunPermitAsync(string tunAlias = DefaultTunAlias)
    {
        if (!Supported() || !_isEngaged)
        {
            return false;
        }

        // Cleared before the retry loop so a concurrent EnsureTunPermitAsync does not skip while
        // the adapter is still missing.
        _tunPermitPresent = false;

        // TickCount64 is monotonic, so a wall-clock jump cannot stretch the budget.
        var deadline = Environment.TickCount64 + TunPermitMaxWaitMs;
        while (true)
        {
            if (await TryAddTunPermitOnceAsync(tunAlias).ConfigureAwait(false))
            {
                return true;
            }

            // A disengage during the wait ends the loop early instead of running out the whole
            // budget.
            if (!_isEngaged)
            {
                return false;
            }

            // With 15000 ms and a 500 ms poll, this makes about 30 attempts plus the time each
            // attempt takes.
            if (Environment.TickCount64 >= deadline)
            {
                Logging.SaveLog($"{nameof(KillSwitchService)}.{nameof(AddTunPermitAsync)}: TUN permit for '{tunAlias}' did not land within {TunPermitMaxWaitMs}ms — the tunnel is SEALED until the watchdog re-asserts it.");
                return false;
            }

            await Task.Delay(TunPermitPollMs).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Idempotently ensures the TUN permit while lockdown stays engaged — no-op when already
    /// applied or when lockdown is not engaged. Unlike <see cref="AddTunPermitAsync"/>, this makes
    /// a single immediate attempt.
    /// </summary>
    /// <param name="tunAlias">TUN adapter name — must match the ACTIVE sing-box's interface_name</param>
    public async Task EnsureTunPermitAsync(string tunAlias = DefaultTunAlias)
    {
        // The early exit here is read outside the gate. TryAddTunPermitOnceAsync checks the
        // engaged flag again under the gate.
        if (!Supported() || !_isEngaged || _tunPermitPresent)
        {
            return;
        }
        await TryAddTunPermitOnceAsync(tunAlias).ConfigureAwait(false);
    }

    /// <summary>One gated attempt at engine.AddTunPermit, result-flag based (see AddTunPermitAsync).</summary>
    private async Task<bool> TryAddTunPermitOnceAsync(string tunAlias)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Checked again under the gate: a disengage may have run between the caller's check
            // and acquiring the gate.
            if (!_isEngaged)
            {
                return false;
            }
            await Task.Run(() => Engine.AddTunPermit(tunAlias)).ConfigureAwait(false);
            _tunPermitPresent = true;
            return true;
        }
        catch (Exception e)
        {
            // Adapter not up yet (the loop retries) or a transient engine fault — either way the
            // tunnel stays sealed by Phase 1, so report and let the caller decide.
            Logging.SaveLog($"{nameof(KillSwitchService)}.AddTunPermit attempt", e);
            return false;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Makes the installed server allow-set equal <paramref name="serverIps"/> and rewrites the
    /// persisted ConnectedIntent state to match. No-op when nothing is engaged.
    /// </summary>
    /// <param name="serverIps">The target node's server IPs</param>
    public async Task UpdateServerAllowListAsync(IReadOnlySet<string> serverIps)
    {
        if (!Supported() || !_isEngaged)
        {
            return;
        }

        // Never replace the installed server set with an empty one — the add/remove diff would
        // delete every permit of a still-engaged block-all while persisting an intent that no
        // longer matches what is enforced.
        if (serverIps.Count == 0)
        {
            // An empty set always returns here, before the gate is taken, so nothing is diffed or
            // written.
            Logging.SaveLog($"{nameof(KillSwitchService)}.{nameof(UpdateServerAllowListAsync)}: refused an EMPTY desired server set — removing every permit from a live block-all would seal the tunnel. Keeping the installed allow-set untouched.");
            return;
        }

        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Canonicalizing both sides means a different spelling of the same address produces no
            // add and no remove.
            var desired = CanonicalizeIps(serverIps);
            var (toAdd, toRemove) = KillSwitchPolicy.DiffServerAllow(_installedServerIps, desired);

            await Task.Run(() =>
            {
                // Adds run before removes, so the old and new servers overlap briefly and there is
                // never a moment with no server permit.
                foreach (var ip in toAdd)
                {
                    TryAddServerPermit(ip);
                }

                foreach (var ip in toRemove)
                {
                    // Unlike adds, a failing remove throws out of the loop. The installed set and
                    // the intent are then left at their old values.
                    Engine.RemoveServerPermit(ip);
                }
            }).ConfigureAwait(false);

            // The set is replaced even when TryAddServerPermit skipped an address, so it may list
            // addresses that have no permit.
            _installedServerIps = desired;

            WriteIntent();

            // The TUN adapter is recreated whenever sing-box restarts for a server switch, so the
            // TUN permit must be re-added afterwards.
            _tunPermitPresent = false;
        }
        catch (Exception e)
        {
            Logging.SaveLog($"{nameof(KillSwitchService)}.{nameof(UpdateServerAllowListAsync)}", e);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Lifts the entire kill switch: removes every filter, disposes the engine handle and, when the
    /// removal is confirmed, clears the persisted intent and disarms the marker.
    /// </summary>
    public async Task<bool> DisengageAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        var removed = false;
        try
        {
            if (Supported())
            {
                // Remove the filters first while the engine session is alive, then drop the handle.
                removed = await Task.Run(KillSwitchWfpEngine.RemoveAllStatic).ConfigureAwait(false);
                DisposeEngine();
            }
        }
        catch (Exception e)
        {
            removed = false;
            Logging.SaveLog($"{nameof(KillSwitchService)}.{nameof(DisengageAsync)}", e);
        }
        finally
        {
            // In-memory state is reset even when removal failed or threw, so later calls treat the
            // switch as not engaged.
            _installedServerIps = new HashSet<string>(StringComparer.Ordinal);
            _isEngaged = false;
            _tunPermitPresent = false;
            if (removed)
            {
                // Intent is cleared and the marker disarmed ONLY when the filters are confirmed
                // gone; otherwise the armed marker lets the un-strand path take over.
                ClearIntent();
                KillSwitchMarker.Disarm();
            }
            _gate.Release();
        }

        return removed;
    }

    /// <summary>
    /// Reconciliation hook, called after every (re)start. Depending on the policy decision it
    /// either sweeps the installed filters, or recovers the lockdown from the persisted intent
    /// (<c>TunModeItem.KillSwitchEnabled</c> and the ConnectedIntent state), or does nothing.
    /// </summary>
    public async Task<ReconcileOutcome> ReconcileAsync(Config config)
    {
        // A legacy config.json may carry a null TunModeItem, so guard the read.
        var ksEnabled = config?.TunModeItem?.KillSwitchEnabled == true;

        // Off-Windows or unelevated, nothing is read and nothing is swept.
        if (!Supported())
        {
            return new ReconcileOutcome(Reconcile.Noop, Supported: false, Mutated: false);
        }

        // Skip the WFP enumeration for the common case (intent off, no intent file, no armed crumb).
        if (!ksEnabled && !IntentFileExists() && !KillSwitchMarker.IsArmed())
        {
            return new ReconcileOutcome(Reconcile.Noop, Supported: true, Mutated: false);
        }

        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var intent = KillSwitchState.Load();
            var residue = await Task.Run(() => Engine.OwnFiltersExist()).ConfigureAwait(false);
            // A missing or unreadable intent file counts as ConnectedIntent false.
            var decision = KillSwitchPolicy.DecideReconcile(ksEnabled, intent?.ConnectedIntent ?? false, residue);
            var mutated = false;
            switch (decision)
            {
                case Reconcile.RemoveAll:
                {
                    // The sweep can fail: clear the intent and disarm ONLY on confirmation.
                    var sweepOk = await Task.Run(KillSwitchWfpEngine.RemoveAllStatic).ConfigureAwait(false);
                    // The handle is dropped even when the sweep failed. Engine recreates it lazily
                    // on next use.
                    DisposeEngine();
                    _installedServerIps = new HashSet<string>(StringComparer.Ordinal);
                    _isEngaged = false;
                    _tunPermitPresent = false;
                    if (sweepOk)
                    {
                        ClearIntent();
                        KillSwitchMarker.Disarm();
                    }
                    // Mutated is true only when the sweep was confirmed.
                    mutated = sweepOk;
                    break;
                }
                // Recover trusts the filters still installed: no Phase-1 call is made, and only
                // the in-memory state is reseeded.
                case Reconcile.KeepAndRecover:
                {
                    // Re-seed the materialized set from the persisted intent.
                    _installedServerIps = intent?.ServerIps != null
                        ? new HashSet<string>(intent.ServerIps, StringComparer.Ordinal)
                        : new HashSet<string>(StringComparer.Ordinal);
                    _isEngaged = true;
                    // The TUN permit is not assumed to have survived, so the next ensure call adds
                    // it again.
                    _tunPermitPresent = false;
                    KillSwitchMarker.Arm();
                    Engine.RestoreSealState(true);
                    break;
                }
                default:
                    // No residue left: the armed crumb is stale and can be disarmed.
                    if (!residue)
                    {
                        KillSwitchMarker.Disarm();
                    }
                    break;
            }

            return new ReconcileOutcome(decision, Supported: true, Mutated: mutated);
        }
        catch (Exception e)
        {
            Logging.SaveLog($"{nameof(KillSwitchService)}.{nameof(ReconcileAsync)}", e);
            // An exception reports Noop even if part of a sweep ran before the throw.
            return new ReconcileOutcome(Reconcile.Noop, Supported: true, Mutated: false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Adds one server's permit; an address the engine rejects is skipped so the rest of
    /// the switch still runs.</summary>
    [SupportedOSPlatform("windows")]
    private void TryAddServerPermit(string ip)
    {
        try
        {
            Engine.AddServerPermit(ip);
        }
        catch (ArgumentException)
        {
            // Not a literal IP address / unsupported family — skip silently.
        }
    }

    private void WriteIntent()
    {
        try
        {
            // Always records Enabled and ConnectedIntent as true with the current canonical set.
            // The timestamp is ISO 8601 round-trip ("O").
            new KillSwitchState(Enabled: true, ConnectedIntent: true, ServerIps: _installedServerIps.ToList(), UpdatedUtc: DateTime.UtcNow.ToString("O")).SaveAtomic();
        }
        catch (Exception e)
        {
            Logging.SaveLog($"{nameof(KillSwitchService)}.{nameof(WriteIntent)}", e);
        }
    }

    private static void ClearIntent()
    {
        try { KillSwitchState.Clear(); }
        catch (Exception e) { Logging.SaveLog($"{nameof(KillSwitchService)}.{nameof(ClearIntent)}", e); }
    }

    private static bool IntentFileExists()
    {
        // A failed existence check counts as no file, so the fast path may skip reconcile unless
        // the other two signals are set.
        try { return File.Exists(KillSwitchState.DefaultPath); }
        catch { return false; }
    }

    private void DisposeEngine()
    {
        try
        {
            _engine?.Dispose();
        }
        catch
        {
            // Best effort.
        }
        _engine = null;
    }

    /// <summary>
    /// Canonicalizes into a single-format IP set so that format variants of the same address do not
    /// form separate entries. Unparseable entries pass through trimmed.
    /// </summary>
    private static HashSet<string> CanonicalizeIps(IEnumerable<string> ips)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (var raw in ips ?? Enumerable.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }
            var text = raw.Trim();
            // Parsed addresses are stored in IPAddress's own formatting. For example,
            // "2001:0db8::0001" and "2001:db8::1" both become "2001:db8::1".
            set.Add(IPAddress.TryParse(text, out var parsed) ? parsed.ToString() : text);
        }
        return set;
    }
}
