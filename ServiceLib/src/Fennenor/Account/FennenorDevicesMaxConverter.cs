using System.Text.Json;
using System.Text.Json.Serialization;

namespace ServiceLib.Fennenor.Account;

/// <summary>
/// Deserializes an <c>int?</c> whose JSON is a number or null; an object or array (present but
/// not a plan id) is tolerated as null rather than failing the whole parse.
/// </summary>
public sealed class FennenorDevicesMaxConverter : JsonConverter<int?>
{
    /// <summary>
    /// HandleNull lets a JSON null reach Read, which returns null instead of the default handling.
    /// </summary>
    public override bool HandleNull => true;

    public override int? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.Null:
                return null;
            case JsonTokenType.Number:
                // A number outside the int range or with a fraction becomes null instead of
                // failing the parse.
                return reader.TryGetInt32(out var value) ? value : null;
            case JsonTokenType.StartObject:
                // Skip moves past the whole object or array so the reader stays positioned for the
                // next property.
                reader.Skip();
                return null;
            case JsonTokenType.StartArray:
                reader.Skip();
                return null;
            // Strings and booleans are also tolerated as null.
            default:
                return null;
        }
    }

    public override void Write(Utf8JsonWriter writer, int? value, JsonSerializerOptions options)
    {
        if (value is null)
        {
            writer.WriteNullValue();
        }
        else
        {
            writer.WriteNumberValue(value.Value);
        }
    }
}
