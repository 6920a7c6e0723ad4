using System.Net;
using ServiceLib.Fennenor.Account.Models;
using ServiceLib.Fennenor.Freshness;
using ServiceLib.Fennenor.Payment;
using ServiceLib.Fennenor.Roads;

namespace ServiceLib.Fennenor.Account;

/// <summary>Texts of a server refusal whose charge outcome is unknown.</summary>
public static class FennenorServerRefusal
{
    public const string ChargeUnknown = "Не удалось подтвердить оплату. Не платите ещё раз. Если деньги списались, а срок в профиле не обновился за 10 минут — напишите в поддержку.";
}

/// <summary>Result of a plan quick-pay with a saved card; State is the account re-read after a paid charge.</summary>
public sealed record FennenorQuickPayOutcome(bool Ok, AccountState? State, string? ErrorText, bool MethodDeactivated);

/// <summary>
/// The plan purchase: creates a payment and opens its bank page, or charges a saved card, then
/// checks the payment with the server. Only the server says a payment is paid.
/// </summary>
public sealed class FennenorPurchaseService
{
    /// <summary>Shown while an earlier saved-card charge is still unconfirmed.</summary>
    public const string QuickPayWait = "Прошлая оплата без перехода в банк ещё не подтверждена — не платите ещё раз. Если деньги списались, а срок в профиле не обновился за 10 минут — напишите в поддержку.";

    /// <summary>Marker key of a plan quick-pay.</summary>
    public const string PlanMarkerKey = "plan";

    private readonly FennenorApiClient _api;
    private readonly FennenorAccountService _account;
    private readonly Action<string> _openUrl;
    private readonly FennenorChargeMarkerStore? _markers;

    public FennenorPurchaseService(FennenorApiClient api, FennenorAccountService account, Action<string> openUrl,
        FennenorChargeMarkerStore? markers = null)
    {
        _api = api;
        _account = account;
        _openUrl = openUrl;
        _markers = markers;
    }

