/*
 * Keeps a JSON Lines activity log under the app data folder, one serialized entry per line. Append
 * and Recent share one lock, so trimming, writing and reading never interleave within this
 * process. Once the file exceeds 1 MiB, Append rewrites it to its last 500 lines before adding the
 * new entry. Recent reads back at most the last 500 lines, newest first, and skips lines that fail
 * to parse.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using DrataFen.Source.Service;

namespace DrataFen.Source.Remote;

internal static class ActivityLog
{
    private static readonly object Sync = new();
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    private static string File => Path.Combine(FilePaths.AppData, "Remote", "activity.jsonl");

    private const long Longest = 1_048_576;
    private const int Kept = 500;

    /// <summary>Raised after every append.</summary>
    public static event Action<ActivityEntry>? Appended;

    public static void Append(ActivityKind kind, string computer, string text)
    {
        var entry = new ActivityEntry(DateTimeOffset.Now, kind, computer, text);
        lock (Sync)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(File)!);
                var info = new FileInfo(File);
                // For example, a 1,048,577-byte file is cut to its last 500 lines, and the new
                // entry then makes 501.
                if (info is { Exists: true, Length: > Longest })
                    System.IO.File.WriteAllLines(File,
                        System.IO.File.ReadAllLines(File).TakeLast(Kept));
                System.IO.File.AppendAllText(File, JsonSerializer.Serialize(entry, Json) + "\n");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        // Raised outside the lock, and even when the write failed, so handlers still see every
        // entry.
        Appended?.Invoke(entry);
    }

    /// <summary>Most recent entries first.</summary>
    public static IReadOnlyList<ActivityEntry> Recent()
    {
        lock (Sync)
        {
            string[] lines;
            try { lines = System.IO.File.ReadAllLines(File); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }

            var entries = new List<ActivityEntry>();
            foreach (var line in lines.TakeLast(Kept).Reverse())
            {
                try { if (JsonSerializer.Deserialize<ActivityEntry>(line, Json) is { } entry) entries.Add(entry); }
                catch (JsonException) { }
            }
            return entries;
        }
    }
}
