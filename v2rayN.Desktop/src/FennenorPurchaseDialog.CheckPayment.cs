/*
 * Handles the outcome side of the purchase sheet: a manual payment-status check, watch results
 * pushed in for the current payment, the status and error texts under the pay button, and the
 * success step. The manual check and a Paid watch result both lead to OnPurchaseSucceeded. It
 * reports the refreshed account state through _onPurchased and, while the sheet is visible, fills
 * the receipt and schedules a hide after three seconds. Watch results are matched against
 * _paymentId, so results for another payment are dropped. Several status texts also clear _busy
 * and re-enable the pay button, while others leave them as they are.
 */
using Avalonia.Threading;
using ServiceLib.Fennenor.Account;
using ServiceLib.Fennenor.Journal;
using ServiceLib.Common;

namespace v2rayN.Desktop.Views;

// Check-payment, watch outcomes, pay status texts and the success step.
public partial class FennenorPurchaseDialog
{
    private async Task OnCheckPaymentAsync()
    {
        // Without a payment id there is nothing to ask about, and while _busy is set the check is
        // skipped.
        if (_paymentId == null || _busy)
        {
            return;
        }
        EnsureServices();
        try
        {
            var status = await Task.Run(() => _api!.PaymentStatusAsync(_paymentId));
            // Only an explicit Paid == true counts; a null body or a false flag falls through to
            // the not-yet text.
            if (status.Body?.Paid == true)
            {
                // The plan fixed when paying takes precedence over the current selection; with
                // neither, even a paid status shows the not-yet text.
                var plan = _plannedPlan ?? SelectedPlan();
                if (plan != null)
                {
                    var state = await Task.Run(() => _account!.RefreshMeAsync());
                    // Devices here come from the live _deviceCount, whereas the watch path passes
                    // _plannedDevices.
                    OnPurchaseSucceeded(state, plan, EffectiveDevices());
                    return;
                }
            }

            txtPayStatus.Text = "Оплата пока не поступила. Попробуйте позже.";
            txtPayStatus.IsVisible = true;
        }
        catch (Exception ex)
        {
            // Failures are only logged, and the status text keeps whatever it showed before.
            Logging.SaveLog("FennenorPurchaseDialog check-payment", ex);
        }
    }

    private void OnPurchaseSucceeded(AccountState state, FennenorPlanDisplay plan, int devices)
    {
        // Once the sheet is hidden, its payment is the watch's to settle and announce: the wait is
        // not discarded, and the sheet does not close itself later.
        if (!IsVisible)
        {
            _onPurchased?.Invoke(state);
            return;
        }
        // The returned task is not awaited.
        FennenorPendingPaymentService.Instance.DiscardOutstandingWaitAsync();
        _onPurchased?.Invoke(state);
        var total = FennenorPlansModel.PriceOf(plan, devices);
        txtSucPlan.Text = plan.Label;
        txtSucDevices.Text = FennenorPurchaseFormat.DevicesLine(devices);
        txtSucAmount.Text = $"{total} ₽";
        // The end date comes from the plan's day count and _currentExpiresAt, which holds the
        // expiry known before this purchase.
        txtSucEndDate.Text = FennenorPurchaseFormat.EndDateLabel(plan.Days, _currentExpiresAt);
        ShowStep(stepSuccess);
        FennenorUiJournal.Ui("pay", "pay_success_shown");
        StartAutoClose();
    }

    private void SetPayBusy(bool busy)
    {
        // Only the button is touched; callers set or clear _busy themselves.
        btnPay.IsEnabled = !busy;
        txtPayLabel.Text = busy ? "Обработка…" : "ОПЛАТИТЬ";
    }

    private void ShowWaiting()
    {
        // Unlike the declined, still-processing and not-found texts, this one leaves _busy and the
        // pay button unchanged.
        txtPayStatus.Text = "Ожидаем подтверждения оплаты…";
        txtPayStatus.IsVisible = true;
        btnCheckPayment.IsVisible = false;
        txtPayError.IsVisible = false;
    }

    private void ShowDeclined()
    {
        txtPayStatus.Text = "Платёж отменён.";
        txtPayStatus.IsVisible = true;
        btnCheckPayment.IsVisible = false;
        txtPayError.IsVisible = false;
        _busy = false;
        SetPayBusy(false);
    }

