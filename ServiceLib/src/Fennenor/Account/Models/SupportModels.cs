using System.Text.Json.Serialization;
using ServiceLib.Fennenor.Freshness;

namespace ServiceLib.Fennenor.Account.Models;

/// <summary>One support chat message; SenderType is "client", "system" or the support side.</summary>
public sealed record SupportMessage
{
    [JsonPropertyName("id")]
    public long Id { get; init; }

    [JsonPropertyName("sender_type")]
    public string SenderType { get; init; } = string.Empty;

    [JsonPropertyName("text")]
    public string Text { get; init; } = string.Empty;

    [JsonPropertyName("created_at")]
    public string CreatedAt { get; init; } = string.Empty;

    /// <summary>"read" once support has read it.</summary>
    [JsonPropertyName("status")]
    public string? Status { get; init; }

    [JsonPropertyName("media_type")]
    public string? MediaType { get; init; }

    /// <summary>Path on the media host, e.g. /api/web/support/media/1.png.</summary>
    [JsonPropertyName("media_url")]
    public string? MediaUrl { get; init; }
}

/// <summary>An effect support attached to the chat.</summary>
public sealed record SupportEffect
{
    [JsonPropertyName("id")]
    public long Id { get; init; }

    [JsonPropertyName("kind")]
    public string Kind { get; init; } = string.Empty;
}

/// <summary>GET /api/web/support/messages; Trust and Decides are set by the client.</summary>
public sealed record SupportMessagesResponse
{
    [JsonPropertyName("messages")]
    public List<SupportMessage> Messages { get; init; } = new();

    [JsonPropertyName("has_more")]
    [JsonConverter(typeof(FlexBooleanConverter))]
    public bool HasMore { get; init; }

    [JsonPropertyName("effects")]
    public List<SupportEffect>? Effects { get; init; }

    [JsonIgnore]
    public FennenorRoadTrust Trust { get; init; }

    [JsonIgnore]
    public bool Decides { get; init; } = true;
}

public sealed record SendSupportMessageRequest(
    [property: JsonPropertyName("text")] string Text);

public sealed record SendSupportMessageResponse
{
    [JsonPropertyName("message")]
    public SupportMessage? Message { get; init; }
}

public sealed record QuickReplyRequest(
    [property: JsonPropertyName("question_id")] string QuestionId);

public sealed record QuickReplyResponse
{
    [JsonPropertyName("client_message")]
    public SupportMessage? ClientMessage { get; init; }

    [JsonPropertyName("response_message")]
    public SupportMessage? ResponseMessage { get; init; }
}

/// <summary>GET /api/web/slots/quote?devices=N: the price of raising the seats to N until the plan ends.</summary>
public sealed record SlotQuoteResponse
{
    [JsonPropertyName("devices")]
    public int Devices { get; init; }

    [JsonPropertyName("amount_rub")]
    public int AmountRub { get; init; }

    [JsonPropertyName("billed_days")]
    public int BilledDays { get; init; }

    [JsonPropertyName("days_left")]
    public int DaysLeft { get; init; }

    /// <summary>Whether a saved card may pay this quote at once.</summary>
    [JsonPropertyName("quick_pay")]
    [JsonConverter(typeof(FlexBooleanConverter))]
    public bool QuickPay { get; init; }

    [JsonPropertyName("error")]
    public string? Error { get; init; }
}

public sealed record SlotQuickPayRequest(
    [property: JsonPropertyName("devices")] int Devices,
    [property: JsonPropertyName("payment_method_id")] int PaymentMethodId,
    [property: JsonPropertyName("amount_rub")] int AmountRub);
