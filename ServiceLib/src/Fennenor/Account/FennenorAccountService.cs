using System.Net;
using System.Text.Json;
using ServiceLib.Fennenor.Account.Models;

namespace ServiceLib.Fennenor.Account;

/// <summary>
/// Orchestrates the server Account screen data flow: device auth → GET /api/web/me → account state.
/// Also owns the central unauthorized → clear token → re-auth flow.
///
/// Kept UI-free and ReactiveUI-free on purpose: <see cref="AccountState"/>-shaped values are
/// returned (not published) so this is unit-testable with a fake handler and reusable outside
/// Avalonia/ViewModel code. Network failures fall back to the last good card (in memory or the
/// on-disk cache) as an offline state; only when no card is available is an error surfaced.
/// </summary>
public sealed class FennenorAccountService
{
    private readonly FennenorDeviceId _deviceId;
    private readonly FennenorTokenStore _tokenStore;
    private readonly FennenorApiClient _api;
    private MeResponse? _lastGoodMe; // last successful me (in-memory; backed by the card cache on disk for cold start)
    private readonly string? _meCachePath; // protected me-card blob under the config dir; null disables card caching

    public FennenorAccountService(FennenorDeviceId deviceId, FennenorTokenStore tokenStore, FennenorApiClient api,
        string? cacheDir = null)
    {
        _deviceId = deviceId;
        _tokenStore = tokenStore;
        _api = api;
        // Passing no cache directory turns off both saving and loading of the card, leaving only
        // the in-memory fallback.
        _meCachePath = cacheDir == null ? null : Path.Combine(cacheDir, "fennenor_me_card.bin");
    }

    public FennenorApiClient Api => _api;

    public static FennenorAccountService CreateDefault(string configDir)
    {
        var deviceId = new FennenorDeviceId(configDir);
        var tokenStore = new FennenorTokenStore(configDir);
        var api = FennenorApiClient.CreateDefault(tokenStore, deviceId);
        // The config dir doubles as the cache dir, so the card file sits next to the device id and
        // token files.
        return new FennenorAccountService(deviceId, tokenStore, api, configDir);
    }

    /// <summary>
    /// Start sequence on Account open: ensure a device token, then GET /api/web/me.
    /// Authorization failures and offline/timeout are reported as distinct states so the UI can show the
    /// matching message.
    /// </summary>
    public async Task<AccountState> EnsureAuthAndLoadAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // A device token is requested only when none is stored; an existing but expired token
            // is handled by the unauthorized retry inside the load.
            if (string.IsNullOrEmpty(await _tokenStore.GetTokenAsync().ConfigureAwait(false)))
            {
                if (!await AuthenticateDeviceAsync(cancellationToken).ConfigureAwait(false))
                {
                    return AccountState.Error("Не удалось авторизоваться. Проверьте соединение.");
                }
            }

            return await LoadMeWithUnauthorizedRetryAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return OfflineOrError();
        }
    }

    /// <summary>Poll step: only /api/web/me (see <see cref="OfflineOrError"/>).</summary>
    public async Task<AccountState> RefreshMeAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            return await LoadMeWithUnauthorizedRetryAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return OfflineOrError();
        }
    }

    /// <summary>
    /// Activates a connection code via the API, then re-fetches /api/web/me so the card reflects the
    /// newly linked subscription.
    /// </summary>
    /// <remarks>
    /// A pasted link instead of a code is reported as <c>code_not_found</c> without a server round-trip.
    /// </remarks>
    public async Task<ActivateResult> LinkShareCodeAsync(string code, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return ActivateResult.Failure(MapActivateError(null));
        }

        // Normalized before uppercasing, so pasted codes match regardless of case; whitespace-only
        // or fully stripped input fails locally with the generic message.
        var normalized = FennenorPasteInput.Normalize(code).ToUpperInvariant();
        if (normalized.Length == 0)
        {
            return ActivateResult.Failure(MapActivateError(null));
        }

        // A link is rejected locally with the code_not_found message, so no activation request is
        // sent for it.
        if (FennenorPasteInput.LooksLikeLink(normalized))
        {
            return ActivateResult.Failure(MapActivateError("code_not_found"));
        }

        try
        {
            var resp = await _api.ActivateCodeAsync(
                    new ActivateCodeRequest(normalized, _deviceId.Get()), cancellationToken)
                .ConfigureAwait(false);

            if (resp is null)
            {
                return ActivateResult.Failure(MapActivateError(null));
            }

            if (!resp.Ok)
            {
                // The error code wins over the message; MapActivateError matches substrings, so
                // either field can carry the code.
                return ActivateResult.Failure(MapActivateError(resp.Error ?? resp.Message));
            }

            // Refresh failures do not turn activation into a failure: RefreshMeAsync returns an
            // offline or error state, and the result is still Success with that state.
            var state = await RefreshMeAsync(cancellationToken).ConfigureAwait(false);
            return ActivateResult.Success(state, resp.Promo);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return ActivateResult.Failure("Ошибка сети. Попробуйте позже");
        }
    }

    /// <summary>
    /// Loads the authenticated user's payment history from the API. Record fields arrive as raw
    /// API strings — the UI maps them to display labels.
    /// </summary>
    public async Task<PaymentsHistoryResult> LoadPaymentsHistoryAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var resp = await _api.PaymentsHistoryAsync(cancellationToken).ConfigureAwait(false);
            // A null response gets the retry text, while an exception gets the no-connection text.
            if (resp is null)
            {
                return PaymentsHistoryResult.Failure("Ошибка сети. Попробуйте позже");
            }

            return PaymentsHistoryResult.Success(resp.Payments);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return PaymentsHistoryResult.Failure("Нет соединения");
        }
    }

    /// <summary>
    /// Toggles automatic card renewal via the API, then re-fetches /api/web/me so the card reflects
    /// the change. Returns a UI-ready network error text when the request fails.
    /// </summary>
    public async Task<AutoRenewToggleResult> ToggleAutoRenewAsync(bool enabled,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var resp = await _api.AutoRenewToggleAsync(new AutoRenewRequest(enabled), cancellationToken)
                .ConfigureAwait(false);
            // A null response is reported as a network error; only a non-null response leads to
            // the refresh.
            if (resp is null)
            {
                return AutoRenewToggleResult.Failure("Ошибка сети. Попробуйте позже");
            }

            // As with activation, the toggle counts as successful once the API answered, even if
            // the follow-up /api/web/me only yields an offline or error state.
            var state = await RefreshMeAsync(cancellationToken).ConfigureAwait(false);
            return AutoRenewToggleResult.Success(state);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return AutoRenewToggleResult.Failure("Ошибка сети. Попробуйте позже");
        }
    }

    // ---- private -----------------------------------------------------------------

    /// <summary>Requests a device token and stores it.</summary>
    private async Task<bool> AuthenticateDeviceAsync(CancellationToken cancellationToken)
    {
        var resp = await _api.DeviceAuthAsync(new DeviceAuthRequest(_deviceId.Get()), cancellationToken)
            .ConfigureAwait(false);
        // A missing response or an empty token counts as failure, and nothing is saved then.
        if (string.IsNullOrEmpty(resp?.Token))
        {
            return false;
        }

        await _tokenStore.SaveTokenAsync(resp.Token).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Central unauthorized handling: when /api/web/me reports error "unauthorized",
    /// clear the token and re-auth once, then retry /api/web/me.
    /// </summary>
    private async Task<AccountState> LoadMeWithUnauthorizedRetryAsync(CancellationToken cancellationToken)
    {
        var me = await _api.MeAsync(cancellationToken).ConfigureAwait(false);
        if (IsUnauthorized(me))
        {
            // The stale token is cleared before re-auth so a failed re-auth leaves no token
            // behind, and the next EnsureAuthAndLoadAsync starts with device auth instead of
            // reusing the rejected one.
            await _tokenStore.ClearTokenAsync().ConfigureAwait(false);
            if (await AuthenticateDeviceAsync(cancellationToken).ConfigureAwait(false))
            {
                // Retried only when a fresh token was stored; if re-auth returned no token, the
                // original unauthorized response falls through to the session-expired error below.
                me = await _api.MeAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        if (me is null)
        {
            return OfflineOrError();
        }

        // Reached when the retried response is still unauthorized, or when re-auth produced no
        // token and the first response is kept.
        if (IsUnauthorized(me))
        {
            // Re-auth did not recover the session.
            return AccountState.Error("Сессия истекла. Повторите попытку.");
        }

        // Only responses that are neither null nor unauthorized become the fallback card, so an
        // offline state never shows a rejected session.
        _lastGoodMe = me;
        SaveCardCache(me);
        return AccountState.Loaded(me);
    }

    /// <summary>
    /// The card fields (identity + subscription) persisted for the cold-start offline fallback.
    /// All other <see cref="MeResponse"/> members keep their defaults.
    /// </summary>
    internal static MeResponse CardPart(MeResponse me) => new MeResponse
    {
        User = me.User == null
            ? null
            : new UserInfo
            {
                Id = me.User.Id,
                FirstName = me.User.FirstName,
            },
        Subscription = me.Subscription == null
            ? null
            : new SubscriptionInfo
            {
                Status = me.Subscription.Status,
                Plan = me.Subscription.Plan,
                ExpiresAt = me.Subscription.ExpiresAt,
                CreatedAt = me.Subscription.CreatedAt,
                StartedAt = me.Subscription.StartedAt,
                StartDate = me.Subscription.StartDate,
                DevicesCount = me.Subscription.DevicesCount,
                DevicesLimit = me.Subscription.DevicesLimit,
                IsShared = me.Subscription.IsShared,
            },
    };

    /// <summary>
    /// Persists the card part of the last good /api/web/me for the offline fallback
    /// (see <see cref="OfflineOrError"/>). The blob is protected with <see cref="FennenorSecretProtector"/>,
    /// the same at-rest model as the token store.
    /// </summary>
    private void SaveCardCache(MeResponse me)
    {
        // Responses carrying any error string are not written, so the disk copy always holds a
        // card from a response with no error.
        if (_meCachePath == null || !string.IsNullOrEmpty(me.Error))
        {
            return;
        }

        try
        {
            // Only the identity and subscription fields are persisted to keep the on-disk data minimal.
            var json = JsonSerializer.SerializeToUtf8Bytes(CardPart(me), FennenorApiClient.JsonOptions);
            File.WriteAllBytes(_meCachePath, FennenorSecretProtector.Instance.Protect(json));
        }
        catch (Exception ex)
        {
            // Best-effort cache: a failed write only loses the cold-start offline fallback.
            Logging.SaveLog("FennenorAccountService me-card cache write", ex);
        }
    }

    private MeResponse? LoadCardCache()
    {
        if (_meCachePath == null || !File.Exists(_meCachePath))
        {
            return null;
        }

        try
        {
            var blob = FennenorSecretProtector.Instance.Unprotect(File.ReadAllBytes(_meCachePath));
            // A null from Unprotect is treated like a missing file; read, unprotect and parse
            // failures are logged and also yield null.
            return blob == null
                ? null
                : JsonSerializer.Deserialize<MeResponse>(blob, FennenorApiClient.JsonOptions);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("FennenorAccountService me-card cache read", ex);
            return null;
        }
    }

    /// <summary>
    /// Ordinal and case-sensitive: only the exact string "unauthorized" triggers the re-auth path.
    /// </summary>
    private static bool IsUnauthorized(MeResponse? me) =>
        me is not null && string.Equals(me.Error, "unauthorized", StringComparison.Ordinal);

    private AccountState OfflineOrError()
    {
        // Fall back to the last good card, loading it from the disk cache on cold start.
        var last = _lastGoodMe ?? (_lastGoodMe = LoadCardCache());
        // With neither an in-memory nor a cached card, the caller gets an error instead of an
        // empty offline state.
        return last == null ? AccountState.Error("Нет соединения") : AccountState.Offline(last);
    }

    /// <summary>
    /// Russian UI text for activation error codes.
    /// Accepts both the response <c>error</c> and <c>message</c> strings; unknown codes are returned as is.
    /// </summary>
    public static string MapActivateError(string? error)
    {
        // Null or blank input maps to the generic network message; LinkShareCodeAsync relies on
        // this for empty input and null responses.
        if (string.IsNullOrWhiteSpace(error))
        {
            return "Ошибка сети. Попробуйте позже";
        }

        // Checks run in this order and the first substring match wins, so a string containing
        // several codes gets the earliest message.
        if (error.Contains("code_not_found", StringComparison.Ordinal))
        {
            return "Код не найден";
        }

        if (error.Contains("code_expired", StringComparison.Ordinal))
        {
            return "Срок действия кода истёк";
        }

        if (error.Contains("code_exhausted", StringComparison.Ordinal))
        {
            return "Код уже использован";
        }

        if (error.Contains("already_activated", StringComparison.Ordinal))
        {
            return "Вы уже активировали этот код";
        }

        if (error.Contains("no_slots", StringComparison.Ordinal))
        {
            return "В подписке нет свободных мест";
        }

        if (error.Contains("own_code", StringComparison.Ordinal))
        {
            return "Нельзя активировать свой код";
        }

        if (error.Contains("subscription_inactive", StringComparison.Ordinal))
        {
            return "Подписка владельца неактивна";
        }

        // Unknown codes pass through unchanged and may be shown to the user as raw server text.
        return error;
    }
}

/// <summary>
/// Observable state for the server Account screen. Record: value equality for
/// change-detection/dedup and `with` expressions.
/// </summary>
public sealed record AccountState(AccountPhase Phase, MeResponse? Me, string? ErrorText)
{
    public static AccountState Loading() => new(AccountPhase.Loading, null, null);

    public static AccountState Loaded(MeResponse me) => new(AccountPhase.Loaded, me, null);

    public static AccountState Offline(MeResponse cached) => new(AccountPhase.Offline, cached, null);

    public static AccountState Error(string text) => new(AccountPhase.Error, null, text);

    public SubscriptionInfo? Subscription => Me?.Subscription;

    /// <summary>Whether the subscription is effectively active (see FennenorSubscriptionMath).</summary>
    public bool IsActive => FennenorSubscriptionMath.IsEffectivelyActive(Subscription);
}

/// <summary>Outcome of LinkShareCodeAsync: the refreshed account state plus the promo, if the server issued one.</summary>
public sealed record ActivateResult(bool Ok, AccountState? State, PromoInfo? Promo, string? ErrorText)
{
    public static ActivateResult Success(AccountState state, PromoInfo? promo) =>
        new(true, state, promo, null);

    public static ActivateResult Failure(string errorText) => new(false, null, null, errorText);
}

/// <summary>Outcome of LoadPaymentsHistoryAsync: the payment records, or a UI-ready error string.</summary>
public sealed record PaymentsHistoryResult(bool Ok, List<PaymentRecord>? Payments, string? ErrorText)
{
    public static PaymentsHistoryResult Success(List<PaymentRecord> payments) =>
        new(true, payments, null);

    public static PaymentsHistoryResult Failure(string errorText) => new(false, null, errorText);
}

/// <summary>Outcome of ToggleAutoRenewAsync: the refreshed account state, or a UI-ready error string.</summary>
public sealed record AutoRenewToggleResult(bool Ok, AccountState? State, string? ErrorText)
{
    public static AutoRenewToggleResult Success(AccountState state) =>
        new(true, state, null);

    public static AutoRenewToggleResult Failure(string errorText) => new(false, null, errorText);
}