    /// <summary>POST payment/create; the link is checked against the payment URL rule before it is handed out.</summary>
    public async Task<CreatePaymentOutcome> CreatePaymentAsync(string plan, int devices, FennenorPaymentType type,
        int? devicesMaxSeen = null, CancellationToken ct = default)
    {
        try
        {
            var r = await _api.PaymentCreateAsync(new PaymentCreateRequest(plan, devices, FennenorPaymentTypes.ApiValue(type))
            {
                DevicesMaxSeen = devicesMaxSeen,
            }, ct).ConfigureAwait(false);
            if (r.Status == (int)HttpStatusCode.Conflict)
            {
                return new CreatePaymentOutcome(false, string.Empty, string.Empty, "Это устройство уже оплачено. Обновите профиль.");
            }

            var body = r.Body;
            if (r.Status != (int)HttpStatusCode.OK || body is null
                || !FennenorPaymentWaitPolicy.IsUsablePaymentId(body.PaymentId))
            {
                return new CreatePaymentOutcome(false, string.Empty, string.Empty, "Не удалось создать платёж. Попробуйте позже.");
            }

            if (OpenableUrl(body.ConfirmationUrl, r.Trust, r.Decides) is not { } url)
            {
                return new CreatePaymentOutcome(false, body.PaymentId!, string.Empty, "Ссылка на оплату отклонена.")
                {
                    UrlRejected = true,
                };
            }

            return new CreatePaymentOutcome(true, body.PaymentId!, url, string.Empty)
            {
                Trust = r.Trust,
                Decides = r.Decides,
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new CreatePaymentOutcome(false, string.Empty, string.Empty, "Ошибка сети. Попробуйте позже");
        }
    }

    /// <summary>
    /// Charges a saved card for a plan. A charge whose outcome was lost leaves a marker that
    /// refuses the next one until the wait window has passed.
    /// </summary>
    public async Task<FennenorQuickPayOutcome> QuickPayAsync(string plan, int devices, FennenorPaymentMethod method,
        int? devicesMaxSeen = null, CancellationToken ct = default)
    {
        if (_markers?.IsBlocking(PlanMarkerKey, DateTimeOffset.UtcNow) == true)
        {
            return new FennenorQuickPayOutcome(false, null, QuickPayWait, false);
        }

        _markers?.Write(PlanMarkerKey, DateTimeOffset.UtcNow);
        QuickPayResponse? resp;
        try
        {
            resp = await _api.QuickPayAsync(new QuickPayRequest(plan, devices, method.Id) { DevicesMaxSeen = devicesMaxSeen }, ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // The charge may have gone through: the marker stays.
            return new FennenorQuickPayOutcome(false, null, FennenorServerRefusal.ChargeUnknown, false);
        }

        if (resp is null)
        {
            return new FennenorQuickPayOutcome(false, null, FennenorServerRefusal.ChargeUnknown, false);
        }

        _markers?.Clear(PlanMarkerKey);
        if (!resp.Paid)
        {
            return new FennenorQuickPayOutcome(false, null,
                string.IsNullOrWhiteSpace(resp.ErrorMessage) ? "Оплата отклонена банком." : resp.ErrorMessage,
                resp.MethodDeactivated);
        }

        var state = await _account.RefreshMeAsync(ct).ConfigureAwait(false);
        return new FennenorQuickPayOutcome(true, state, null, resp.MethodDeactivated);
    }

    /// <summary>One status check; a paid payment re-reads the account.</summary>
    public async Task<PaymentCheckOutcome> CheckPaymentOnceAsync(string paymentId, CancellationToken ct)
    {
        FennenorApiResult<PaymentStatusResponse> r;
        try
        {
            r = await _api.PaymentStatusAsync(paymentId, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            return new PaymentCheckOutcome(FennenorPaymentCheck.Unknown, null);
        }

        if (r.Status == (int)HttpStatusCode.Unauthorized)
        {
            return new PaymentCheckOutcome(FennenorPaymentCheck.Unauthorized, null);
        }

        if (r.Status == (int)HttpStatusCode.NotFound || r.Body?.Error == "not_found")
        {
            return new PaymentCheckOutcome(FennenorPaymentCheck.NotFound, null);
        }

        if (r.Body is not { } body)
        {
            return new PaymentCheckOutcome(FennenorPaymentCheck.Unknown, null);
        }

        if (body.Paid)
        {
            var state = await _account.RefreshMeAsync(ct).ConfigureAwait(false);
            return new PaymentCheckOutcome(FennenorPaymentCheck.Paid, state);
        }

        return new PaymentCheckOutcome(body.Status switch
        {
            "canceled" or "cancelled" or "declined" or "failed" => FennenorPaymentCheck.Declined,
            _ => FennenorPaymentCheck.Pending,
        }, null);
    }

    /// <summary>Polls the payment on the wait ladder (3 s, then 15 s) until it settles or the window closes.</summary>
    public async Task<PollOutcome> PollPaymentAsync(string paymentId, CancellationToken ct)
    {
        var started = DateTimeOffset.UtcNow;
        var attempts = 0;
        while (true)
        {
            var check = await CheckPaymentOnceAsync(paymentId, ct).ConfigureAwait(false);
            attempts++;
            switch (check.Verdict)
            {
                case FennenorPaymentCheck.Paid when check.State is { } paid:
                    return new PollOutcome(PurchasePhase.Applied, paid, attempts);
                case FennenorPaymentCheck.Declined:
                case FennenorPaymentCheck.Cancelled:
                case FennenorPaymentCheck.NotFound:
                    return new PollOutcome(PurchasePhase.Failed,
                        await _account.RefreshMeAsync(ct).ConfigureAwait(false), attempts);
            }

            var age = DateTimeOffset.UtcNow - started;
            if (FennenorPaymentWaitPolicy.IsWindowExpired(age) || attempts >= FennenorPaymentWaitPolicy.LadderRequests)
            {
                return new PollOutcome(PurchasePhase.Waiting,
                    await _account.RefreshMeAsync(ct).ConfigureAwait(false), attempts);
            }

            await Task.Delay(FennenorPaymentWaitPolicy.NextDelayMs(age), ct).ConfigureAwait(false);
        }
    }

    /// <summary>Opens the bank page of a created payment again, if the link still passes the rule.</summary>
    public bool TryReopenConfirmation(string url, FennenorRoadTrust trust, bool decides)
    {
        if (OpenableUrl(url, trust, decides) is not { } open)
        {
            return false;
        }

        _openUrl(open);
        return true;
    }

    /// <summary>An absolute https link with no user info and no control characters.</summary>
    public static bool IsSafeConfirmationUrl(string? url)
    {
        if (string.IsNullOrEmpty(url) || url.Any(char.IsControl)
            || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return false;
        }

        return uri.Scheme == Uri.UriSchemeHttps && uri.UserInfo.Length == 0 && uri.Host.Length > 0;
    }

    private static string? OpenableUrl(string? url, FennenorRoadTrust trust, bool decides)
    {
        if (!IsSafeConfirmationUrl(url))
        {
            return null;
        }

        return FennenorPaymentUrlRule.ToOpen(url!, FennenorPaymentUrlRule.ProfileHosts, trust, FennenorRoadWorld.IsOn, decides);
    }
}
