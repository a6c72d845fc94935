using System.Text.Json;
using Newtonsoft.Json.Linq;

namespace IxdeLor.Services;

/// <summary>
/// Lets System.Text.Json carry a Newtonsoft <see cref="JArray"/> as the plain JSON array it holds,
/// instead of walking the JArray's own object graph. Null stays null.
/// </summary>
public sealed class RawJsonArrayConverter : System.Text.Json.Serialization.JsonConverter<JArray?>
{
    public override bool HandleNull => true;

    public override JArray? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null) return null;
        using var document = JsonDocument.ParseValue(ref reader);
        // Anything but an array is refused rather than wrapped.
        if (document.RootElement.ValueKind != JsonValueKind.Array)
            throw new JsonException("Expected a JSON array.");
        return JArray.Parse(document.RootElement.GetRawText());
    }

    public override void Write(Utf8JsonWriter writer, JArray? value, JsonSerializerOptions options)
    {
        if (value is null) writer.WriteNullValue();
        else writer.WriteRawValue(value.ToString(Newtonsoft.Json.Formatting.None));
    }
}
