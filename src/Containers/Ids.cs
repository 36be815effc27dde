using System.Globalization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace DrataFen.Source.Containers;

/// The hex-ID vocabulary the synthesized container records and the client-facing API share.
internal static class DockerID
{
    /// A fresh SHA-256-shaped ID — every record's primary key.
    public static string Make() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)); // crypto rng

}

/// The shared `until`/`before` RFC 3339 parsing and formatting behind listing and prune.
internal static partial class DockerTime
{
    public const string Zero = "0001-01-01T00:00:00Z";

    /// Created sorts strictly before the cutoff; a cutoff that would not parse lets
    /// everything through.
    public static bool Created(DateTime date, string before) {
        // An empty or unparsable before lets every date through.
        if (!string.IsNullOrEmpty(before) && Cutoff(before) is {} cutoff) { return date < cutoff; }
        return true;
    }

    public static DateTime? Cutoff(string until) {
        if (Parse(until) is {} absolute) { return absolute; }
        if (until.Length == 0) { return null; }
        // A relative duration such as "90m" means 90 × 60 = 5400 seconds before now; any other
        // suffix is rejected.
        double multiplier = until[^1] switch { 'm' => 60, 'h' => 3_600, 's' => 1, _ => 0 };
        if (multiplier == 0 || !double.TryParse(until[..^1], NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out var amount)) { return null; }
        return FromSeconds((DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds - (amount * multiplier));
    }

    /// UTC timestamp text with millisecond precision.
    public static string String(DateTime date) => (date.Kind == DateTimeKind.Local ? date.ToUniversalTime() : date).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    /// The daemon accepts either numeric Unix seconds or RFC 3339 timestamps. Unlike Go's
    /// lenient layout parser, reject overflowing ranges rather than rolling February 31
    /// into March 2.
    public static DateTime? Parse(string text) {
        // Numeric text is read as Unix seconds, so "1.5" becomes 1.5 s past the epoch.
        if (double.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out var seconds)) { return FromSeconds(seconds); }
        var match = Rfc3339().Match(text);
        // Only called after the match succeeded; the regex guarantees digits in the groups it
        // reads.
        int Number(int group) => int.Parse(match.Groups[group].Value, CultureInfo.InvariantCulture);
        if (!match.Success) { return null; }
        try {
            var offset = TimeSpan.Zero;
            if (match.Groups[9].Success) {
                // Hours and minutes of the offset come from groups 10 and 11; a sign of "-"
                // negates it.
                offset = new TimeSpan(Number(10), Number(11), 0);
                if (match.Groups[9].Value == "-") { offset = -offset; }
            }
            var local = new DateTimeOffset(Number(1), Number(2), Number(3), Number(4), Number(5), Number(6), offset);
            var fraction = match.Groups[7].Success ? match.Groups[7].Value : "";
            // Keeps the first seven fraction digits, which is tick precision; ".5" pads to 5000000
            // ticks, which is 0.5 s.
            var ticks = fraction.Length == 0 ? 0 : long.Parse(fraction.PadRight(7, '0')[..7], CultureInfo.InvariantCulture);
            return local.UtcDateTime.AddTicks(ticks);
        } catch (ArgumentException) { return null; }
    }

    static DateTime? FromSeconds(double seconds) {
        if (double.IsNaN(seconds)) { return null; }
        var ticks = seconds * 10_000_000;
        // Values past the DateTime range clamp to MaxValue or MinValue rather than throwing in
        // AddTicks.
        if (ticks >= (DateTime.MaxValue - DateTime.UnixEpoch).Ticks) { return DateTime.SpecifyKind(DateTime.MaxValue, DateTimeKind.Utc); }
        if (ticks <= -(DateTime.UnixEpoch - DateTime.MinValue).Ticks) { return DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc); }
        return DateTime.UnixEpoch.AddTicks((long) ticks);
    }

    [GeneratedRegex(@"^(\d{4})-(\d{2})-(\d{2})[Tt](\d{2}):(\d{2}):(\d{2})(?:\.(\d+))?(?:([Zz])|([+-])(\d{2}):?(\d{2}))$")]
    private static partial Regex Rfc3339();

    /// RFC 3339 UTC text with a nine-digit fraction.
    public static string Nanos(DateTime date) {
        var utc = date.Kind == DateTimeKind.Local ? date.ToUniversalTime() : date;
        var truncated = new DateTime(utc.Ticks - (utc.Ticks % TimeSpan.TicksPerSecond), DateTimeKind.Utc);
        // The sub-second ticks times 100 give nanoseconds; for example 1,234,567 ticks prints as
        // ".123456700".
        return truncated.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss", CultureInfo.InvariantCulture) + "." + ((utc.Ticks % TimeSpan.TicksPerSecond) * 100).ToString("D9", CultureInfo.InvariantCulture) + "Z";
    }
}

/// `--filter label=KEY[=VALUE]` fragments — the SDK's wire vocabulary.
internal static class DockerLabels
{
    public static (string Key, string? Value) Split(string filter) {
        var equal = filter.IndexOf('=');
        // Splits at the first '=', so "a=b=c" gives key "a" and value "b=c".
        return equal < 0 ? (filter, null) : (filter[..equal], filter[(equal + 1)..]);
    }

    /// True when every `KEY[=VALUE]` filter is satisfied by `labels`.
    public static bool Match(IReadOnlyDictionary<string, string> labels, IEnumerable<string> filters) {
        foreach (var filter in filters ?? []) {
            var (key, value) = Split(filter);
            if (!labels.TryGetValue(key, out var actual) || (value != null && actual != value)) { return false; }
        }
        return true;
    }

    /// A non-null filters list that is non-empty and matches.
    public static bool Excluded(IReadOnlyDictionary<string, string> labels, IEnumerable<string> filters) {
        var toMatch = filters?.ToList();
        // A null or empty filter list excludes nothing, unlike Match, which treats it as matching.
        return toMatch is {Count: > 0} && Match(labels, toMatch);
    }
}
