namespace DrataFen.Source.Containers;

using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>Turning what a client wrote into the signals a process can receive.
/// Pure—no sockets, no processes—so the choices are testable on a machine with
/// nothing in it: which names count, how a name without its SIG prefix is the same one,
/// and that a signal can't be asked of a process that isn't running.</summary>
internal sealed class ExecSignals
{
    private readonly HashSet<string> sent = new();
    private string? pending;

    /// <summary>The process they made one of, once it has one.</summary>
    public int Pid { get; private set; }

    /// <summary>They ask for signals by NAME—docker kill -s TERM the way everyone
    /// writes it. True ones, or they don't work at all.</summary>
    public static string Name(string? given)
    {
        // No signal given means KILL, and case doesn't matter: "sigterm", "SIGTERM" and "TERM" all
        // come out as "TERM".
        var s = (given ?? "KILL").ToUpperInvariant();
        s = (s.StartsWith("SIG", StringComparison.Ordinal) ? s.Substring(3) : s);
        if (s != "TERM" && s != "KILL" && s != "INT" && s != "HUP")
            throw new ContainerError("invalid signal: " + given + ": it's TERM, KILL, INT or HUP", 400);
        return s;
    }

    /// <summary>A timeout in SECONDS, and not just a number: "NaN" and "9e99" parse,
    /// and neither is a time anything can be held to.</summary>
    public static double Seconds(string? given, string name, double lower, double upper)
    {
        // Only sign, decimal point and exponent are allowed, with the invariant culture, so "1,5"
        // is rejected on every system instead of reading as 15 in some locales.
        if (given is null || !double.TryParse(given, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent,
                CultureInfo.InvariantCulture, out var seconds)
            || !double.IsFinite(seconds) || seconds < lower || seconds > upper)
            throw new ContainerError($"invalid {name}: {given ?? ""}: it's seconds, "
                + lower.ToString(CultureInfo.InvariantCulture) + " to " + upper.ToString(CultureInfo.InvariantCulture), 400);
        return seconds;
    }

    /// <summary>What a signal is ASKED for, all at once: the pid to send it to (none
    /// until the process has one), with the signal kept for when it does.</summary>
    public int? Ask(string name, bool running, string id)
    {
        // A stopped exec is a 409 conflict and not a bad request, and nothing is recorded for it.
        if (!running) throw new ContainerError("Exec " + id + " is not running", 409);
        // Recording the name here lets Due skip a signal that was already sent or kept waiting.
        sent.Add(name);
        // Only the last signal asked for before a pid exists is kept; earlier ones are replaced.
        if (Pid <= 0) { pending = name; return null; }
        return Pid;
    }

    /// <summary>The process the guest reported, and the signal that was asked for
    /// before it had one.</summary>
    public string? Started(int pid)
    {
        Pid = pid;
        var signal = pending;
        // Clearing the pending signal means Started hands it out only once.
        pending = null;
        return signal;
    }

    /// <summary>The signal a process has been ASKED for, the first time it has one—and
    /// only once.</summary>
    public int? Due(string name, bool running)
    {
        if (!running || Pid <= 0 || sent.Contains(name)) return null;
        sent.Add(name);
        return Pid;
    }

    /// <summary>The shell line that sends a signal inside the guest. KILL kills the
    /// process's own children too, instead of leaving them running after it.</summary>
    public static string Command(string signal, int pid)
        => signal == "KILL"
            ? "d() { for c in $(pgrep -P \"$1\"); do echo \"$c\"; d \"$c\"; done; }; kill -KILL $(d " + pid + ") " + pid + " 2>/dev/null"
            : $"kill -{signal} {pid} 2>/dev/null";
}
