using Avalonia.Controls;
using Avalonia.Media;
using ServiceLib.Fennenor.Account;
using ServiceLib.Fennenor.Account.Models;
using ServiceLib.Fennenor.Journal;
using ServiceLib.Common;

namespace v2rayN.Desktop.Views;

// The pay button, the plans and methods as they arrive, and the slot confirm step.
public partial class FennenorPurchaseDialog
{
    /// <summary>A tariff card and its price block.</summary>
    private sealed class TariffView
    {
        public string PlanId { get; init; } = string.Empty;
        public Border Card { get; init; } = null!;
        public TextBlock Price { get; init; } = null!;
    }

    /// <summary>A payment method card: a type (new method) or a saved card.</summary>
    private sealed class MethodView
    {
        public Border Card { get; init; } = null!;
        public FennenorPaymentType Type { get; init; }
        public bool IsSaved { get; init; }
        public int? SavedId { get; init; }
    }

    private async Task OnPayAsync()
    {
        // A seat top-up has its own flow and its own busy flags.
        if (_slotMode)
        {
            await OnSlotPayAsync();
            return;
        }

        // A second press while busy, or a press with no plan selected, does nothing.
        if (_busy || SelectedPlan() is not { } plan)
        {
            return;
        }

        // The device count is taken once, so the payment, the intent and the poll all use the same
        // value.
        var devices = EffectiveDevices();
        _busy = true;
        SetPayBusy(true);
        txtPayError.IsVisible = false;
        try
        {
            EnsureServices();
            // A chosen saved method is charged directly, without a confirmation page.
            if (!_useNewMethod && _selectedMethodId is { } savedId)
            {
                await QuickPayAsync(plan, devices, savedId);
                return;
            }

            // An outstanding payment for the same purchase is reused instead of creating another.
            if (await TryReuseOutstandingPaymentAsync(plan, devices))
            {
                return;
            }

            var type = _selectedType;
            var created = await Task.Run(() => _purchase.CreatePaymentAsync(plan.Id, devices, type, _seatsRange.ServerMax));
            // Only failure paths release the pay button here; after a created payment it stays
            // busy until polling ends.
            if (!created.Ok)
            {
                ShowPayError(created.ErrorText, created.UrlRejected);
                _busy = false;
                SetPayBusy(false);
                return;
            }

            var createdAt = DateTimeOffset.UtcNow;
            // The intent key joins the plan id, the device count and the type's API value with
            // colons.
            var intent = new FennenorPaymentCreateIntent(
                $"{plan.Id}:{devices}:{FennenorPaymentTypes.ApiValue(type)}",
                created.PaymentId, created.ConfirmationUrl, createdAt, created.Trust, created.Decides);
            _paymentId = created.PaymentId;
            _plannedPlan = plan;
            _plannedDevices = devices;
            _purchase.TryReopenConfirmation(created.ConfirmationUrl, created.Trust, created.Decides);
            ShowWaiting();
            // The payment is handed to the pending-payment watcher with its creation time before
            // this dialog starts polling.
            await FennenorPendingPaymentService.Instance.WatchAsync(created.PaymentId, createdAt, intent);
            // PollAsync releases the pay button when it ends.
            await PollAsync(created.PaymentId, plan, devices);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("FennenorPurchaseDialog pay", ex);
            ShowPayError(string.Empty);
            _busy = false;
            SetPayBusy(false);
        }
    }

    private async Task QuickPayAsync(FennenorPlanDisplay plan, int devices, int savedId)
    {
        // The saved method may have left the list since the cards were built. In that case
        // selection falls back to SBP.
        var method = _savedMethods.FirstOrDefault(m => m.Id == savedId);
        if (method is null)
        {
            SelectType(FennenorPaymentType.Sbp);
            ShowPayError(SavedNotShown);
            _busy = false;
            SetPayBusy(false);
            return;
        }

        var outcome = await Task.Run(() => _purchase.QuickPayAsync(plan.Id, devices, method, _seatsRange.ServerMax));
        // Busy is released before the outcome is shown, so the user can try again at once.
        _busy = false;
        SetPayBusy(false);
        if (outcome.Ok && outcome.State is { } state)
        {
            OnPurchaseSucceeded(state, plan, devices);
            return;
        }

        // A deactivated method is removed locally and SBP is selected before the error is shown.
        if (outcome.MethodDeactivated)
        {
            _savedMethods.RemoveAll(m => m.Id == savedId);
            SelectType(FennenorPaymentType.Sbp);
            BuildMethodCards();
            RenderConfirm();
        }
        ShowPayError(outcome.ErrorText ?? string.Empty);
    }

