using System.Text.Json.Serialization;

namespace ServiceLib.Fennenor;

/// <summary>
/// The signed update manifest's payload (pc.json). Wire names are snake_case like the note's
/// (schema_version, issued_at, soft_expires_at, hard_expires_at).
/// </summary>
public sealed class FennenorUpdatePayload
{
    [JsonPropertyName("kind")]
    public string Kind { get; set; }

    [JsonPropertyName("schema_version")]
    public int SchemaVersion { get; set; }

    [JsonPropertyName("version")]
    public long Version { get; set; }

    [JsonPropertyName("issued_at")]
    public string IssuedAt { get; set; }

    [JsonPropertyName("soft_expires_at")]
    public string SoftExpiresAt { get; set; }

    [JsonPropertyName("hard_expires_at")]
    public string HardExpiresAt { get; set; }

    [JsonPropertyName("pc")]
    public FennenorPcBlock? Pc { get; set; }
}

/// <summary>The desktop build the manifest offers: version, package hash and size, download URLs.</summary>
public sealed class FennenorPcBlock
{
    [JsonPropertyName("version_name")]
    public string VersionName { get; set; }

    [JsonPropertyName("version_code")]
    public int VersionCode { get; set; }

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; }

    [JsonPropertyName("size")]
    public long Size { get; set; }

    [JsonPropertyName("urls")]
    public List<string> Urls { get; set; }
}
