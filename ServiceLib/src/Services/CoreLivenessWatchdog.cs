/*
 * Polls a caller-supplied link check on an Rx interval timer and publishes one snapshot per tick.
 * When the link is dead and the watchdog is armed, it fires reconnect attempts with a growing
 * backoff, up to five attempts. Start resets the backoff and subscribes the timer, Stop disposes
 * it and clears tick state, and NotifyCoreExited queues one extra tick. All mutable state is read
 * and written under _sync, while callbacks and the reconnect run outside the lock. IsStale tells
 * callers whether ticks have stopped arriving, and ProbeAdapter reports OS adapter status through
 * a static seam that can be swapped.
 */
using System.Net.NetworkInformation;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using ServiceLib.Common;
using ServiceLib.Handler;

namespace ServiceLib.Services;

public readonly record struct CoreLivenessSnapshot(
    bool Carrying,
    bool Armed,
    bool Reconnecting,
    EFennenorLinkTruth Truth,
    WitnessKind Witness);

public sealed class CoreLivenessWatchdog : IDisposable
{
    public const int DefaultPollSeconds = 3;
    public const int MaxReconnectAttempts = 5;
    /// <summary>
    /// IsStale reports stale once this many milliseconds pass without a tick; at the default
    /// 3-second poll that is four missed intervals.
    /// </summary>
    public const long DeadmanBudgetMs = 12_000;

    private readonly Func<EFennenorLinkTruth> _carryingTruth;
    private readonly Func<bool> _isArmed;
    private readonly Func<Task> _reconnectAsync;
    private readonly Action<CoreLivenessSnapshot> _onSnapshot;
    private readonly IScheduler _scheduler;
    private readonly TimeSpan _pollInterval;
    private readonly Func<long> _monotonicNowMs;
    private readonly object _sync = new();

    /// <summary>
    /// ProbeAdapter always calls through this field, so assigning it replaces the OS lookup for
    /// every caller.
    /// </summary>
    internal static Func<string, EAdapterProbe> AdapterProbeSeam = ProbeAdapterFromOs;

    private IDisposable? _timer;
    private bool _reconnecting;
    /// <summary>
    /// Keeps a second reconnect from starting while one is still awaited; TickAsync clears it in
    /// its finally block.
    /// </summary>
    private bool _reconnectInFlight;
    private int _reconnectAttempts;
    /// <summary>
    /// Counts dead, armed ticks since the last attempt; it keeps counting while a reconnect is in
    /// flight.
    /// </summary>
    private int _ticksSinceAttempt;
    private bool _disposed;
    private bool _everTicked;
    private long _lastTickMs;

    public CoreLivenessWatchdog(
        Func<EFennenorLinkTruth> carryingTruth,
        Func<bool> isArmed,
        Func<Task> reconnectAsync,
        Action<CoreLivenessSnapshot> onSnapshot,
        IScheduler scheduler,
        TimeSpan? pollInterval = null,
        Func<long>? monotonicNowMs = null)
    {
        _carryingTruth = carryingTruth ?? throw new ArgumentNullException(nameof(carryingTruth));
        _isArmed = isArmed ?? throw new ArgumentNullException(nameof(isArmed));
        _reconnectAsync = reconnectAsync ?? throw new ArgumentNullException(nameof(reconnectAsync));
        _onSnapshot = onSnapshot ?? throw new ArgumentNullException(nameof(onSnapshot));
        _scheduler = scheduler ?? throw new ArgumentNullException(nameof(scheduler));
        _pollInterval = pollInterval ?? TimeSpan.FromSeconds(DefaultPollSeconds);
        // TickCount64 is milliseconds since system start, so changes to the wall clock do not
        // affect staleness.
        _monotonicNowMs = monotonicNowMs ?? (() => Environment.TickCount64);
    }

    public bool IsRunning
    {
        get { lock (_sync) { return _timer != null; } }
    }

    public bool HasEverTicked
    {
        get { lock (_sync) { return _everTicked; } }
    }

    public bool IsStale(long nowMs)
    {
        lock (_sync)
        {
            if (!_everTicked) return true;
            return nowMs - _lastTickMs >= DeadmanBudgetMs;
        }
    }

    public void Start()
    {
        lock (_sync)
        {
            if (_disposed || _timer != null) return;
            ResetBackoffLocked();
            // _everTicked stays false here, so IsStale still returns true until the first real
            // tick.
            _lastTickMs = _monotonicNowMs();
            _timer = Observable
                .Interval(_pollInterval, _scheduler)
                .Subscribe(tick => _ = TickAsync());
        }
    }

    public void Stop()
    {
        IDisposable? t;
        lock (_sync)
        {
            t = _timer;
            _timer = null;
            ResetBackoffLocked();
            _everTicked = false;
        }
        // The timer is disposed outside the lock, so disposal never runs while _sync is held.
        t?.Dispose();
    }