    /// <summary>
    /// Shows a plans load on the sheet. True ends the retry: the server answered, or the retry is
    /// no longer the current one.
    /// </summary>
    private bool ApplyPlansOnUi(FennenorPlansLoad load, int gen)
    {
        // A result from a superseded retry is dropped and stops that retry.
        if (!PlansRetryAlive(gen))
        {
            return true;
        }

        if (load.Plans is { } plans)
        {
            _plans = FennenorPlansModel.MapPlans(plans, DateTimeOffset.UtcNow);
            // The server's device maximum replaces the default only when it sends one.
            _renewDefaults = _renewDefaults with { DevicesMax = plans.DevicesMax ?? _renewDefaults.DevicesMax };
            _seatsRange = FennenorPlansModel.RangeOf(_renewDefaults);
            // The chosen count is clamped into the new range: with a range of 1..5, a count of 7
            // becomes 5.
            _deviceCount = Math.Clamp(_deviceCount, _seatsRange.Min, _seatsRange.ShownMax);
            if (PlanById(_selectedPlanId) is null && _plans.Count > 0)
            {
                // If the selected plan is gone, the default plan is chosen, or else the last plan.
                _selectedPlanId = PlanById(DefaultPlanId)?.Id ?? _plans[^1].Id;
            }
            BuildTariffCards();
        }

        ApplyPlansLoading(false);
        // Loading is cleared either way; a false result lets the caller keep retrying.
        return load.Ok;
    }

    private void ApplyPlansLoading(bool loading)
    {
        _plansLoading = loading;
        // In slot mode the renew rows are hidden, so they are not redrawn.
        if (!_slotMode)
        {
            RenderRenew();
        }
    }

    private void ApplyMethodsResponse(PaymentMethodsResponse? response)
    {
        // Only active methods are kept. No response means no saved methods.
        _savedMethods = response?.Methods.Where(m => m.IsActive).ToList() ?? new List<FennenorPaymentMethod>();
        // Cards are rebuilt only while the confirm step is visible; otherwise the list waits until
        // it is shown.
        if (!stepConfirm.IsVisible)
        {
            return;
        }

        BuildMethodCards();
        if (_slotMode)
        {
            RenderSlotConfirm();
        }
        else
        {
            RenderMethodSelection();
        }
    }

    /// <summary>The confirm step of a seat top-up: the receipt and notes instead of the plan rows.</summary>
    private void RenderSlotConfirm()
    {
        rcvRenew.IsVisible = false;
        rcvSlotHost.IsVisible = true;
        txtConfirmTitle.Text = ExtraSeatsLabel;
        txtConfirmSubtitle.Text = "Способ оплаты";

        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(BuildSlotReceipt(tick: false));
        if (_slotNotice is { } notice)
        {
            body.Children.Add(BuildNote(null, notice, AmberHex));
        }
        if (_slotChargeError is { } charge)
        {
            body.Children.Add(BuildNote(ChargeErrorTitle, charge, ErrorHex));
        }
        if (_slotPayError is { } pay)
        {
            body.Children.Add(BuildNote(PayErrorTitle, pay, ErrorHex));
        }
        rcvSlotHost.Content = body;

        var amount = SlotAmount();
        // An unknown amount shows no price and keeps the button disabled.
        txtPayAmount.Text = amount is { } value ? $"{value} ₽" : string.Empty;
        btnPay.IsEnabled = amount.HasValue && !_slotPaying && !_slotOpened;
        // An opened payment takes precedence over processing in the label.
        txtPayLabel.Text = _slotOpened ? PaymentOpenedLabel : _slotPaying ? "Обработка…" : "ОПЛАТИТЬ";
        RenderMethodSelection();
    }
}
