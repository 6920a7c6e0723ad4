using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using System.Resources;
using System.Threading;
using ServiceLib.Fennenor.Account;
using ServiceLib.Handler;
using ServiceLib.Resx;

namespace ServiceLib.Fennenor.Journal;

// The `UI.<screen>.<state>` vocabulary. Callers pass the screen, its state and an
// optional reference part, and this wraps them into a journal record.
public static class FennenorUiJournal
{
    // The screen the user is on **right now**.
    private static string? s_currentScreen;

    // The last connect state written, so that repeats are dropped.
    private static string? s_lastConnect;

    public static string? CurrentScreen => Volatile.Read(ref s_currentScreen);

    // One screen state. `screen`/`state` are the keys; `msgId`/`flags`/`globes` are
    // optional parts of the record.
    //
    // Every call also **remembers** `screen` for [CurrentScreen].
    public static void Ui(string screen, string state, string? msgId = null, int? flags = null, int? globes = null)
    {
        Volatile.Write(ref s_currentScreen, screen);
        FennenorJournal.Current.Write("UI", ("screen", screen), ("state", state), ("msg_id", msgId), ("flags", flags), ("globes", globes));
    }

    // An **outcome the caller has ALREADY chosen its text for**. The id is recovered
    // from the shown text; connect states go through the de-duplicating connect path.
    public static void Failed(string screen, string state, string shownText)
    {
        // Connect states ignore the given screen and are always recorded under home.
        if (state.StartsWith("connect:", StringComparison.Ordinal))
        {
            Connect(state, MsgIdOf(shownText));
        }
        else
        {
            Ui(screen, state, MsgIdOf(shownText));
        }
    }

    // The explicit **pay** was refused because the returned URL is not on the allow-list.
    public static void PayUrlRejected(string screen, string shownText)
    {
        Ui(screen, "pay:url_rejected", MsgIdOf(shownText));
    }

    // A failed payment. Texts listed in [ChargeUnknownIds] mark the charge outcome as
    // **unknown** rather than failed.
    public static void PayFailed(string screen, string shownText)
    {
        var id = MsgIdOf(shownText);
        // A text no key owns gives a null id and is always recorded as failed, never unknown.
        Ui(screen, id is not null && ChargeUnknownIds.Contains(id) ? "pay:unknown" : "pay:failed", id);
    }

    // The turbine pose mapped onto a connect state on the home screen.
    public static void ConnectPose(FennenorTurbinePose pose)
    {
        var state = pose switch
        {
            FennenorTurbinePose.Connecting => "connect:Connecting",
            FennenorTurbinePose.Connected or FennenorTurbinePose.Partial => "connect:Connected",
            FennenorTurbinePose.Failed => "connect:Failed",
            // Any other pose clears the last state, so the next one is recorded again.
            _ => null,
        };

        if (state is null)
        {
            // Clearing rather than skipping means a later pose equal to the one before the gap is
            // written again, e.g. Connected, other pose, Connected records two rows.
            Volatile.Write(ref s_lastConnect, null);
            return;
        }

        Connect(state, null);
    }

    private static void Connect(string state, string? msgId)
    {
        // Exchange stores the new state and returns the previous one in one step, so two threads
        // reporting the same state cannot both pass; a repeat is dropped even when it carries a
        // different msgId.
        if (Interlocked.Exchange(ref s_lastConnect, state) == state)
        {
            return;
        }

        Ui("home", state, msgId);
    }

    // The server choice on the servers screen, or `auto` when none is given.
    public static void Switch(string? code)
    {
        // Both null and empty code are recorded as switch:auto.
        Ui("servers", $"switch:{(string.IsNullOrEmpty(code) ? "auto" : code)}");
    }

    // A UI-thread gap, tagged with the screen the user was on.
    public static void Stall(long ms)
    {
        FennenorJournal.Current.Write("UISTALL", ("ms", ms), ("screen", CurrentScreen));
    }

    // The key a *known* string came from: the direct constant hit first, then a
    // reverse lookup against the resources of the current UI culture. `null` for
    // text no key owns.
    public static string? MsgIdOf(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        // Constants are checked before resources, so a resource string with the same text still
        // resolves to the constant's id.
        foreach (var (id, constant) in TextConstants)
        {
            if (string.Equals(constant, text, StringComparison.Ordinal))
            {
                return id;
            }
        }

        // For the UI culture **in use**.
        var culture = CultureInfo.CurrentUICulture;
        // The reverse map is built once per culture name and cached; a culture switch builds a new
        // map on first use and keeps the old one.
        if (!ByText.GetOrAdd(culture.Name, _ => TextsOf(culture)).TryGetValue(text, out var msgId))
        {
            return null;
        }

        return msgId;
    }

    // Whether an id is a text constant or a resource string key.
    public static bool IsKnownMsgId(string id) => TextConstants.ContainsKey(id) || ResourceNames.Value.Contains(id);

