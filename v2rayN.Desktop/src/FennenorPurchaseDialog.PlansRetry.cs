/*
 * Retries the plans download in the background, with growing delays, until ApplyPlansOnUi accepts
 * a load. It also holds small helpers for payment methods, plan lookup, brushes and the mono font.
 * Each retry loop carries a generation number, and starting or stopping increments _plansRetryGen.
 * An older loop therefore sees a mismatch at its next check and exits, and gen is also handed to
 * ApplyPlansOnUi. Work finished off the UI thread is posted back to the dispatcher before touching
 * controls.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using ServiceLib.Fennenor.Account;
using ServiceLib.Common;

namespace v2rayN.Desktop.Views;

// Background retry of the plans load with backoff, until the plans apply or the retry is stopped.
public partial class FennenorPurchaseDialog
{

    private void StartPlansRetry()
    {
        // Taking a new generation retires whatever loop was running before.
        var gen = Interlocked.Increment(ref _plansRetryGen);
        _ = RunPlansRetryAsync(gen);
    }

    private void StopPlansRetry()
    {
        // Bumping without starting leaves every running loop with a stale generation.
        Interlocked.Increment(ref _plansRetryGen);
    }

    private bool PlansRetryAlive(int gen)
        => Volatile.Read(ref _plansRetryGen) == gen;

    private void RetryPlansNow()
    {
        StartPlansRetry();
    }

    private async Task RunPlansRetryAsync(int gen)
    {
        try
        {
            EnsureServices();
            var loader = new FennenorPlansLoader(_api!, PlansCache());
            var attempt = 0;
            // Liveness is checked only at the top, so a retired loop may still finish its current
            // load and apply it with its old gen.
            while (PlansRetryAlive(gen))
            {
                SetPlansLoading(true);
                var load = await Task.Run(() => loader.LoadAsync());
                if (await ApplyPlansAsync(load, gen))
                {
                    return;
                }
                // The delay grows with attempt, which starts at 0 and rises by one per failed
                // apply.
                await Task.Delay(FennenorPlansLoader.RetryDelayMs(attempt));
                attempt++;
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog("FennenorPurchaseDialog plans retry", ex);
            // On an exception the spinner is turned off and the loop ends without retrying.
            SetPlansLoading(false);
        }
    }

    private void SetPlansLoading(bool loading)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            ApplyPlansLoading(loading);
        }
        else
        {
            Dispatcher.UIThread.Post(() => ApplyPlansLoading(loading));
        }
    }

    private Task<bool> ApplyPlansAsync(FennenorPlansLoad load, int gen)
    {
        // The completion source carries the UI-thread result back to the awaiting loop; true ends
        // the retry.
        var done = new TaskCompletionSource<bool>();
        if (Dispatcher.UIThread.CheckAccess())
        {
            done.SetResult(ApplyPlansOnUi(load, gen));
        }
        else
        {
            Dispatcher.UIThread.Post(() => done.SetResult(ApplyPlansOnUi(load, gen)));
        }
        return done.Task;
    }

    private async Task LoadMethodsAsync()
    {
        try
        {
            EnsureServices();
            var response = await Task.Run(() => _api!.PaymentMethodsAsync());
            // The response is applied on the UI thread, directly when already there, otherwise
            // posted.
            if (Dispatcher.UIThread.CheckAccess())
            {
                ApplyMethodsResponse(response);
            }
            else
            {
                Dispatcher.UIThread.Post(() => ApplyMethodsResponse(response));
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog("FennenorPurchaseDialog load methods", ex);
        }
    }

    private FennenorPlanDisplay? SelectedPlan()
        => PlanById(_selectedPlanId);

    /// <summary>
    /// An unknown or null id yields null.
    /// </summary>
    private FennenorPlanDisplay? PlanById(string? id)
        => _plans.FirstOrDefault(p => p.Id == id);

    private int EffectiveDevices() => _deviceCount;

    private static Avalonia.Media.SolidColorBrush Brush(string hex)
        => new(Avalonia.Media.Color.Parse(hex), 1d);

    private Avalonia.Media.FontFamily? MonoFont()
    {
        // Null when the resource is missing or is not a FontFamily.
        return this.TryFindResource("Fennenor.Font.Mono", out var value) ? value as Avalonia.Media.FontFamily : null;
    }
}
