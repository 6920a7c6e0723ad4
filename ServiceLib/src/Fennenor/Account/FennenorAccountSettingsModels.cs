/*
 * Holds display records for plans, renewal defaults and seat ranges, plus static helpers that
 * build Russian UI text for device counts, plan end dates and saved payment methods.
 */
using ServiceLib.Fennenor.Account.Models;
using ServiceLib.Models;

namespace ServiceLib.Fennenor.Account;

/// <summary>Отображаемая строка тарифа.</summary>
public sealed record FennenorPlanDisplay
{
    public required string Id { get; init; }
    public required string Label { get; init; }
    public int Days { get; init; }
    public int BasePrice { get; init; }
    public int DiscountPercent { get; init; }
    public int? DiscountedPrice { get; init; }
}

/// <summary>Значения по умолчанию для продления.</summary>
public sealed record FennenorRenewDefaults(string PlanId, int Devices, int MinDevices, int? DevicesMax, int CurrentSeats);

/// <summary>Диапазон выбора устройств.</summary>
public sealed record FennenorSeatsRange(int Min, int ShownMax, int ServerMax, int CurrentSeats)
{
    /// <summary>
    /// A count passes if it is within the server maximum or equals the current seats, so a user
    /// already above the limit can renew at that count; Min is not checked here. With ServerMax 5
    /// and CurrentSeats 7, 7 passes but 6 fails.
    /// </summary>
    public bool Allows(int seats) => seats <= ServerMax || seats == CurrentSeats;
}

public static class FennenorPurchaseFormat
{
    private static readonly string[] GenitiveMonths =
    [
        "января", "февраля", "марта", "апреля", "мая", "июня",
        "июля", "августа", "сентября", "октября", "ноября", "декабря"
    ];

    public static string DeviceWord(int devices)
    {
        var mod10 = devices % 10;
        var mod100 = devices % 100;
        if (mod10 == 1 && mod100 != 11)
        {
            return "устройство";
        }

        // The second pattern applies to mod100 and excludes the teens: 22 gives "устройства",
        // while 12 falls through to "устройств".
        if (mod10 is >= 2 and <= 4 && mod100 is < 10 or >= 20)
        {
            return "устройства";
        }

        return "устройств";
    }

    public static string DevicesLine(int devices) => $"{devices} {DeviceWord(devices)}";

    public static string EndDateLabel(int days, string currentExpiresAt)
    {
        // A zero or negative duration yields an empty label instead of a date.
        if (days <= 0)
        {
            return string.Empty;
        }

        var now = DateTimeOffset.UtcNow;
        var parsed = FennenorSubscriptionMath.ParseFlexibleUtc(currentExpiresAt);
        // Time is added to the current expiry when it parses and is still ahead, otherwise to now:
        // with 10 days left and 30 bought, the end falls 40 days from now.
        var baseTime = parsed is { } b && b > now ? b : now;
        // Converted to local time before reading day and month, so the label matches the user's
        // calendar.
        var end = baseTime.AddDays(days).ToLocalTime();
        return $"{end.Day} {GenitiveMonths[end.Month - 1]} {end.Year}";
    }

    /// <summary>
    /// Falls back from the title to the masked last four digits, then to a name by method type,
    /// then to a generic label.
    /// </summary>
    public static string SavedMethodLabel(FennenorPaymentMethod method)
    {
        if (!string.IsNullOrWhiteSpace(method.Title))
        {
            return method.Title;
        }

        if (!string.IsNullOrWhiteSpace(method.Last4))
        {
            return "•••• " + method.Last4;
        }

        return method.MethodType switch
        {
            "sbp" => "СБП",
            "sberbank" => "SberPay",
            "tinkoff_bank" => "T-Pay",
            "bank_card" => "Карта",
            _ => "Сохранённый способ",
        };
    }
}
