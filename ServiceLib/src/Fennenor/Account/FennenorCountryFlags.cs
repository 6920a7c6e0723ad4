namespace ServiceLib.Fennenor.Account;

/// <summary>
/// One national flag look for every server, whatever its name says. The name is read for a
/// country mark, and that mark is what picks the flag.
/// </summary>
public static class FennenorCountryFlags
{
    /// <summary>
    /// The country keys the account's servers carry.
    /// </summary>
    public static readonly IReadOnlyList<string> KnownKeys =
        ["NL", "DE", "MD", "LV", "IT", "FR", "EE", "USA"];

    /// <summary>
    /// AT and US are accepted as keys even though no known server carries them.
    /// </summary>
    private static readonly IReadOnlySet<string> Recognised =
        new HashSet<string>(KnownKeys.Concat<string>(["AT", "US"]), StringComparer.Ordinal);

    /// <summary>
    /// A US flag emoji gives the key USA, the form server names use.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EmojiToKey =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["US"] = "USA",
        };

    /// <summary>The first national flag in a server's name (an emoji pair; 🇪🇪 = "Estonia"), or
    /// null when the name carries none.</summary>
    public static string? KeyFromRemark(string? remark)
    {
        if (string.IsNullOrEmpty(remark))
        {
            return null;
        }

        // A flag is two regional-indicator code points, each one surrogate pair, so four chars are
        // needed from i.
        for (var i = 0; i <= remark.Length - 4; i++)
        {
            if (!char.IsSurrogatePair(remark, i) || !char.IsSurrogatePair(remark, i + 2))
            {
                continue;
            }

            int a = char.ConvertToUtf32(remark, i), b = char.ConvertToUtf32(remark, i + 2);
            if (!IsRegionalIndicator(a) || !IsRegionalIndicator(b))
            {
                continue;
            }

            Span<char> letters = stackalloc char[] { (char)('A' + a - 0x1F1E6), (char)('A' + b - 0x1F1E6) };
            string pair = new string(letters);
            // Only the first flag pair counts; when it is not recognised the result is null and
            // later flags are not tried.
            return KeyFor(EmojiToKey.GetValueOrDefault(pair, pair));
        }

        return null;
    }

    private static bool IsRegionalIndicator(int cp) => cp is >= 0x1F1E6 and <= 0x1F1FF;

    /// <summary>
    /// A country code as a flag key ("NL-14" and "nl" both give "NL"). null when the code is
    /// not one of the countries we know.
    /// </summary>
    public static string? KeyFor(string? code)
    {
        if (string.IsNullOrEmpty(code))
        {
            return null;
        }

        int dash = code.IndexOf('-');
        // "NL-14" and "nl" both give "NL"; an empty prefix such as "-x" gives no key.
        string key = (dash >= 0 ? code[..dash] : code).ToUpperInvariant();
        return Recognised.Contains(key) ? key : null;
    }

    /// <summary>The English country name used in route-group remarks.</summary>
    public static string? DisplayNameFor(string? code) => KeyFor(code) switch
    {
        "NL" => "Netherlands",
        "DE" => "Germany",
        "LV" => "Latvia",
        "MD" => "Moldova",
        "IT" => "Italy",
        "FR" => "France",
        "EE" => "Estonia",
        "US" or "USA" => "United States",
        _ => null
    };
}
