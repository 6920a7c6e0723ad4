using System.Text.Json.Nodes;

namespace ServiceLib.Fennenor.Roads;

/// <summary>
/// Answer to the ping probe: whether the node identifies as this service, and the features it advertises.
/// </summary>
public sealed record FennenorPingAnswer(bool IsOurs, IReadOnlySet<string> Features)
{
    public const string FeatureRep1 = "rep1";

    /// <summary>
    /// Shared instance, so its empty feature set must never be changed.
    /// </summary>
    public static readonly FennenorPingAnswer NotOurs = new(false, new HashSet<string>(StringComparer.Ordinal));

    public static FennenorPingAnswer Parse(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return NotOurs;
        }

        try
        {
            // Ours only when "svc" is the exact string "fennenor". A number, a different case or
            // any other shape counts as not ours.
            if (JsonNode.Parse(body) is not JsonObject obj || obj["svc"] is not JsonValue svc || !svc.TryGetValue<string>(out var id) || id != "fennenor")
            {
                return NotOurs;
            }

            var features = new HashSet<string>(StringComparer.Ordinal);
            if (obj["f"] is JsonArray arr)
            {
                foreach (var node in arr)
                {
                    if (node is JsonValue v && v.TryGetValue<string>(out var t))
                    {
                        var len = t.Length;
                        // Feature names are kept at 1 to 64 characters. Non-strings and duplicates
                        // are skipped without rejecting the answer.
                        if (len > 0 && len <= 64)
                        {
                            features.Add(t);
                        }
                    }
                }
            }

            return new FennenorPingAnswer(true, features);
        }
        catch (Exception)
        {
            return NotOurs;
        }
    }
}
