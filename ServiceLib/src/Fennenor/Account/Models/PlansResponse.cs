/*
 * Plan list and device limit parsed from JSON; each plan carries optional prices and a discount,
 * and devices_max passes through FennenorDevicesMaxConverter.
 */
using System.Text.Json.Serialization;

namespace ServiceLib.Fennenor.Account.Models;

public sealed record PlansResponse
{
    [JsonPropertyName("plans")]
    public List<PlanInfo>? Plans { get; init; }

    [JsonPropertyName("devices_max")]
    [JsonConverter(typeof(FennenorDevicesMaxConverter))]
    public int? DevicesMax { get; init; }
}

public sealed record PlanInfo
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    [JsonPropertyName("plan")]
    public string? Plan { get; init; }

    [JsonPropertyName("price_rub")]
    public int? PriceRub { get; init; }

    [JsonPropertyName("price")]
    public int? Price { get; init; }

    /// <summary>
    /// Not nullable, so a missing discount_percent reads as 0.
    /// </summary>
    [JsonPropertyName("discount_percent")]
    public int DiscountPercent { get; init; }

    [JsonPropertyName("discounted_price")]
    public int? DiscountedPrice { get; init; }

    [JsonPropertyName("discount_valid_until")]
    public string? DiscountValidUntil { get; init; }
}
