/*
 * Reads loosely typed JSON into bool: true and false pass through, numbers count as true when
 * non-zero, and strings are tried as bool, then integer, then decimal. Anything else reads as
 * false, and writing always emits a JSON boolean.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ServiceLib.Fennenor.Account;

/// <summary>
/// Гибкий конвертер булевых JSON-полей: принимает нативный bool, число (ненулевое — <c>true</c>)
/// и строку (<c>"true"</c>/<c>"false"</c>, целое или дробное число). Null, пустая или
/// непарсимая строка, объект и массив дают <c>false</c>.
/// </summary>
public sealed class FlexBooleanConverter : JsonConverter<bool>
{
    public override bool Read(ref Utf8JsonReader reader, System.Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.True:
                return true;
            case JsonTokenType.False:
                return false;
            case JsonTokenType.Number:
                // Integers are tried first so they are compared exactly; a fractional value such
                // as 0.5 falls through to GetDouble and reads as true.
                if (reader.TryGetInt64(out var longValue))
                {
                    return longValue != 0;
                }

                return reader.GetDouble() != 0.0;
            case JsonTokenType.String:
                var text = reader.GetString();
                if (string.IsNullOrEmpty(text))
                {
                    return false;
                }

                // Case is ignored here, so "TRUE" works; "1" fails this parse and the integer
                // parse below turns it into true.
                if (bool.TryParse(text, out var boolValue))
                {
                    return boolValue;
                }

                if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var intValue))
                {
                    return intValue != 0;
                }

                // With the invariant culture the decimal point is always '.', so "0.0" gives
                // false.
                if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var doubleValue))
                {
                    return doubleValue != 0.0;
                }

                // Непарсимая строка — false.
                return false;
            case JsonTokenType.Null:
                return false;
            default:
                // Объект или массив там, где ожидался bool.
                reader.Skip();
                return false;
        }
    }

    public override void Write(Utf8JsonWriter writer, bool value, JsonSerializerOptions options) =>
        writer.WriteBooleanValue(value);
}
