using ServiceLib.Fennenor.Freshness;

namespace ServiceLib.Fennenor.Account;

/// <summary>POST /payment (схема v3): 200 - ссылка создана | 409 - устройство уже платило | иначе 0/400.</summary>
public sealed record CreatePaymentOutcome(
    bool Ok,
    string PaymentId,
    string ConfirmationUrl,
    string ErrorText)
{
    /// <summary>
    /// Init-only flag beside the positional fields; false unless an initializer sets it.
    /// </summary>
    public bool UrlRejected { get; init; }

    /// <summary>
    /// Доверие к URL из ответа. Для <see cref="Ok" /> == true: <see cref="FennenorRoadTrust.None" /> у лишь попутного
    /// ответа: смена ссылки в UI решается сессией, не вызовом.
    /// </summary>
    public FennenorRoadTrust Trust { get; init; }

    /// <summary>
    /// <see cref="Trust" /> отвечает за подлинность URL из ответа; решила ли сессия, что
    /// он уже в браузере - другая веха. Поэтому не выводится и живёт вне <see cref="Trust" />.
    /// </summary>
    public bool Decides { get; init; }
}

/// <summary>
/// Уже объявленная, но ещё не открытая в браузере ссылка.
/// CreatedAt - UTC-момент, записанный UI в минуту успешного ответа: с него отсчёт,
/// что именно устарело. Trust/Decides переносятся из <see cref="CreatePaymentOutcome" />.
/// </summary>
public sealed record FennenorPaymentCreateIntent(
    string Key,
    string PaymentId,
    string ConfirmationUrl,
    DateTimeOffset CreatedAt,
    FennenorRoadTrust Trust = FennenorRoadTrust.None,
    bool Decides = false);

/// <summary>
/// Итог опроса GET /me/:aid после возврата юзера со страницы оплаты.
/// Phase - куда решила сессия; State - снимок, на котором это решение построено
/// (для continueAddress / continuePay / второго decidePaymentSuccess); Attempts - число обращений к серверу.
/// </summary>
public sealed record PollOutcome(
    PurchasePhase Phase,
    AccountState State,
    int Attempts);
