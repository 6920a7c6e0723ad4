using System.Net;
using ServiceLib.Fennenor.Account.Models;
using ServiceLib.Fennenor.Payment;

namespace ServiceLib.Fennenor.Account;

/// <summary>
/// Extra device seats: the quote for a target, a charge to a saved card, or a bank bill that is
/// watched until the server reports it paid. One live bill per target, so nothing is billed twice.
/// </summary>
public sealed class FennenorSlotTopUpService
{
    public const string ChargeUnknown = "Не удалось подтвердить оплату. Не платите ещё раз. Если деньги списались, а места в профиле не добавились за 10 минут — напишите в поддержку.";

    /// <summary>Marker key of a saved-card seat charge.</summary>
    public const string MarkerKey = "slots";

    private readonly FennenorApiClient _api;
    private readonly FennenorAccountService _account;
    private readonly FennenorChargeMarkerStore _markers;
    private readonly Action<string> _openUrl;
    private readonly FennenorPurchaseService _checks;
    private FennenorSlotBill? _liveBill;

    public FennenorSlotTopUpService(FennenorApiClient api, FennenorAccountService account,
        FennenorChargeMarkerStore markers, Action<string> openUrl)
    {
        _api = api;
        _account = account;
        _markers = markers;
        _openUrl = openUrl;
        _checks = new FennenorPurchaseService(api, account, openUrl, markers);
    }

    /// <summary>The bank bill opened and not settled yet, while its wait window lasts.</summary>
    public FennenorSlotBill? LiveBill
    {
        get
        {
            var bill = Volatile.Read(ref _liveBill);
            return bill is not null && !FennenorPaymentWaitPolicy.IsWindowExpired(DateTimeOffset.UtcNow - bill.CreatedAt)
                ? bill
                : null;
        }
    }

    /// <summary>A quote that prices exactly this target.</summary>
    public static bool Payable(SlotQuoteResponse? quote, int target) =>
        quote is not null && quote.Devices == target && quote.AmountRub > 0 && string.IsNullOrEmpty(quote.Error);

    /// <summary>Saved cards are off while an earlier seat charge to one is unconfirmed.</summary>
    public bool SavedBanned() => _markers.IsBlocking(MarkerKey, DateTimeOffset.UtcNow);

    public async Task<FennenorSlotQuote> QuoteAsync(int target, CancellationToken ct = default)
    {
        try
        {
            var r = await _api.SlotQuoteAsync(target, ct).ConfigureAwait(false);
            if (r.Body is { } quote && Payable(quote, target))
            {
                return new FennenorSlotQuote(quote, null);
            }

            return new FennenorSlotQuote(null, r.Body?.Error switch
            {
                "subscription_inactive" => "Подписка неактивна",
                "devices_max" => "Больше мест добавить нельзя",
                _ => "Не удалось посчитать цену",
            });
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new FennenorSlotQuote(null, "Нет соединения");
        }
    }

