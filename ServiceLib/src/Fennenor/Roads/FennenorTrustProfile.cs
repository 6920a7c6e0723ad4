/*
 * Decodes the JSON trust profile into an immutable record, checking each field and throwing
 * FormatException on the first problem instead of filling in a default. Parse checks fields in a
 * fixed order, using helpers that read one property and throw when it is absent or of the wrong
 * kind. Host names go through FennenorHostForm, key values must be 64 hex characters, and pins
 * must be the sha256/ prefix over 32 decoded bytes; ua_suffix is the only optional field.
 */
namespace ServiceLib.Fennenor.Roads;

using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

public sealed record FennenorTrustProfile(
    string Profile,
    string MainHost,
    IReadOnlyList<string> OwnHosts,
    string MediaHost,
    IReadOnlyDictionary<string, string> NoteKeys,
    IReadOnlyList<string> NameRootPins,
    bool StrictAlways,
    string UaSuffix)
{
    public string Profile { get; init; } = Profile;
    public string MainHost { get; init; } = MainHost;
    public IReadOnlyList<string> OwnHosts { get; init; } = OwnHosts;
    public string MediaHost { get; init; } = MediaHost;
    public IReadOnlyDictionary<string, string> NoteKeys { get; init; } = NoteKeys;
    public IReadOnlyList<string> NameRootPins { get; init; } = NameRootPins;
    public bool StrictAlways { get; init; } = StrictAlways;
    public string UaSuffix { get; init; } = UaSuffix;

    /// <summary>
    /// Where the profile's values came from: "test" or "real".
    /// </summary>
    public string ValuesOrigin { get; init; } = "";

    /// <summary>
    /// Decode a trust profile, rejecting — rather than defaulting — anything malformed.
    /// </summary>
    public static FennenorTrustProfile Parse(string json)
    {
        // Malformed JSON fails here with a JsonException rather than a FormatException; strings
        // taken out with GetString stay valid after the document is disposed.
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
            throw new FormatException("trust.json: root is not an object");

        var ownHosts = StringArray(root, "own_hosts");
        // own_hosts must hold at least one entry, while name_root_pins below may be empty.
        if (ownHosts.Count == 0 || ownHosts.Any(h => !IsHostName(h)))
            throw new FormatException("trust.json: own_hosts must be a non-empty list of host names");
        if (!root.TryGetProperty("note_keys", out var noteKeys) || noteKeys.ValueKind != JsonValueKind.Object)
            throw new FormatException("trust.json: note_keys missing");
        var keys = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var prop in noteKeys.EnumerateObject())
        {
            // A non-string value is tested as an empty string and so rejected; duplicate property
            // names are all enumerated, and the last one wins in the dictionary.
            if (prop.Name.Length == 0 || !IsKeyHex(prop.Value.ValueKind == JsonValueKind.String ? prop.Value.GetString() ?? "" : ""))
                throw new FormatException("trust.json: note key must be 32 bytes of hex");
            // Keys are stored lowercase, so uppercase and lowercase hex in the file give the same
            // value.
            keys[prop.Name] = prop.Value.GetString()!.ToLowerInvariant();
        }
        // Every property is either stored or throws, so this only fires for an empty object.
        if (keys.Count == 0) throw new FormatException("trust.json: note_keys is empty");

        var pins = StringArray(root, "name_root_pins");
        if (pins.Any(p => !IsSpkiPin(p)))
            throw new FormatException("trust.json: name_root_pins must be sha256/<base64 of 32 bytes>");
        if (!root.TryGetProperty("strict_always", out var strict) || (strict.ValueKind != JsonValueKind.True && strict.ValueKind != JsonValueKind.False))
            throw new FormatException("trust.json: strict_always missing");
        var origin = RequiredString(root, "values_origin");
        // The comparison is ordinal and case-sensitive, so Real is rejected.
        if (origin != "test" && origin != "real") throw new FormatException("trust.json: values_origin must be test or real");

        // Required values are read in argument order, so a missing profile is reported before a
        // bad main_host. A missing or non-string ua_suffix becomes an empty suffix. ValuesOrigin
        // is not a constructor parameter, so it is set through the initializer.
        return new FennenorTrustProfile(
            RequiredString(root, "profile"),
            RequiredHost(root, "main_host"),
            ownHosts,
            RequiredHost(root, "media_host"),
            keys,
            pins,
            strict.GetBoolean(),
            root.TryGetProperty("ua_suffix", out var suffix) && suffix.ValueKind == JsonValueKind.String ? suffix.GetString()! : "")
        { ValuesOrigin = origin };
    }

    /// <summary>True iff <paramref name="pin"/> has the form <c>sha256/</c> + base64 of 32 bytes.</summary>
    public static bool IsSpkiPin(string? pin)
        => pin is not null
            && pin.StartsWith("sha256/", StringComparison.Ordinal)
            && Convert.TryFromBase64String(pin["sha256/".Length..], new byte[48], out var written)
            && written == 32;

    /// <summary>A DNS host name this client may be built to reach (ownHosts / mediaHost / mainHost).</summary>
    internal static bool IsHostName(string host) => FennenorHostForm.IsHostName(host);

    /// <summary>
    /// 64 hex digits make 32 bytes, and Uri.IsHexDigit accepts either case.
    /// </summary>
    private static bool IsKeyHex(string? hex) => hex is { Length: 64 } && hex.All(Uri.IsHexDigit);

    /// <summary>
    /// An empty string counts as missing, as do null and any non-string value.
    /// </summary>
    private static string RequiredString(JsonElement root, string name)
        => root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(el.GetString())
            ? el.GetString()!
            : throw new FormatException($"trust.json: {name} missing");

    private static string RequiredHost(JsonElement root, string name)
    {
        var host = RequiredString(root, name);
        return IsHostName(host) ? host : throw new FormatException($"trust.json: {name} is not a host name");
    }

    private static List<string> StringArray(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.Array)
            throw new FormatException($"trust.json: {name} must be a list");
        // ToList evaluates the projection at once, so a non-string element throws inside Parse
        // rather than on some later enumeration.
        return el.EnumerateArray().Select(e => e.ValueKind == JsonValueKind.String
            ? e.GetString()!
            : throw new FormatException($"trust.json: {name} must hold strings")).ToList();
    }
}
