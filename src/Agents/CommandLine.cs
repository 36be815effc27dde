using System.Buffers;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using DrataFen.Source.Containers;

namespace DrataFen.Source.Agents;

/// <summary>
/// DrataFen's command line: the tools agents use, run from a terminal or a script. A command answers the
/// text a tool returns; a malformed answer is reported as such.
/// </summary>
internal static partial class CommandLine
{
    /// <summary>Turns Containers on or off, or shows or changes its settings (--memory and --cpus), and shows the settings that result.</summary>
    private static async Task<int> ContainersSettings(ContainersPlan plan)
    {
        // Only Turn and Settings are handled; any other plan returns 2 without calling a tool.
        switch (plan)
        {
            // A Turn ends by falling out of the switch, so it prints the settings as they stand
            // after the change. A Settings case returns the tool's own answer instead.
            case ContainersPlan.Turn(bool turnOn, bool stopRunning):
                // The running check runs only when turning off without --stop-running and the
                // paths say Containers is on. An unreachable engine gives null, so turning off
                // goes ahead.
                var turnedPaths = ContainerPaths.Current;
                /* Turning Containers off with containers running under it would stop them: say so instead, with `dratafen containers off --stop-running` as what to do about it. Turning on changes nothing running. */
                if (turnOn is false && stopRunning is false && turnedPaths.IsTurnedOn && ContainersRunning(turnedPaths) is { } running && running > 0)
                {
                    // One container reads "A container is"; three read "3 containers are". It
                    // exits 1 before the switch is touched.
                    Error($"dratafen: {(running == 1 ? "A container is" : $"{running} containers are")} running, and turning Containers off stops them: dratafen containers off --stop-running does. Their images, containers and volumes stay for next time.");
                    return 1;
                }
                // An IOException from the switch becomes the command's error and exit 1. Other
                // exceptions propagate.
                try { await ContainerSwitch.Set(turnOn); }
                catch (IOException problem) { Error($"dratafen: {problem.Message}"); return 1; }
                // There is a 1.5 second pause before the settings are read back.
                await Task.Delay(1500);
                break;
            case ContainersPlan.Settings(var memory, var cpus, var json):
                var changes = new JsonObject();
                // Only the flags given go into the tool's arguments. With neither given, the
                // arguments are empty and the read-only get tool runs instead of the update.
                if (memory is { } gigabytes) changes["memoryGB"] = gigabytes;
                if (cpus is { } counts) changes["cpus"] = counts;
                if (await SettingsAnswer(changes.Count is 0 ? "dratafen_get_containers_settings" : "dratafen_update_containers_settings", changes) is not { } answer) return 1;
                // --json writes the answer's keys sorted on one line, so the output is the same
                // however the tool ordered them.
                if (json) Out(Encoded(answer)); else ShowSettings(answer);
                return 0;
            default:
                return 2;
        }
        if (await SettingsAnswer("dratafen_get_containers_settings", new JsonObject()) is not { } status) return 1;
        ShowSettings(status);
        return 0;
    }

    /// <summary>How many containers are running under this DrataFen's engine right now, or null when the engine can't be reached (turned off, or not started this boot): the off-while-running check, which must not hang a command that has nothing to stop.</summary>
    private static int? ContainersRunning(ContainerPaths paths)
    {
        try
        {
            // The status call gets a 2 second limit, so a command that has nothing to stop doesn't
            // hang.
            return ContainerEngineClient.Status(paths.PipeName, 2d)?.ContainersRunning;
        }
        catch (Exception failure) when (failure is ContainerError or DockerClientError or IOException or JsonException)
        {
            // Only these failures mean "can't reach the engine". Any other exception still
            // propagates.
            return null;
        }
    }

