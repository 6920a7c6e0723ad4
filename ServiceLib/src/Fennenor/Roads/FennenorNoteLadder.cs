/*
 * Runs fetch passes in a background loop. Each pass builds a road book from the note service's
 * loaded state, races each level's roads for the manifest, hands bodies to the service and stores
 * the outcome in LastPass. Between passes the loop waits the success or failure interval scaled by
 * jitter, or wakes early when RequestRefresh completes the shared wake task; _gate guards that
 * task and the pass start time. Start begins the loop, and Dispose cancels both the loop and any
 * pass in flight.
 */
using ServiceLib.Fennenor.Freshness;
using ServiceLib.Fennenor.Journal;
using ServiceLib.Common;

namespace ServiceLib.Fennenor.Roads;

// Settings for a note fetch pass: time budgets, retry spacing, jitter, clock, journal and log sink.
public sealed class FennenorNoteLadderOptions {
    public const double DefaultJitter = 0.1;

    /// <summary>
    /// The budgets nest (host inside level inside total). With these defaults, levels run one after
    /// another and share 8 s, so a third level that needs its full time gets only the 2 s that
    /// remain.
    /// </summary>
    public static readonly TimeSpan DefaultHostBudget = TimeSpan.FromMilliseconds(2500);
    public static readonly TimeSpan DefaultLevelBudget = TimeSpan.FromSeconds(3);
    public static readonly TimeSpan DefaultTotalBudget = TimeSpan.FromSeconds(8);
    public static readonly TimeSpan DefaultAfterSuccess = TimeSpan.FromHours(24);
    public static readonly TimeSpan DefaultAfterFailure = TimeSpan.FromHours(2);
    public static readonly TimeSpan DefaultOutOfTurnGap = TimeSpan.FromMinutes(10);

    public Func<string>? UserAgent { get; init; }
    public TimeSpan HostBudget { get; init; } = DefaultHostBudget;
    public TimeSpan LevelBudget { get; init; } = DefaultLevelBudget;
    public TimeSpan TotalBudget { get; init; } = DefaultTotalBudget;
    public TimeSpan AfterSuccess { get; init; } = DefaultAfterSuccess;
    public TimeSpan AfterFailure { get; init; } = DefaultAfterFailure;
    public TimeSpan OutOfTurnGap { get; init; } = DefaultOutOfTurnGap;
    public double Jitter { get; init; } = DefaultJitter;
    /// <summary>
    /// Must return a value in [0,1). LoopAsync maps it to a wait factor of 1 + Jitter·(2u−1), which
    /// is 0.9 to 1.1 at the default jitter.
    /// </summary>
    public Func<double> Unit { get; init; } = () => Random.Shared.NextDouble();
    /// <summary>
    /// When true, Start and Dispose subscribe and unsubscribe the process-wide address-change
    /// event, which triggers out-of-turn passes.
    /// </summary>
    public bool ListenNetworkChange { get; init; } = true;
    public TimeProvider Clock { get; init; } = TimeProvider.System;
    /// <summary>
    /// Journal is a function, so FennenorJournal.Current is read each time it is called rather than
    /// once at construction.
    /// </summary>
    public Func<FennenorJournal> Journal { get; init; } = () => FennenorJournal.Current;
    public Action<string> Diag { get; init; } = m => Logging.SaveLog(m);
}

// The recorded outcome of one fetch pass.
public sealed record FennenorNotePass(FennenorNotePassResult Result, string Road, long Version, FennenorNoteSource? Source, long Ms, int Attempts);

/// <summary>
/// Fetches the signed note: a pass walks the ladder book's roads level by level (one level = the
/// roads of one rank and tier, raced together on the note channel) within the host, level and total
/// budgets, and hands each manifest it gets to the note service, which keeps only a newer valid note.
/// Passes repeat after a success or a failure wait (with jitter), and out of turn on a network change
/// or when the roads ask, at most once per gap.
/// </summary>
public sealed class FennenorNoteLadder : IFennenorNoteRefresh, IDisposable
{
    private readonly FennenorNoteService _service;
    private readonly FennenorRoadTransport _transport;
    private readonly string _mainHost;
    private readonly Func<bool> _on;
    private readonly FennenorNoteLadderOptions _options;
    private readonly CancellationTokenSource _stop = new();
    private readonly object _gate = new();
    /// <summary>
    /// Completed by RequestRefresh to cut the loop's wait short. LoopAsync replaces it once it has
    /// completed, so each wait listens on a fresh task.
    /// </summary>
    private TaskCompletionSource _wake = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Set when a pass starts, not when it ends, so the out-of-turn gap is measured from the start.
    /// MinValue lets the first request through.
    /// </summary>
    private DateTimeOffset _lastPassAt = DateTimeOffset.MinValue;
    /// <summary>
    /// 0 or 1, swapped atomically so that only one loop is ever started.
    /// </summary>
    private int _started;

