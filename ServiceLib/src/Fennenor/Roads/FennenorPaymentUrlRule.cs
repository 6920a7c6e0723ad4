using ServiceLib.Fennenor.Freshness;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace ServiceLib.Fennenor.Roads;

/// <summary>
/// Payment-link allowlist for external OS hand-offs. The payment hosts come from the
/// built-in trust.json resource.
/// </summary>
public static class FennenorPaymentUrlRule
{
    private static readonly Lazy<IReadOnlyList<string>> _profileHosts = new Lazy<IReadOnlyList<string>>(delegate { return ParseHosts(FennenorBaked.ReadResource(FennenorBaked.TrustResourceName)); });

    internal static readonly IReadOnlyList<string> StoreConfirmationPaths = ["/checkout/payments/", "/api-pages/", "/payments/external/confirmation"];
    public static IReadOnlyList<string> ProfileHosts => _profileHosts.Value;

    /// <summary>trust.json array → normalized hosts. Malformed ⇒ empty (fail closed: malformed payment_hosts ⇒ none).</summary>
    public static IReadOnlyList<string> ParseHosts(string trustJson)
    {
        if (string.IsNullOrEmpty(trustJson)) return Array.Empty<string>();
        try
        {
            using JsonDocument doc = JsonDocument.Parse(trustJson);
            JsonElement hosts;
            if (doc.RootElement.ValueKind != JsonValueKind.Object || !doc.RootElement.TryGetProperty("payment_hosts", out hosts) || !(hosts.ValueKind == JsonValueKind.Array)) return Array.Empty<string>();
            List<string> result = new List<string>();
            foreach (var item in hosts.EnumerateArray())
            {
                string host = item.ValueKind == JsonValueKind.String ? item.GetString() : null;
                // One invalid entry empties the whole list, so a bad host never lets the others
                // through.
                if (!FennenorHostForm.IsHostName(host)) return Array.Empty<string>();
                // Hosts are stored lowercase to match the lowercased IdnHost in IsAllowed.
                result.Add(host.ToLowerInvariant());
            }
            return result.AsReadOnly();
        }
        catch (JsonException) { return Array.Empty<string>(); }
    }

    /// <summary>Only absolute https URLs pass. Roads off: any such URL. Roads on: a trusted
    /// answer, or a listed payment host without user info on a store confirmation path
    /// (any path when the answer decides).</summary>
    public static bool IsAllowed(string url, IReadOnlyList<string> paymentHosts, FennenorRoadTrust answerTrust, bool useRoads, bool answerDecides = false)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri toOpen) || toOpen.Scheme != Uri.UriSchemeHttps) return false;
        if (!useRoads) return true;
        // A trusted answer skips the host and path checks, though the https check above still
        // applies.
        if (answerTrust == FennenorRoadTrust.LeRoot || answerTrust == FennenorRoadTrust.NoteRoot || answerTrust == FennenorRoadTrust.Pin) return true;
        string host = toOpen.IdnHost.ToLowerInvariant();
        string path = toOpen.AbsolutePath.ToLowerInvariant();
        // The dot prefix makes "shop.pay.example" match "pay.example" while "evilpay.example" does
        // not. Rejecting user info stops URLs that smuggle credentials before the host.
        return toOpen.UserInfo.Length == 0 && paymentHosts.Any(delegate(string h) { return host == h || host.EndsWith("." + h, StringComparison.Ordinal); }) && (answerDecides || StoreConfirmationPaths.Any(delegate(string p) { return path.StartsWith(p, StringComparison.Ordinal); }));
    }

    /// <summary>Returns absolute URL if open is allowed, otherwise null.</summary>
    public static string ToOpen(string url, IReadOnlyList<string> paymentHosts, FennenorRoadTrust answerTrust, bool useRoads, bool answerDecides = false)
    {
        if (!useRoads)
        {
            if (!IsAllowed(url, paymentHosts, answerTrust, false)) return null;
            // Roads off hands back the caller's string unchanged instead of the normalised form.
            return url;
        }
        // Control and format characters are rejected before parsing, so invisible characters
        // cannot make the opened URL differ from what the checks saw.
        if (url is null || url.Any(delegate(char c) { return char.IsControl(c) || char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.Format; })) return null;
        if (!IsAllowed(url, paymentHosts, answerTrust, true, answerDecides) || !Uri.TryCreate(url, UriKind.Absolute, out Uri toOpen)) return null;
        // Returns the URI as Uri normalised it, so the checked form is the same one that gets
        // opened.
        return toOpen.AbsoluteUri;
    }
}
