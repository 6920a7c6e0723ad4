using System.Diagnostics.CodeAnalysis;
using ServiceLib.Events;
using ServiceLib.Fennenor.Payment;
using ServiceLib.Models.Configs;

namespace ServiceLib.Fennenor.Account;

/// <summary>
/// The only object allowed to resume a saved payment after the process that created it is gone.
/// There is one instance per running client, so two waits never race for the single request
/// slot.
/// </summary>
public sealed class FennenorPendingPaymentService
{
    /// <summary>
    /// Manual recheck throttle, the only limit on top of the one-in-flight gate. A nudge
    /// arriving sooner than this is dropped, never queued.
    /// </summary>
    public static readonly TimeSpan NudgeDebounce = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Bounds how long an app exit can wait on a watcher stuck inside one HTTP call. The
    /// persisted id lets the next start resume instead.
    /// </summary>
    public static readonly TimeSpan StopWaitCap = TimeSpan.FromSeconds(5);

    private static FennenorPendingPaymentService? _instance;

    /// <summary>
    /// Guards creation and replacement of the shared instance.
    /// </summary>
    private static readonly object InstanceGate = new();

    private readonly FennenorPurchaseService _purchase;
    private readonly Func<Config, Task> _persist;
    private readonly Func<int, CancellationToken, Task> _delay;
    private readonly Func<DateTimeOffset> _now;
    private readonly SemaphoreSlim _gate = new(1, 1);

    private Config? _config;
    private WatchRun? _current;
    private string? _pendingId;
    private DateTimeOffset? _lastNudgeAt;
    private bool _started;
    private string? _recheckedNoteId;

    /// <summary>
    /// Intent of the create this process is watching, if any; cleared once that payment settles.
    /// </summary>
    private FennenorPaymentCreateIntent? _lastCreateIntent;