    public FennenorNoteLadder(FennenorNoteService service, FennenorRoadTransport transport, string mainHost,
        Func<bool> on, FennenorNoteLadderOptions? options)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _mainHost = mainHost ?? throw new ArgumentNullException(nameof(mainHost));
        _on = on ?? throw new ArgumentNullException(nameof(on));
        _options = options ?? new FennenorNoteLadderOptions();
    }

    /// <summary>The last pass, or null before the first ends.</summary>
    public FennenorNotePass? LastPass { get; private set; }

    /// <summary>Starts the passes once; later calls do nothing.</summary>
    public void Start()
    {
        // The first caller sees 0 and continues; every later caller sees 1 and returns.
        if (Interlocked.Exchange(ref _started, 1) != 0) return;
        if (_options.ListenNetworkChange)
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += OnNetworkChanged;
        _ = Task.Run(LoopAsync);
    }

    /// <summary>A pass out of turn, unless one ran within the gap.</summary>
    public void RequestRefresh()
    {
        lock (_gate)
        {
            // Example: a pass that began at 12:00 ignores a request at 12:05 under the 10-minute
            // gap but wakes for one at 12:11. Already being completed, TrySetResult does nothing
            // more.
            if (_options.Clock.GetUtcNow() - _lastPassAt < _options.OutOfTurnGap) return;
            _wake.TrySetResult();
        }
    }

    public void Dispose()
    {
        if (_options.ListenNetworkChange)
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
        _stop.Cancel();
    }

    private void OnNetworkChanged(object? sender, EventArgs e) => RequestRefresh();

    private async Task LoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            FennenorNotePass pass;
            try
            {
                // A stop surfaces from the pass as OperationCanceledException, which ends the loop
                // without recording a pass.
                pass = await PassAsync(_stop.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (!_stop.IsCancellationRequested)
            {
                _options.Diag("FennenorNoteLadder: pass failed: " + ex.GetType().Name);
                // Any other failure is recorded as NoAnswer at the current floor, so the loop uses
                // the failure wait instead of spinning.
                pass = new FennenorNotePass(FennenorNotePassResult.NoAnswer, "", _service.Floor, null, 0, 0);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            // New, Confirm and Unchanged count as success. NoAnswer, Rejected and Disabled use the
            // shorter failure wait.
            var wait = pass.Result is FennenorNotePassResult.New or FennenorNotePassResult.Confirm or FennenorNotePassResult.Unchanged
                ? _options.AfterSuccess : _options.AfterFailure;
            // Example: 24 h with Unit() = 0.75 gives 24 × 1.05 = 25.2 h.
            wait *= 1 + _options.Jitter * (2 * _options.Unit() - 1);
            Task woken;
            lock (_gate)
            {
                // A wake that was set during the pass is dropped here. Only requests made after
                // this point cut the coming wait.
                if (_wake.Task.IsCompleted) _wake = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                woken = _wake.Task;
            }
            try
            {
                await Task.WhenAny(Task.Delay(wait, _options.Clock, _stop.Token), woken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>One pass over the ladder book.</summary>
    internal async Task<FennenorNotePass> PassAsync(CancellationToken ct)
    {
        var started = _options.Clock.GetTimestamp();
        // Taken under _gate so that RequestRefresh reads a consistent start time.
        lock (_gate) _lastPassAt = _options.Clock.GetUtcNow();
        // When off, the pass still counts as a pass for the gap, and it reports version 0 without
        // touching the network.
        if (!_on())
            return Done(new FennenorNotePass(FennenorNotePassResult.Disabled, "", 0, null, 0, 0));

        var book = FennenorRoadBook.ForNoteLadder(_service.Load(), _mainHost);
        // Each (Rank, Tier) group is one level, and levels are tried in ascending rank and then
        // ascending tier.
        var levels = book.RoadsFor(FennenorRoadUse.SignedOrPublic)
            .GroupBy(r => (r.Rank, r.Tier))
            .OrderBy(g => g.Key.Rank).ThenBy(g => g.Key.Tier);
        using var total = CancellationTokenSource.CreateLinkedTokenSource(ct);
        total.CancelAfter(_options.TotalBudget);
        var best = FennenorNotePassResult.NoAnswer;
        var bestRoad = "";
        var attempts = 0;
        foreach (var level in levels)
        {
            if (total.IsCancellationRequested) break;
            using var levelCts = CancellationTokenSource.CreateLinkedTokenSource(total.Token);
            levelCts.CancelAfter(_options.LevelBudget);
            // Every road gets the outer token as person, so a stop can be told apart from the
            // level's budget running out.
            var pending = level.Select(road => TryRoadAsync(book, road, ct, levelCts.Token)).ToList();
            // Counts roads started, including any later cut off by a winner.
            attempts += pending.Count;
            while (pending.Count > 0)
            {
                var done = await Task.WhenAny(pending).ConfigureAwait(false);
                pending.Remove(done);
                var (road, result) = await done.ConfigureAwait(false);
                if (result is FennenorNotePassResult.New or FennenorNotePassResult.Confirm)
                {
                    // A valid note settles the pass; the rest of the level is cut. A road of the
                    // level that brought the note first makes the pass New.
                    levelCts.Cancel();
                    // Road failures and budget timeouts come back as results rather than
                    // exceptions, so this waits for the cut roads without throwing unless the loop
                    // is stopping.
                    var rest = await Task.WhenAll(pending).ConfigureAwait(false);
                    // FirstOrDefault yields a default tuple with a null Road when no road returned
                    // New; the pattern skips that case.
                    if (result == FennenorNotePassResult.Confirm && rest.FirstOrDefault(r => r.Result == FennenorNotePassResult.New) is { Road: not null } first)
                        (road, result) = first;
                    return Done(Pass(result, road.Id, started, attempts));
                }
                // Strictly greater, so the first road to reach a rank keeps it. Example: NoAnswer,
                // Rejected, Unchanged leaves Unchanged, and a Rejected after that is ignored.
                if (Rank(result) > Rank(best)) (best, bestRoad) = (result, road.Id);
            }
        }
        // A stop during the pass throws here instead of being recorded as NoAnswer.
        ct.ThrowIfCancellationRequested();
        return Done(Pass(best, bestRoad, started, attempts));
    }

    private async Task<(FennenorRoad Road, FennenorNotePassResult Result)> TryRoadAsync(
        FennenorRoadBook book, FennenorRoad road, CancellationToken person, CancellationToken level)
    {
        // Yields at once so that the Select in PassAsync launches every road of the level before
        // any road's synchronous setup runs.
        await Task.Yield();
        var started = _options.Clock.GetTimestamp();
        var result = FennenorNotePassResult.NoAnswer;
        FennenorRoadAttempt? attempt = null;
        try
        {
            using var host = CancellationTokenSource.CreateLinkedTokenSource(level);
            // A road gets HostBudget or whatever is left of the level, whichever is shorter.
            host.CancelAfter(_options.HostBudget);
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(FennenorRoadTransport.ManifestPath, UriKind.Relative));
            request.Headers.UserAgent.TryParseAdd(_options.UserAgent?.Invoke() ?? FennenorBaked.ProductUserAgent);
            attempt = await _transport.SendAsync(book, road, FennenorRoadChannel.Note, request, person, host.Token, null,
                new FennenorAttemptLimits(_options.HostBudget, _options.HostBudget)).ConfigureAwait(false);
            if (attempt.Response is { StatusCode: System.Net.HttpStatusCode.OK } response)
            {
                // Read with no token, so the body read does not depend on the host or level
                // budgets.
                var body = await response.Content.ReadAsStringAsync(CancellationToken.None).ConfigureAwait(false);
                // Outcomes other than the four named ones become Unchanged. A non-200 response or
                // no response leaves NoAnswer.
                result = _service.AcceptFromNetwork(body).Result switch
                {
                    FennenorNoteAcceptResult.New => FennenorNotePassResult.New,
                    FennenorNoteAcceptResult.Confirm => FennenorNotePassResult.Confirm,
                    FennenorNoteAcceptResult.Disabled => FennenorNotePassResult.Disabled,
                    FennenorNoteAcceptResult.Rejected => FennenorNotePassResult.Rejected,
                    _ => FennenorNotePassResult.Unchanged,
                };
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !person.IsCancellationRequested)
        {
            // A budget timeout lands here as a logged NoAnswer. Cancellation caused by a stop
            // passes the filter unlogged and propagates.
            _options.Diag($"FennenorNoteLadder: {road.Id}: {ex.GetType().Name}");
        }
        finally
        {
            // Journal errors are swallowed so they cannot replace the road's result or hide an
            // exception already in flight.
            try
            {
                _options.Journal().Write("NOTE", ("road", road.Id), ("kind", road.Kind.ToString()),
                    ("outcome", attempt is null ? "error" : attempt.OutcomeOf(FennenorAttemptClassifier.Classify(attempt.Facts()))),
                    ("trust", FennenorRoadIdentity.WireName(attempt?.JournalTrust ?? FennenorRoadTrust.None)),
                    ("result", result.ToString().ToLowerInvariant()),
                    ("ms", (long)_options.Clock.GetElapsedTime(started).TotalMilliseconds));
            }
            catch (Exception)
            {
            }
            // Disposed only after the body has been read and journaled.
            attempt?.Dispose();
        }
        return (road, result);
    }

    private FennenorNotePass Pass(FennenorNotePassResult result, string road, long started, int attempts)
        => new(result, road, _service.Floor, _service.InForce?.Source, (long)_options.Clock.GetElapsedTime(started).TotalMilliseconds, attempts);

    private FennenorNotePass Done(FennenorNotePass pass)
    {
        LastPass = pass;
        _options.Diag($"FennenorNoteLadder: pass {pass.Result} road={pass.Road} v={pass.Version} ms={pass.Ms} attempts={pass.Attempts}");
        return pass;
    }

    /// <summary>
    /// Orders the results a level can leave when no note settles the pass. NoAnswer and Disabled
    /// both score 0, so neither can replace the other.
    /// </summary>
    private static int Rank(FennenorNotePassResult result) => result switch
    {
        FennenorNotePassResult.Unchanged => 2,
        FennenorNotePassResult.Rejected => 1,
        _ => 0,
    };
}
