namespace ServiceLib.Fennenor.Roads;

// A host is accepted only if it is a dotted host name made of plain labels. Labels are ASCII LDH:
// letters, digits, hyphen, 1–63 chars, neither edge a hyphen; whole name ≤253 chars.
public static class FennenorHostForm {
    public const int MaxHostLength = 253;
    const int MaxLabelLength = 63;

    // A dotted host: ≥2 plain LDH labels whose TLD is not all digits, so dotted quads,
    // overlong and empty labels all reject.
    public static bool IsHostName(string host) {
        if (string.IsNullOrEmpty(host) || host.Length > MaxHostLength)
            return false;

        // Split keeps empty entries, so "a..b", ".a" and "a." produce an empty label and fail
        // below.
        string[] labels = host.Split('.');
        if (labels.Length < 2)
            return false; // a bare label is never a valid host name

        // char.IsAsciiLetterOrDigit refuses non-ASCII letters, so a Unicode name must already be
        // in punycode form to pass.
        foreach (string label in labels)
            if (label.Length is 0 or > MaxLabelLength || label[0] == '-' || label[^1] == '-' || !label.All(c => char.IsAsciiLetterOrDigit(c) || c == '-'))
                return false;

        // RFC 3696 §2: a fully numeric TLD is never valid — which refuses dotted quads outright.
        return !labels[^1].All(char.IsAsciiDigit);
    }

    // Canonical IPv4: the literal parses as IPv4 and survives a parse-and-reprint round-trip
    // unchanged, so a form such as "10.42.0.001" is refused.
    public static bool IsCanonicalIpv4(string? s)
        => s is not null
        && System.Net.IPAddress.TryParse(s, out System.Net.IPAddress? a)
        && a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
        && a.ToString() == s;
}