    /// <summary>
    /// The wiring constructs this over the real purchase service; tests construct it over mocks.
    /// </summary>
    /// <param name="purchase">Payment checks and verdict mapping.</param>
    /// <param name="persist">Durable keeper of the pending record; the default is <c>ConfigHandler.SaveConfig</c>.</param>
    /// <param name="delay">Wait between checks; injectable so a test can drive the ladder without waiting it out.</param>
    /// <param name="now">Clock for the budget deadline; separate from <paramref name="delay"/> so an elapsed window can be started directly.</param>
    public FennenorPendingPaymentService(
        FennenorPurchaseService purchase,
        Func<Config, Task>? persist = null,
        Func<int, CancellationToken, Task>? delay = null,
        Func<DateTimeOffset>? now = null)
    {
        _purchase = purchase;
        _persist = persist ?? (cfg => ConfigHandler.SaveConfig(cfg));
        _delay = delay ?? ((ms, ct) => Task.Delay(ms, ct));
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// The shared instance, created lazily over the default purchase service.
    /// </summary>
    public static FennenorPendingPaymentService Instance
    {
        get
        {
            // Lock-free fast path once the instance exists; a null value falls through to the
            // locked creation.
            var current = Volatile.Read(ref _instance);
            if (current is not null)
            {
                return current;
            }

            lock (InstanceGate)
            {
                // The second read under the lock stops two threads that both saw null from
                // building two instances.
                return _instance ??= new FennenorPendingPaymentService(CreateDefaultPurchase());
            }
        }
    }

    /// <summary>
    /// Replaces the shared instance, or drops it with <c>null</c>. Test-only.
    /// </summary>
    public static void ResetForTests(FennenorPendingPaymentService? service = null)
    {
        lock (InstanceGate)
        {
            _instance = service;
        }
    }

    /// <summary>
    /// The payment this process is still waiting on, or <c>null</c>. Null once an outcome settles
    /// or the record has aged out.
    /// </summary>
    public string? PendingPaymentId => Volatile.Read(ref _pendingId);

    /// <summary>
    /// Intent of the create this process is watching, if any.
    /// </summary>
    public FennenorPaymentCreateIntent? LastCreateIntent => Volatile.Read(ref _lastCreateIntent);

    /// <summary>
    /// The outcome of the most recent settled run, or <c>null</c> if none has settled this
    /// session.
    /// </summary>
    public FennenorPaymentWatchOutcome? LastOutcome { get; private set; }

    /// <summary>
    /// Completes when the current run has settled; already complete when there is no run.
    /// </summary>
    public Task WaitSettledAsync() => Volatile.Read(ref _current)?.Settle.Task ?? Task.CompletedTask;

    /// <summary>
    /// Resumes a pending payment saved by an earlier session, or rechecks a saved unconfirmed
    /// note once, and replays an outcome that was never acknowledged. Records that are unusable
    /// or too old are cleared without a network call. Runs only once per process.
    /// </summary>
    public async Task StartAsync(Config config)
    {
        try
        {
            var fennenor = config?.UiItem?.FennenorUx;
            if (fennenor is null)
            {
                return;
            }

            _config = config;

            // Watching switched off: drop whatever a previous session left rather than
            // resuming it.
            if (!fennenor.UsePaymentWatch)
            {
                await ClearEveryRecordAsync(config!, fennenor).ConfigureAwait(false);
                return;
            }

            WatchRun? resume = null;
            WatchRun? recheck = null;
            FennenorPaymentWatchState? replay = null;

            // The check-and-assign has to be one critical section: WatchAsync / NudgeAsync can
            // run on another thread, and both sides must not decide "no run yet".
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_started)
                {
                    return;
                }

                _started = true;
                var persist = false;

                // The window check uses the saved creation stamp, not this start time, so a
                // restart does not grant a fresh window.
                if (FennenorPaymentWaitPolicy.IsUsablePaymentId(fennenor.PendingPaymentId)
                    && TryReadStamp(fennenor.PendingPaymentCreatedAtUtcMs, out var pendingCreatedAt)
                    && !FennenorPaymentWaitPolicy.IsWindowExpired(_now() - pendingCreatedAt))
                {
                    resume = BeginRunLocked(fennenor.PendingPaymentId!, pendingCreatedAt, isActiveWait: true);
                }
                else if (HasActiveRecord(fennenor))
                {
                    // Unusable, unreadable or past the window: discarded without a check.
                    fennenor.PendingPaymentId = null;
                    fennenor.PendingPaymentCreatedAtUtcMs = 0;
                    persist = true;
                }

                // A note gets the longer record-age limit rather than the active window, so it can
                // be rechecked after its wait has ended.
                if (FennenorPaymentWaitPolicy.IsUsablePaymentId(fennenor.UnconfirmedPaymentId)
                    && TryReadStamp(fennenor.UnconfirmedPaymentCreatedAtUtcMs, out var noteCreatedAt)
                    && !FennenorPaymentWaitPolicy.IsRecordTooOld(_now() - noteCreatedAt))
                {
                    // A resumed active wait takes precedence; the note is left as it is.
                    if (resume is null)
                    {
                        recheck = BeginRunLocked(fennenor.UnconfirmedPaymentId!, noteCreatedAt, isActiveWait: false);
                    }
                }
                else if (HasNoteRecord(fennenor))
                {
                    fennenor.UnconfirmedPaymentId = null;
                    fennenor.UnconfirmedPaymentCreatedAtUtcMs = 0;
                    persist = true;
                }

                // An outcome that was never acknowledged is replayed; an unreadable one is cleared.
                if (TryReadUndelivered(fennenor, out var undelivered))
                {
                    // The final true marks the replay as still needing a receipt, so
                    // AcknowledgeAnnouncementAsync clears it once it has been shown.
                    replay = new FennenorPaymentWatchState(undelivered, fennenor.UndeliveredOutcomeId!, null, true);
                }
                else if (HasUndeliveredRecord(fennenor))
                {
                    ClearUndeliveredLocked(fennenor);
                    persist = true;
                }

                if (persist)
                {
                    await PersistAsync(config!).ConfigureAwait(false);
                }
            }
            finally
            {
                _gate.Release();
            }

            // The replay goes out before any run starts, so it cannot overtake that run's own
            // outcome.
            if (replay is not null)
            {
                AppEvents.FennenorPaymentWatchChanged.Publish(replay);
            }

            if (resume is not null)
            {
                // The watch task is not awaited, so StartAsync returns while polling goes on in
                // the background.
                _ = RunWatchAsync(resume);
                return;
            }

            if (recheck is not null)
            {
                _ = RunRecheckAsync(recheck);
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Fennenor pending payment start", ex);
        }
    }

