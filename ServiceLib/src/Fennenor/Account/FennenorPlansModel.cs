using ServiceLib.Fennenor.Account.Models;

namespace ServiceLib.Fennenor.Account;

/// <summary>The plans answer as last loaded, kept in <c>{dir}/fennenor_plans.json</c> so the sheet opens with prices.</summary>
public sealed class FennenorPlansCache
{
    public const string FileName = "fennenor_plans.json";

    private readonly string _path;
    private readonly object _gate = new();

    public FennenorPlansCache(string dir)
    {
        _path = Path.Combine(dir, FileName);
    }

    public PlansResponse? Get()
    {
        lock (_gate)
        {
            try
            {
                return File.Exists(_path)
                    ? JsonSerializer.Deserialize<PlansResponse>(File.ReadAllText(_path), FennenorApiClient.JsonOptions)
                    : null;
            }
            catch (Exception ex)
            {
                Logging.SaveLog("FennenorPlansCache read", ex);
                return null;
            }
        }
    }

    public void Set(PlansResponse plans)
    {
        lock (_gate)
        {
            try
            {
                File.WriteAllText(_path, JsonSerializer.Serialize(plans, FennenorApiClient.JsonOptions));
            }
            catch (Exception ex)
            {
                Logging.SaveLog("FennenorPlansCache write", ex);
            }
        }
    }
}

/// <summary>One plans load: Ok when the server answered with plans; Plans is that answer, or the cached one.</summary>
public sealed record FennenorPlansLoad(bool Ok, PlansResponse? Plans);

/// <summary>Loads the plans and keeps the last good answer in the cache.</summary>
public sealed class FennenorPlansLoader
{
    private static readonly int[] RetryDelays = [2000, 4000, 8000, 15000, 30000];

    private readonly FennenorApiClient _api;
    private readonly FennenorPlansCache _cache;

    public FennenorPlansLoader(FennenorApiClient api, FennenorPlansCache cache)
    {
        _api = api;
        _cache = cache;
    }

    public async Task<FennenorPlansLoad> LoadAsync(CancellationToken ct = default)
    {
        try
        {
            var plans = await _api.PlansAsync(ct).ConfigureAwait(false);
            if (plans?.Plans is { Count: > 0 })
            {
                _cache.Set(plans);
                return new FennenorPlansLoad(true, plans);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Logging.SaveLog("FennenorPlansLoader", ex);
        }

        return new FennenorPlansLoad(false, _cache.Get());
    }

    /// <summary>Wait before retry number <paramref name="attempt"/> (0-based): 2, 4, 8, 15, then 30 s.</summary>
    public static int RetryDelayMs(int attempt) => RetryDelays[Math.Clamp(attempt, 0, RetryDelays.Length - 1)];
}

/// <summary>Plans as the purchase sheet shows them, the device choice and the prices.</summary>
public static class FennenorPlansModel
{
    /// <summary>The device ceiling when the server names none.</summary>
    public const int DefaultDevicesMax = 10;

    public const string DefaultPlanId = "year";

    /// <summary>The purchasable plans with a price, shortest first; a discount counts only until it runs out.</summary>
    public static IReadOnlyList<FennenorPlanDisplay> MapPlans(PlansResponse? plans, DateTimeOffset now)
    {
        if (plans?.Plans is not { } list)
        {
            return [];
        }

        var shown = new List<FennenorPlanDisplay>();
        foreach (var info in list)
        {
            var id = string.IsNullOrEmpty(info.Plan) ? info.Id : info.Plan;
            if (FennenorPaymentsSection.RenewalDays(id) is not { } days
                || (info.PriceRub ?? info.Price) is not { } price || price <= 0
                || shown.Any(p => p.Id == id))
            {
                continue;
            }

            var until = FennenorSubscriptionMath.ParseFlexibleUtc(info.DiscountValidUntil);
            var discounted = info.DiscountedPrice is { } d && d > 0 && d < price
                && (info.DiscountValidUntil is null || (until is { } u && u > now))
                ? d
                : (int?)null;
            shown.Add(new FennenorPlanDisplay
            {
                Id = id,
                Label = LabelOf(id),
                Days = days,
                BasePrice = price,
                DiscountPercent = discounted is null ? 0 : info.DiscountPercent,
                DiscountedPrice = discounted,
            });
        }

        return shown.OrderBy(p => p.Days).ToList();
    }

    /// <summary>The price of a plan for the given number of devices.</summary>
    public static int PriceOf(FennenorPlanDisplay plan, int devices) =>
        (plan.DiscountedPrice ?? plan.BasePrice) * Math.Max(1, devices);

    /// <summary>The base price per 30 days for the devices, or null without a price.</summary>
    public static int? PerMonth(int basePrice, int days, int devices)
    {
        if (basePrice <= 0 || days <= 0)
        {
            return null;
        }

        return (int)Math.Round(basePrice * (double)Math.Max(1, devices) * 30 / days, MidpointRounding.AwayFromZero);
    }

    /// <summary>The server's device ceiling, or <see cref="DefaultDevicesMax"/> when it names none.</summary>
    public static int DevicesCeilingOf(int? devicesMax) =>
        devicesMax is { } max && max > 0 ? max : DefaultDevicesMax;

    /// <summary>
    /// A renewal keeps the active subscription's plan and seats and cannot drop below the devices in
    /// use; without an active subscription it starts at the default plan and one device.
    /// </summary>
    public static FennenorRenewDefaults RenewDefaultsOf(SubscriptionInfo? subscription, bool isActive)
    {
        if (subscription is null || !isActive || subscription.IsShared)
        {
            return new FennenorRenewDefaults(DefaultPlanId, 1, 1, subscription?.DevicesMax, 0);
        }

        var plan = FennenorPaymentsSection.RenewalDays(subscription.Plan ?? string.Empty) is null
            ? DefaultPlanId
            : subscription.Plan!;
        var seats = Math.Max(1, subscription.DevicesLimit);
        return new FennenorRenewDefaults(plan, seats, Math.Max(1, subscription.DevicesCount), subscription.DevicesMax, seats);
    }

    /// <summary>The device choice: up to the server ceiling, or up to the current seats where those are more.</summary>
    public static FennenorSeatsRange RangeOf(FennenorRenewDefaults defaults)
    {
        var serverMax = DevicesCeilingOf(defaults.DevicesMax);
        var shownMax = Math.Max(serverMax, defaults.CurrentSeats);
        return new FennenorSeatsRange(Math.Min(Math.Max(1, defaults.MinDevices), shownMax), shownMax, serverMax, defaults.CurrentSeats);
    }

    /// <summary>The next device count: <paramref name="next"/> if the range allows it, else <paramref name="current"/>.</summary>
    public static int StepDevices(int current, int next, FennenorSeatsRange range)
    {
        if (next < range.Min || next > range.ShownMax)
        {
            return current;
        }

        // Above the server ceiling only the current seats may be kept.
        return range.Allows(next) ? next : current;
    }

    private static string LabelOf(string id) => id switch
    {
        "month" => "1 месяц",
        "quarter" => "3 месяца",
        "halfyear" => "6 месяцев",
        "year" => "12 месяцев",
        _ => id,
    };
}
