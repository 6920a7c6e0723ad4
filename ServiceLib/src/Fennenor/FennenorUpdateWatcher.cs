/*
 * Keeps one process-wide record of the latest update offer and of the checks that feed it. Start
 * launches a one-off launch check and a six-hourly silent check, both tied to one cancellation
 * source that Stop cancels. EnsureCheckedAsync waits on the launch check, and CheckNowAsync runs a
 * user-driven check alongside the other two. Every result goes through Publish, which stores it
 * under _gate and then raises FennenorUpdateOfferChanged.
 */
using System.Threading;
using System.Threading.Tasks;
using ServiceLib.Common;
using ServiceLib.Events;
using ServiceLib.Models.Configs;

namespace ServiceLib.Fennenor;

public sealed class FennenorUpdateWatcher
{
    private const string Tag = nameof(FennenorUpdateWatcher);

    /// <summary>
    /// 360 minutes gives one tick every six hours, and the first tick comes six hours after Start,
    /// so the launch pass covers startup.
    /// </summary>
    private const int TickMinutes = 360;

    public static FennenorUpdateWatcher Instance { get; } = new();

    private CancellationTokenSource? _cts;
    private Task<FennenorUpdateOffer?>? _launchPass;
    private FennenorUpdateOffer? _current;
    private bool _manualInFlight;
    private readonly object _gate = new();

    private FennenorUpdateWatcher()
    {
    }

    public FennenorUpdateOffer? Current
    {
        get
        {
            lock (_gate)
            {
                return _current;
            }
        }
    }

    public bool IsManualCheckInFlight
    {
        get
        {
            lock (_gate)
            {
                return _manualInFlight;
            }
        }
    }

    public void Start(Config config)
    {
        bool hookExit = false;
        lock (_gate)
        {
            // A live source means the checks are already running, while after Stop clears it, a
            // later Start launches fresh passes.
            if (_cts != null)
            {
                return;
            }

            _cts = new CancellationTokenSource();
            var token = _cts.Token;

            _launchPass = Task.Run(() => RunLaunchPassAsync(config, token), token);
            _ = Task.Run(() => RunPeriodicLoopAsync(config, token), token);

            // The exit hook is subscribed at most once per instance, even across Stop and Start
            // cycles, and the subscription happens outside the lock.
            hookExit = !_exitHooked;
            _exitHooked = true;
        }

        if (hookExit)
        {
            AppEvents.AppExitRequested.AsObservable().Subscribe(_ => Stop());
        }
    }

    private bool _exitHooked;

    public void Stop()
    {
        CancellationTokenSource? cts;
        lock (_gate)
        {
            // The source is swapped out under the lock but cancelled outside it, so a second Stop
            // finds null and does nothing.
            cts = _cts;
            _cts = null;
        }

        try
        {
            cts?.Cancel();
            cts?.Dispose();
        }
        catch (Exception ex)
        {
            Logging.SaveLog(Tag, ex);
        }
    }

    public async Task<FennenorUpdateOffer?> EnsureCheckedAsync(Config config)
    {
        Start(config);

        Task<FennenorUpdateOffer?>? pass;
        lock (_gate)
        {
            pass = _launchPass;
        }

        // If the launch pass faults or returns nothing, the last published offer is returned
        // instead, which may be null.
        if (pass != null)
        {
            try
            {
                return await pass ?? Current;
            }
            catch (Exception ex)
            {
                Logging.SaveLog(Tag, ex);
            }
        }

        return Current;
    }

    public async Task<FennenorUpdateOffer?> CheckNowAsync(Config config)
    {
        lock (_gate)
        {
            // A concurrent manual call does not wait; it gets whatever offer was last stored,
            // possibly null.
            if (_manualInFlight)
            {
                return _current;
            }

            _manualInFlight = true;
        }

        try
        {
            var result = await new FennenorUpdatePresenter(config).CheckAsync();
            return Publish(result);
        }
        finally
        {
            lock (_gate)
            {
                _manualInFlight = false;
            }

            // Raised after the flag clears, even when the check throws, so listeners reading
            // IsManualCheckInFlight see false; on success this is the second event, after the one
            // raised in Publish.
            AppEvents.FennenorUpdateOfferChanged.Publish();
        }
    }

    private async Task<FennenorUpdateOffer?> RunLaunchPassAsync(Config config, CancellationToken token)
    {
        try
        {
            var result = await new FennenorUpdatePresenter(config).CheckAsync(token);
            return Publish(result);
        }
        catch (Exception ex)
        {
            Logging.SaveLog(Tag, ex);
            return null;
        }
    }

    private async Task RunPeriodicLoopAsync(Config config, CancellationToken token)
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromMinutes(TickMinutes));
            while (await timer.WaitForNextTickAsync(token))
            {
                var offer = await new FennenorUpdateService(config, (_, _) => Task.CompletedTask)
                    .SilentCheckIfDueAsync(token);
                // A null result keeps the earlier offer rather than clearing it.
                if (offer != null)
                {
                    Publish(offer);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Logging.SaveLog(Tag, ex);
        }
    }

    private FennenorUpdateOffer Publish(FennenorUpdateOffer offer)
    {
        lock (_gate)
        {
            _current = offer;
        }

        AppEvents.FennenorUpdateOfferChanged.Publish();
        return offer;
    }
}
