using System.Globalization;
using ServiceLib.Fennenor.Account.Models;

namespace ServiceLib.Fennenor.Account;

/// <summary>One row of the transactions list.</summary>
public sealed record FennenorPaymentRow(
    string Icon,
    string PlanLabel,
    string DateText,
    string AmountText,
    FennenorPayState State,
    string StateWord);

/// <summary>The transactions list: rows grouped by month, newest first, and the totals.</summary>
public static class FennenorPaymentsFormat
{
    private static readonly string[] Months =
    [
        "Январь", "Февраль", "Март", "Апрель", "Май", "Июнь",
        "Июль", "Август", "Сентябрь", "Октябрь", "Ноябрь", "Декабрь"
    ];

    public static List<FennenorPaymentsGroup> GroupByMonth(IReadOnlyList<PaymentRecord> payments) =>
        GroupByMonth(payments, TimeZoneInfo.Local);

    /// <summary>Months in the given zone, newest first; a payment whose date does not parse goes to a last group "Без даты".</summary>
    public static List<FennenorPaymentsGroup> GroupByMonth(IReadOnlyList<PaymentRecord> payments, TimeZoneInfo zone)
    {
        var dated = payments
            .Select(p => (Record: p, At: FennenorSubscriptionMath.ParseFlexibleUtc(p.CreatedAt) is { } at
                ? TimeZoneInfo.ConvertTime(at, zone)
                : (DateTimeOffset?)null))
            .ToList();
        var groups = dated.Where(d => d.At is not null)
            .OrderByDescending(d => d.At)
            .GroupBy(d => (d.At!.Value.Year, d.At.Value.Month))
            .Select(g => new FennenorPaymentsGroup(
                Months[g.Key.Month - 1] + " " + g.Key.Year.ToString(CultureInfo.InvariantCulture),
                g.Select(d => RowOf(d.Record, zone)).ToList()))
            .ToList();
        var undated = dated.Where(d => d.At is null).Select(d => RowOf(d.Record, zone)).ToList();
        if (undated.Count > 0)
        {
            groups.Add(new FennenorPaymentsGroup("Без даты", undated));
        }

        return groups;
    }

    /// <summary>What the paid payments add up to.</summary>
    public static double SpentRub(IReadOnlyList<PaymentRecord> payments) =>
        payments.Where(p => FennenorPaymentsSection.PayStateOf(p.Status) == FennenorPayState.Paid).Sum(p => p.AmountRub);

    public static string TotalOperationsLine(int count) => count + " " + OperationWord(count);

    public static string TotalSpentLine(double rub) =>
        "Потрачено " + Math.Round(rub, MidpointRounding.AwayFromZero).ToString("#,0", Space) + " ₽";

    private static readonly NumberFormatInfo Space = new() { NumberGroupSeparator = " ", NumberGroupSizes = [3] };

    private static FennenorPaymentRow RowOf(PaymentRecord record, TimeZoneInfo zone)
    {
        var state = FennenorPaymentsSection.PayStateOf(record.Status);
        return new FennenorPaymentRow(
            state switch
            {
                FennenorPayState.Paid => "✅",
                FennenorPayState.Pending => "⏳",
                FennenorPayState.Failed => "❌",
                FennenorPayState.Refund => "↩️",
                _ => "•",
            },
            FennenorPaymentsSection.PayTitle(record),
            FennenorPaymentsSection.WhenText(record.CreatedAt, zone),
            Math.Round(record.AmountRub, MidpointRounding.AwayFromZero).ToString("#,0", Space) + " ₽",
            state,
            state == FennenorPayState.Paid ? string.Empty : FennenorPaymentsSection.PayStateWord(state));
    }

    private static string OperationWord(int n)
    {
        var mod10 = n % 10;
        var mod100 = n % 100;
        if (mod10 == 1 && mod100 != 11)
        {
            return "операция";
        }

        return mod10 is >= 2 and <= 4 && mod100 is < 10 or >= 20 ? "операции" : "операций";
    }
}
