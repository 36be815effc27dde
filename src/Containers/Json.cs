/*
 * Turns JsonNode values into UTF-8 bytes or strings with relaxed escaping, and parses bytes or
 * text back into nodes. Parsing returns null for empty or malformed input rather than throwing.
 * String decodes Data's bytes, and the text Parse encodes to UTF-8 and defers to the byte Parse.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DrataFen.Source.Containers;

/// <summary>JSON for the API — unescaped output (the Docker CLI's Go templates match on
/// raw strings), tolerant input.</summary>
internal static class Json
{
    public static readonly JsonSerializerOptions Options = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    private static readonly JsonWriterOptions WriterOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    public static byte[] Data(JsonNode? value)
    {
        if (value == null)
        {
            // A null node becomes the JSON literal null, not an empty array.
            return "null"u8.ToArray();
        }
        using MemoryStream stream = new();
        // The writer is disposed before ToArray so that its buffered output is flushed into the
        // stream.
        using (Utf8JsonWriter writer = new(stream, WriterOptions))
        {
            value.WriteTo(writer);
        }
        return stream.ToArray();
    }

    public static JsonNode? Parse(byte[] data)
    {
        if (data.Length == 0)
        {
            return null;
        }
        try
        {
            return JsonNode.Parse(data);
        }
        catch (JsonException)
        {
            // Malformed JSON gives null, the same as empty input, so HttpBody.Json falls back to
            // an empty object.
            return null;
        }
    }

    public static JsonNode? Parse(string text) => text.Length == 0 ? null : Parse(Encoding.UTF8.GetBytes(text));
    public static string String(JsonNode? value) => Encoding.UTF8.GetString(Data(value));
}
