/*
 * Defines the records that System.Text.Json fills from the client "me" response. A top-level
 * record holds optional user and subscription objects plus renewal, payment, support, feature and
 * error fields. Several flags go through FlexBooleanConverter, and the device maximum goes through
 * FennenorDevicesMaxConverter. Trust and Decides are skipped by the serializer, so they keep their
 * defaults until client code sets them, for example with a `with` expression.
 */
using System.Text.Json.Serialization;
using ServiceLib.Fennenor.Freshness;

namespace ServiceLib.Fennenor.Account.Models;

/// <summary>
/// GET /api/client/me — dashboard snapshot.
/// Also carries a client-side <see cref="Trust"/> marker so the UI can decide how to render it.
/// </summary>
public sealed record MeResponse
{
    /// <summary>
    /// User is nullable, so a response without a "user" object deserializes to null rather than
    /// failing. Callers must check it before reading nested fields.
    /// </summary>
    [JsonPropertyName("user")]
    public UserInfo? User { get; init; }

    /// <summary>
    /// Subscription is likewise null when the key is absent.
    /// </summary>
    [JsonPropertyName("subscription")]
    public SubscriptionInfo? Subscription { get; init; }

    /// <summary>Trust marker. Computed by the client
    /// (the server never sends this field).</summary>
    [JsonIgnore]
    public FennenorRoadTrust Trust { get; init; }

    /// <summary>Whether the UI is allowed to act on these fields. Defaults to <c>true</c>;
    /// never sent by the server.</summary>
    [JsonIgnore]
    public bool Decides { get; init; } = true;

    [JsonPropertyName("payment_method")]
    public PaymentMethodInfo? PaymentMethod { get; init; }

    /// <summary>
    /// AutoRenew, RenewalPrice and RenewalPlan also exist inside SubscriptionInfo under the same
    /// JSON names. Each copy is filled only from its own JSON object, so the two levels can hold
    /// different values.
    /// </summary>
    [JsonPropertyName("auto_renew")]
    [JsonConverter(typeof(FlexBooleanConverter))]
    public bool AutoRenew { get; init; }

    [JsonPropertyName("renewal_price")]
    public int? RenewalPrice { get; init; }

    [JsonPropertyName("renewal_plan")]
    public string? RenewalPlan { get; init; }

    [JsonPropertyName("unread_support")]
    public int UnreadSupport { get; init; }

    /// <summary>
    /// Starts as an empty list, so an absent "features" key leaves it empty instead of null.
    /// </summary>
    [JsonPropertyName("features")]
    public List<string> Features { get; init; } = new();

    /// <summary>
    /// Kept as a raw string; nothing in these records acts on it.
    /// </summary>
    [JsonPropertyName("error")]
    public string? Error { get; init; }
}

/// <summary>Subset of <c>user</c>.</summary>
public sealed record UserInfo
{
    /// <summary>Numeric user id.</summary>
    [JsonPropertyName("id")]
    public long Id { get; init; }

    /// <summary>Display name.</summary>
    [JsonPropertyName("first_name")]
    public string? FirstName { get; init; }

    [JsonPropertyName("email")]
    public string? Email { get; init; }
}

/// <summary>Subset of <c>subscription</c>.</summary>
public sealed record SubscriptionInfo
{
    [JsonPropertyName("status")]
    public string? Status { get; init; }

    [JsonPropertyName("plan")]
    public string? Plan { get; init; }

    /// <summary>
    /// All date fields stay as raw strings; no parsing or format check happens here.
    /// </summary>
    [JsonPropertyName("expires_at")]
    public string? ExpiresAt { get; init; }

    [JsonPropertyName("created_at")]
    public string? CreatedAt { get; init; }

    [JsonPropertyName("started_at")]
    public string? StartedAt { get; init; }

    [JsonPropertyName("start_date")]
    public string? StartDate { get; init; }

    [JsonPropertyName("devices_count")]
    public int DevicesCount { get; init; }

    /// <summary>
    /// Defaults to 5 when the key is absent, whereas DevicesCount falls back to 0.
    /// </summary>
    [JsonPropertyName("devices_limit")]
    public int DevicesLimit { get; init; } = 5;

    [JsonPropertyName("server_name")]
    public string? ServerName { get; init; }

    [JsonPropertyName("server_city")]
    public string? ServerCity { get; init; }

    [JsonPropertyName("server_code")]
    public string? ServerCode { get; init; }

    [JsonPropertyName("auto_renew")]
    [JsonConverter(typeof(FlexBooleanConverter))]
    public bool AutoRenew { get; init; }

    [JsonPropertyName("renewal_price")]
    public int? RenewalPrice { get; init; }

    [JsonPropertyName("renewal_plan")]
    public string? RenewalPlan { get; init; }

    [JsonPropertyName("share_code")]
    public string? ShareCode { get; init; }

    [JsonPropertyName("is_shared")]
    [JsonConverter(typeof(FlexBooleanConverter))]
    public bool IsShared { get; init; }

    /// <summary>
    /// Stays null when the key is absent; otherwise its custom converter produces the value.
    /// </summary>
    [JsonPropertyName("devices_max")]
    [JsonConverter(typeof(FennenorDevicesMaxConverter))]
    public int? DevicesMax { get; init; }

    [JsonPropertyName("quick_pay")]
    [JsonConverter(typeof(FlexBooleanConverter))]
    public bool QuickPay { get; init; }
}
