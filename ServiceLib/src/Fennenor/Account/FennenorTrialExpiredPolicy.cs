using System;
using System.Collections.Generic;
using System.Linq;

namespace ServiceLib.Fennenor.Account;

/// <summary>
/// Политика показа попапа об окончании триала и строки цены.
/// Чистая логика — ViewModel только вызывает.
/// </summary>
public static class FennenorTrialExpiredPolicy
{
    /// <summary>Попап сейчас позволен: не открыты окно покупки, окно платежей
    /// и окно успешной оплаты.</summary>
    public static bool UnpromptedAllowed(bool purchaseOpen, bool paymentsOpen, bool successOpen) =>
        !purchaseOpen && !paymentsOpen && !successOpen;

    /// <summary>
    /// Доступ жив — состояние карточки разрешается в <see cref="FennenorHomeCardState.Active"/>.
    /// </summary>
    public static bool IsAlive(AccountState? state, long? planeBExpire, DateTimeOffset? now = null) =>
        state != null && FennenorCardStateResolver.Resolve(state, planeBExpire, now) == FennenorHomeCardState.Active;

    /// <summary>Открыть попап сейчас: ещё не спрашивали, показ позволен (<see cref="UnpromptedAllowed"/>),
    /// есть залогиненный пользователь и доступ не жив.</summary>
    public static bool ShouldAsk(bool askedBefore, bool allowed, AccountState? state, long? planeBExpire, DateTimeOffset? now = null) =>
        !askedBefore && allowed && state?.Me?.User != null && !IsAlive(state, planeBExpire, now);

    /// <summary>Видимость открытого попапа: спрашивали, показ позволен и доступ не жив.</summary>
    public static bool IsVisible(bool asked, bool allowed, AccountState? state, long? planeBExpire, DateTimeOffset? now = null) =>
        asked && allowed && !IsAlive(state, planeBExpire, now);

    /// <summary>Строка цены: со скидкой — цена со скидкой и зачёркнутая базовая,
    /// без скидки — только базовая; нет плана — (null, null).</summary>
    public static (string PriceText, string? StrikeText) PriceLine(FennenorPlanDisplay? month)
    {
        // With no plan the price text is null despite its non-nullable type, so callers must check
        // for null before using it.
        if (month == null)
        {
            return (null!, null);
        }

        // Prices are shown as stored, with no formatting; for example a discounted 199 against a
        // base of 299 gives "199 ₽" and a struck-through "299 ₽".
        if (month.DiscountedPrice is not { } discounted)
        {
            return ($"{month.BasePrice} ₽", null);
        }

        return ($"{discounted} ₽", $"{month.BasePrice} ₽");
    }

    /// <summary>Месячный план (Id == "month") или null, если его нет.</summary>
    public static FennenorPlanDisplay? Month(IReadOnlyList<FennenorPlanDisplay> plans) =>
        plans.FirstOrDefault(p => p.Id == "month");
}
