using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DrataFen.Source.Containers;

/// <summary>
/// Small typed accessors over System.Text.Json's JsonNode tree.
/// </summary>
static class ImageJson
{
    // -- reading -----------------------------------------------------------

    public static string? String(JsonNode? node) =>
        node is JsonValue value && value.GetValueKind() == JsonValueKind.String
            ? value.GetValue<string>() : null;

    /// <summary>
    /// Integers come back exactly; any other JSON number is parsed as a double and truncated toward
    /// zero, so 1.9 gives 1 and 1e3 gives 1000.
    /// </summary>
    public static long? Long(JsonNode? node)
    {
        // Numbers stored as strings, such as "42", are not converted and give null.
        if (node is not JsonValue value || value.GetValueKind() != JsonValueKind.Number) return null;
        string raw = value.ToJsonString();
        if (long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out long integer)) return integer;
        return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double real)
            ? (long) real
            : null;
    }

    /// <summary>An array of strings; null when the node is not such a list.</summary>
    public static List<string>? Strings(JsonNode? node)
    {
        // All or nothing: a single non-string item makes the whole list null rather than skipping
        // it.
        if (node is not JsonArray array) return null;
        var values = new List<string>(array.Count);
        foreach (JsonNode? item in array)
        {
            string? value = String(item);
            if (value is null) return null;
            values.Add(value);
        }
        return values;
    }

    /// <summary>A flat string-to-string object; null when the node is not such a map.</summary>
    public static Dictionary<string, string>? StringMap(JsonNode? node)
    {
        // As with Strings, one non-string value makes the whole map null.
        if (node is not JsonObject obj) return null;
        var values = new Dictionary<string, string>(obj.Count);
        foreach (var (key, value) in obj)
        {
            string? text = String(value);
            if (text is null) return null;
            values[key] = text;
        }
        return values;
    }

    public static bool? Bool(JsonNode? node) =>
        node is JsonValue value && value.GetValueKind() is JsonValueKind.True or JsonValueKind.False
            ? value.GetValue<bool>() : null;

    /// <summary>A whole number written as text, such as a uid; null when it isn't one.</summary>
    public static long? Integer(string? text) =>
        long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long value) ? value : null;

    /// <summary>The objects of an array, skipping other items; empty when the node is not an array.</summary>
    public static IEnumerable<JsonObject> Objects(JsonNode? node) =>
        node is JsonArray array ? array.OfType<JsonObject>().ToList() : [];

    /// <summary>A copy of an object; an empty object when the node is not one.</summary>
    public static JsonObject Copy(JsonNode? node) =>
        node is JsonObject obj ? (JsonObject) obj.DeepClone() : new JsonObject();

    // -- emitting ----------------------------------------------------------

    public static JsonArray Array(IEnumerable<string> items) => ArrayOf(items.Select(item => (JsonNode?) item));

    public static JsonArray ArrayOf(IEnumerable<JsonNode?> items)
    {
        var array = new JsonArray();
        foreach (JsonNode? item in items) array.Add(item);
        return array;
    }

    public static JsonObject Object(IEnumerable<KeyValuePair<string, string>> items)
    {
        var obj = new JsonObject();
        foreach (var (key, value) in items) obj[key] = value;
        return obj;
    }

    /// <summary>Null when the string is null or empty.</summary>
    public static string? NonEmpty(string? text) => string.IsNullOrEmpty(text) ? null : text;

    /// <summary>Walks every object member and array item of the tree, depth first.</summary>
    public static void Materialize(JsonNode? node)
    {
        // Visiting every member and item forces the node tree to be built in full; scalars need
        // nothing.
        if (node is JsonObject obj)
        {
            foreach (var (_, value) in obj) Materialize(value);
        }
        else if (node is JsonArray array)
        {
            foreach (JsonNode? item in array) Materialize(item);
        }
    }

    /// <summary>The 12-char short form of an image ID (the part after sha256:).</summary>
    public static string Short(string digest) => Prefix(DropFirst(digest, 7), 12);

    /// <summary>
    /// Both helpers clamp rather than throw when the text is shorter than count.
    /// </summary>
    public static string Prefix(string text, int count) => text.Length <= count ? text : text.Substring(0, count);
    public static string DropFirst(string text, int count) => text.Length <= count ? "" : text.Substring(count);

    /// <summary>The distinct items in ordinal order.</summary>
    public static IReadOnlyList<string> Sorted(IEnumerable<string> items)
    {
        // Distinct runs before sorting, so duplicates collapse; ordinal order keeps the result
        // independent of culture.
        var ordered = items.Distinct().OrderBy(item => item, StringComparer.Ordinal);
        return new List<string>(ordered);
    }

    /// <summary>
    /// Returns a copy with key set or replaced; the input map is left untouched.
    /// </summary>
    public static IReadOnlyDictionary<string, string> With(
        IReadOnlyDictionary<string, string> map, string key, string value) =>
        new Dictionary<string, string>(map) { [key] = value };

    /// <summary>Unix seconds for a timestamp docker writes; 0 when it will not parse.</summary>
    public static long UnixSeconds(string text) =>
        DockerTime.Parse(text) is { } value
            ? (long) ((value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : value) - DateTime.UnixEpoch).TotalSeconds
            : 0;
}

