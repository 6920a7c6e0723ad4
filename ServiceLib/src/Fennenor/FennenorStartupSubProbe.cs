using ServiceLib.Fennenor.Account;
using ServiceLib.Fennenor.Freshness;
using ServiceLib.Common;
using ServiceLib.Events;
using ServiceLib.Manager;
using ServiceLib.Models.Configs;
using ServiceLib.Services;

namespace ServiceLib.Fennenor;

/// <summary>
/// Startup and manual Subscription-Userinfo probes for the selected subscription row.
/// <para>The startup probe is freshness-gated: when the flag is off, or the row already has a
/// renderable expire and was captured inside <see cref="StaleAfterHours"/>, it returns without
/// probing. Otherwise it runs one <see cref="FennenorSubUserinfoCapture.TryProbeAndPersistAsync"/>.
/// The deferred phase waits on the startup probe for at most <see cref="SettleWaitCap"/>.</para>
/// </summary>
public static class FennenorStartupSubProbe
{
    /// <summary>The captured row's age, in hours, above which the startup path tries to refresh it.</summary>
    public const int StaleAfterHours = 24;

    /// <summary>Minimum time between two forced refresh attempts; triggers inside this window
    /// are coalesced.</summary>
    public static readonly TimeSpan ForceRefreshDebounce = TimeSpan.FromSeconds(60);

    /// <summary>Cap on how long <see cref="WaitSettledAsync"/> waits for the startup probe. A probe
    /// still in flight at the cap is left to finish detached.</summary>
    public static readonly TimeSpan SettleWaitCap = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Guards only _lastForceAttempt; the stamp is read and written together under this lock so two
    /// concurrent triggers cannot both pass the debounce check.
    /// </summary>
    private static readonly object _forceLock = new();
    /// <summary>
    /// Null until the first forced attempt, so the first manual refresh is never debounced.
    /// </summary>
    private static DateTimeOffset? _lastForceAttempt;

    /// <summary>Published by <see cref="EnsureStartedAsync"/>; awaited by <see cref="WaitSettledAsync"/>
    /// with a <see cref="SettleWaitCap"/> bound; cleared by <see cref="ResetForTests"/>.</summary>
    private static TaskCompletionSource<bool>? _settle;

    /// <summary>
    /// Run the startup Subscription-Userinfo probe (flag-on ⇒ select identity row ⇒ decide ⇒
    /// network only when the row is missing or stale). Returns the recorded outcome.
    /// </summary>
    public static async Task<FennenorStartupProbeOutcome> RunAsync(
        Config config,
        ISubUserinfoFetcher? fetcher = null,
        DateTimeOffset? now = null)
    {
        try
        {
            if (config?.UiItem?.FennenorUx?.UseSubUserinfo != true)
            {
                return FennenorStartupProbeOutcome.FlagOff;
            }

            var subItems = await AppManager.Instance.SubItems().ConfigureAwait(false);
            // Only rows whose URL yields a sub UUID count as identity rows, both for picking the
            // row and for picking the expire.
            Func<string, bool> hasSubUuid = url => FennenorFreshnessService.TryParseSubUuid(url) is not null;
            var item = FennenorPlaneBSelector.SelectConnectSub(subItems, hasSubUuid);
            if (item is null)
            {
                return FennenorStartupProbeOutcome.NoIdentityRow;   // no tapped subscription yet
            }

            var expire = FennenorPlaneBSelector.SelectRenderableExpire(subItems, hasSubUuid);
            var nowUtc = now ?? DateTimeOffset.UtcNow;
            // Cutoff in Unix milliseconds: with now at 1,700,000,000,000 ms, staleBefore is
            // 1,700,000,000,000 − 86,400,000 = 1,699,913,600,000.
            var staleBefore = nowUtc.AddHours(-StaleAfterHours).ToUnixTimeMilliseconds();
            // A missing or zero stamp counts as stale, so a row never captured always probes.
            var rowIsFresh = item.SubUserinfoUpdated is { } updated && updated > 0 && updated >= staleBefore;
            // Both conditions are needed; a fresh stamp without a renderable expire still triggers
            // a probe.
            if (expire is not null && rowIsFresh)
            {
                return FennenorStartupProbeOutcome.FreshCapture;
            }

            // config is non-null here because the flag check above returned FlagOff for a null
            // config.
            return await FennenorSubUserinfoCapture.TryProbeAndPersistAsync(config!, item, blProxy: false, fetcher: fetcher).ConfigureAwait(false)
                ? FennenorStartupProbeOutcome.Stamped
                : FennenorStartupProbeOutcome.NotStamped;
        }
        catch (Exception ex)
        {
            // Any failure, including from the row lookup, is logged and reported as NotStamped so
            // startup never throws from here.
            Logging.SaveLog("Fennenor startup Subscription-Userinfo probe", ex);
            return FennenorStartupProbeOutcome.NotStamped;
        }
    }

