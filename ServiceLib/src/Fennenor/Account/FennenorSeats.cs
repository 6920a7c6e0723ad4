using ServiceLib.Fennenor.Account.Models;

namespace ServiceLib.Fennenor.Account;

/// <summary>Плашка мест: занято, оплачено и потолок мест.</summary>
public sealed record FennenorSeatsView(int Used, int Limit, int Ceiling)
{
    /// <summary>
    /// Used above the paid Limit is the overflow case that switches the slot action to paying for
    /// the extra seats.
    /// </summary>
    public bool IsOverflow => Used > Limit;

    /// <summary>
    /// Clamped so an overflow never shows negative free seats: Used 5, Limit 3 gives 0, not -2.
    /// </summary>
    public int Free => Math.Max(0, Limit - Used);

    public string Counter =>
        IsOverflow ? $"занято {Used} · оплачено {Limit}" : $"занято {Used} из {Limit}";
}

/// <summary>Действие слота: добавить место или оплатить занятые сверх оплаченного.</summary>
public sealed record FennenorSlotAction(bool PayOverflow, int Target, int Over, int Free)
{
    public string Title => PayOverflow ? "Оплатить занятые места" : "Добавить место";

    public string Subtitle =>
        PayOverflow
            ? FennenorSeats.SlotWord(Over) + " сверх оплаченного · или отвяжите лишних"
            : Free > 0
                ? "сейчас свободно " + FennenorSeats.SlotWord(Free)
                : "для ещё одного устройства";
}

/// <summary>Места устройств: плашка, действие слота и подписи к выбору мест.</summary>
public static class FennenorSeats
{
    public const string Caption = "МЕСТА ДЛЯ УСТРОЙСТВ";

    /// <summary>
    /// Плашка мест только у активной собственной подписки; у общей (shared) места чужие.
    /// </summary>
    public static FennenorSeatsView SeatsOf(SubscriptionInfo subscription, bool isActive)
    {
        if (subscription == null || !isActive || subscription.IsShared) return null;
        // Limit is forced to at least 1, so a zero or negative limit still shows one paid seat.
        var limit = Math.Max(1, subscription.DevicesLimit);
        return new FennenorSeatsView(
            Math.Max(0, subscription.DevicesCount),
            limit,
            FennenorPlansModel.DevicesCeilingOf(subscription.DevicesMax));
    }

    /// <summary>
    /// Действие слота в плашке мест. На потолке действия нет. Без перелива - добавить место,
    /// при переливе - оплатить занятые сверх оплаченного. Счётчик строки - в <see cref="FennenorSeatsView.Counter" />.
    /// </summary>
    public static FennenorSlotAction SlotActionOf(FennenorSeatsView seats)
    {
        // At or above the ceiling no seat can be added, and callers get null instead of an action.
        if (seats.Limit >= seats.Ceiling) return null;
        if (!seats.IsOverflow)
        {
            return new FennenorSlotAction(
                PayOverflow: false,
                Target: seats.Limit + 1,
                Over: 0,
                Free: seats.Free);
        }

        // Target is capped at the ceiling: Used 12, Limit 3, Ceiling 10 gives Target 10 but Over
        // 9.
        return new FennenorSlotAction(
            PayOverflow: true,
            Target: Math.Min(seats.Used, seats.Ceiling),
            Over: seats.Used - seats.Limit,
            Free: 0);
    }

    /// <summary>Нижний порог выбора мест: не меньше двух, не выше потолка.</summary>
    public static int MinTargetOf(FennenorSeatsView seats) =>
        Math.Max(2, Math.Min(Math.Max(seats.Limit + 1, seats.Used), seats.Ceiling));

    /// <summary>«N место/места/мест».</summary>
    public static string SlotWord(int n)
    {
        // Russian plural rule: last digit 1 gives "место" except 11; 2-4 give "места" except
        // 12-14. So 21 becomes "21 место", 12 becomes "12 мест" and 22 becomes "22 места".
        var mod10 = n % 10;
        var mod100 = n % 100;
        var word =
            mod10 == 1 && mod100 != 11 ? "место" :
            mod10 >= 2 && mod10 <= 4 && (mod100 < 10 || mod100 >= 20) ? "места" : "мест";
        return $"{n} {word}";
    }

    /// <summary>
    /// Same plural rule as SlotWord, but returns the word alone without the number.
    /// </summary>
    public static string DayWord(int n)
    {
        var mod10 = n % 10;
        var mod100 = n % 100;
        if (mod10 == 1 && mod100 != 11) return "день";
        if (mod10 >= 2 && mod10 <= 4 && (mod100 < 10 || mod100 >= 20)) return "дня";
        return "дней";
    }

    public static string FromPriceText(int rub) => $"от {rub} ₽";

    /// <summary>
    /// Срок подтверждения мест: остаток подписки, не период покупки. Пока идёт запрос - «считаем цену…»,
    /// без ответа - «цены нет».
    /// </summary>
    public static string ChargeHint(SlotQuoteResponse quote, bool loading)
    {
        if (loading) return "считаем цену…";
        if (quote == null) return "цены нет";
        // Billed days take precedence; the days left are used only when BilledDays is zero or
        // negative.
        var days = quote.BilledDays > 0 ? quote.BilledDays : quote.DaysLeft;
        var word = DayWord(days);
        // Zero or negative days yield null, so no hint is shown.
        if (days <= 0) return null;
        // Billing for fewer days than remain drops "оставшиеся", since the charge does not cover
        // the whole remainder.
        if (quote.BilledDays is >= 1 && quote.BilledDays < quote.DaysLeft)
            return $"за {days} {word}";
        // Singular agreement: "оставшийся 1 день" against "оставшиеся 5 дней".
        if (word == "день") return $"за оставшийся {days} {word}";
        return $"за оставшиеся {days} {word}";
    }

    /// <summary>Вторая строка суммы. При переливе - занятое и оплаченное, иначе - текущее число мест.</summary>
    public static string NowHint(FennenorSeatsView seats) =>
        seats.IsOverflow ? $"занято {seats.Used}, оплачено {seats.Limit}" : $"сейчас {seats.Limit}";

    /// <summary>Заголовок подтверждения: сколько мест добавляется, не меньше одного.</summary>
    public static string ConfirmTitle(int seatsNow, int target) =>
        "Ещё " + SlotWord(Math.Max(1, target - seatsNow));
}
