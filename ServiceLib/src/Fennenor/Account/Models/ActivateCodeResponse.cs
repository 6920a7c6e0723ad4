using System.Text.Json.Serialization;
namespace ServiceLib.Fennenor.Account.Models;
/// <summary>
/// Ok stays false when the "ok" key is missing, since a bool defaults to false; each nullable
/// member stays null when its key is absent.
/// </summary>
public sealed record ActivateCodeResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; init; }

    [JsonPropertyName("subscription")]
    public SubscriptionInfo? Subscription { get; init; }

    [JsonPropertyName("error")]
    public string? Error { get; init; }

    [JsonPropertyName("message")]
    public string? Message { get; init; }

    [JsonPropertyName("promo")]
    public PromoInfo? Promo { get; init; }
}
/// <summary>
/// Days falls back to 0 when "days" is absent from the JSON.
/// </summary>
public sealed record PromoInfo
{
    [JsonPropertyName("days")]
    public int Days { get; init; }

    [JsonPropertyName("message")]
    public string? Message { get; init; }
}
public sealed record PaymentMethodInfo
{
    [JsonPropertyName("id")]
    public int Id { get; init; }

    [JsonPropertyName("method_type")]
    public string MethodType { get; init; } = string.Empty;

    [JsonPropertyName("last4")]
    public string? Last4 { get; init; }

    [JsonPropertyName("issuer_name")]
    public string? IssuerName { get; init; }

    [JsonPropertyName("card_type")]
    public string? CardType { get; init; }
}
/// <summary>
/// The single positional parameter becomes the property serialized as {"enabled": true} or
/// {"enabled": false}.
/// </summary>
public sealed record AutoRenewRequest(
    [property: JsonPropertyName("enabled")] bool Enabled);
public sealed record AutoRenewResponse
{
    [JsonPropertyName("auto_renew")]
    [JsonConverter(typeof(FlexBooleanConverter))]
    public bool AutoRenew { get; init; }
}
public sealed record PaymentsHistoryResponse
{
    [JsonPropertyName("payments")]
    public List<PaymentRecord> Payments { get; init; } = new();
}
public sealed record PaymentRecord
{
    [JsonPropertyName("id")]
    public int Id { get; init; }

    [JsonPropertyName("plan")]
    public string? Plan { get; init; }

    [JsonPropertyName("amount_rub")]
    public double AmountRub { get; init; }

    [JsonPropertyName("status")]
    public string Status { get; init; } = string.Empty;

    [JsonPropertyName("is_auto")]
    [JsonConverter(typeof(FlexBooleanConverter))]
    public bool IsAuto { get; init; }

    [JsonPropertyName("created_at")]
    public string CreatedAt { get; init; } = string.Empty;

    [JsonPropertyName("paid_with")]
    public PaymentMethodInfo? PaidWith { get; init; }
}

public sealed record PaymentMethodsResponse
{
    [JsonPropertyName("methods")]
    public List<FennenorPaymentMethod> Methods { get; init; } = new();
}
