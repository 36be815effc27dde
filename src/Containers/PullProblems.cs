/*
 * Sorts an engine's pull failure message into a PullProblem by lowercasing it and testing ordinal
 * substrings in a fixed order. The first group that matches wins, and anything unmatched,
 * including an empty message, is Other.
 */
namespace DrataFen.Source.Containers;

internal static class PullProblems
{
    /// <summary>From the message the engine reports.</summary>
    public static PullProblem From(string message)
    {
        // Lowercasing first makes the ordinal checks case-insensitive, and a null message throws
        // here.
        var text = message.ToLowerInvariant();
        if (text.Contains("pull access denied", StringComparison.Ordinal)
            || text.Contains("unauthorized", StringComparison.Ordinal)
            || text.Contains("denied", StringComparison.Ordinal))
        {
            return PullProblem.Denied;
        }

        if (text.Contains("toomanyrequests", StringComparison.Ordinal)
            || text.Contains("rate limit", StringComparison.Ordinal))
        {
            return PullProblem.RateLimited;
        }

        if (text.Contains("no matching manifest", StringComparison.Ordinal))
        {
            return PullProblem.NoPlatform;
        }

        // This check runs after the denied and no-matching-manifest groups, so a text holding both
        // "denied" and "not found" is Denied.
        if (text.Contains("manifest unknown", StringComparison.Ordinal)
            || text.Contains("not found", StringComparison.Ordinal))
        {
            return PullProblem.NotFound;
        }

        if (text.Contains("can't be reached", StringComparison.Ordinal)
            || text.Contains("no such host", StringComparison.Ordinal)
            || text.Contains("timed out", StringComparison.Ordinal))
        {
            return PullProblem.Unreachable;
        }

        return PullProblem.Other;
    }
}
