/*
 * Defines the JSON shapes exchanged with a payment service: saved payment methods, a one-step
 * charge against a saved method and its result, creation of a new payment that returns a
 * confirmation link, and polling of a payment's status. Each property is mapped to a snake_case
 * key, several booleans are read through FlexBooleanConverter, and optional request fields are
 * left out of the JSON when null.
 */
using System.Text.Json.Serialization;

namespace ServiceLib.Fennenor.Account.Models;

public sealed record FennenorPaymentMethod
{
    [JsonPropertyName("id")]
    public int Id { get; init; }

    [JsonPropertyName("method_type")]
    public string MethodType { get; init; } = string.Empty;

    [JsonPropertyName("last4")]
    public string? Last4 { get; init; }

    [JsonPropertyName("title")]
    public string? Title { get; init; }

    /// <summary>
    /// Defaults to true, so a method whose JSON lacks is_active is treated as active.
    /// </summary>
    [JsonPropertyName("is_active")]
    [JsonConverter(typeof(FlexBooleanConverter))]
    public bool IsActive { get; init; } = true;

    [JsonPropertyName("is_primary")]
    [JsonConverter(typeof(FlexBooleanConverter))]
    public bool IsPrimary { get; init; }

    [JsonPropertyName("issuer_name")]
    public string? IssuerName { get; init; }

    [JsonPropertyName("card_type")]
    public string? CardType { get; init; }
}

public sealed record QuickPayRequest(
    [property: JsonPropertyName("plan")] string Plan,
    [property: JsonPropertyName("devices")] int Devices,
    [property: JsonPropertyName("payment_method_id")] int PaymentMethodId)
{
    /// <summary>
    /// Omitted from the body when null, so a request built without it serializes only plan, devices
    /// and payment_method_id.
    /// </summary>
    [JsonPropertyName("devices_max_seen")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? DevicesMaxSeen { get; init; }
}

public sealed record QuickPayResponse
{
    [JsonPropertyName("paid")]
    [JsonConverter(typeof(FlexBooleanConverter))]
    public bool Paid { get; init; }

    /// <summary>
    /// Nullable and without FlexBooleanConverter, so a missing key yields null rather than false.
    /// </summary>
    [JsonPropertyName("activated")]
    public bool? Activated { get; init; }

    [JsonPropertyName("error_message")]
    public string? ErrorMessage { get; init; }

    [JsonPropertyName("method_deactivated")]
    [JsonConverter(typeof(FlexBooleanConverter))]
    public bool MethodDeactivated { get; init; }
}

/// <summary>
/// A caller that passes only plan and devices sends payment_method_type "sbp".
/// </summary>
public sealed record PaymentCreateRequest(
    [property: JsonPropertyName("plan")] string Plan,
    [property: JsonPropertyName("devices")] int Devices,
    [property: JsonPropertyName("payment_method_type")] string PaymentMethodType = "sbp")
{
    [JsonPropertyName("kind")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Kind { get; init; }

    [JsonPropertyName("devices_max_seen")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? DevicesMaxSeen { get; init; }
}

public sealed record PaymentCreateResponse
{
    [JsonPropertyName("payment_id")]
    public string? PaymentId { get; init; }

    [JsonPropertyName("confirmation_url")]
    public string? ConfirmationUrl { get; init; }
}

public sealed record PaymentStatusResponse
{
    [JsonPropertyName("status")]
    public string Status { get; init; } = string.Empty;

    [JsonPropertyName("paid")]
    [JsonConverter(typeof(FlexBooleanConverter))]
    public bool Paid { get; init; }

    [JsonPropertyName("error")]
    public string? Error { get; init; }
}
