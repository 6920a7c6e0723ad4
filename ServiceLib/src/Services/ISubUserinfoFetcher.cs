namespace ServiceLib.Services;

/// <summary>Fetches only the Subscription-Userinfo header of a subscription address.</summary>
public interface ISubUserinfoFetcher
{
    Task<string?> FetchHeaderAsync(string url, bool blProxy = false);
}