    /// <summary>
    /// Watches a freshly admitted payment to a verdict, and saves it so a later start can
    /// resume the wait if the process goes away first.
    /// </summary>
    /// <param name="intent">Kept while the payment is watched; optional so existing callers keep their shape.</param>
    public async Task WatchAsync(string paymentId, DateTimeOffset createdAt, FennenorPaymentCreateIntent? intent = null)
    {
        try
        {
            if (!FennenorPaymentWaitPolicy.IsUsablePaymentId(paymentId))
            {
                return;
            }

            var config = _config ?? TryAmbientConfig();
            var fennenor = config?.UiItem?.FennenorUx;
            if (fennenor is null || !fennenor.UsePaymentWatch)
            {
                return;
            }

            _config = config;

            WatchRun run;
            WatchRun? evicted;

            // Eviction and installation share one critical section, so exactly one wait is
            // ever installed.
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // The run being replaced is read under the same gate that installs the new one, so
                // no second wait can slip in between.
                evicted = _current;
                run = BeginRunLocked(paymentId, createdAt, isActiveWait: true);
                // A null intent is written as well, so an earlier purchase's intent does not
                // remain attached to this payment.
                Volatile.Write(ref _lastCreateIntent, intent);

                // Persist before any request leaves: a force-quit before the first check would
                // otherwise lose the only local copy of the id.
                fennenor.PendingPaymentId = paymentId;
                fennenor.PendingPaymentCreatedAtUtcMs = createdAt.ToUnixTimeMilliseconds();

                // A new purchase supersedes an unresolved note.
                fennenor.UnconfirmedPaymentId = null;
                fennenor.UnconfirmedPaymentCreatedAtUtcMs = 0;
                ClearUndeliveredLocked(fennenor);

                await PersistAsync(config!).ConfigureAwait(false);
            }
            finally
            {
                _gate.Release();
            }

            // Only now that the replacement is durable is the evicted wait stopped.
            evicted?.Cts.Cancel();

            _ = RunWatchAsync(run);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Fennenor pending payment watch", ex);
        }
    }

    /// <summary>
    /// One manual immediate check, gated by the nudge throttle and the shared one-in-flight
    /// slot. A nudge that finds its slot busy is dropped.
    /// <br />
    /// With no live wait it rechecks the saved note instead, once per note id per session.
    /// </summary>
    public async Task NudgeAsync()
    {
        try
        {
            var isNoteRecheck = false;
            WatchRun run;

            // Throttle read and run resolution share one critical section, so the nudge cannot
            // tear under a concurrent WatchAsync eviction.
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                var now = _now();
                // A nudge inside the debounce returns before the run is looked up, so it has no
                // effect at all.
                if (_lastNudgeAt is { } last && now - last < NudgeDebounce)
                {
                    return;
                }

                // A live run only counts while the pending id is set; once the wait settles, the
                // nudge goes on to the note path.
                if (Volatile.Read(ref _pendingId) is not null && _current is { } live)
                {
                    run = live;
                }
                else if (TryBeginNoteRecheckLocked(out var sweepStaleNote) is { } recheckRun)
                {
                    run = recheckRun;
                    isNoteRecheck = true;
                }
                else
                {
                    // Nothing checkable, but a stale note or an unreadable undelivered outcome
                    // is still swept.
                    var config = _config;
                    var fennenor = config?.UiItem?.FennenorUx;
                    if (config is not null && fennenor is not null)
                    {
                        var persist = false;
                        if (sweepStaleNote)
                        {
                            fennenor.UnconfirmedPaymentId = null;
                            fennenor.UnconfirmedPaymentCreatedAtUtcMs = 0;
                            persist = true;
                        }

                        if (HasUndeliveredRecord(fennenor) && !TryReadUndelivered(fennenor, out _))
                        {
                            ClearUndeliveredLocked(fennenor);
                            persist = true;
                        }

                        if (persist)
                        {
                            await PersistAsync(config).ConfigureAwait(false);
                        }
                    }

                    return;
                }

                // Consumed whether or not the request below gets the slot.
                _lastNudgeAt = now;
            }
            finally
            {
                _gate.Release();
            }

            if (isNoteRecheck)
            {
                await RunRecheckAsync(run).ConfigureAwait(false);
                return;
            }

            // Busy or budget spent both drop the nudge silently; it is never queued for a later
            // beat.
            if (run.TryTakeSlot(PaymentRequestKind.Nudge) != PaymentRequestSlot.Granted)
            {
                return;
            }

            PaymentCheckOutcome check;
            try
            {
                // The run's own token, not a fresh one: the nudge must also stop with the run.
                check = await _purchase.CheckPaymentOnceAsync(run.PaymentId, run.Cts.Token).ConfigureAwait(false);
            }
            finally
            {
                run.EndRequest();
            }

            await ApplyVerdictAsync(run, check).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The run was stopped while the nudge was in flight; nothing more to do.
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Fennenor pending payment nudge", ex);
        }
    }

    /// <summary>
    /// Abandons the payment this process is waiting on: the live run is concluded and
    /// cancelled, and every persisted record is cleared.
    /// </summary>
    public async Task DiscardOutstandingWaitAsync()
    {
        try
        {
            WatchRun? run;
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                run = _current;
                // Concluding first means a check still in flight can no longer settle this run and
                // write its records back.
                run?.TryConclude();
                _current = null;
                Volatile.Write(ref _pendingId, null);
                Volatile.Write(ref _lastCreateIntent, null);
                _lastNudgeAt = null;

                var config = _config ?? TryAmbientConfig();
                var fennenor = config?.UiItem?.FennenorUx;
                if (fennenor is not null
                    && (HasActiveRecord(fennenor) || HasNoteRecord(fennenor) || HasUndeliveredRecord(fennenor)))
                {
                    fennenor.PendingPaymentId = null;
                    fennenor.PendingPaymentCreatedAtUtcMs = 0;
                    fennenor.UnconfirmedPaymentId = null;
                    fennenor.UnconfirmedPaymentCreatedAtUtcMs = 0;
                    ClearUndeliveredLocked(fennenor);
                    await PersistAsync(config!).ConfigureAwait(false);
                }
            }
            finally
            {
                _gate.Release();
            }

            // Cancelled outside the gate, for the same reason as in WatchAsync.
            run?.Cts.Cancel();
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Fennenor pending payment discard", ex);
        }
    }

    /// <summary>
    /// Application exit: an in-flight wait stops rather than keeping the process alive, and
    /// persisted rows are deliberately left untouched so the next start resumes. Bounded at
    /// <see cref="StopWaitCap"/>.
    /// </summary>
    public async Task StopAsync()
    {
        var run = Volatile.Read(ref _current);
        if (run is null)
        {
            return;
        }

        try
        {
            run.Cts.Cancel();
            // WaitAsync with a timeout throws TimeoutException when the cap passes; that is caught
            // below, and the run keeps winding down on its own while exit proceeds.
            await run.Settle.Task.WaitAsync(StopWaitCap).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Fennenor pending payment stop", ex);
        }
    }

    /// <summary>
    /// Runs off-gate so the request loop never holds the guard. A cancellation is an app-exit
    /// stop: the wait ends and the id is left in place.
    /// </summary>
    private async Task RunWatchAsync(WatchRun run)
    {
        var stopped = false;
        var outcome = FennenorPaymentWatchOutcome.StillProcessing;
        AccountState? state = null;

        try
        {
            var age = _now() - run.CreatedAt;
            while (true)
            {
                // Checked at the top of each beat, so a cancellation between beats exits even when
                // the delay returned normally.
                run.Cts.Token.ThrowIfCancellationRequested();

                // Re-checked every beat: a resumed record with less lifetime left than a full
                // step must end at the boundary.
                if (FennenorPaymentWaitPolicy.IsWindowExpired(age))
                {
                    outcome = FennenorPaymentWatchOutcome.StillProcessing;
                    break;
                }

                var waitMs = FennenorPaymentWaitPolicy.NextDelayMs(age);
                await _delay(waitMs, run.Cts.Token).ConfigureAwait(false);

                // Advances by the larger of the measured age and the nominal step.
                var measured = _now() - run.CreatedAt;
                var estimated = age + TimeSpan.FromMilliseconds(waitMs);
                // Taking the larger of measured and nominal age keeps the ladder moving forward
                // even when the clock stands still, as with an injected clock. After a 3000 ms
                // step from age 10 s with a measured age of 11 s, age becomes 13 s; with a
                // measured age of 20 s, it becomes 20 s.
                age = measured > estimated ? measured : estimated;

                // Busy means the nudge owns the slot right now, so this beat just waits again.
                // BudgetSpent ends the wait on StillProcessing.
                var slot = run.TryTakeSlot(PaymentRequestKind.Ladder);
                if (slot == PaymentRequestSlot.BudgetSpent)
                {
                    break;
                }

                // Busy consumes no budget, and age has already moved forward, so a held slot
                // cannot hold the loop inside the window.
                if (slot == PaymentRequestSlot.Busy)
                {
                    continue;
                }

                PaymentCheckOutcome check;
                try
                {
                    check = await _purchase.CheckPaymentOnceAsync(run.PaymentId, run.Cts.Token).ConfigureAwait(false);
                }
                finally
                {
                    run.EndRequest();
                }

                if (OutcomeFor(check.Verdict) is { } terminal)
                {
                    outcome = terminal;
                    state = terminal == FennenorPaymentWatchOutcome.Activated ? check.State : null;
                    break;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // A stop skips SettleAsync, so nothing is concluded or published and the persisted id
            // remains for the next start to resume.
            stopped = true;
        }
        catch (Exception ex)
        {
            // Fails closed: a wait that could not finish stays pending.
            Logging.SaveLog("Fennenor pending payment loop", ex);
            // Fails closed: the outcome is StillProcessing, which leaves a note for later rather
            // than claiming a verdict.
            outcome = FennenorPaymentWatchOutcome.StillProcessing;
        }
        finally
        {
            // Settle is signalled however this exits, so a waiter can never hang on a faulted
            // branch.
            try
            {
                if (!stopped)
                {
                    await SettleAsync(run, outcome, state).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                Logging.SaveLog("Fennenor pending payment settle", ex);
            }

            // Signalled after SettleAsync, so WaitSettledAsync and StopAsync see the records
            // already saved.
            run.Settle.TrySetResult();
        }
    }

    /// <summary>
    /// One recheck of a saved note: no ladder ever starts against a note.
    /// </summary>
    private async Task RunRecheckAsync(WatchRun run)
    {
        try
        {
            // The note recheck uses the ladder bucket, so it counts against that budget and not
            // the nudge budget.
            if (run.TryTakeSlot(PaymentRequestKind.Ladder) != PaymentRequestSlot.Granted)
            {
                return;
            }

            PaymentCheckOutcome check;
            try
            {
                check = await _purchase.CheckPaymentOnceAsync(run.PaymentId, run.Cts.Token).ConfigureAwait(false);
            }
            finally
            {
                run.EndRequest();
            }

            await ApplyVerdictAsync(run, check).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // An app-exit stop: the note stays, unresolved, and the next start resumes it.
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Fennenor pending payment recheck", ex);
        }
        finally
        {
            run.Settle.TrySetResult();
        }
    }

    private static FennenorPaymentWatchOutcome? OutcomeFor(FennenorPaymentCheck verdict) => verdict switch
    {
        FennenorPaymentCheck.Paid => FennenorPaymentWatchOutcome.Activated,
        FennenorPaymentCheck.Declined => FennenorPaymentWatchOutcome.Declined,
        FennenorPaymentCheck.NotFound => FennenorPaymentWatchOutcome.NotFound,
        FennenorPaymentCheck.Unauthorized => FennenorPaymentWatchOutcome.StillProcessing,
        _ => null,
    };

    /// <summary>
    /// Settles the run on a verdict that maps to an outcome, then stops it.
    /// </summary>
    private async Task ApplyVerdictAsync(WatchRun run, PaymentCheckOutcome check)
    {
        if (OutcomeFor(check.Verdict) is not { } outcome)
        {
            return;
        }

        var state = outcome == FennenorPaymentWatchOutcome.Activated ? check.State : null;

        await SettleAsync(run, outcome, state).ConfigureAwait(false);
        // Cancelling after settling stops the ladder loop; its own settle then loses TryConclude
        // and publishes nothing more.
        run.Cts.Cancel();
    }

    private async Task SettleAsync(WatchRun run, FennenorPaymentWatchOutcome outcome, AccountState? state)
    {
        // The exactly-once guarantee lives on the run, whichever path reaches it first.
        if (!run.TryConclude())
        {
            return;
        }

        var awaitsReceipt = false;
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // The live id is only this wait's to clear while it is still this wait's.
            if (ReferenceEquals(_current, run) && run.IsActiveWait)
            {
                Volatile.Write(ref _pendingId, null);
            }

            var fennenor = _config?.UiItem?.FennenorUx;
            if (fennenor is not null)
            {
                // Only this run's own ids: anything else belongs to a different purchase.
                var persist = false;
                // The id is compared before anything is cleared, so a settle from an evicted run
                // leaves a newer purchase's saved record in place.
                if (fennenor.PendingPaymentId == run.PaymentId)
                {
                    fennenor.PendingPaymentId = null;
                    fennenor.PendingPaymentCreatedAtUtcMs = 0;
                    persist = true;
                }

                if (fennenor.UnconfirmedPaymentId == run.PaymentId)
                {
                    fennenor.UnconfirmedPaymentId = null;
                    fennenor.UnconfirmedPaymentCreatedAtUtcMs = 0;
                    persist = true;
                }

                // This runs after the clearing above, so a StillProcessing outcome puts back the
                // note this same run may just have removed.
                if (ShouldLeaveNote(run, outcome))
                {
                    fennenor.UnconfirmedPaymentId = run.PaymentId;
                    fennenor.UnconfirmedPaymentCreatedAtUtcMs = run.CreatedAt.ToUnixTimeMilliseconds();
                    persist = true;
                }

                // A note recheck that ended is kept as an undelivered outcome until the
                // announcement is acknowledged.
                awaitsReceipt = NeedsDeliveryReceipt(run, outcome);
                if (awaitsReceipt)
                {
                    fennenor.UndeliveredOutcomeId = run.PaymentId;
                    fennenor.UndeliveredOutcomeCreatedAtUtcMs = run.CreatedAt.ToUnixTimeMilliseconds();
                    fennenor.UndeliveredOutcomeKind = (int)outcome;
                    persist = true;
                }

                if (persist)
                {
                    await PersistAsync(_config!).ConfigureAwait(false);
                }
            }

            LastOutcome = outcome;

            if (outcome != FennenorPaymentWatchOutcome.StillProcessing
                && Volatile.Read(ref _lastCreateIntent)?.PaymentId == run.PaymentId)
            {
                Volatile.Write(ref _lastCreateIntent, null);
            }
        }
        finally
        {
            _gate.Release();
        }

        // Published outside the gate, so a handler that calls back into this service cannot
        // deadlock on the semaphore.
        AppEvents.FennenorPaymentWatchChanged.Publish(new FennenorPaymentWatchState(outcome, run.PaymentId, state, awaitsReceipt));

        if (outcome == FennenorPaymentWatchOutcome.Activated)
        {
            AppEvents.SubscriptionsRefreshRequested.Publish();
            AppEvents.ShowHideWindowRequested.Publish(true);
        }
    }

    /// <summary>
    /// <c>StillProcessing</c> always leaves a note, <c>Activated</c> never does, and any other
    /// outcome leaves one only from a live wait.
    /// </summary>
    private static bool ShouldLeaveNote(WatchRun run, FennenorPaymentWatchOutcome outcome) => outcome switch
    {
        FennenorPaymentWatchOutcome.Activated => false,
        FennenorPaymentWatchOutcome.StillProcessing => true,
        _ => run.IsActiveWait,
    };

    /// <summary>
    /// Only a note recheck that ended declined or not found needs a delivery receipt.
    /// </summary>
    private static bool NeedsDeliveryReceipt(WatchRun run, FennenorPaymentWatchOutcome outcome) =>
        !run.IsActiveWait
        && (outcome == FennenorPaymentWatchOutcome.Declined || outcome == FennenorPaymentWatchOutcome.NotFound);

    /// <summary>
    /// Receipt for a delivered outcome: clears the undelivered record, but only while it still
    /// holds this id.
    /// </summary>
    public async Task AcknowledgeAnnouncementAsync(string paymentId)
    {
        try
        {
            if (!FennenorPaymentWaitPolicy.IsUsablePaymentId(paymentId))
            {
                return;
            }

            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                var config = _config;
                // The id has to match, so an acknowledgement of an older announcement cannot clear
                // a newer undelivered outcome.
                if (config?.UiItem?.FennenorUx is not { } fennenor || fennenor.UndeliveredOutcomeId != paymentId)
                {
                    return;
                }

                ClearUndeliveredLocked(fennenor);
                await PersistAsync(config).ConfigureAwait(false);
            }
            finally
            {
                _gate.Release();
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Fennenor pending payment acknowledge", ex);
        }
    }

    /// <summary>
    /// Watching is switched off: clear every pending record, so the next session has nothing to
    /// resume.
    /// </summary>
    private async Task ClearEveryRecordAsync(Config config, FennenorUxItem ux)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!HasActiveRecord(ux) && !HasNoteRecord(ux) && !HasUndeliveredRecord(ux))
            {
                return;
            }

            ux.PendingPaymentId = null;
            ux.PendingPaymentCreatedAtUtcMs = 0;
            ux.UnconfirmedPaymentId = null;
            ux.UnconfirmedPaymentCreatedAtUtcMs = 0;
            ClearUndeliveredLocked(ux);
            Volatile.Write(ref _pendingId, null);

            await PersistAsync(config).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Caller holds <see cref="_gate"/>: the eviction that reads this and the installation must
    /// be one step.
    /// </summary>
    private WatchRun BeginRunLocked(string paymentId, DateTimeOffset createdAt, bool isActiveWait)
    {
        var run = new WatchRun(paymentId, createdAt, isActiveWait);
        _current = run;

        // A note recheck never sets the live pending id.
        Volatile.Write(ref _pendingId, isActiveWait ? paymentId : null);

        // A new run starts with a fresh nudge throttle.
        _lastNudgeAt = null;

        // Remember the note rechecked this session, so the button does not check it again.
        if (!isActiveWait)
        {
            // Remembered for the whole process, so the note button rechecks each note id at most
            // once per session.
            _recheckedNoteId = paymentId;
        }

        return run;
    }

    /// <summary>
    /// Starts a recheck of the saved note, unless watching is off, the note was already
    /// rechecked this session, or it cannot be checked. An unusable, unreadable or too old note
    /// is reported through <paramref name="sweepStaleNote"/> instead.
    /// </summary>
    private WatchRun? TryBeginNoteRecheckLocked(out bool sweepStaleNote)
    {
        sweepStaleNote = false;

        if (_config?.UiItem?.FennenorUx is not { } fennenor || !fennenor.UsePaymentWatch)
        {
            return null;
        }

        // If both are null, this also returns here, so an empty note never counts as checkable.
        if (fennenor.UnconfirmedPaymentId == _recheckedNoteId)
        {
            return null;
        }

        if (!FennenorPaymentWaitPolicy.IsUsablePaymentId(fennenor.UnconfirmedPaymentId))
        {
            // A note with only a stamp, or only an id that is not usable, is still swept.
            sweepStaleNote = HasNoteRecord(fennenor);
            return null;
        }

        if (!TryReadStamp(fennenor.UnconfirmedPaymentCreatedAtUtcMs, out var noteCreatedAt)
            || FennenorPaymentWaitPolicy.IsRecordTooOld(_now() - noteCreatedAt))
        {
            sweepStaleNote = true;
            return null;
        }

        return BeginRunLocked(fennenor.UnconfirmedPaymentId!, noteCreatedAt, isActiveWait: false);
    }

    private async Task PersistAsync(Config config)
    {
        try
        {
            // Persist errors are logged and then swallowed; the in-memory record stays as set, and
            // the next successful save writes it.
            await _persist(config).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Fennenor pending payment persist", ex);
        }
    }

    /// <summary>
    /// A stale-but-valid stamp is valid: that is the point of resuming. A stamp too far in the
    /// future, or one that does not fit the clock, means the record is not readable.
    /// </summary>
    private bool TryReadStamp(long unixMs, out DateTimeOffset createdAt)
    {
        createdAt = default;
        // Zero is the cleared value, so a zero or negative stamp never counts as readable.
        if (unixMs <= 0)
        {
            return false;
        }

        try
        {
            createdAt = DateTimeOffset.FromUnixTimeMilliseconds(unixMs);
        }
        catch (ArgumentOutOfRangeException)
        {
            return false;
        }

        // A stamp up to five minutes ahead is accepted to allow for clock skew; anything further
        // ahead is unreadable.
        return createdAt <= _now() + FutureStampTolerance;
    }

    private static bool HasActiveRecord(FennenorUxItem ux) =>
        !string.IsNullOrEmpty(ux.PendingPaymentId) || ux.PendingPaymentCreatedAtUtcMs != 0;

    private static bool HasNoteRecord(FennenorUxItem ux) =>
        !string.IsNullOrEmpty(ux.UnconfirmedPaymentId) || ux.UnconfirmedPaymentCreatedAtUtcMs != 0;

    private static bool HasUndeliveredRecord(FennenorUxItem ux) =>
        !string.IsNullOrEmpty(ux.UndeliveredOutcomeId)
        || ux.UndeliveredOutcomeCreatedAtUtcMs != 0
        || ux.UndeliveredOutcomeKind != 0;

    private static void ClearUndeliveredLocked(FennenorUxItem ux)
    {
        ux.UndeliveredOutcomeId = null;
        ux.UndeliveredOutcomeCreatedAtUtcMs = 0;
        ux.UndeliveredOutcomeKind = 0;
    }

    /// <summary>
    /// Reads the undelivered outcome only if its id and stamp are usable and its kind is one a
    /// note recheck can leave.
    /// </summary>
    private bool TryReadUndelivered(FennenorUxItem ux, out FennenorPaymentWatchOutcome outcome)
    {
        // Set only so the out parameter has a value; callers use it only when this returns true.
        outcome = FennenorPaymentWatchOutcome.Activated;
        if (!FennenorPaymentWaitPolicy.IsUsablePaymentId(ux.UndeliveredOutcomeId)
            || !TryReadStamp(ux.UndeliveredOutcomeCreatedAtUtcMs, out var createdAt)
            || FennenorPaymentWaitPolicy.IsRecordTooOld(_now() - createdAt))
        {
            return false;
        }

        var kind = (FennenorPaymentWatchOutcome)ux.UndeliveredOutcomeKind;
        // Only Declined and NotFound are accepted, matching NeedsDeliveryReceipt; any other saved
        // kind is treated as corrupt.
        if (kind is not (FennenorPaymentWatchOutcome.Declined or FennenorPaymentWatchOutcome.NotFound))
        {
            return false;
        }

        outcome = kind;
        return true;
    }

    /// <summary>
    /// Best-effort context for entry points called before <see cref="StartAsync"/>.
    /// </summary>
    [SuppressMessage(
        "Reliability",
        "CA1031:Do not catch general exception types",
        Justification = "The global config may not be loaded yet.")]
    private static Config? TryAmbientConfig()
    {
        try
        {
            return AppManager.Instance.Config;
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Fennenor pending payment ambient config", ex);
            return null;
        }
    }

    /// <summary>
    /// Only used when nothing wired this service first.
    /// </summary>
    private static FennenorPurchaseService CreateDefaultPurchase()
    {
        var configPath = Utils.GetConfigPath();
        var deviceId = new FennenorDeviceId(configPath);
        var api = FennenorApiClient.CreateDefault(new FennenorTokenStore(configPath), deviceId);
        var account = FennenorAccountPlane.Shared(configPath);

        return new FennenorPurchaseService(
            api,
            account,
            _ => { });
    }

    /// <summary>
    /// How far in the future a saved stamp may lie and still be read, to allow for clock skew.
    /// </summary>
    private static readonly TimeSpan FutureStampTolerance = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Per-run state: the request slot, the ladder and nudge budgets, and the exactly-once
    /// settle gate.
    /// </summary>
    private sealed class WatchRun
    {
        private int _concluded;
        private int _inFlight;
        private int _ladderRequests;
        private int _nudgeRequests;

        public WatchRun(string paymentId, DateTimeOffset createdAt, bool isActiveWait)
        {
            PaymentId = paymentId;
            CreatedAt = createdAt;
            IsActiveWait = isActiveWait;
        }

        public string PaymentId { get; }

        public DateTimeOffset CreatedAt { get; }

        public bool IsActiveWait { get; }

        public CancellationTokenSource Cts { get; } = new();

        public TaskCompletionSource Settle { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public int RequestCount => Volatile.Read(ref _ladderRequests) + Volatile.Read(ref _nudgeRequests);

        public int NudgeRequestCount => Volatile.Read(ref _nudgeRequests);

        /// <summary>
        /// Only the first call on a run wins the right to settle it.
        /// </summary>
        public bool TryConclude() => Interlocked.Exchange(ref _concluded, 1) == 0;

        public PaymentRequestSlot TryTakeSlot(PaymentRequestKind kind)
        {
            // The in-flight flag is taken before the budget is read, so two callers can never both
            // pass the budget check and both get counted.
            if (Interlocked.CompareExchange(ref _inFlight, 1, 0) != 0)
            {
                return PaymentRequestSlot.Busy;
            }

            if (!FennenorPaymentWaitPolicy.HasBudgetFor(kind, Volatile.Read(ref _ladderRequests), Volatile.Read(ref _nudgeRequests)))
            {
                // A refused grant hands the slot back at once; leaving it set would turn every
                // later beat into Busy and no request would ever go out again.
                Volatile.Write(ref _inFlight, 0);
                return PaymentRequestSlot.BudgetSpent;
            }

            // Counted only once the grant is certain, and against the right bucket.
            if (kind == PaymentRequestKind.Nudge)
            {
                Interlocked.Increment(ref _nudgeRequests);
            }
            else
            {
                Interlocked.Increment(ref _ladderRequests);
            }

            return PaymentRequestSlot.Granted;
        }

        public void EndRequest() => Volatile.Write(ref _inFlight, 0);
    }
}