    /// <summary>Runs a DrataFen settings tool and reads its answer. A tool's error is written in the command line's words, with the flags' names for the fields it names ("memoryGB" is --memory), and gives null.</summary>
    private static async Task<JsonObject?> SettingsAnswer(string tool, JsonObject arguments)
    {
        var answer = await AgentTools.Call(tool, arguments);
        // A missing content array or text reads as empty text. That empty text then fails to parse
        // below unless the tool flagged an error.
        var text = (string?)answer["content"]?[0]?["text"] ?? "";
        if ((bool?)answer["isError"] is true)
        {
            // The replacements are ordinal and only match "memoryGB is" and "cpus is". A field
            // named any other way in the error keeps the tool's name.
            Error($"dratafen: {text.Replace("memoryGB is", "--memory is", StringComparison.Ordinal).Replace("cpus is", "--cpus is", StringComparison.Ordinal)}");
            return null;
        }
        // Text that parses to anything but an object, such as an array or a number, throws a
        // JsonException instead of returning null. An error answer returns null before any
        // parsing.
        return JsonNode.Parse(text) as JsonObject ?? throw new JsonException("DrataFen's answer can't be read.");
    }

    /// <summary>Writes a settings answer as what DrataFen's Settings pane shows: whether Containers is on and its state, the download the state names, the kernel and its build date, what a change made while it is on waits for, the memory and processors with what the machine offers, how much memory the VM holds, the folder and the space it uses, the Docker context, and the log.</summary>
    private static void ShowSettings(JsonObject answer)
    {
        var enabled = (bool?)answer["enabled"] is true;
        var state = (string?)answer["state"] ?? "off";
        var running = (int?)answer["containersRunning"];
        // A missing state reads as "off". "stopping" is only shown as such when Containers is
        // disabled.
        var turned = enabled ? $"on, {StateWords(state)}"
            : state is "stopping" ? "off, stopping" : "off";
        // The running count is added only while the state is "running" and the answer carries a
        // count.
        if (state is "running" && running is { } count)
            turned += count is 0 ? " (none running: Linux starts when one does)" : $" ({count} running)";
        // Download progress is shown only when receivedBytes is a number. A missing total shows as
        // 0 bytes.
        if (answer["download"] is JsonObject download && Long(download["receivedBytes"]) is { } fetched)
            turned += $": {Bytes(fetched)} of {Bytes(Long(download["totalBytes"]) ?? 0)}{((bool?)download["waitsForNetwork"] is true ? ", waiting for the network" : "")}";
        var rows = new List<string[]> { new[] { "Containers:", turned } };
        if (answer["kernel"] is JsonObject kernel && (string?)kernel["version"] is { } kernelVersion)
            rows.Add(new[] { "Kernel:", "Linux " + kernelVersion + ((string?)kernel["built"] is { } built ? $", built {built}" : "") });
        // A missing pendingSettings means no setting is waiting, so no "has the earlier" note is
        // added.
        var pending = (answer["pendingSettings"] as JsonArray)?.Select(item => (string?)item).ToList() ?? new List<string?>();
        // A range is shown only as a two-element array. Any other shape drops the whole Memory
        // row, not just the range.
        if ((int?)answer["memoryGB"] is { } gigabytes && answer["memoryRangeGB"] is JsonArray memory && memory.Count is 2)
            rows.Add(new[] { "Memory:", $"{gigabytes} GB, of {(int?)memory[0]} to {(int?)memory[1]}" + (pending.Contains("memoryGB") ? " (Linux has the earlier until it starts again)" : "") });
        if ((int?)answer["cpus"] is { } cores && answer["cpuRange"] is JsonArray cpu && cpu.Count is 2)
            rows.Add(new[] { "Processors:", $"{cores}, of {(int?)cpu[0]} to {(int?)cpu[1]}" + (pending.Contains("cpus") ? " (Linux has the earlier until it starts again)" : "") });
        if (Long(answer["memoryUseBytes"]) is { } inUse)
            rows.Add(new[] { "Memory use:", Bytes(inUse) + " on this PC" });
        if ((string?)answer["folder"] is { } folder)
            rows.Add(new[] { "Disk:", (Long(answer["diskBytes"]) is { } size ? Bytes(size) + " in " : "") + DotFile.DisplayPath(folder) });
        if ((string?)answer["dockerContext"] is { } context)
        {
            var current = (string?)answer["currentContext"] ?? "default";
            rows.Add(new[]
            {
                "docker:",
                context switch { "inUse" => "uses DrataFen (context “dratafen”)", "otherContext" => $"set up, but uses “{current}”: docker context use dratafen, or dratafen containers setup --use", "outdated" => "set up for an earlier DrataFen: dratafen containers setup", _ => "not set up: dratafen containers setup" },
            });
        }
        if ((string?)answer["log"] is { } logPath)
            rows.Add(new[] { "Log:", DotFile.DisplayPath(logPath) });
        // The table goes to standard output. The suggestion and service warning go to the error
        // stream, so piping the table carries no advice.
        Out(Columns(rows));
        if (SettingsNext(state, enabled, answer) is { } next) Error(next);
        // The service warning appears only when Containers is enabled. An absent dratafenService
        // gives no warning.
        if (enabled && (string?)answer["dratafenService"] is "outdated" or "missing")
            Error($"Containers' VM needs this DrataFen's DrataFen Service, which isn't {((string?)answer["dratafenService"] is "outdated" ? "up to date" : "installed")}: turn Containers on in DrataFen's Settings › Containers, which asks Windows for an administrator's approval.");
    }

