/*
 * Builds the serializer settings shared by the network client and the local store. Its converters
 * read int and double fields from whatever JSON token the server sends. Options returns a new
 * instance on each call, so callers keep theirs in a static field.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorneNex.Services;

public static class JsonUtil
{
    public static JsonSerializerOptions Options(bool indented = false) => new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = indented,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        Converters = { new FlexibleDoubleConverter(), new FlexibleIntConverter() },
    };
}

/// Sunucu bazen sayıyı tırnaklayabilir ("32.5") — bu dönüştürücüler
/// JSON serisizleştirilirken hata (ve yanlış ilerleme) olmasını önler.
public sealed class FlexibleDoubleConverter : JsonConverter<double>
{
    public override double Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Objects and arrays are skipped whole so the reader ends after the value, and the field
        // becomes 0.
        if (reader.TokenType is not (JsonTokenType.Number or JsonTokenType.String or JsonTokenType.True
            or JsonTokenType.False or JsonTokenType.Null))
        {
            reader.Skip();
            return 0d;
        }
        // Strings are parsed with the invariant culture, so "32.5" gives 32.5 whatever the system
        // culture is. Unparseable text, false and null give 0, and true gives 1.
        return reader.TokenType switch
        {
            JsonTokenType.Number => reader.TryGetDouble(out var n) ? n : 0d,
            JsonTokenType.String => double.TryParse(
                reader.GetString(), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0d,
            JsonTokenType.True => 1d,
            JsonTokenType.False or JsonTokenType.Null => 0d,
            _ => 0d,
        };
    }

    /// <summary>
    /// Writing emits an ordinary number, so saved files never contain quoted numbers.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, double value, JsonSerializerOptions options) =>
        writer.WriteNumberValue(value);
}

public sealed class FlexibleIntConverter : JsonConverter<int>
{
    public override int Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType is not (JsonTokenType.Number or JsonTokenType.String or JsonTokenType.True
            or JsonTokenType.False or JsonTokenType.Null))
        {
            reader.Skip();
            return 0;
        }
        // A JSON number with a fraction is truncated, so 32.7 becomes 32. The string "32.7" fails
        // int.TryParse and gives 0, while "32.0" and "1,000" parse to 32 and 1000.
        return reader.TokenType switch
        {
            JsonTokenType.Number => reader.TryGetInt32(out var n) ? n : (int)reader.GetDouble(),
            JsonTokenType.String => int.TryParse(
                reader.GetString(), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0,
            JsonTokenType.True => 1,
            JsonTokenType.False or JsonTokenType.Null => 0,
            _ => 0,
        };
    }

    public override void Write(Utf8JsonWriter writer, int value, JsonSerializerOptions options) =>
        writer.WriteNumberValue(value);
}
