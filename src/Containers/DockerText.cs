/*
 * Formats Docker identifiers, names, tags, volumes and log lines for display. IDs lose a "sha256:"
 * prefix and are cut to 12 characters, and names and tags fall back to that short ID.
 * SplitTimestamp relies on DockerDate.Parse to recognise a leading timestamp. StrippingANSI
 * removes terminal control sequences with a small state machine, returning the input unchanged
 * when it holds no control characters.
 */
namespace DrataFen.Source.Containers;

static class DockerText
{
    public const string ComposeProjectLabel = "com.docker.compose.project";

    public static string ShortID(string id)
    {
        // A "sha256:" digest and a bare ID both come back as their first 12 characters.
        string value = id.StartsWith("sha256:", StringComparison.Ordinal) ? id[7..] : id;
        return value.Length <= 12 ? value : value[..12];
    }

    /// <summary>
    /// Takes the first non-empty name without its leading slash, so "/web" gives "web"; otherwise
    /// the short ID, which is empty when id is null.
    /// </summary>
    public static string ContainerName(IReadOnlyList<string>? names, string? id) =>
        names?.FirstOrDefault(name => name.Length > 0) is { } name
            ? name.StartsWith('/') ? name[1..] : name
            : ShortID(id ?? "");

    public static string ImageName(IReadOnlyList<string>? repoTags, string? id) =>
        Tags(repoTags).FirstOrDefault() ?? ShortID(id ?? "");

    public static string ImageTitle(IReadOnlyList<string>? repoTags, string? id)
    {
        int count = Tags(repoTags).Count;
        // Three usable tags produce the first tag followed by " +2".
        return ImageName(repoTags, id) + (count > 1 ? $" +{count - 1}" : "");
    }

    public static List<string> Tags(IReadOnlyList<string>? repoTags) =>
        (repoTags ?? []).Where(tag => tag.Length > 0 && tag != "<none>:<none>").ToList();

    /// <summary>
    /// A name of exactly 64 hex digits counts as anonymous, and VolumeName shortens such names to
    /// 12 characters.
    /// </summary>
    public static bool IsAnonymousVolume(string name) => name.Length == 64 && name.All(char.IsAsciiHexDigit);

    public static string VolumeName(string name) => IsAnonymousVolume(name) ? name[..12] : name;

    public static (string? timestamp, string text) SplitTimestamp(string line)
    {
        int space = line.IndexOf(' ');
        // Splits only at the first space and only if the prefix parses as a timestamp; otherwise
        // the whole line is text with a null timestamp.
        return space >= 0 && DockerDate.Parse(line[..space]) != null
            ? (line[..space], line[(space + 1)..])
            : (null, line);
    }

    enum Mode { Text, Escape, Intermediate, Csi, String, StringEscape }

    public static string StrippingANSI(string text)
    {
        // Covers C0 controls, DEL and the C1 range 128 to 159.
        bool IsControl(int value) => value is < 32 or >= 127 and <= 159;
        bool hasANSI = false;
        // Tab, line feed and carriage return don't trigger stripping, so plain text is returned as
        // the same instance.
        foreach (var one in text.EnumerateRunes())
        {
            if (IsControl(one.Value) && one.Value is not 9 and not 10 and not 13)
            {
                hasANSI = true;
                break;
            }
        }
        if (!hasANSI) return text;

        // 7-bit Controls per ECMA-48
        var mode = Mode.Text;
        // For example, "\x1b[31mred\x1b[0m" becomes "red".
        var result = new System.Text.StringBuilder(text.Length);
        foreach (var one in text.EnumerateRunes())
        {
            int value = one.Value;
            switch (mode)
            {
                case Mode.Text:
                    switch (value)
                    {
                        case 27: mode = Mode.Escape; break;
                        case 155: mode = Mode.Csi; break;
                        case 144 or 152 or 157 or 158 or 159: mode = Mode.String; break;
                        // These values are below 128, so the cast to char is exact.
                        case 9 or 10 or 13: result.Append((char)value); break;
                        default: if (!IsControl(value)) result.Append(one.ToString()); break;
                    }
                    break;
                case Mode.Escape:
                    switch (value)
                    {
                        case 27: break;
                        case 91: mode = Mode.Csi; break;
                        // P, X, ], ^ and _ open control strings that are skipped until a
                        // terminator.
                        case 80 or 88 or 93 or 94 or 95: mode = Mode.String; break;
                        // Intermediate bytes 32 to 47 are consumed; any other byte ends a two-byte
                        // escape and is dropped too, so "\x1bc" vanishes entirely.
                        default: mode = value is >= 32 and <= 47 ? Mode.Intermediate : Mode.Text; break;
                    }
                    break;
                case Mode.Intermediate:
                    if (value is < 32 or > 47) mode = Mode.Text;
                    break;
                case Mode.Csi:
                    // The final byte 64 to 126 ends the sequence and is dropped with its
                    // parameters; ESC starts a new escape.
                    if (value is >= 64 and <= 126) mode = Mode.Text;
                    else if (value == 27) mode = Mode.Escape;
                    break;
                case Mode.String:
                    // A string ends at BEL or the C1 terminator 156.
                    if (value is 7 or 156) mode = Mode.Text;
                    else if (value == 27) mode = Mode.StringEscape;
                    break;
                case Mode.StringEscape:
                    // ESC followed by a backslash terminates the string; any other byte resumes
                    // skipping.
                    mode = value == 92 ? Mode.Text : Mode.String;
                    break;
            }
        }
        return result.ToString();
    }
}