    /// <summary>What to do about the state Containers is in when a command shows it, or null when there is nothing to suggest: turning it on when off, a failure's own text and the command that tries again, or, while it switches, what the state means. Running carries no suggestion.</summary>
    private static string? SettingsNext(string state, bool enabled, JsonObject answer) => state switch
    {
        "off" when !enabled => "dratafen containers on turns it on.",
        "downloading" or "unpacking" => "DrataFen is getting the Linux kernel containers run on, the first time: the engine starts once it's here.",
        "starting" => "The engine is starting: dratafen containers settings again in a few seconds.",
        "notRunning" => "Containers is on, but its engine isn't running, as DrataFen isn't open: dratafen containers on starts it again.",
        "failed" => enabled
            ? $"{(string?)answer["failureText"] ?? "Containers didn't start."} dratafen containers on tries again."
            : $"{(string?)answer["failureText"] ?? "Containers didn't stop."} dratafen containers off tries again.",
        _ => null
    };

    /// <summary>What the switch's state is called where a sentence is wanted.</summary>
    private static string StateWords(string state) => state switch
    {
        "downloading" => "downloading the Linux kernel",
        "unpacking" => "unpacking the Linux kernel",
        "failed" => "didn't start",
        "notRunning" => "its engine isn't running",
        _ => state
    };

    /// <summary>A JSON number as a long, a fractional one truncated, or null when the value is no number.</summary>
    private static long? Long(JsonNode? value)
    {
        if (value is not JsonValue number) return null;
        // Integers are read exactly first. A fractional number such as 12.9 becomes 12. A string
        // or bool gives null.
        return number.TryGetValue<long>(out var exact) ? exact : number.TryGetValue<double>(out var fraction) ? (long)fraction : null;
    }

    /// <summary>The words telling how to unset an environment variable in PowerShell.</summary>
    private static string Unset(string variable) => $"unset it ($env:{variable} = $null)";

    /// <summary>Writes data to a stream and flushes it: true when it did, false when the stream failed, was closed or can't be written.</summary>
    private static bool WriteAll(Stream stream, byte[] data)
    {
        // A Write exception means nothing is known about whether the bytes arrived; the caller
        // only learns false.
        try { stream.Write(data, 0, data.Length); stream.Flush(); return true; }
        catch (Exception failure) when (failure is IOException or ObjectDisposedException or NotSupportedException) { return false; }
    }

    /// <summary>Strings as a JSON array.</summary>
    private static JsonArray Strings(IEnumerable<string> items) => new JsonArray(items.Select(item => (JsonNode?)item).ToArray());