    /// <summary>
    /// Manual refresh entry: bypasses <see cref="RunAsync"/>'s freshness gate but runs the same
    /// probe-and-persist step. Debounced per <see cref="ForceRefreshDebounce"/>: the attempt is
    /// stamped before the network call, and an attempt inside the window returns
    /// <see cref="FennenorStartupProbeOutcome.Debounced"/> without any network call. A stamped
    /// result requests a subscriptions refresh.
    /// </summary>
    public static async Task<FennenorStartupProbeOutcome> ForceRefreshAsync(
        Config config,
        ISubUserinfoFetcher? fetcher = null,
        DateTimeOffset? now = null)
    {
        try
        {
            if (config?.UiItem?.FennenorUx?.UseSubUserinfo != true)
            {
                return FennenorStartupProbeOutcome.FlagOff;
            }

            var nowUtc = now ?? DateTimeOffset.UtcNow;
            // The attempt is stamped before the network call, so a slow or failing probe still
            // blocks retries for the full window.
            lock (_forceLock)
            {
                // Timestamps come from the caller's clock; a now earlier than the last attempt
                // gives a negative gap and is debounced.
                if (_lastForceAttempt is { } last && nowUtc - last < ForceRefreshDebounce)
                {
                    return FennenorStartupProbeOutcome.Debounced;
                }
                _lastForceAttempt = nowUtc;
            }

            // Unlike RunAsync, no freshness or expire check: a manual refresh probes whenever an
            // identity row exists.
            var item = FennenorPlaneBSelector.SelectConnectSub(
                await AppManager.Instance.SubItems().ConfigureAwait(false),
                url => FennenorFreshnessService.TryParseSubUuid(url) is not null);
            if (item is null)
            {
                return FennenorStartupProbeOutcome.NoIdentityRow;
            }

            if (await FennenorSubUserinfoCapture.TryProbeAndPersistAsync(config!, item, blProxy: false, fetcher: fetcher).ConfigureAwait(false))
            {
                // Only a stamped result triggers the refresh; NotStamped leaves subscriptions
                // untouched.
                AppEvents.SubscriptionsRefreshRequested.Publish();
                return FennenorStartupProbeOutcome.Stamped;
            }
            return FennenorStartupProbeOutcome.NotStamped;
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Fennenor force Subscription-Userinfo refresh", ex);
            return FennenorStartupProbeOutcome.NotStamped;
        }
    }

    /// <summary>
    /// Idempotent boot seam: publish the startup settle (first call wins) and start exactly one
    /// settle task. Later calls return the already published settle.
    /// </summary>
    public static Task EnsureStartedAsync(Config config, ISubUserinfoFetcher? fetcher = null)
    {
        // RunContinuationsAsynchronously keeps waiters' continuations off the thread that
        // completes the settle inside RunAndPublishAsync.
        var created = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Only the caller that swaps null for its own source runs the probe; losers discard theirs
        // and share the winner's task.
        var published = Interlocked.CompareExchange(ref _settle, created, null);
        if (published is not null)
        {
            return published.Task;
        }

        // The first caller gets the run task itself, later callers the settle task; both complete
        // when the probe finishes.
        return RunAndPublishAsync(config, fetcher, created);
    }

    /// <summary>Deferred phase's bounded wait on <see cref="EnsureStartedAsync"/>: no-op when
    /// no startup settle exists or it has already completed; otherwise wait at most
    /// <see cref="SettleWaitCap"/> and continue if the probe is still running.</summary>
    public static async Task WaitSettledAsync()
    {
        var settle = Volatile.Read(ref _settle);
        // Returns at once if EnsureStartedAsync was never called, so the deferred phase never
        // blocks on a probe that was not started.
        if (settle is null || settle.Task.IsCompleted)
        {
            return;
        }
        try
        {
            // WaitAsync abandons only this wait on timeout; the probe task keeps running.
            await settle.Task.WaitAsync(SettleWaitCap).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // Bounded wait; a probe still running is left to finish detached.
        }
    }

    /// <summary>Test reset: drop the startup settle and the last-force-attempt stamp.</summary>
    public static void ResetForTests()
    {
        Volatile.Write(ref _settle, null);     // the next EnsureStartedAsync starts a fresh settle
        lock (_forceLock)
        {
            _lastForceAttempt = null;
        }
    }

    private static async Task RunAndPublishAsync(Config config, ISubUserinfoFetcher? fetcher, TaskCompletionSource<bool> settle)
    {
        try
        {
            var outcome = await RunAsync(config, fetcher).ConfigureAwait(false);
            if (outcome == FennenorStartupProbeOutcome.Stamped)
            {
                AppEvents.SubscriptionsRefreshRequested.Publish();
            }
        }
        finally
        {
            // In finally so waiters are released even if publishing the refresh event throws;
            // TrySetResult tolerates a settle already completed.
            settle.TrySetResult(true);
        }
    }
}
