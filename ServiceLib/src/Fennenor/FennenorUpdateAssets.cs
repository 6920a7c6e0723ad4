/*
 * Defines the data shapes for signed update checks. These are the pinned verification keys exposed
 * from the baked note keys, the envelope holding a payload, its signature and key id as read from
 * JSON, and the saved state of the last seen version, issue time and check time.
 */
namespace ServiceLib.Fennenor;

using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using ServiceLib.Fennenor.Roads;

public static class FennenorUpdateKeys
{
    public static IReadOnlyDictionary<string, string> Pinned => FennenorBaked.NoteKeys;
}

/// <summary>
/// Signed update envelope: payload, signature and key id.
/// </summary>
public sealed class FennenorUpdateEnvelope
{
    /// <summary>
    /// The JSON names are fixed by these attributes, so renaming a property leaves the wire format
    /// unchanged.
    /// </summary>
    [JsonPropertyName("payload")]
    public string Payload { get; set; }

    [JsonPropertyName("sig")]
    public string Sig { get; set; }

    [JsonPropertyName("key_id")]
    public string KeyId { get; set; }
}

/// <summary>
/// Persisted update-check state.
/// </summary>
public sealed class FennenorUpdateState
{
    [JsonPropertyName("lastSeenVersion")]
    public long LastSeenVersion { get; set; }

    [JsonPropertyName("lastIssuedAt")]
    public string LastIssuedAt { get; set; }

    [JsonPropertyName("lastCheckAtUtc")]
    public string LastCheckAtUtc { get; set; }
}
