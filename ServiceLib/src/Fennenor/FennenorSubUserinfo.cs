using System.Globalization;

namespace ServiceLib.Fennenor;

/// <summary>
/// Values parsed from a Subscription-Userinfo response header: upload/download/total bytes
/// and expire (Unix seconds).
/// </summary>
public sealed record FennenorSubUserinfo(long? Upload, long? Download, long? Total, long? ExpireEpoch)
{
    /// <summary>Largest expire accepted (253402300799, 9999-12-31T23:59:59Z). Expire values
    /// outside (0, MaxRenderableEpochSeconds] are dropped; a value at the cap itself is kept.</summary>
    public const long MaxRenderableEpochSeconds = 253402300799L;

    /// <summary>The expire as a UTC instant; null when the header carried no render-safe expire.</summary>
    public DateTimeOffset? ExpiresAtUtc => ExpireEpoch is > 0 and <= MaxRenderableEpochSeconds
        ? DateTimeOffset.FromUnixTimeSeconds(ExpireEpoch.Value)
        : null;

    /// <summary>
    /// Parse a Subscription-Userinfo value of <c>key=value</c> pairs separated by ';'. Unknown
    /// keys and non-integer values are skipped. An expire outside (0, <see cref="MaxRenderableEpochSeconds"/>]
    /// is stored as null but still counts as a parsed field.
    /// Returns null when the header is empty or names none of upload/download/total/expire with
    /// an integer value.
    /// </summary>
    public static FennenorSubUserinfo? Parse(string? header)
    {
        // Null, empty and whitespace-only headers all give null, which is a failed capture.
        if (string.IsNullOrWhiteSpace(header))
        {
            return null;
        }

        long? upload = null, download = null, total = null, expire = null;
        var sawAnyField = false;
        foreach (var pair in header.Split(';'))
        {
            // Splitting at the first '=' only, so extra '=' characters stay in the value and make
            // it non-integer and skipped.
            var parts = pair.Split('=', 2);
            // Pairs without '=' or with a non-integer value, such as "upload=1.5", are ignored
            // rather than failing the whole header.
            if (parts.Length != 2 || !long.TryParse(parts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            {
                continue;
            }
            // Keys are matched case-insensitively after trimming, so " Upload =10" sets upload to
            // 10.
            switch (parts[0].Trim().ToLowerInvariant())
            {
                case "upload":
                    // A repeated key overwrites the earlier one; the last occurrence wins.
                    upload = value;
                    sawAnyField = true;
                    break;
                case "download":
                    download = value;
                    sawAnyField = true;
                    break;
                case "total":
                    total = value;
                    sawAnyField = true;
                    break;
                case "expire":
                    // Only values in (0, MaxRenderableEpochSeconds] are kept.
                    expire = value > 0 && value <= MaxRenderableEpochSeconds
                        ? value
                        : null;
                    // An out-of-range expire still counts as a parsed field.
                    sawAnyField = true;
                    break;
            }
        }

        // A header such as "foo=1; upload=x" sets no known field and yields null.
        return sawAnyField
            ? new FennenorSubUserinfo(upload, download, total, expire)
            : null;   // none of upload/download/total/expire present ⇒ failed capture
    }
}
