using ServiceLib.Fennenor.Freshness;
using ServiceLib.Models.Configs;
using ServiceLib.Models.Entities;

namespace ServiceLib.Fennenor.Account;

/// <summary>
/// The one state of the home card, the pro card and the connect gate. A live /me that decides has
/// the last word; without one (offline, error, not loaded yet) the subscription's own expiry
/// (plane B, from the subscription's userinfo header) may show the access as alive.
/// </summary>
public static class FennenorCardStateResolver
{
    public static FennenorHomeCardState Resolve(AccountState state, long? planeBExpire, DateTimeOffset? now = null)
    {
        if (state.IsActive)
        {
            return FennenorHomeCardState.Active;
        }

        var at = now ?? DateTimeOffset.UtcNow;
        var planeBAlive = planeBExpire is > 0 and < FennenorSubUserinfo.MaxRenderableEpochSeconds
            && DateTimeOffset.FromUnixTimeSeconds(planeBExpire.Value) > at;
        return state.Phase switch
        {
            AccountPhase.Loaded when state.Me?.Decides != false => FennenorHomeCardState.Inactive,
            AccountPhase.Error => planeBAlive ? FennenorHomeCardState.Active : FennenorHomeCardState.Error,
            _ when planeBAlive => FennenorHomeCardState.Active,
            _ when state.Subscription is not null => FennenorHomeCardState.Inactive,
            _ => FennenorHomeCardState.Offline,
        };
    }
}

/// <summary>Picks the program's subscription row (one whose URL carries the account's sub uuid) and its expiry.</summary>
public static class FennenorPlaneBSelector
{
    /// <summary>The first row whose URL passes <paramref name="hasSubUuid"/>, or null.</summary>
    public static SubItem? SelectConnectSub(IEnumerable<SubItem>? subs, Func<string, bool> hasSubUuid) =>
        subs?.FirstOrDefault(s => !string.IsNullOrEmpty(s.Url) && hasSubUuid(s.Url));

    /// <summary>That row's expiry in epoch seconds when it has a positive one, else null.</summary>
    public static long? SelectRenderableExpire(IEnumerable<SubItem>? subs, Func<string, bool> hasSubUuid) =>
        SelectConnectSub(subs, hasSubUuid)?.SubUserinfoExpire is > 0 and var expire ? expire : null;
}

/// <summary>Reads the stored subscription expiry for the card.</summary>
public static class FennenorPlaneBReader
{
    public static async Task<long?> LoadRenderableExpireAsync(Config? config)
    {
        try
        {
            if (config is null)
            {
                return null;
            }

            var subs = await AppManager.Instance.SubItems().ConfigureAwait(false);
            return FennenorPlaneBSelector.SelectRenderableExpire(subs, url => FennenorFreshnessService.TryParseSubUuid(url) is not null);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("FennenorPlaneBReader", ex);
            return null;
        }
    }
}
