namespace ServiceLib.Fennenor.Account;

/// <summary>Cleans a pasted share code and tells a pasted link apart from a code.</summary>
public static class FennenorPasteInput
{
    /// <summary>Drops whitespace, control and invisible format characters (zero-width spaces, BOM) anywhere in the text.</summary>
    public static string Normalize(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        return new string(text.Where(c => !char.IsWhiteSpace(c) && !char.IsControl(c)
            && char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.Format).ToArray());
    }

    /// <summary>A scheme, a path or a leading www. means a link, not a code.</summary>
    public static bool LooksLikeLink(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        return text.Contains("://", StringComparison.Ordinal)
            || text.Contains('/')
            || text.StartsWith("www.", StringComparison.OrdinalIgnoreCase);
    }
}
