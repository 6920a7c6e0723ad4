using System.Buffers.Binary;

namespace ServiceLib.Fennenor.Account;

/// <summary>The attachment rules the manifest set: only these types, only this size, and the
/// size is read from the image header before the picture is used. Pure, so a test feeds it
/// bytes and asks; it names a refusal, never what it inspected.</summary>
public static class FennenorChatPictureRules
{
    /// <summary>
    /// 20 MiB, that is 20 × 1024 × 1024 = 20,971,520 bytes; also passed as the streaming limit, so
    /// this check only catches bodies built another way.
    /// </summary>
    public const long MaxBytes = 20L * 1024 * 1024;

    /// <summary>The sanity cap after the header says what the picture is: past this a decoder's
    /// output buffer is a memory problem, not a readability one.</summary>
    public const int MaxSide = 8192;

    /// <summary>The pixel cap for PNG, checked before a decoder is allowed to allocate.</summary>
    public const long MaxPngArea = 16L * 1024 * 1024;

    public const string Png = "image/png";
    public const string Jpeg = "image/jpeg";
    public const string Webp = "image/webp";
    public static readonly IReadOnlyList<string> AllowedTypes = [Png, Jpeg, Webp];
    private static ReadOnlySpan<byte> PngMagic => [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];
    private static ReadOnlySpan<byte> JpegMagic => [0xFF, 0xD8, 0xFF];

    /// <summary>The bytes under the chat size cap, the declared type has a known signature, and
    /// the header says how big the picture is. Only checked bytes leave this class.</summary>
    public static FennenorChatPicture? Check(string? contentType, ArraySegment<byte> body, out string refusal)
    {
        // Parameters such as charset are already stripped by MediaType; trimming and lowering make
        // "Image/PNG " match.
        var type = contentType?.Trim().ToLowerInvariant();
        if (type is null || !AllowedTypes.Contains(type))
        {
            refusal = FennenorChatMediaRefusal.Type;
            return null;
        }

        if (body.Count > MaxBytes)
        {
            refusal = FennenorChatMediaRefusal.Size;
            return null;
        }

        if (!SignatureMatches(type, body))
        {
            refusal = FennenorChatMediaRefusal.Signature;
            return null;
        }

        // A false read and a zero side are refused the same way as an oversize one.
        if (!TryReadSize(type, body, out var width, out var height)
            || width > MaxSide
            || height > MaxSide
            || (type == Png && (long)width * height > MaxPngArea))
        {
            refusal = FennenorChatMediaRefusal.Dimensions;
            return null;
        }

        // Callers read refusal only when the result is null.
        refusal = null!;
        return new FennenorChatPicture(body.ToArray(), type, width, height);
    }

    /// <summary>The first bytes carry the real format. The system's decoders accept more than the
    /// user should be offered: GIF, BMP, ICO, SVG, and a renamed non-image should be refused
    /// before a decoder is asked what they are.</summary>
    public static bool SignatureMatches(string contentType, ReadOnlySpan<byte> body) =>
        contentType switch
        {
            Png => body.StartsWith(PngMagic),
            Jpeg => body.StartsWith(JpegMagic),
            Webp => body.Length >= 12
                    && body.StartsWith("RIFF"u8)
                    && body.Slice(8, 4).SequenceEqual("WEBP"u8),
            _ => false,
        };

    /// <summary>The size the header of the given type declares; a side of zero is not a
    /// size.</summary>
    public static bool TryReadSize(string contentType, ReadOnlySpan<byte> body, out int width, out int height)
    {
        width = 0;
        height = 0;
        var read = contentType switch
        {
            Png => PngSize(body, out width, out height),
            Jpeg => JpegSize(body, out width, out height),
            Webp => WebpSize(body, out width, out height),
            _ => false,
        };
        return read && width > 0 && height > 0;
    }

    private static bool PngSize(ReadOnlySpan<byte> b, out int width, out int height)
    {
        width = 0;
        height = 0;
        // Signature, length 13, the type, and then the first two fields.
        if (b.Length < 24
            || BinaryPrimitives.ReadUInt32BigEndian(b[8..]) != 13
            || !b.Slice(12, 4).SequenceEqual("IHDR"u8))
        {
            return false;
        }

        var w = BinaryPrimitives.ReadUInt32BigEndian(b[16..]);
        var h = BinaryPrimitives.ReadUInt32BigEndian(b[20..]);
        return Fits(w, h, out width, out height);
    }

