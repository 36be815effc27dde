/*
 * Describes one log reply and a log cursor written as "nanoseconds|number" or "nanoseconds|*",
 * where "*" leaves Given null. Parse and Text convert between the cursor and its string.
 * NanosecondsOf turns a UTC stamp ending in Z into nanoseconds since the Unix epoch.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DrataFen.Source.Containers;

/// <summary>
/// One reply from a log endpoint.
/// </summary>
internal sealed record ContainerLogs(
    string? Text,
    bool Truncated,
    bool Missed,
    string? Next,
    string? State,
    int? ExitCode,
    bool Running
);

internal readonly record struct LogCursor(long Nanoseconds, int? Given)
{
    public static LogCursor? Parse(string text)
    {
        var parts = text.Split('|');
        // Rejects text without exactly one bar, or with a negative nanosecond part.
        if (parts.Length != 2
            || !long.TryParse(parts[0], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var nanoseconds)
            || nanoseconds < 0)
            return null;
        if (parts[1] == "*")
            return new LogCursor(nanoseconds, null);
        if (!int.TryParse(parts[1], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var given)
            || given < 0)
            return null;
        return new LogCursor(nanoseconds, given);
    }

    public string Text => $"{Nanoseconds.ToString(CultureInfo.InvariantCulture)}|{Given?.ToString(CultureInfo.InvariantCulture) ?? "*"}";

    public static long? NanosecondsOf(string stamp)
    {
        if (!stamp.EndsWith('Z'))
            return null;
        var body = stamp[..^1];
        int dot = body.IndexOf('.');
        // The fraction is cut off before parsing and added back below at full precision.
        var parsed = DockerDate.Parse((dot < 0 ? body : body[..dot]) + "Z");
        if (parsed is not { } instant)
            return null;
        long nanoseconds = 0;
        if (dot >= 0)
        {
            var fraction = body[(dot + 1)..];
            // NumberStyles.None refuses signs and spaces, so only one to nine plain digits pass.
            if (fraction.Length is < 1 or > 9
                || !long.TryParse(fraction, NumberStyles.None, CultureInfo.InvariantCulture, out var scaled))
                return null;
            nanoseconds = scaled;
            // Pads the fraction to nine digits; "5" becomes 500000000.
            for (int index = fraction.Length; index < 9; index++)
                nanoseconds *= 10;
        }
        // For 1970-01-01T00:00:01.5Z: 1 × 1_000_000_000 + 500000000 = 1500000000.
        return (long)Math.Round((instant - DateTime.UnixEpoch).TotalSeconds, MidpointRounding.AwayFromZero) * 1_000_000_000 + nanoseconds;
    }
}
