/*
 * Captures a subscription's usage and expiry figures from a Subscription-Userinfo header, stores
 * them on its SubItem and saves them, but only when the UseSubUserinfo setting is on.
 * TryProbeAndPersistAsync is the fetching path: it screens the URL, gets the header through a
 * fetcher and passes it to TryPersistAsync. TryPersistAsync parses the header, stamps the time and
 * saves. Both methods catch every exception, log it and return false.
 */
namespace ServiceLib.Fennenor;

using ServiceLib.Common;
using ServiceLib.Handler;
using ServiceLib.Models.Configs;
using ServiceLib.Models.Entities;
using ServiceLib.Services;

public static class FennenorSubUserinfoCapture
{
    public static async Task<bool> TryPersistAsync(Config config, SubItem sub, string? header)
    {
        try
        {
            bool? use = config?.UiItem?.FennenorUx?.UseSubUserinfo;
            // A null anywhere in the config chain gives null, which counts as disabled just like
            // false; only an explicit true goes on.
            if (use != true || sub is null)
            {
                return false;
            }

            FennenorSubUserinfo? info = FennenorSubUserinfo.Parse(header);
            if (info is null)
            {
                return false;
            }

            // The shared SubItem is changed before the save, so these values stay set in memory
            // even when the save does not report success.
            sub.SubUserinfoExpire = info.ExpireEpoch;
            sub.SubUserinfoUpload = info.Upload;
            sub.SubUserinfoDownload = info.Download;
            sub.SubUserinfoTotal = info.Total;
            // Records the capture time as Unix milliseconds in UTC.
            sub.SubUserinfoUpdated = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            // A save result of 0 counts as success, and any other code returns false.
            return (await ConfigHandler.SaveSubUserinfo(sub)) == 0;
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Fennenor sub Subscription-Userinfo capture", ex);
            return false;
        }
    }

    /// <summary>
    /// Update-time probe — only for https subscription URLs that carry a sub UUID.
    /// Never throws to caller. Returns true if the user info was saved.
    /// </summary>
    public static async Task<bool> TryProbeAndPersistAsync(
        Config config,
        SubItem item,
        bool blProxy,
        ISubUserinfoFetcher? fetcher = null)
    {
        try
        {
            bool? use = config?.UiItem?.FennenorUx?.UseSubUserinfo;
            if (use != true || item is null)
            {
                return false;
            }

            // Items whose URL yields no sub UUID are dropped before any network request.
            if (Freshness.FennenorFreshnessService.TryParseSubUuid(item.Url) is null)
            {
                return false;
            }

            Uri u = Utils.TryUri(item.Url);
            // A URL that fails to parse leaves u null, which also fails this https check.
            if (u?.Scheme != Uri.UriSchemeHttps)
            {
                return false;
            }

            // A fetcher passed by the caller is used first, then the Roads fetcher when it returns
            // one, and otherwise the default fetcher.
            fetcher ??= (ISubUserinfoFetcher?)FennenorSubFetchers.Roads() ?? new DefaultSubUserinfoFetcher();
            string? header = await fetcher.FetchHeaderAsync(item.Url, blProxy);
            return await TryPersistAsync(config, item, header);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Fennenor sub Subscription-Userinfo probe", ex);
            return false;
        }
    }
}
