/*
 * Holds connection details parsed from JSON; auto_renew goes through FlexBooleanConverter, while
 * Trust and Decides are skipped by the serializer.
 */
using System.Text.Json.Serialization;
using ServiceLib.Fennenor.Freshness;

namespace ServiceLib.Fennenor.Account.Models;

public sealed record ConnectionResponse
{
    [JsonPropertyName("uuid")]
    public string? Uuid { get; init; }

    [JsonIgnore]
    public FennenorRoadTrust Trust { get; init; }

    /// <summary>
    /// Never filled from JSON, so it is true unless code sets it when building the record.
    /// </summary>
    [JsonIgnore]
    public bool Decides { get; init; } = true;

    [JsonPropertyName("vless_link")]
    public string? VlessLink { get; init; }

    [JsonPropertyName("qr")]
    public string? Qr { get; init; }

    [JsonPropertyName("instructions")]
    public Dictionary<string, string>? Instructions { get; init; }

    [JsonPropertyName("auto_renew")]
    [JsonConverter(typeof(FlexBooleanConverter))]
    public bool AutoRenew { get; init; }
}