    // Text → id for every non-empty resource string in the given culture; the first id
    // for a text wins.
    private static IReadOnlyDictionary<string, string> TextsOf(CultureInfo culture)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var id in ResourceNames.Value)
        {
            var text = ResUI.ResourceManager.GetString(id, culture);
            if (text is not { Length: > 0 })
            {
                continue;
            }

            // TryAdd keeps the first key met, so two keys sharing one text always resolve to
            // whichever the invariant set enumerated first.
            map.TryAdd(text, id);
        }

        return map;
    }

    // Every string key of the invariant resource set.
    private static HashSet<string> LoadResourceNames()
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        // Keys come from the invariant set only; a key present only in a localized file is never
        // looked up.
        var set = ResUI.ResourceManager.GetResourceSet(CultureInfo.InvariantCulture, true, true);
        if (set is null)
        {
            return names;
        }

        foreach (DictionaryEntry entry in set)
        {
            // Non-string resources such as images are skipped so the reverse map holds text only.
            if (entry.Key is string name && entry.Value is string)
            {
                names.Add(name);
            }
        }

        return names;
    }

    // Texts that do not come from resources, keyed by the id they are journalled under.
    private static readonly IReadOnlyDictionary<string, string> TextConstants = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["FennenorServerRefusal.ChargeUnknown"] = FennenorServerRefusal.ChargeUnknown,
        [$"{nameof(FennenorPurchaseService)}.{nameof(FennenorPurchaseService.QuickPayWait)}"] = FennenorPurchaseService.QuickPayWait,
        ["FennenorSlotTopUpService.ChargeUnknown"] = FennenorSlotTopUpService.ChargeUnknown,
    };

    // The ids whose text means the charge outcome is unknown.
    private static readonly HashSet<string> ChargeUnknownIds = new(StringComparer.Ordinal)
    {
        "FennenorServerRefusal.ChargeUnknown",
        "FennenorPurchaseService.QuickPayWait",
        "FennenorSlotTopUpService.ChargeUnknown",
    };

    private static readonly Lazy<HashSet<string>> ResourceNames = new(LoadResourceNames);

    // Reverse lookups per culture name.
    private static readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, string>> ByText = new(StringComparer.Ordinal);
}

// UI-thread liveness. A timer outside the UI thread posts a pulse to it and reports how
// late the pulse ran; a pulse still missing after [HangMs] is reported once as a hang.
public sealed class FennenorUiStallWatch : IDisposable
{
    public const int ThresholdMs = 500;
    public const int PulseMs = 250;
    public const int HangMs = 2000;

    // The default watch, created once by `StartDefault`.
    private static FennenorUiStallWatch? s_running;

    private readonly Action<Action> _postToUi;
    private readonly TimeProvider _time;
    private readonly Action<long> _report;
    private readonly ITimer _timer;
    // Whether the watch is running.
    private bool _active;
    // A pulse has been queued and has not run yet.
    private bool _outstanding;
    // The hang of the outstanding pulse has already been reported.
    private bool _hangReported;
    private long _stamp;
    private readonly object _gate = new();

    public FennenorUiStallWatch(Action<Action> postToUi, TimeProvider? time = null, Action<long>? report = null)
    {
        _postToUi = postToUi;
        _time = time ?? TimeProvider.System;
        _report = report ?? FennenorUiJournal.Stall;
        // Created stopped; only SetActive(true) arms it, and every tick re-arms it one-shot, so
        // ticks never overlap.
        _timer = _time.CreateTimer(_ => Tick(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    // THE default watch, created once; it reports through `FennenorUiJournal.Stall`.
    public static FennenorUiStallWatch StartDefault(Action<Action> postToUi) => s_running ??= new FennenorUiStallWatch(postToUi);

    public void SetActive(bool active)
    {
        lock (_gate)
        {
            // Repeated calls with the same value return here, so the timer is not re-armed and the
            // pulse cycle keeps its phase.
            if (_active == active)
            {
                return;
            }

            _active = active;
            _timer.Change(active ? TimeSpan.FromMilliseconds(PulseMs) : Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }
    }

    public void Dispose() => _timer.Dispose();

    /// <summary>
    /// Milliseconds elapsed since timestamp zero of the provider, which keeps stamps comparable
    /// with a fake TimeProvider in tests.
    /// </summary>
    private long NowMs() => (long)_time.GetElapsedTime(0, _time.GetTimestamp()).TotalMilliseconds;

    private void Tick()
    {
        long? hang = null;
        long stamp = 0;
        var queue = false;
        lock (_gate)
        {
            if (!_active)
            {
                return;
            }

            // While a pulse is outstanding no new one is queued, so a frozen thread gets at most
            // one pulse and one hang report.
            if (_outstanding)
            {
                // The pulse is still missing: the thread has not dispatched since.
                var gap = NowMs() - _stamp;
                // With a 250 ms pulse, a freeze is first seen as a hang on the tick at least 2000
                // ms after the stamp; _hangReported stops every later tick repeating it.
                if (gap >= HangMs && !_hangReported)
                {
                    _hangReported = true;
                    hang = gap;
                }
            }
            else
            {
                _outstanding = true;
                _hangReported = false;
                stamp = _stamp = NowMs();
                queue = true;
            }

            _timer.Change(TimeSpan.FromMilliseconds(PulseMs), Timeout.InfiniteTimeSpan);
        }

        // Reporting and posting happen outside the lock so a slow report or a posting that runs
        // inline cannot block on _gate.
        if (hang is { } h)
        {
            Report(h);
        }

        if (queue)
        {
            try
            {
                _postToUi(() => Pulse(stamp));
            }
            catch
            {
                // Posting may fail once the UI thread has shut down; release the pulse so
                // the next tick can queue again.
                lock (_gate)
                {
                    _outstanding = false;
                }
            }
        }
    }

    private void Pulse(long stamp)
    {
        // The delay is measured before taking the lock; a pulse that runs 700 ms late is reported
        // as 700, one that runs 300 ms late is not reported.
        var delay = NowMs() - stamp;
        lock (_gate)
        {
            // A pulse arriving after a hang report still reports its full delay, so one long
            // freeze can give both a hang and a stall row.
            _outstanding = false;
        }

        if (delay >= ThresholdMs)
        {
            Report(delay);
        }
    }

    private void Report(long ms)
    {
        try
        {
            _report(ms);
        }
        catch
        {
            // A watch must never take the VM down with it.
        }
    }
}
