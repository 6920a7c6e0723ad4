using ServiceLib.Fennenor.Account.Models;

namespace ServiceLib.Fennenor.Account;

/// <summary>Result of a saved-card change: Ok, or the words to show.</summary>
public sealed record FennenorMethodChange(bool Ok, string? Words);

/// <summary>The saved cards of the account: list, make primary, unlink.</summary>
public sealed class FennenorPaymentMethodsService
{
    private readonly FennenorApiClient _api;

    public FennenorPaymentMethodsService(FennenorApiClient api)
    {
        _api = api;
    }

    /// <summary>The saved methods, or null when they could not be loaded.</summary>
    public async Task<IReadOnlyList<FennenorPaymentMethod>?> LoadAsync(CancellationToken ct = default)
    {
        try
        {
            return (await _api.PaymentMethodsAsync(ct).ConfigureAwait(false))?.Methods;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return null;
        }
    }

    public Task<FennenorMethodChange> SetPrimaryAsync(int id, CancellationToken ct = default)
        => ChangeAsync(() => _api.SetPrimaryPaymentMethodAsync(id, ct), "Не удалось назначить основной способ");

    public Task<FennenorMethodChange> DeleteAsync(int id, CancellationToken ct = default)
        => ChangeAsync(() => _api.DeletePaymentMethodAsync(id, ct), "Не удалось отвязать способ оплаты");

    private static async Task<FennenorMethodChange> ChangeAsync(Func<Task<int>> call, string refused)
    {
        try
        {
            var status = await call().ConfigureAwait(false);
            return status is >= 200 and < 300 ? new FennenorMethodChange(true, null) : new FennenorMethodChange(false, refused);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new FennenorMethodChange(false, "Нет соединения");
        }
    }
}