    private void ShowStillProcessing()
    {
        txtPayStatus.Text = "Платёж ещё обрабатывается. Приложение проверит его при следующем запуске.";
        txtPayStatus.IsVisible = true;
        btnCheckPayment.IsVisible = false;
        txtPayError.IsVisible = false;
        _busy = false;
        SetPayBusy(false);
    }

    private void ShowNotFound()
    {
        txtPayStatus.Text = "Платёж не найден. Если деньги списаны, напишите в поддержку.";
        txtPayStatus.IsVisible = true;
        btnCheckPayment.IsVisible = false;
        txtPayError.IsVisible = false;
        _busy = false;
        SetPayBusy(false);
    }

    private void ShowCheckPayment()
    {
        txtPayStatus.Text = "Оплата пока не подтверждена.";
        txtPayStatus.IsVisible = true;
        // The error text's visibility is left as it was; only the manual check button is revealed.
        btnCheckPayment.IsVisible = true;
    }

    /// <summary>Whether the sheet is open on that very payment, and so shows its outcome itself.</summary>
    internal bool Watches(string paymentId) => IsVisible && _paymentId == paymentId;

    /// <summary>Applies a watch result only while the dialog is still open and still
    /// watching that very payment (<c>_paymentId</c>); any other result is ignored.</summary>
    private void ApplyWatchOutcome(FennenorPaymentWatchState watch)
    {
        // A hidden sheet, a sheet with no payment, or a result for a different payment id leaves
        // the screen untouched.
        if (!IsVisible || _paymentId == null || _paymentId != watch.PaymentId)
        {
            return;
        }
        switch (watch.Outcome)
        {
            case FennenorPaymentWatchOutcome.Paid:
                // A Paid result shows the receipt only when it carries account state and a plan
                // can be found; otherwise a plain confirmation line is shown and the button is
                // released.
                var paidPlan = watch.State != null ? _plannedPlan ?? SelectedPlan() : null;
                if (paidPlan != null)
                {
                    OnPurchaseSucceeded(watch.State!, paidPlan, _plannedDevices);
                }
                else
                {
                    txtPayStatus.Text = "Оплата прошла. Подписка активна.";
                    txtPayStatus.IsVisible = true;
                    btnCheckPayment.IsVisible = false;
                    txtPayError.IsVisible = false;
                    _busy = false;
                    SetPayBusy(false);
                }
                break;
            case FennenorPaymentWatchOutcome.Declined:
                ShowDeclined();
                break;
            case FennenorPaymentWatchOutcome.NotFound:
                ShowNotFound();
                break;
            // Any other outcome is treated as still processing.
            default:
                ShowStillProcessing();
                break;
        }
    }

    private void ShowPayError(string text, bool urlRejected = false)
    {
        if (urlRejected)
        {
            // The journal area is "slots" in seat top-up mode and "pay" otherwise.
            FennenorUiJournal.PayUrlRejected(_slotMode ? "slots" : "pay", text);
        }
        else
        {
            FennenorUiJournal.PayFailed(_slotMode ? "slots" : "pay", text);
        }
        // A blank or whitespace message is replaced by a generic one.
        txtPayError.Text = string.IsNullOrWhiteSpace(text)
            ? "Ошибка оплаты. Попробуйте позже."
            : text;
        txtPayError.IsVisible = true;
        txtPayStatus.IsVisible = false;
        btnCheckPayment.IsVisible = false;
    }

    /// <summary>
    /// Returns the pay area to idle: button enabled and labelled, all status, error and check
    /// controls hidden.
    /// </summary>
    private void ResetConfirmPayState()
    {
        _busy = false;
        SetPayBusy(false);
        txtPayStatus.IsVisible = false;
        btnCheckPayment.IsVisible = false;
        txtPayError.IsVisible = false;
    }

    private void StartAutoClose()
    {
        // A previous timer is stopped first, so a repeated success cannot leave two timers
        // ticking.
        _autoClose?.Stop();
        _autoClose = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(3000),
        };
        _autoClose.Tick += (_, _) =>
        {
            // One-shot: the first tick stops the timer before hiding the sheet.
            _autoClose?.Stop();
            Hide();
        };
        _autoClose.Start();
    }
}