    /// <summary>Rows as columns: each column left as wide as its longest entry, two spaces between, and the last not padded.</summary>
    private static string Columns(IReadOnlyList<string[]> rows)
    {
        if (rows.Count is 0) return "";
        // The first row sets the column count. Extra cells in a longer row are still written, but
        // unpadded and outside the widths.
        var count = rows[0].Length;
        // A row shorter than the count adds 0 to that column's width instead of failing.
        var widths = Enumerable.Range(0, count).Select(column => rows.Max(row => column < row.Length ? row[column].Length : 0)).ToArray();
        // Each cell but the last is padded to its column width plus 2. For widths [11,…],
        // "Memory:" becomes 7 characters plus 6 spaces.
        return string.Join('\n', rows.Select(row => string.Concat(row.Select((value, column) => column == count - 1 ? value : value.PadRight(widths[column] + 2)))));
    }

    /// <summary>A sentence as a clause, its period gone, for appending a cause or a status after it.</summary>
    private static string Clause(string text)
    {
        var trimmed = text.Trim();
        // Only one trailing period is removed, after trimming whitespace.
        return trimmed.EndsWith('.') ? trimmed[..^1] : trimmed;
    }

    /// <summary>The JSON text of a node on one line, every object's keys in ordinal order.</summary>
    private static string Encoded(JsonNode node) => Written(node, false);

    /// <summary>The JSON text of a node indented, every object's keys in ordinal order, so it doesn't depend on the machine's language.</summary>
    private static string Pretty(JsonNode node) => Written(node, true);

