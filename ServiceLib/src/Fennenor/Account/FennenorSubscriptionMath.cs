/*
 * Computes subscription time-left figures from the string timestamps on SubscriptionInfo. It first
 * turns each timestamp into a UTC instant with ParseFlexibleUtc. IsEffectivelyActive decides
 * whether a subscription still counts as running. Calculate builds the full progress record, or a
 * zeroed record with HasProgress false when either end is missing or unparseable. DaysHoursUntil
 * gives similar figures from a Unix expiry in seconds. All members are static and keep no state;
 * every time comparison uses the current UTC clock unless a time is passed in.
 */
using System.Globalization;
using ServiceLib.Fennenor.Account.Models;

namespace ServiceLib.Fennenor.Account;

/// <summary>Time-left progress for a subscription; hours are shown for a trial or when fewer
/// than 72 hours remain.</summary>
public sealed record FennenorSubscriptionProgress(
    double Progress,
    long DaysLeft,
    long HoursLeft,
    long TotalDays,
    string StartFormatted,
    string EndFormatted,
    bool IsTrial,
    bool ShowHours,
    long EndInstantMs,
    bool HasProgress);

public static class FennenorSubscriptionMath
{
    private const long MsPerDay = 86_400_000L;
    private const long MsPerHour = 3_600_000L;
    private const long Hours72 = 72;

    /// <summary>
    /// Only the exact status "active" qualifies. A missing or unparseable expiry still counts as
    /// active, so only a parseable expiry in the past turns an active subscription off.
    /// </summary>
    public static bool IsEffectivelyActive(SubscriptionInfo? sub)
    {
        if (sub is null)
        {
            return false;
        }

        if (sub.Status != "active")
        {
            return false;
        }

        if (string.IsNullOrEmpty(sub.ExpiresAt))
        {
            return true;
        }

        var exp = ParseFlexibleUtc(sub.ExpiresAt);
        if (exp is null)
        {
            return true;
        }

        return exp.Value.ToUnixTimeMilliseconds() > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    public static FennenorSubscriptionProgress Calculate(SubscriptionInfo? sub)
    {
        if (sub is null)
        {
            return NoProgress(false);
        }

        // The start time falls back from StartedAt to StartDate to CreatedAt, taking the first one
        // that is not null.
        var start = sub.StartedAt ?? sub.StartDate ?? sub.CreatedAt;
        return Calculate(start, sub.ExpiresAt, sub.Plan);
    }

    public static FennenorSubscriptionProgress Calculate(string? startIso, string? endIso, string? plan)
    {
        var isTrial = plan == "trial";
        var start = ParseFlexibleUtc(startIso);
        var end = ParseFlexibleUtc(endIso);
        if (start is null || end is null)
        {
            return NoProgress(isTrial);
        }

        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var startMs = start.Value.ToUnixTimeMilliseconds();
        var endMs = end.Value.ToUnixTimeMilliseconds();
        var totalMs = endMs - startMs;
        var elapsedMs = now - startMs;
        var leftMs = Math.Max(endMs - now, 0);

        // For example, with a 10-day span and 4 days elapsed, progress is 0.4. Times before the
        // start clamp to 0 and times after the end clamp to 1. A zero or negative span reports 1.0
        // instead of dividing by zero.
        double progress = totalMs > 0
            ? Math.Clamp((double)elapsedMs / totalMs, 0.0, 1.0)
            : 1.0;

        // Integer division truncates, so 3.5 days left gives DaysLeft 3 and HoursLeft 84. Because
        // leftMs is already floored at 0, an expired subscription shows 0 and 0.
        var daysLeft = Math.Max(leftMs / MsPerDay, 0);
        var hoursLeft = Math.Max(leftMs / MsPerHour, 0);
        // A span shorter than one day is still reported as 1 total day.
        var totalDays = Math.Max(totalMs / MsPerDay, 1);
        bool showHours = isTrial || hoursLeft < Hours72;

        return new FennenorSubscriptionProgress(
            Progress: progress,
            DaysLeft: daysLeft,
            HoursLeft: hoursLeft,
            TotalDays: totalDays,
            StartFormatted: FormatDate(start.Value),
            EndFormatted: FormatDate(end.Value),
            IsTrial: isTrial,
            ShowHours: showHours,
            EndInstantMs: endMs,
            HasProgress: true);
    }

    public static (long DaysLeft, long HoursLeft, bool LowTime, string ExpireDate, bool IsActive) DaysHoursUntil(
        long expireEpoch, DateTimeOffset? now = null)
    {
        var nowMs = (now ?? DateTimeOffset.UtcNow).ToUnixTimeMilliseconds();
        // expireEpoch is in seconds, unlike the millisecond values used elsewhere, so it is
        // converted first.
        var expMs = DateTimeOffset.FromUnixTimeSeconds(expireEpoch).ToUnixTimeMilliseconds();
        var diffMs = Math.Max(expMs - nowMs, 0);
        var days = diffMs / MsPerDay;
        var hours = diffMs / MsPerHour;
        // For example, 71h59m left truncates to 71 hours, which counts as low time.
        var lowTime = hours < Hours72;
        var expDate = DateTimeOffset.FromUnixTimeSeconds(expireEpoch);
        var isActive = expMs > nowMs;
        return (days, hours, lowTime, FormatDate(expDate), isActive);
    }

    private static FennenorSubscriptionProgress NoProgress(bool isTrial) =>
        new(0, 0, 0, 0, string.Empty, string.Empty, isTrial, false, 0, false);

    /// <summary>
    /// The date is always rendered from the UTC value with the invariant culture, so the output
    /// does not depend on the machine's locale or time zone.
    /// </summary>
    private static string FormatDate(DateTimeOffset dt) =>
        dt.UtcDateTime.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);

    /// <summary>ISO, "yyyy-MM-dd HH:mm:ss" or "yyyy-MM-dd" strings → UTC instant.</summary>
    public static DateTimeOffset? ParseFlexibleUtc(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // The general parse comes first. Strings without an offset are taken as UTC, and strings
        // with an offset are shifted to UTC.
        if (DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dto))
        {
            return dto.ToUniversalTime();
        }

        if (DateTime.TryParseExact(raw, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var naive))
        {
            return new DateTimeOffset(DateTime.SpecifyKind(naive, DateTimeKind.Utc));
        }

        // As a last resort, only the first ten characters are parsed as a date, so anything after
        // the date is ignored and the result is midnight UTC.
        if (DateTime.TryParseExact(raw.Length >= 10 ? raw[..10] : raw, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dateOnly))
        {
            return new DateTimeOffset(DateTime.SpecifyKind(dateOnly.Date, DateTimeKind.Utc));
        }

        return null;
    }
}