/// <summary>
/// File IO helpers that swallow ordinary IO failures instead of throwing.
/// </summary>
static class ImageFiles
{
    /// <summary>
    /// FileShare.Delete lets other code delete or replace the file while this stream is still open.
    /// </summary>
    public static FileStream OpenRead(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 64 * 1024);

    /// <summary>Up to <paramref name="count"/> leading bytes of the file.</summary>
    public static byte[] Head(string path, int count)
    {
        using FileStream stream = OpenRead(path);
        // ReadAtLeast returns fewer bytes at end of file instead of throwing; the slice trims the
        // buffer, so a 5-byte file asked for 16 yields 5 bytes.
        var buffer = new byte[count];
        int read = stream.ReadAtLeast(buffer, count, throwOnEndOfStream: false);
        return buffer[..read];
    }

    /// <summary>The parsed file; null when it cannot be read or parsed.</summary>
    public static JsonNode? ReadJson(string path)
    {
        // Parse errors are not in this filter, so whether they propagate depends on Json.Parse.
        try { return Json.Parse(File.ReadAllBytes(path)); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
        { return null; }
    }

    /// <summary>Swallows failure rather than throwing.</summary>
    public static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException) { }
    }

    public static void DeleteFolder(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Write through a sibling temp file and atomic rename.</summary>
    public static void WriteAtomically(string path, byte[] data)
    {
        // A random suffix keeps concurrent writers of the same path from sharing a temp file.
        string temp = path + "." + DockerID.Make().Substring(0, 8) + ".tmp";
        try
        {
            File.WriteAllBytes(temp, data);
            // Readers see either the old file or the complete new one, never a partial write.
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temp file is gone and this does nothing; after a failed
            // write it removes the leftover.
            TryDelete(temp);
        }
    }

    /// <summary>
    /// A relative path joined to a root, refusing to escape it; null when it
    /// would leave the folder or is not a valid path.
    /// </summary>
    public static string? Within(string folder, string relative)
    {
        try
        {
            string root = Path.GetFullPath(folder);
            // Forward slashes are accepted as separators, and GetFullPath resolves any ".." before
            // the containment check.
            string full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            return IsInside(folder, full) ? full : null;
        }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }

    public static bool IsInside(string folder, string full)
    {
        string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string prefix = root + Path.DirectorySeparatorChar;
        // The separator appended to the root stops "/data" from matching "/data2". The length test
        // rejects the folder itself, so only entries strictly inside it count.
        StringComparison comparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        return full.StartsWith(prefix, comparison) && full.Length > prefix.Length;
    }
}
