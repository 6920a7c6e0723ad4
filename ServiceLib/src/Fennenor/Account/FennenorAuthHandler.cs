using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace ServiceLib.Fennenor.Account;

/// <summary>
/// Puts the stored bearer token on every API request. On a 401 it asks for a fresh token once and
/// sends the request again with it; a second 401 goes back to the caller.
/// </summary>
public sealed class FennenorAuthHandler : DelegatingHandler
{
    /// <summary>Set on the device sign-in itself: it carries no token and never re-authenticates.</summary>
    public static readonly HttpRequestOptionsKey<bool> AnonymousOption = new("fennenor.anonymous");

    private readonly FennenorTokenStore _tokenStore;
    private readonly Func<CancellationToken, Task<string?>> _reAuth;

    public FennenorAuthHandler(FennenorTokenStore tokenStore, Func<CancellationToken, Task<string?>> reAuth)
    {
        _tokenStore = tokenStore;
        _reAuth = reAuth;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (request.Options.TryGetValue(AnonymousOption, out var anonymous) && anonymous)
        {
            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }

        var token = await _tokenStore.GetTokenAsync().ConfigureAwait(false);
        SetToken(request, token);
        var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode != HttpStatusCode.Unauthorized)
        {
            return response;
        }

        var fresh = await _reAuth(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrEmpty(fresh))
        {
            return response;
        }

        response.Dispose();
        SetToken(request, fresh);
        return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
    }

    private static void SetToken(HttpRequestMessage request, string? token)
    {
        request.Headers.Authorization = string.IsNullOrEmpty(token)
            ? null
            : new AuthenticationHeaderValue("Bearer", token);
    }
}