    /// <summary>A node as JSON text with every object's keys sorted, indented or not.</summary>
    private static string Written(JsonNode node, bool indented)
    {
        using var output = new MemoryStream();
        // Relaxed escaping leaves characters such as quotes and non-ASCII letters unescaped, so
        // "“dratafen”" prints as itself.
        using (var writer = new Utf8JsonWriter(output, new JsonWriterOptions { Indented = indented, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            // A null node writes the JSON literal null.
            if (Sorted(node) is { } sorted) sorted.WriteTo(writer, null);
            else writer.WriteNullValue();
        }
        return Encoding.UTF8.GetString(output.ToArray());
    }

    /// <summary>A copy of a node with every object's keys, to any depth, in ordinal order.</summary>
    private static JsonNode? Sorted(JsonNode? node) =>
        node is JsonObject obj
            ? new JsonObject(obj.OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair => KeyValuePair.Create(pair.Key, Sorted(pair.Value))))
            : node is JsonArray array
                ? new JsonArray(array.Select(Sorted).ToArray())
                : node?.DeepClone();

    /// <summary>How long ago a date was, in Docker's words.</summary>
    private static string Ago(DateTime date)
    {
        // A date in the future counts as 0 seconds: "Less than a second ago".
        var seconds = (long)Math.Max(0, (DateTime.UtcNow - date.ToUniversalTime()).TotalSeconds);
        // Under two days, counts are minutes and hours. For example, 7300 seconds gives "2 hours
        // ago" and 47 hours gives "47 hours ago".
        if (seconds < 2 * 24 * 3600) return seconds switch
        {
            < 1 => "Less than a second ago",
            1 => "1 second ago",
            < 60 => $"{seconds} seconds ago",
            < 120 => "About a minute ago",
            < 3600 => $"{seconds / 60} minutes ago",
            < 2 * 3600 => "About an hour ago",
            _ => $"{seconds / 3600} hours ago"
        };
        // Days run to 14, weeks to 60 days, 30-day months to two 365-day years, then years. For
        // example, 20 days gives "2 weeks ago" and 90 days gives "3 months ago".
        return seconds < 14 * 24 * 3600 ? $"{seconds / 86400} days ago"
            : seconds < 60 * 24 * 3600 ? $"{seconds / 604800} weeks ago"
            : seconds < 2 * 365 * 24 * 3600 ? $"{seconds / (30L * 24 * 3600)} months ago"
            : $"{seconds / (365L * 24 * 3600)} years ago";
    }

    /// <summary>A size in decimal units, three significant digits, Docker's way.</summary>
    private static string DockerSize(long bytes)
    {
        // Negative sizes show as 0B.
        var value = (double)Math.Max(0, bytes);
        var unit = 0;
        // The threshold is 999.5 rather than 1000, so a value that G3 would round up to "1e+03"
        // moves to the next unit. 999,600 bytes shows as "1MB", not "1e+03kB". Above TB the value
        // stays in TB.
        while (value >= 999.5 && unit < 4) { value /= 1000; unit++; }
        return value.ToString("G3", System.Globalization.CultureInfo.InvariantCulture) + new[] { "B", "kB", "MB", "GB", "TB" }[unit];
    }

    /// <summary>A memory size: whole megabytes, at least one, under a gigabyte, then gigabytes with one decimal.</summary>
    private static string MemorySize(long bytes) => bytes < 1_000_000_000
        ? $"{Math.Max(1, bytes / 1_000_000)} MB"
        : (bytes / 1e9).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " GB";

    /// <summary>A size in decimal units that doesn't depend on the machine's language: bytes under a thousand, then whole kilobytes, megabytes with at most one decimal, and larger units with at most two.</summary>
    private static string Bytes(long count)
    {
        if (count < 1000)
            return count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " bytes";
        string[] units = ["KB", "MB", "GB", "TB"];
        // Kilobytes start at 1000 bytes. For example, 1500 shows as "2 KB" and 1,234,567 shows as
        // "1.2 MB".
        var value = count / 1000.0;
        var unit = 0;
        // The 999.5 threshold keeps "1000 KB" from appearing; such values move to "1 MB". Past TB
        // the value keeps growing in TB.
        while (value >= 999.5 && unit < units.Length - 1) { value /= 1000; unit++; }
        var digits = unit switch { 0 => "0", 1 => "0.#", _ => "0.##" };
        return value.ToString(digits, System.Globalization.CultureInfo.InvariantCulture) + " " + units[unit];
    }

    /// <summary>An image's reference split as repository and tag, Docker's column values: the tag after the last colon that no slash follows, and "&lt;none&gt;" when the reference leaves it out.</summary>
    private static (string Repository, string Tag) Split(string tag)
    {
        var colon = tag.LastIndexOf(':');
        return colon < 0 || tag[colon..].Contains('/') ? (tag, "<none>") : (tag[..colon], tag[(colon + 1)..]);
    }

    /// <summary>Text cut to a width, the last character its ellipsis, as a column of the listings cuts a digest.</summary>
    private static string Shortened(string text, int count) => text.Length <= count ? text : text[..(count - 1)] + "…";

    /// <summary>A count as read where a listing shows one: whole under a thousand, then a single decimal with K, M or B.</summary>
    private static string Count(long number)
    {
        // Each unit rounds to one decimal. For example, 999,950 shows as "1000.0K", not "1.0M",
        // and 1500 shows as "1.5K".
        if (number >= 1_000_000)
            return number >= 1_000_000_000
                ? (number / 1e9).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "B"
                : (number / 1e6).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "M";
        return number >= 1000
            ? (number / 1e3).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "K"
            : number.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Watches the stop event whose handle DRATAFEN_CLI_STOP hands over: once it is set, the command exits with 130, or, while it cleans up, says it is stopping and cancels its outstanding waits instead.</summary>
    private static void WatchStop()
    {
        // A missing, unparsable or zero handle means no stop event is watched.
        if (!ulong.TryParse(Environment.GetEnvironmentVariable("DRATAFEN_CLI_STOP"), out var handle) || handle is 0)
            return;
        try
        {
            // The handle is owned by this wait handle, so it is closed when the handle is
            // released. The wait runs once and has no timeout.
            ThreadPool.RegisterWaitForSingleObject(new EventWaitHandle(false, EventResetMode.ManualReset) { SafeWaitHandle = new((nint)handle, true) }, (_, _) =>
            {
                // During cleanup the stop cancels the outstanding waits instead of exiting, so
                // cleanup can finish. Otherwise it exits at once with 130.
                if (cleansUp) { Error("dratafen: stopping…"); Stopping.Cancel(); return; }
                Environment.Exit(130);
            }, null, -1, true);
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or ArgumentException) { }
    }
}
