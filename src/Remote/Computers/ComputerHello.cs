using System.Text.Json;
using DrataFen.Source.Remote.Ssh;

namespace DrataFen.Source.Remote.Computers;


/// <summary>
/// What a computer says about itself when asked: its name, which system it runs,
/// its version and what it can take.
///
/// It travels as one line of JSON so it can grow without either side breaking:
///   -> hello
///   <- hello {"name":"Office Mac","system":"macOS 26.2","version":"0.1.3",
///             "ping":true,"awake":true,"missing":[],"clipboard":true}
/// An older computer's hello simply lacks what it doesn't know (SharesClipboard
/// then stays false); a newer one ignores what this one didn't say.
/// </summary>
internal sealed record ComputerHello(
    string Name,
    string System,
    string Version,
    bool TakesPing,
    bool TakesAwake,
    IReadOnlyList<string> Missing,
    bool SharesClipboard = false)
{
    /// <summary>
    /// The account the computer was signed in as when it introduced itself — older
    /// computers' hello simply lack it.
    /// </summary>
    public string? Account { get; init; }

    /// <summary>
    /// Whether the computer takes commands — false when it doesn't, or the computer
    /// is older and doesn't say.
    /// </summary>
    public bool TakesCommands { get; init; }

    /// <summary>
    /// Whether the computer takes commands aimed at an administrator — false when it
    /// doesn't, or the computer is older.
    /// </summary>
    public bool TakesAdminCommands { get; init; }

    /// <summary>
    /// Whether the computer takes copies — false when it doesn't, or the computer
    /// is older.
    /// </summary>
    public bool TakesCopies { get; init; }

    /// <summary>
    /// The features the computer can take, by name — empty when unknown (an older
    /// computer's hello lacks the list).
    /// </summary>
    public IReadOnlySet<string> Features { get; init; } = new HashSet<string>();

    /// <summary>
    /// True when the answering computer speaks in Windows terms (its <see cref="System"/>
    /// reads "Windows …").
    /// </summary>
    public bool IsWindows => System?.StartsWith("Windows", StringComparison.Ordinal) == true;

    /// <summary>
    /// True when the answering computer speaks in macOS terms (its <see cref="System"/>
    /// reads "macOS …").
    /// </summary>
    public bool IsMac => System?.StartsWith("macOS", StringComparison.Ordinal) == true;

    /// <summary>
    /// Reads one hello line; null when the line isn't a hello, its JSON doesn't parse, or its root
    /// isn't an object. A missing name becomes empty, and a missing string or flag is read as null
    /// or false rather than failing.
    /// </summary>
    public static ComputerHello? Parse(string line)
    {
        // Ordinal and with the trailing space, so a bare "hello" or "helloX" is not taken as an
        // answer.
        if (!line.StartsWith("hello ", StringComparison.Ordinal)) return null;
        try
        {
            var json = line["hello ".Length..];
            using var doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            // Only JSON errors are caught; a field of the wrong kind is read as absent by the
            // helpers below, so it never throws.
            return new ComputerHello(
                String(root, "name") ?? "",
                String(root, "system"),
                String(root, "version"),
                Bool(root, "ping"),
                Bool(root, "awake"),
                StringList(root, "missing"),
                Bool(root, "clipboard"))
            {
                Account = String(root, "account"),
                TakesCommands = Bool(root, "commands"),
                TakesAdminCommands = Bool(root, "adminCommands"),
                TakesCopies = Bool(root, "copies"),
                Features = StringList(root, "features").ToHashSet(StringComparer.Ordinal)
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Asks a freshly opened control channel to introduce itself.
    /// </summary>
    public static ComputerHello? Ask(LinkChannel control)
    {
        control.Send("hello");
        string? line;
        while (true)
        {
            // Lines that aren't a hello are skipped, such as shell greetings printed before the
            // answer; only the channel ending stops the wait, with null.
            line = control.ReadLine();
            if (line == null) return null;
            if (Parse(line) is { } hello) return hello;
        }
    }

    private static string? String(JsonElement root, string name) =>
        root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : null;

    /// <summary>
    /// Only a JSON true counts; "true" as a string, 1 or null all read as false.
    /// </summary>
    private static bool Bool(JsonElement root, string name) =>
        root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Entries that aren't strings are dropped, so ["a",1,"b"] gives ["a","b"]; a missing or
    /// non-array value gives an empty list.
    /// </summary>
    private static List<string> StringList(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var element) || element.ValueKind != JsonValueKind.Array)
            return [];
        return element.EnumerateArray()
            .Where(item => item.ValueKind == JsonValueKind.String)
            .Select(item => item.GetString()!)
            .ToList();
    }
}