    public void NotifyCoreExited()
    {
        if (!IsRunning) return;
        // The extra tick runs on the watchdog's scheduler, not on the caller's thread.
        _scheduler.Schedule(() => _ = TickAsync());
    }

    public async Task TickAsync()
    {
        EFennenorLinkTruth carry;
        bool armed;
        try
        {
            carry = _carryingTruth();
            armed = _isArmed();
        }
        catch (Exception ex)
        {
            Logging.SaveLog("CoreLivenessWatchdog probe", ex);
            try { _onSnapshot(StampNotKnowing()); }
            catch (Exception ex2) { Logging.SaveLog("CoreLivenessWatchdog snapshot", ex2); }
            return;
        }

        // An Unknown reading publishes a not-knowing snapshot and leaves the backoff counters
        // untouched.
        if (carry == EFennenorLinkTruth.Unknown)
        {
            try { _onSnapshot(StampNotKnowing()); }
            catch (Exception ex) { Logging.SaveLog("CoreLivenessWatchdog snapshot", ex); }
            return;
        }

        var carrying = carry == EFennenorLinkTruth.Alive;
        var triggerReconnect = false;
        bool reconnecting;

        lock (_sync)
        {
            _everTicked = true;
            _lastTickMs = _monotonicNowMs();
            // Link alive resets the backoff; dead but disarmed neither attempts nor resets, so
            // _reconnecting keeps its earlier value.
            if (carrying)
            {
                ResetBackoffLocked();
            }
            else if (armed)
            {
                _reconnecting = true;
                _ticksSinceAttempt++;
                // Attempt n+1 needs more than n dead ticks since attempt n. Trace: attempt 1 on
                // dead tick 1, attempt 2 on tick 3, attempt 3 on tick 6, attempt 4 on tick 10,
                // attempt 5 on tick 15. After that, no attempt fires until a carrying tick resets
                // the counters.
                if (!_reconnectInFlight
                    && _reconnectAttempts < MaxReconnectAttempts
                    && _ticksSinceAttempt > _reconnectAttempts)
                {
                    _ticksSinceAttempt = 0;
                    _reconnectAttempts++;
                    _reconnectInFlight = true;
                    triggerReconnect = true;
                }
            }
            reconnecting = _reconnecting;
        }

        try
        {
            _onSnapshot(new CoreLivenessSnapshot(
                carrying,
                armed,
                reconnecting,
                carrying ? EFennenorLinkTruth.Alive : EFennenorLinkTruth.Dead,
                WitnessKind.Poll));
        }
        catch (Exception ex)
        {
            Logging.SaveLog("CoreLivenessWatchdog snapshot", ex);
        }

        // The snapshot is published before the reconnect starts, and the reconnect is awaited
        // outside the lock.
        if (triggerReconnect)
        {
            try
            {
                await _reconnectAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logging.SaveLog("CoreLivenessWatchdog reconnect", ex);
            }
            finally
            {
                // Clearing the flag in finally lets a later tick try again even when the reconnect
                // threw.
                lock (_sync) { _reconnectInFlight = false; }
            }
        }
    }

    public static EAdapterProbe ProbeAdapter(string alias)
    {
        return AdapterProbeSeam(alias);
    }

    private static EAdapterProbe ProbeAdapterFromOs(string alias)
    {
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // The first adapter whose name matches case-insensitively decides the result. No
                // match returns Down, and an enumeration failure returns Unknown.
                if (!string.Equals(nic.Name, alias, StringComparison.OrdinalIgnoreCase)) continue;
                return nic.OperationalStatus == OperationalStatus.Up
                    ? EAdapterProbe.Up
                    : EAdapterProbe.Down;
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog("CoreLivenessWatchdog adapter probe", ex);
            return EAdapterProbe.Unknown;
        }
        return EAdapterProbe.Down;
    }

    private CoreLivenessSnapshot StampNotKnowing()
    {
        lock (_sync)
        {
            _everTicked = true;
            _lastTickMs = _monotonicNowMs();
            // The tick time is refreshed so that a failing or unknown probe does not also make the
            // watchdog look stale; carrying and armed are reported as false.
            return new CoreLivenessSnapshot(false, false, _reconnecting, EFennenorLinkTruth.Unknown, WitnessKind.ProbeThrew);
        }
    }

    private void ResetBackoffLocked()
    {
        _reconnecting = false;
        _reconnectAttempts = 0;
        _ticksSinceAttempt = 0;
    }

    public void Dispose()
    {
        lock (_sync)
        {
            // Dispose runs only once, and setting _disposed makes any later Start a no-op.
            if (_disposed) return;
            _disposed = true;
        }
        Stop();
    }
}