    /// <summary>A frame's height and width, found by walking the segments to the first header with
    /// a baseline or progressive marker. That is where the header says what it is.</summary>
    private static bool JpegSize(ReadOnlySpan<byte> b, out int width, out int height)
    {
        width = 0;
        height = 0;
        // Starts after the two-byte start-of-image marker the signature check already proved.
        var at = 2;
        while (at + 4 <= b.Length)
        {
            if (b[at] != 0xFF)
            {
                return false;
            }

            var marker = b[at + 1];
            if (marker == 0xFF)
            {
                // Fill bytes are markers that start no segment.
                at += 1;
                continue;
            }

            // Restart markers and TEM carry no length field, so only the two marker bytes are
            // skipped.
            var standalone = marker is >= 0xD0 and <= 0xD7 or 0x01;
            if (standalone)
            {
                at += 2;
                continue;
            }

            // A second start, the end, or the start of scan before any frame header means no size
            // can be read.
            if (marker is 0xD8 or 0xD9 or 0xDA)
            {
                return false;
            }

            var length = BinaryPrimitives.ReadUInt16BigEndian(b[(at + 2)..]);
            if (length < 2)
            {
                return false;
            }

            // 192 through 207 are the baseline and progressive markers, with the table and
            // conditioning markers that share the range left out.
            if (marker is >= 192 and <= 207 and not 196 and not 200 and not 204)
            {
                // Inside the frame header, offset 5 holds the height and offset 7 the width, so
                // the arguments are passed swapped into width, height order.
                return length >= 7 && at + 9 <= b.Length
                    && Fits(BinaryPrimitives.ReadUInt16BigEndian(b[(at + 7)..]),
                            BinaryPrimitives.ReadUInt16BigEndian(b[(at + 5)..]), out width, out height);
            }

            at += 2 + length;
        }

        return false;
    }

    private static bool WebpSize(ReadOnlySpan<byte> b, out int width, out int height)
    {
        width = 0;
        height = 0;
        // Thirty bytes cover every variant's fields: offset 20 plus the ten bytes the VP8X branch
        // reads.
        if (b.Length < 30)
        {
            return false;
        }

        var fourcc = b.Slice(12, 4);
        var p = b[20..];
        if (fourcc.SequenceEqual("VP8 "u8))
        {
            // Lossy: three bytes of frame header, the signature, then both sides.
            if (p[3] != 0x9D || p[4] != 0x01 || p[5] != 0x2A)
            {
                return false;
            }

            // The top two bits of each sixteen-bit field are the scale, not part of the size.
            return Fits(
                (uint)(BinaryPrimitives.ReadUInt16LittleEndian(p[6..]) & 0x3FFF),
                (uint)(BinaryPrimitives.ReadUInt16LittleEndian(p[8..]) & 0x3FFF),
                out width,
                out height);
        }

        if (fourcc.SequenceEqual("VP8L"u8))
        {
            // One signature byte, then both sides packed into fourteen bits each from the first.
            if (p[0] != 0x2F)
            {
                return false;
            }

            var data = BinaryPrimitives.ReadUInt32LittleEndian(p[1..]);
            // A value of 0x3FFF gives 16384, over MaxSide, so it is refused in Check.
            return Fits((data & 0x3FFFu) + 1, ((data >> 14) & 0x3FFFu) + 1, out width, out height);
        }

        if (fourcc.SequenceEqual("VP8X"u8))
        {
            // Both sides are written minus one.
            return Fits(
                (uint)(p[4] | p[5] << 8 | p[6] << 16) + 1,
                (uint)(p[7] | p[8] << 8 | p[9] << 16) + 1,
                out width,
                out height);
        }

        return false;
    }

    private static bool Fits(uint w, uint h, out int width, out int height)
    {
        // Zero and the sanity cap are judged by the caller, which is also where the pixel limit
        // is known. Only the representation is decided here: a side too big for an int is
        // reported as the cap, so the caller refuses it like any other.
        width = w > int.MaxValue ? int.MaxValue : (int)w;
        height = h > int.MaxValue ? int.MaxValue : (int)h;
        return true;
    }
}