    /// <summary>Charges a saved card for the quote; a lost answer keeps saved cards off until it is known.</summary>
    public async Task<FennenorSlotSavedOutcome> PayWithSavedAsync(int target, SlotQuoteResponse quote, FennenorPaymentMethod method,
        CancellationToken ct = default)
    {
        if (SavedBanned())
        {
            return FennenorSlotSavedOutcome.Notice(ChargeUnknown, savedOff: true);
        }

        _markers.Write(MarkerKey, DateTimeOffset.UtcNow);
        QuickPayResponse? resp;
        try
        {
            resp = await _api.SlotQuickPayAsync(new SlotQuickPayRequest(target, method.Id, quote.AmountRub), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return FennenorSlotSavedOutcome.Error(ChargeUnknown, clearSaved: true);
        }

        if (resp is null)
        {
            return FennenorSlotSavedOutcome.Error(ChargeUnknown, clearSaved: true);
        }

        _markers.Clear(MarkerKey);
        if (resp.Paid)
        {
            return FennenorSlotSavedOutcome.Paid(await _account.RefreshMeAsync(ct).ConfigureAwait(false));
        }

        if (resp.MethodDeactivated)
        {
            return FennenorSlotSavedOutcome.Notice(
                string.IsNullOrWhiteSpace(resp.ErrorMessage) ? "Карта отключена. Оплатите через банк." : resp.ErrorMessage,
                savedOff: true);
        }

        return FennenorSlotSavedOutcome.Error(
            string.IsNullOrWhiteSpace(resp.ErrorMessage) ? "Оплата отклонена банком." : resp.ErrorMessage,
            clearSaved: false);
    }

    /// <summary>Opens a bank bill for the seats, or the live one for the same target.</summary>
    public async Task<FennenorSlotBankOutcome> PayViaBankAsync(string plan, int seatsBefore, int target, SlotQuoteResponse quote,
        string methodType, CancellationToken ct = default)
    {
        if (LiveBill is { } live && live.Target == target)
        {
            return FennenorSlotBankOutcome.Opened(live);
        }

        try
        {
            var r = await _api.PaymentCreateAsync(new PaymentCreateRequest(plan, target, methodType) { Kind = "slots" }, ct)
                .ConfigureAwait(false);
            if (r.Status == (int)HttpStatusCode.Conflict)
            {
                return FennenorSlotBankOutcome.AlreadyPaid(
                    new FennenorSlotBill(string.Empty, plan, DateTimeOffset.UtcNow, seatsBefore, target, quote.AmountRub));
            }

            if (r.Status != (int)HttpStatusCode.OK || r.Body is not { } body
                || !FennenorPaymentWaitPolicy.IsUsablePaymentId(body.PaymentId))
            {
                return FennenorSlotBankOutcome.Refused("Не удалось создать платёж. Попробуйте позже.");
            }

            var bill = new FennenorSlotBill(body.PaymentId!, plan, DateTimeOffset.UtcNow, seatsBefore, target, quote.AmountRub);
            if (!_checks.TryReopenConfirmation(body.ConfirmationUrl ?? string.Empty, r.Trust, r.Decides))
            {
                return FennenorSlotBankOutcome.Refused("Ссылка на оплату отклонена.");
            }

            Volatile.Write(ref _liveBill, bill);
            return FennenorSlotBankOutcome.Opened(bill);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return FennenorSlotBankOutcome.Refused("Ошибка сети. Попробуйте позже");
        }
    }

    /// <summary>Waits on the bill's status on the payment ladder until it is paid, refused, or the window closes.</summary>
    public async Task<FennenorSlotWait> WaitBillAsync(FennenorSlotBill bill, CancellationToken ct = default)
    {
        while (true)
        {
            var check = await _checks.CheckPaymentOnceAsync(bill.PaymentId, ct).ConfigureAwait(false);
            if (check.Verdict == FennenorPaymentCheck.Paid)
            {
                Interlocked.CompareExchange(ref _liveBill, null, bill);
                return new FennenorSlotWait(FennenorSlotWaitKind.Paid, string.Empty, check.State);
            }

            if (check.Verdict is FennenorPaymentCheck.Declined or FennenorPaymentCheck.Cancelled or FennenorPaymentCheck.NotFound)
            {
                Interlocked.CompareExchange(ref _liveBill, null, bill);
                return new FennenorSlotWait(FennenorSlotWaitKind.Deadline, "Платёж отменён. Места не добавлены.", null);
            }

            var age = DateTimeOffset.UtcNow - bill.CreatedAt;
            if (FennenorPaymentWaitPolicy.IsWindowExpired(age))
            {
                Interlocked.CompareExchange(ref _liveBill, null, bill);
                return new FennenorSlotWait(FennenorSlotWaitKind.Deadline, ChargeUnknown, null);
            }

            await Task.Delay(FennenorPaymentWaitPolicy.NextDelayMs(age), ct).ConfigureAwait(false);
        }
    }
}
