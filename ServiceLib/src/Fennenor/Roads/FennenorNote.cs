using System.Text.Json;

namespace ServiceLib.Fennenor.Roads;

/// <summary>
/// A note payload: the current network view — servers, control-plane hosts, domain pool, serving
/// roads and the legacy name roots. Anything dropped here has already failed validation.
/// </summary>
public sealed record FennenorNote(
    int SchemaVersion,
    long Version,
    string IssuedAt,
    string SoftExpiresAt,
    string HardExpiresAt,
    string KeyId,
    IReadOnlyList<FennenorNoteServer> Servers,
    IReadOnlyList<FennenorNoteControlPlane> ControlPlanes,
    IReadOnlyList<string> DomainPool,
    IReadOnlyList<FennenorNoteRoad> Roads,
    IReadOnlyList<string> NameRoots)
{
    /// <summary>
    /// Upper bound on the name_roots entries kept from a note.
    /// </summary>
    public const int MaxNameRoots = 8;

    private const int DefaultPort = 443;

    /// <summary>
    /// Strictly parse a note payload. Permissive on unknown/extra fields (forward-compat); strict on
    /// pins (SPKI form); control_planes entries are objects that may carry a pinned IPv4 "ip_pin";
    /// servers entries must each be well-formed; control_planes must expose at least one host.
    /// domain_pool/name_roots members are individually validated; a malformed member is silently
    /// dropped. Null on any malformed input, with the rejection reason out-param.
    /// </summary>
    public static FennenorNote? TryParse(byte[] rawPayload, out string reason)
    {
        try
        {
            using var doc = JsonDocument.Parse(rawPayload);
            return Parse(doc.RootElement, out reason);
        }
        catch (Exception)
        {
            reason = "payload_parse";
            return null;
        }
    }

    private static FennenorNote? Parse(JsonElement root, out string reason)
    {
        // Set first so every early return below reports "payload_parse" unless a later step
        // overwrites it.
        reason = "payload_parse";
        if (root.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        // Both arrays must exist and hold at least one element before anything else is read; this
        // is what separates a note from some other JSON object, reported as "not_a_note" rather
        // than "payload_parse".
        if (!NonEmptyArray(root, "control_planes") || !NonEmptyArray(root, "servers"))
        {
            reason = "not_a_note";
            return null;
        }
        if (!TryInt(root, "schema_version", out var schemaVersion)
            || !TryLong(root, "version", out var version)
            || version < 0
            || !TryString(root, "issued_at", out var issuedAt)
            || !TryString(root, "soft_expires_at", out var soft)
            || !TryString(root, "hard_expires_at", out var hard)
            || !TryString(root, "key_id", out var keyId))
        {
            // Missing or wrongly typed header fields, or a negative version, keep the
            // "payload_parse" reason.
            return null;
        }
        var servers = new List<FennenorNoteServer>();
        // GetProperty is safe here because NonEmptyArray has already confirmed "servers" is an
        // array.
        foreach (var item in root.GetProperty("servers").EnumerateArray())
        {
            FennenorNoteServer? server = ParseServer(item);
            if (server is null)
            {
                // Unlike roads and domain_pool members, a single malformed server rejects the
                // whole note.
                reason = "servers";
                return null;
            }
            servers.Add(server);
        }
        var planes = new List<FennenorNoteControlPlane>();
        foreach (var item in root.GetProperty("control_planes").EnumerateArray())
        {
            if (!TryParseControlPlane(item, out FennenorNoteControlPlane? plane))
            {
                reason = "control_planes";
                return null;
            }
            // A null plane with a true result means the object was well-formed but its host is not
            // a usable hostname; it is skipped here, and the count check below still rejects the
            // note when every entry is skipped this way.
            if (plane is not null)
            {
                planes.Add(plane);
            }
        }
        if (planes.Count == 0)
        {
            reason = "control_planes";
            return null;
        }
        // domain_pool is required to be an array, but may be empty; its members are filtered, not
        // validated as a whole.
        if (!root.TryGetProperty("domain_pool", out JsonElement domainEl)
            || domainEl.ValueKind != JsonValueKind.Array)
        {
            reason = "domain_pool";
            return null;
        }
        var domainPool = domainEl.EnumerateArray()
            .Where(x => x.ValueKind == JsonValueKind.String && FennenorHostForm.IsHostName(x.GetString()))
            .Select(x => x.GetString()!)
            .ToList();
        // Success is signalled by an empty reason alongside a non-null note.
        reason = "";
        return new FennenorNote(
            schemaVersion, version, issuedAt, soft, hard, keyId,
            servers, planes, domainPool, ParseRoads(root), ParseNameRoots(root));
    }

    private static FennenorNoteServer? ParseServer(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object
            || !TryString(e, "code", out var code) || code.Length == 0
            || !TryString(e, "ip", out var ip) || ip.Length == 0
            || !TryInt(e, "port", out var port) || port < 1 || port > 65535)
        {
            return null;
        }
        return new FennenorNoteServer(code, ip, port);
    }

    // A control-plane entry is an object {"host": ..., "weight": n, "ip_pin": "x.x.x.x"}: the pinned
    // address is accepted only as a canonical IPv4 literal.
    // Returning false means a present field was malformed; a valid object with an unusable host yields
    // plane == null and true so the remaining planes still count.
    private static bool TryParseControlPlane(JsonElement e, out FennenorNoteControlPlane? plane)
    {
        plane = null;
        if (e.ValueKind != JsonValueKind.Object
            || !TryString(e, "host", out var host)
            || !OptionalDouble(e, "weight", 1, out var weight))
        {
            return false;
        }
        if (FennenorHostForm.IsHostName(host))
        {
            plane = new FennenorNoteControlPlane(host, PinnedAddress(e), weight);
        }
        return true;
    }

    // The "ip_pin" field when it is a canonical IPv4 literal; empty otherwise.
    private static string PinnedAddress(JsonElement e)
    {
        if (!e.TryGetProperty("ip_pin", out JsonElement pin)
            || pin.ValueKind != JsonValueKind.String
            || !FennenorHostForm.IsCanonicalIpv4(pin.GetString()))
        {
            return "";
        }
        return pin.GetString()!;
    }

    /// <summary>
    /// Roads are optional: a missing or non-array "roads" gives an empty list, and each malformed
    /// road is dropped on its own without failing the note.
    /// </summary>
    private static List<FennenorNoteRoad> ParseRoads(JsonElement root)
    {
        var roads = new List<FennenorNoteRoad>();
        if (!root.TryGetProperty("roads", out JsonElement arr) || arr.ValueKind != JsonValueKind.Array)
        {
            return roads;
        }
        foreach (var item in arr.EnumerateArray())
        {
            FennenorNoteRoad? r = ParseRoad(item);
            if (r is not null)
            {
                roads.Add(r);
            }
        }
        return roads;
    }

    private static FennenorNoteRoad? ParseRoad(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object
            || !TryString(e, "id", out var id) || id.Length == 0
            || !TryString(e, "kind", out var kind)
            || !TryString(e, "host", out var host) || host.Length == 0)
        {
            return null;
        }
        bool hostOk = kind switch
        {
            "ip" => FennenorHostForm.IsCanonicalIpv4(host),
            "name" => FennenorHostForm.IsHostName(host),
            _ => false
        };
        if (!hostOk)
        {
            return null;
        }
        // A road without "port" uses 443; a present port must be an int in 1..65535 or the road is
        // dropped.
        int port = DefaultPort;
        if (e.TryGetProperty("port", out JsonElement p))
        {
            if (p.ValueKind != JsonValueKind.Number || !p.TryGetInt32(out port) || port < 1 || port > 65535)
            {
                return null;
            }
        }
        if (!OptionalDouble(e, "weight", 1, out var weight)
            || !OptionalBool(e, "money", true, out var money)
            || !TryPins(e, out List<string> pins))
        {
            return null;
        }
        // An "ip" road has no hostname to check a certificate name against, so it is kept only
        // when it carries at least one SPKI pin; a "name" road may have none.
        if (kind == "ip" && pins.Count == 0)
        {
            return null;
        }
        // The road's IpPin is read the same way as a control plane's, so a malformed "ip_pin"
        // yields empty rather than dropping the road.
        return new FennenorNoteRoad(id, kind, host, port, PinnedAddress(e), weight, money, pins);
    }

    // "pin" is a single SPKI pin or an array of them. An absent or null field means no pins.
    // A structurally wrong field, or any member that is not an SPKI pin, fails the whole road.
    private static bool TryPins(JsonElement e, out List<string> pins)
    {
        pins = [];
        if (!e.TryGetProperty("pin", out JsonElement pin) || pin.ValueKind == JsonValueKind.Null)
        {
            return true;
        }
        IEnumerable<JsonElement> items = pin.ValueKind switch
        {
            JsonValueKind.Array => pin.EnumerateArray(),
            JsonValueKind.String => new[] { pin },
            _ => Array.Empty<JsonElement>()
        };
        // The switch above maps any other kind to an empty sequence, so this check is what turns a
        // number, object or bool "pin" into a rejected road rather than a road with no pins.
        if (pin.ValueKind is not (JsonValueKind.Array or JsonValueKind.String))
        {
            return false;
        }
        foreach (JsonElement item in items)
        {
            string? value = item.ValueKind == JsonValueKind.String ? item.GetString() : null;
            if (!FennenorTrustProfile.IsSpkiPin(value))
            {
                return false;
            }
            pins.Add(value!);
        }
        return true;
    }

    /// <summary>
    /// Filtering happens before Take, so the cap of MaxNameRoots counts only valid pins: ten
    /// entries with two invalid leave the first eight valid ones.
    /// </summary>
    private static List<string> ParseNameRoots(JsonElement root)
    {
        if (!root.TryGetProperty("name_roots", out JsonElement arr) || arr.ValueKind != JsonValueKind.Array)
        {
            return [];
        }
        return arr.EnumerateArray()
            .Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() : null)
            .Where(FennenorTrustProfile.IsSpkiPin)
            .Select(x => x!)
            .Take(MaxNameRoots)
            .ToList();
    }

    private static bool NonEmptyArray(JsonElement o, string name)
    {
        return o.TryGetProperty(name, out JsonElement e)
               && e.ValueKind == JsonValueKind.Array
               && e.GetArrayLength() > 0;
    }

    private static bool TryString(JsonElement o, string name, out string value)
    {
        value = "";
        if (!o.TryGetProperty(name, out JsonElement e) || e.ValueKind != JsonValueKind.String)
        {
            return false;
        }
        // A JSON string never reads as null here, so the fallback only keeps the out value
        // non-null for the compiler.
        value = e.GetString() ?? "";
        return true;
    }

    private static bool TryInt(JsonElement o, string name, out int value)
    {
        value = 0;
        // TryGetInt32 fails for fractional or out-of-range numbers, so 3.0 or 1e10 make the field
        // count as malformed.
        return o.TryGetProperty(name, out JsonElement e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out value);
    }

    private static bool TryLong(JsonElement o, string name, out long value)
    {
        value = 0;
        return o.TryGetProperty(name, out JsonElement e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out value);
    }

    /// <summary>
    /// Absent or JSON null gives the fallback and true; any other non-number type returns false,
    /// which the callers treat as a malformed entry.
    /// </summary>
    private static bool OptionalDouble(JsonElement o, string name, double fallback, out double value)
    {
        value = fallback;
        if (!o.TryGetProperty(name, out JsonElement e) || e.ValueKind == JsonValueKind.Null)
        {
            return true;
        }
        return e.ValueKind == JsonValueKind.Number && e.TryGetDouble(out value);
    }

    private static bool OptionalBool(JsonElement o, string name, bool fallback, out bool value)
    {
        value = fallback;
        if (!o.TryGetProperty(name, out JsonElement e) || e.ValueKind == JsonValueKind.Null)
        {
            return true;
        }
        // The equality compares the assigned value with itself and is always true; it exists only
        // to assign value inside the expression, so the result rests on the kind test alone.
        return e.ValueKind is JsonValueKind.True or JsonValueKind.False && (value = e.GetBoolean()) == e.GetBoolean();
    }
}
