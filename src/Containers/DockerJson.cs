using System.Text.Json;
using System.Text.Json.Serialization;

namespace DrataFen.Source.Containers;

/// <summary>
/// Reads a value that may come in a shape the record doesn't expect: one that doesn't fit is
/// skipped and read as the default, so the rest of the record still decodes.
/// </summary>
sealed class DockerJsonLenient<T> : JsonConverter<T>
{
    public override T? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // The converter is handed the whole value, so a copy can try it while the original skips it.
        var attempt = reader;
        try
        {
            var value = JsonSerializer.Deserialize<T>(ref attempt, options);
            reader = attempt;
            return value;
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException or FormatException)
        {
            reader.Skip();
            return default;
        }
    }

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options) =>
        JsonSerializer.Serialize(writer, value, options);
}

/// <summary>
/// Reads a list of strings that Docker may write as null, as one string, or as an array
/// (Cmd and Entrypoint).
/// </summary>
sealed class DockerJsonStrings : JsonConverter<IReadOnlyList<string>?>
{
    public override IReadOnlyList<string>? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.Null:
                return null;
            case JsonTokenType.String:
                return [reader.GetString()!];
            case JsonTokenType.StartArray:
                var items = new List<string>();
                while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
                {
                    if (reader.TokenType == JsonTokenType.String) items.Add(reader.GetString()!);
                    else reader.Skip();
                }
                return items;
            default:
                throw new JsonException($"Expected a string or a list of strings, not {reader.TokenType}.");
        }
    }

    public override void Write(Utf8JsonWriter writer, IReadOnlyList<string>? value, JsonSerializerOptions options)
    {
        if (value is null) { writer.WriteNullValue(); return; }
        writer.WriteStartArray();
        foreach (var item in value) writer.WriteStringValue(item);
        writer.WriteEndArray();
    }
}
