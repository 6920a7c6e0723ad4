/*
 * Opens and drives the seat top-up variant of the sheet, and undoes it. ShowSlot resets every slot
 * field from the account state and shows the slot step. It then wires FennenorSlotTopUpService
 * lazily and requests a quote. Changing the target re-quotes, and a sequence counter lets only the
 * newest quote reach the screen. RenderSlot rebuilds the panel from _slotSeats, _slotTarget, the
 * quote and the errors each time. The kassa look overrides the card's background, border and
 * shadow at animation priority, and RestoreSheetLook undoes it by disposing those overrides.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using ServiceLib.Fennenor.Account;
using ServiceLib.Fennenor.Journal;
using ServiceLib.Common;

namespace v2rayN.Desktop.Views;

// Slot top-up entry, route teardown, and slot-sheet look.
public partial class FennenorPurchaseDialog
{
    /// <summary>Opens the seat top-up sheet. A live bill for the same target is
    /// shown as already opened; the quote is requested afresh.</summary>
    public void ShowSlot(AccountState state)
    {
        // The sheet does not open when there are no seats or no slot action for them.
        var seats = FennenorSeats.SeatsOf(state?.Subscription, state?.IsActive ?? false);
        if (seats == null || FennenorSeats.SlotActionOf(seats) == null)
        {
            return;
        }
        _currentExpiresAt = state?.Subscription?.ExpiresAt;
        _slotEndIso = state?.Subscription?.ExpiresAt;
        // Without a subscription plan, DefaultPlanId is used.
        _slotPlan = state?.Subscription?.Plan ?? DefaultPlanId;
        _slotMode = true;
        RestoreSheetLook();
        _slotSeats = seats;
        _slotMinTarget = FennenorSeats.MinTargetOf(seats);
        // The target starts at the minimum allowed seat count.
        _slotTarget = _slotMinTarget;
        _slotQuote = null;
        _slotLastQuoteError = null;
        _slotPayError = null;
        _slotNotice = null;
        _slotChargeError = null;
        // A live bill counts as already opened only when its target equals the starting target.
        _slotOpened = _slots?.LiveBill is { } live && live.Target == _slotTarget;
        _slotSavedOff = false;
        _selectedType = FennenorPaymentType.New;
        _useNewMethod = true;
        _selectedMethodId = null;
        _savedMethods = [];
        _waitHintShown = false;
        RenderSlot();
        ResetConfirmPayState();
        ShowStep(stepSlot);
        FennenorUiJournal.Ui("slots", "pay:opened");
        IsVisible = true;
        Focusable = true;
        Focus();
        PlayIntro();
        // EnsureSlots must precede RequestQuote: with _slots still null, RequestQuote clears the
        // quote and returns without asking.
        EnsureSlots();
        RequestQuote(_slotTarget);
        _ = LoadMethodsAsync();
    }

    private void ResetSlotMode()
    {
        _slotMode = false;
        // Leaving slot mode stops the slot done timer and restores the renewal content and confirm
        // titles.
        _slotDoneClose?.Stop();
        rcvSlotHost.IsVisible = false;
        rcvSlotHost.Content = null;
        rcvRenew.IsVisible = true;
        txtConfirmTitle.Text = "Оформление";
        txtConfirmSubtitle.Text = "Способ оплаты";
        RestoreSheetLook();
    }

    private void UseKassaLook()
    {
        // Earlier overrides are removed first so repeated calls do not stack them.
        RestoreSheetLook();
        IDisposable?[] bindings = [
            dlgCard.SetValue(Border.BackgroundProperty, Brushes.Transparent, BindingPriority.Animation),
            dlgCard.SetValue(Border.BorderThicknessProperty, new Thickness(0), BindingPriority.Animation),
            dlgCard.SetValue(Border.BoxShadowProperty, default(BoxShadows), BindingPriority.Animation),
        ];
        // SetValue may return null, and such entries are skipped; the rest are disposed later to
        // drop the override.
        foreach (var b in bindings)
        {
            if (b != null)
            {
                _kassaLook.Add(b);
            }
        }
    }

    private void RestoreSheetLook()
    {
        foreach (var b in _kassaLook)
        {
            b.Dispose();
        }
        _kassaLook.Clear();
    }

    private void EnsureSlots()
    {
        EnsureServices();
        _slots ??= new FennenorSlotTopUpService(
            _api!,
            _account!,
            ChargeMarkers(),
            url =>
            {
                ProcUtils.ProcessStart(url);
                FennenorUiJournal.Ui("slots", "pay:browser_opened");
            });
    }

    private void ChangeSlotTarget(int delta)
    {
        if (_slotSeats == null)
        {
            return;
        }
        // The upper bound never falls below the minimum, e.g. min 3, ceiling 5, target 5, delta +1
        // clamps to 5, so nothing changes and no re-quote is sent.
        var next = Math.Clamp(_slotTarget + delta, _slotMinTarget, Math.Max(_slotMinTarget, _slotSeats.Ceiling));
        if (next == _slotTarget)
        {
            return;
        }
        _slotTarget = next;
        _slotOpened = _slots?.LiveBill is { } live && live.Target == next;
        _slotPayError = null;
        RequestQuote(next);
    }

    /// <summary>Latest quote wins: responses are sequenced so a slow answer for a
    /// stale target can never overwrite the screen.</summary>
    private void RequestQuote(int to)
    {
        // The counter is bumped before the request so any response already in flight becomes
        // stale.
        var seq = ++_slotQuoteSeq;
        _slotQuote = null;
        RenderSlot();
        var service = _slots;
        if (service == null)
        {
            return;
        }
        _ = Task.Run(async () =>
        {
            var quote = await service.QuoteAsync(to);
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // Responses for an older request, or arriving after slot mode was left, are
                // dropped.
                if (seq != _slotQuoteSeq || !_slotMode)
                {
                    return;
                }
                _slotQuote = quote;
                // The quote error is kept only when no quote came back; a successful quote clears
                // it.
                _slotLastQuoteError = quote.Quote == null ? quote.Failure : null;
                RenderSlot();
                if (stepConfirm.IsVisible)
                {
                    RenderSlotConfirm();
                }
            });
        });
    }

    private ServiceLib.Fennenor.Account.Models.SlotQuoteResponse? LoadedQuote() => _slotQuote?.Quote;

    private int? SlotAmount()
    {
        // An amount exists only when the loaded quote is payable for the current target; otherwise
        // null.
        return FennenorSlotTopUpService.Payable(LoadedQuote(), _slotTarget)
            ? LoadedQuote()!.AmountRub
            : null;
    }

    private void RenderSlot()
    {
        // The panel is rebuilt from scratch on every call.
        slotHost.Children.Clear();
        if (_slotSeats is not { } seats)
        {
            return;
        }
        // Counts are extra seats above the limit, e.g. Limit 3, target 5, min target 4, ceiling 6
        // give extras 2, min 1, max 3, so both minus and plus stay enabled.
        var extras = Math.Max(0, _slotTarget - seats.Limit);
        var minExtras = Math.Max(0, _slotMinTarget - seats.Limit);
        var maxExtras = Math.Max(minExtras, seats.Ceiling - seats.Limit);
        slotHost.Children.Add(BuildQtyRow(ExtraSeatsLabel, extras, extras > minExtras, extras < maxExtras));
        slotHost.Children.Add(new Border { Height = 22 });
        slotHost.Children.Add(BuildSlotReceipt(tick: true));
        if (_slotLastQuoteError is { } qe)
        {
            slotHost.Children.Add(new Border { Height = 12 });
            slotHost.Children.Add(BuildNote(QuoteErrorTitle, qe, ErrorHex));
        }
        if (_slotPayError is { } pe)
        {
            slotHost.Children.Add(new Border { Height = 12 });
            slotHost.Children.Add(BuildNote(PayErrorTitle, pe, ErrorHex));
        }
        slotHost.Children.Add(new Border { Height = 12 });
        slotHost.Children.Add(BuildPayBar());
    }
}
