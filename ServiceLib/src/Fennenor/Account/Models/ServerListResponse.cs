/*
 * Server list parsed from JSON together with the current server, the pinned server and a mode;
 * Trust and Decides are skipped by the serializer and set only by code.
 */
using System.Text.Json.Serialization;
using ServiceLib.Fennenor.Freshness;

namespace ServiceLib.Fennenor.Account.Models;

public sealed record ServerListResponse
{
    [JsonPropertyName("servers")]
    public List<ServerInfo> Servers { get; init; } = [];

    [JsonPropertyName("current_server")]
    public string? CurrentServer { get; init; }

    [JsonPropertyName("pinned_server")]
    public string? PinnedServer { get; init; }

    [JsonPropertyName("mode")]
    public string? Mode { get; init; }

    [JsonIgnore]
    public FennenorRoadTrust Trust { get; init; }

    /// <summary>
    /// Defaults to true when code does not set it.
    /// </summary>
    [JsonIgnore]
    public bool Decides { get; init; } = true;
}

public sealed record ServerInfo
{
    [JsonPropertyName("code")]
    public string Code { get; init; } = string.Empty;

    [JsonPropertyName("country")]
    public string? Country { get; init; }

    [JsonPropertyName("country_flag")]
    public string? CountryFlag { get; init; }

    [JsonPropertyName("city")]
    public string? City { get; init; }

    /// <summary>
    /// A missing load_percent reads as 0.
    /// </summary>
    [JsonPropertyName("load_percent")]
    public int LoadPercent { get; init; }

    [JsonPropertyName("is_recommended")]
    [JsonConverter(typeof(FlexBooleanConverter))]
    public bool IsRecommended { get; init; }
}
