using System.Text.Json;
using System.Text.Json.Serialization;

namespace ServiceLib.Fennenor.Account.Models;

/// <summary>
/// Запрос авторизации устройства.
/// </summary>
public sealed record DeviceAuthRequest(
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("ym_uid")] string? YmUid = null);

/// <summary>
/// Ответ авторизации устройства: при успехе <c>token</c>, при отказе <c>error</c>.
/// </summary>
public sealed record DeviceAuthResponse(
    [property: JsonPropertyName("token")] string? Token = null,
    [property: JsonPropertyName("error")] string? Error = null);
