using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;

namespace DrataFen.Source.Remote;

/// <summary>
/// One command run for a computer, to its end or its time limit: the answer an agent reads, with
/// exitCode, stdout, stderr, timedOut, truncated, user and elevated, or error when it didn't start.
/// </summary>
internal static class CommandRun
{
    public static JsonObject Run(ProcessStartInfo start, TimeSpan timeout, int limit, string user, bool elevated)
    {
        start.StandardOutputEncoding = Encoding.UTF8;
        start.StandardErrorEncoding = Encoding.UTF8;
        Process process;
        try { process = Process.Start(start)!; }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or DirectoryNotFoundException)
        {
            return new JsonObject { ["error"] = $"{start.FileName} didn't start: {e.Message}", ["user"] = user, ["elevated"] = elevated };
        }
        using (process)
        {
            var output = Drain(process.StandardOutput, limit);
            var errors = Drain(process.StandardError, limit);
            var timedOut = !process.WaitForExit(timeout);
            if (timedOut)
                try { process.Kill(true); } catch (InvalidOperationException) { }
            process.WaitForExit();
            var (stdout, cutOut) = output.Result;
            var (stderr, cutErr) = errors.Result;
            return new JsonObject
            {
                ["exitCode"] = timedOut ? null : process.ExitCode,
                ["stdout"] = stdout,
                ["stderr"] = stderr,
                ["timedOut"] = timedOut,
                ["truncated"] = cutOut || cutErr,
                ["user"] = user,
                ["elevated"] = elevated,
            };
        }
    }

    /// <summary>Reads a stream to its end, keeping its first <paramref name="limit"/> characters.</summary>
    private static async Task<(string Text, bool Cut)> Drain(StreamReader reader, int limit)
    {
        var kept = new StringBuilder();
        var cut = false;
        var part = new char[8192];
        int count;
        while ((count = await reader.ReadAsync(part)) > 0)
        {
            var room = limit - kept.Length;
            if (count > room) cut = true;
            kept.Append(part, 0, Math.Max(0, Math.Min(room, count)));
        }
        return (kept.ToString(), cut);
    }
}
