/*
 * Implements the machine commands exec, cp, run, screenshot and ui. Each parses its arguments into
 * a JSON request and sends it to a named tool through Answer, Print or AgentTools.Call, then turns
 * the answer into output and an exit code. exec, and copies with a computer of the Remote section,
 * ask for a job and then poll it by jobId while its state is "running". run chains clone, optional
 * update, start, a wait for Tools, copy-ins, Exec and copy-outs, and deletes the clone in a
 * finally block. Usage errors are thrown as FormatException; 130 means a stop was requested and 1
 * means failure.
 */
using System.Globalization;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using DrataFen.Source.Models;
using System.IO;

namespace DrataFen.Source.Agents;

internal static partial class CommandLine
{
    #region dratafen exec

    /// <summary>
    ///     Runs a command in a machine: a virtual machine of this PC, or a computer of DrataFen's Remote section.
    ///     "dratafen exec [--admin] [--cwd <folder>] <vm> <command> [arguments…]". It asks dratafen_exec for the job and
    ///     dratafen_exec_result until the job stops running. stdout and stderr come through untouched, the machine's exit code is the
    ///     command's, and --admin runs it elevated.
    /// </summary>
    private static async Task<int> Exec(string[] arguments, CancellationToken stop = default)
    {
        // Options must come before the VM name: the loop ends at the first argument not starting
        // with "--". A --cwd with nothing after it falls through to the unknown-option error. For
        // example, ["--admin","--cwd","C:\w","box","cmd","a"] leaves at on 3.
        bool administrator = false;
        string? folder = null;
        int at = 0;
        while (at < arguments.Length && arguments[at].StartsWith("--", StringComparison.Ordinal))
        {
            if (arguments[at] == "--admin") administrator = true;
            else if (arguments[at] == "--cwd" && at + 1 < arguments.Length) folder = arguments[++at];
            else throw new FormatException("dratafen exec doesn't know " + arguments[at] + ".");
            at++;
        }
        // A VM name and a command must both remain after the options.
        if (arguments.Length - at < 2) throw new FormatException(
            "dratafen exec [--admin] [--cwd <folder>] <vm> <command> [arguments…]");
        // The job may run for a day. With a cancellable token, as RunJob passes, each wait is 3
        // seconds rather than 30, so the polling loop comes back to check stop sooner. Arguments
        // after the command keep their order as JSON strings.
        var request = new JsonObject
        {
            ["vm"] = arguments[at],
            ["command"] = arguments[at + 1],
            ["args"] = new JsonArray([.. arguments[(at + 2)..].Select(argument => (JsonNode) argument)]),
            ["timeoutSeconds"] = 86400,
            ["waitSeconds"] = stop.CanBeCanceled ? 3 : 30
        };
        if (folder is not null) request["cwd"] = folder;
        // A null answer ends the command with exit code 1.
        var result = await Answer(administrator ? "dratafen_exec_admin" : "dratafen_exec", request);
        // Each poll sends the jobId of the latest answer, until the state is no longer "running",
        // an answer is null or a stop is requested.
        while (result is not null && (string?) result["state"] == "running" && !stop.IsCancellationRequested)
            result = await Answer("dratafen_exec_result", new JsonObject
            {
                ["jobId"] = (string?) result["jobId"], ["waitSeconds"] = stop.CanBeCanceled ? 3 : 30 });
        // A requested stop is checked before a null answer, so Ctrl+C always gives the shell's
        // usual 130.
        if (stop.IsCancellationRequested) return 130;
        if (result is null) return 1;
        // Output is written as UTF-8 bytes, and a missing field writes nothing.
        StandardOutput().Write(Encoding.UTF8.GetBytes((string?) result["stdout"] ?? ""));
        StandardError().Write(Encoding.UTF8.GetBytes((string?) result["stderr"] ?? ""));
        // The error text follows the command's own output. Its prefix names the computer when the
        // VM name matches a computer of the Remote section.
        if ((string?) result["error"] is { } error)
        {
            var computer = AgentTools.ComputerNamed(arguments[at]);
            Error((computer is null ? "DrataFen Tools: " : "DrataFen on “" + computer.DisplayName + "”: ") + error);
        }
        // A missing exit code counts as a failure.
        return (int?) result["exitCode"] ?? 1;
    }

    #endregion

    #region dratafen cp

    /// <summary>A machine and a path in a dratafen command, or null for a path that stays here: dratafen cp takes both as the same shape.</summary>
    private static (string VM, string Path)? InVm(string text)
    {
        // A drive letter is not a machine, so C:, C:\ and C:/ stay on this PC.
        if (text.Length >= 2 && char.IsAsciiLetter(text[0]) && text[1] == ':' && (text.Length == 2 || text[2] is '/' or '\\')) return null;
        // Only the first colon splits, so "box:C:\a" gives ("box", "C:\a"). No colon, or a colon
        // at index 0 as in ":x", means a path on this PC.
        int colon = text.IndexOf(':');
        return colon > 0 ? (text[..colon], text[(colon + 1)..]) : null;
    }

    /// <summary>
    ///     Copies between this PC and a machine: a virtual machine of this PC or a computer of DrataFen's Remote section.
    ///     "dratafen cp [--admin] [--timeout <duration>] <from> <to>", one of them <vm>:<path>. --timeout gives a copy with a computer
    ///     longer than its default hour (90s, 10m, 2h).
    /// </summary>
    private static async Task<int> Copy(string[] arguments)
    {
        // --admin is recognised wherever it appears.
        bool administrator = arguments.Contains("--admin");
        // Only the first --timeout counts, and its duration is the argument right after it.
        int at = Array.IndexOf(arguments, "--timeout");
        int? timeout;
        if (at < 0) timeout = null;
        else
        {
            if (at + 1 >= arguments.Length) throw new FormatException("--timeout needs a duration: 90s, 10m or 2h.");
            timeout = Duration(arguments[at + 1]);
        }
        // Every --admin, plus --timeout and its value, is removed, and exactly two paths must
        // remain.
        string[] paths = [.. arguments.Where((argument, index) => argument != "--admin" && (at < 0 || (index != at && index != at + 1)))];
        if (paths.Length != 2) throw new FormatException(
            "dratafen cp [--admin] [--timeout <duration>] <from> <to>, one of them <vm>:<path>");
        (string Name, string Path)? into = InVm(paths[0]) ?? InVm(paths[1]);
        // If either side names a computer of the Remote section, that computer's own copy runs
        // instead, with a one-hour default. paths[0] is checked first.
        if (into is { } machine && AgentTools.ComputerNamed(machine.Name) is { } computer)
            return await CopyWithComputer(computer, paths, administrator, timeout ?? 3600);
        (string Name, string Path)? outOf = InVm(paths[0]);
        (string Name, string Path)? toward = InVm(paths[1]);
        // A machine in the first path means a copy out to a full local path. A machine in both
        // paths is refused.
        if (outOf is { } from)
        {
            if (toward is not null) throw new FormatException(
                "dratafen cp copies between this PC and a VM: one of the two is <vm>:<path>, the other a path here.");
            return await Print("dratafen_copy_out", new JsonObject
            {
                ["vm"] = from.Name, ["path"] = from.Path, ["to"] = Path.GetFullPath(paths[1]), ["admin"] = administrator });
        }
        // Neither path naming a machine is refused the same way.
        if (toward is not { } to) throw new FormatException(
            "dratafen cp copies between this PC and a VM: one of the two is <vm>:<path>, the other a path here.");
        return await Print("dratafen_copy_in", new JsonObject
        {
            ["vm"] = to.Name, ["from"] = Path.GetFullPath(paths[0]), ["path"] = to.Path, ["admin"] = administrator });
    }

    /// <summary>--timeout's duration: seconds by default, 90s, 10m, 2h, capped at a day.</summary>
    private static int Duration(string text)
    {
        // A trailing letter is the unit, in either case; no letter means seconds.
        char unit = text.Length > 0 && char.IsAsciiLetter(text[^1]) ? char.ToLowerInvariant(text[^1]) : 's';
        // The number is the text without its letter and must be a positive integer with unit h, m
        // or s. "10m" gives 600, "2H" gives 7200, and "48h" gives 172800, capped to 86400.
        if (!int.TryParse(char.IsAsciiLetter(text.Length > 0 ? text[^1] : ' ') ? text[..^1] : text, out int number)
            || number < 1 || unit is not ('h' or 'm' or 's'))
            throw new FormatException("--timeout takes a duration, such as 90s, 10m or 2h, not “" + text + "”.");
        // The multiplication is done in long, so a large hour count can't overflow before the cap.
        long seconds = number * (unit == 'h' ? 3600L : unit == 'm' ? 60L : 1L);
        return (int) Math.Min(86_400L, seconds);
    }

    /// <summary>
    ///     Copies between this PC and a computer of DrataFen's Remote section with that computer's own tools, at the computer's own
    ///     account, so --admin is turned away: "dratafen exec --admin" moves what it copied. The job is asked for and polled the way
    ///     dratafen exec waits on a command, and is cancelled when Ctrl+C stops this process or the deadline of --timeout passes.
    /// </summary>
    private static async Task<int> CopyWithComputer(Computer computer, string[] paths, bool administrator, int timeout)
    {
        string name = computer.DisplayName;
        if (administrator)
        {
            Error("dratafen cp copies with “" + name + "” as its account: leave out --admin, then move what it copied with dratafen exec --admin.");
            return 1;
        }
        string tool;
        JsonObject request;
        // Copy only comes here when one path names a machine, so a local second path makes the
        // first one the machine's path.
        if (InVm(paths[1]) is null)
        {
            request = new JsonObject
            {
                ["vm"] = computer.Id.ToString(),
                ["path"] = InVm(paths[0])!.Value.Path,
                ["to"] = Path.GetFullPath(paths[1]) };
            tool = "dratafen_copy_out";
        }
        else
        {
            // FullPath keeps a trailing "." in the local source, such as ".".
            request = new JsonObject
            {
                ["vm"] = computer.Id.ToString(),
                ["from"] = FullPath(paths[0]),
                ["path"] = InVm(paths[1])!.Value.Path };
            tool = "dratafen_copy_in";
        }
        // The job's own limit is 60 seconds past the local deadline, capped at a day, so the
        // deadline below ends the job first. 3600 gives 3660, and 86400 stays 86400.
        request["timeoutSeconds"] = Math.Min(86400, timeout + 60);
        request["waitSeconds"] = 2;
        cleansUp = true;
        // The deadline counts from before the first request.
        var deadline = DateTime.UtcNow.AddSeconds(timeout);
        var result = await Answer(tool, request);
        // Polling goes on only while the answer carries a jobId. A "running" answer without one
        // stops the loop and is printed as it is.
        while (result is not null && (string?) result["state"] == "running" && (string?) result["jobId"] is { } jobId)
        {
            // Both a stop and a passed deadline cancel the job on the computer before returning.
            if (Stopping.IsCancellationRequested)
            {
                await AgentTools.CancelComputerCopy(jobId);
                return 130;
            }
            if (DateTime.UtcNow > deadline)
            {
                await AgentTools.CancelComputerCopy(jobId);
                Error("The copy didn't end within " + DrataFen.Source.Remote.Computers.ComputerAgentTexts.Spoken(timeout) + ", so dratafen stopped it: --timeout gives it longer.");
                return 1;
            }
            // Each poll goes to the same tool as the start, carrying the jobId and the computer's
            // id.
            result = await Answer(tool, new JsonObject
            {
                ["vm"] = computer.Id.ToString(), ["jobId"] = jobId, ["waitSeconds"] = 2 });
        }
        if (result is null) return Stopping.IsCancellationRequested ? 130 : 1;
        // The whole last answer is printed as indented JSON, with exit code 0.
        Out(result.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        return 0;
    }

    /// <summary>The full path, keeping a trailing "." the user wrote, which Path.GetFullPath drops.</summary>
    private static string FullPath(string text)
    {
        // "." becomes the full folder joined with ".", and "sub/." likewise ends in ".".
        string full = Path.GetFullPath(text);
        return text == "." || text.EndsWith("\\.", StringComparison.Ordinal) || text.EndsWith("/.", StringComparison.Ordinal)
            ? Path.Join(full, ".")
            : full;
    }

    #endregion

    #region dratafen run

    /// <summary>
    ///     Clones a machine, runs one command in the clone, and deletes the clone whatever came of it, unless --keep asks to keep it.
    /// </summary>
    private static async Task<int> RunJob(string[] arguments)
    {
        if (arguments.Length == 0) throw new FormatException(
            "dratafen run <vm> [options] [--] <command> [arguments…]");
        string vm = arguments[0];
        string? name = null, folder = null;
        int? cpus = null, memory = null;
        List<(string From, string To)> copyIn = [], copyOut = [];
        bool administrator = false, keep = false;
        int at = 1;
        // Options end at the first argument not starting with "--", or at "--", which is consumed
        // so the command itself may start with "--".
        while (at < arguments.Length && arguments[at].StartsWith("--", StringComparison.Ordinal))
        {
            string option = arguments[at++];
            if (option == "--") break;
            switch (option)
            {
                case "--name": name = Required(); break;
                // int.Parse throws FormatException on text that isn't a number, as the other usage
                // errors do.
                case "--cpus": cpus = int.Parse(Required()); break;
                // Trailing G and B letters are dropped, so "8GB" and "16g" give 8 and 16.
                case "--memory": memory = int.Parse(Required().TrimEnd('G', 'B', 'g', 'b')); break;
                // Pair splits at the last colon, so "C:\a.txt:/tmp/a" gives ("C:\a.txt",
                // "/tmp/a").
                case "--copy-in": copyIn.Add(Pair(Required())); break;
                case "--copy-out":
                {
                    string text = Required();
                    // The PC path may start with a drive letter, so the split comes at a colon
                    // followed by a letter, a colon and a slash, and otherwise at the last colon.
                    // "/tmp/out:C:\res" gives ("/tmp/out", "C:\res"), where the last colon would
                    // have given ("/tmp/out:C", "\res").
                    var marker = Regex.Match(text, @":(?=[A-Za-z]:[\\/])");
                    int split = marker.Success ? marker.Index : text.LastIndexOf(':');
                    if (split <= 0) throw new FormatException("“" + text + "” isn't <VM path>:<PC path>.");
                    copyOut.Add((text[..split], text[(split + 1)..]));
                    break;
                }
                case "--admin": administrator = true; break;
                case "--cwd": folder = Required(); break;
                case "--keep": keep = true; break;
                default: throw new FormatException("dratafen run doesn't know " + option + ".");
            }

            // Reads the option's value and moves at past it, naming the option when the value is
            // missing.
            string Required() => at < arguments.Length ? arguments[at++] : throw new FormatException(option + " comes with text.");
        }
        if (at >= arguments.Length) throw new FormatException("dratafen run needs a command to run.");
        string[] command = arguments[at..];
        // A computer of DrataFen's Remote section is reached with dratafen exec: dratafen run only clones virtual machines.
        if (AgentTools.ComputerNamed(vm) is { } remote) throw new FormatException(
            "dratafen run clones a VM, and “" + remote.DisplayName + "” is a computer of DrataFen's Remote section: dratafen exec runs a command on it, and dratafen cp copies files with it.");
        cleansUp = true;
        var stop = Stopping.Token;
        var machine = AgentTools.Find(vm);
        // The default name is the machine's name, " run " and the first 8 hex digits of a new
        // GUID, such as "Dev run 3f2a9c1e".
        name ??= machine.Settings.Name + " run " + Guid.NewGuid().ToString("N")[..8];
        Error($"dratafen run: cloning “{machine.Settings.Name}” as “{name}”…");
        var cloned = await Answer("dratafen_clone_vm", new JsonObject { ["vm"] = machine.Settings.Id.ToString(), ["name"] = name });
        // Without a clone id there is nothing to delete, so this return comes before the try.
        if ((string?) cloned?["id"] is not { } id) return 1;
        try
        {
            if (cpus is not null || memory is not null)
            {
                var update = new JsonObject { ["vm"] = id };
                if (cpus is not null) update["cpuCount"] = (int) cpus;
                if (memory is not null) update["memoryGB"] = (int) memory;
                if (await Answer("dratafen_update_vm", update) is null) return 1;
            }
            Error("dratafen run: starting it…");
            if (await Answer("dratafen_start_vm", new JsonObject { ["vm"] = id }) is null) return 1;
            // Waits up to 10 minutes for Tools in the clone to connect, asking every 3 seconds. A
            // null status counts as not connected.
            var deadline = DateTime.UtcNow + TimeSpan.FromMinutes(10);
            while (!((bool?) (await Answer("dratafen_status", new JsonObject { ["vm"] = id }))?["tools"]?["connected"])
                   .GetValueOrDefault())
            {
                if (DateTime.UtcNow > deadline)
                {
                    Error("dratafen run: DrataFen Tools in the clone didn't connect within 10 minutes.");
                    return 1;
                }
                if (stop.IsCancellationRequested) return 130;
                await Task.Delay(3000);
            }
            // Copy-ins run in the order given. The first one that fails returns 1, and the clone
            // is still deleted by finally.
            foreach (var (from, path) in copyIn)
            {
                if (stop.IsCancellationRequested) return 130;
                if (await Answer("dratafen_copy_in", new JsonObject
                    {
                        ["vm"] = id, ["from"] = Path.GetFullPath(from), ["path"] = path,
                        ["admin"] = administrator }) is null) return 1;
            }
            if (stop.IsCancellationRequested) return 130;
            // The command itself runs through Exec, whose exit code is the run's.
            List<string> execArguments =
            [
                .. administrator ? ["--admin"] : Array.Empty<string>(), .. folder is null ? Array.Empty<string>() : ["--cwd", folder],
                id, .. command
            ];
            int code = await Exec([.. execArguments], stop);
            if (stop.IsCancellationRequested) return 130;
            // Copy-outs run even after a failed command. A failed copy turns exit code 0 into 1
            // but keeps the command's own non-zero code, such as 2.
            foreach (var (path, to) in copyOut)
                if (await Answer("dratafen_copy_out", new JsonObject
                    {
                        ["vm"] = id, ["path"] = path, ["to"] = Path.GetFullPath(to),
                        ["admin"] = administrator }) is null && code == 0) code = 1;
            return code;
        }
        finally
        {
            // Runs on every return inside try, 130 included. Deletion errors of the listed kinds
            // are only reported, and any other exception propagates.
            if (keep) Error($"dratafen run: kept “{name}” ({id}).");
            else try { await AgentTools.DeleteClone(id); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or AgentException)
            {
                Error("dratafen run: “" + name + "” couldn't be deleted: " + error.Message);
            }
        }

        (string From, string To) Pair(string text)
        {
            // The last colon splits, so a Windows drive letter stays in the local part.
            int split = text.LastIndexOf(':');
            if (split <= 0) throw new FormatException("“" + text + "” isn't <a file here>:<the VM's path> or the other way round.");
            return (text[..split], text[(split + 1)..]);
        }
    }

    #endregion

    #region dratafen screenshot and dratafen ui

    /// <summary>
    /// Asks for a picture no wider than width, writes the first image part's base64 data to file
    /// and prints the file's full path. Without an image, the first content text, or a fallback
    /// message, goes to the error stream.
    /// </summary>
    private static async Task<int> Screenshot(string vm, string file, int width)
    {
        var result = await AgentTools.Call("dratafen_screenshot", new JsonObject { ["vm"] = vm, ["maxWidth"] = width });
        var part = (result["content"] as JsonArray)?.FirstOrDefault(part => (string?) part?["type"] == "image");
        if (part is null)
        {
            Error((string?) result["content"]?[0]?["text"] ?? "No picture came.");
            return 1;
        }
        await File.WriteAllBytesAsync(file, Convert.FromBase64String((string?) part["data"] ?? ""));
        Out(Path.GetFullPath(file));
        return 0;
    }

    /// <summary>
    /// The caller must pass at least one word in rest. Every gesture except tree becomes a single
    /// action sent through dratafen_act.
    /// </summary>
    private static async Task<int> Ui(string vm, string[] rest)
    {
        if (rest[0] == "tree") return await Tree(vm, rest[1..]);
        // Click needs x and y, parsed with the invariant culture so "12.5" always works. A fourth
        // word of right or double changes the click, and any other word leaves a left click. type
        // and key join their words with spaces, and scroll defaults to 3 notches.
        JsonObject action = rest[0] switch
        {
            "click" when rest.Length >= 3 => new JsonObject
            {
                ["action"] = rest.Length > 3 && rest[3] == "right" ? "right_click"
                    : rest.Length > 3 && rest[3] == "double" ? "double_click" : "left_click",
                ["coordinate"] = new JsonArray(
                    double.Parse(rest[1], CultureInfo.InvariantCulture), double.Parse(rest[2], CultureInfo.InvariantCulture))
            },
            "type" when rest.Length >= 2 => new JsonObject
            {
                ["action"] = "type", ["text"] = string.Join(' ', rest[1..]) },
            "key" when rest.Length >= 2 => new JsonObject { ["action"] = "key", ["text"] = string.Join(' ', rest[1..]) },
            "scroll" when rest.Length >= 2 => new JsonObject
            {
                ["action"] = "scroll", ["scroll_direction"] = rest[1],
                ["scroll_amount"] = rest.Length > 2 ? int.Parse(rest[2]) : 3 },
            _ => throw new FormatException(
                "dratafen ui <vm> click <x> <y> [right|double], type <text…>, key <keys…> or scroll <up|down|left|right> [notches]: dratafen help ui.")
        };
        return Printed(await AgentTools.Call("dratafen_act", new JsonObject { ["vm"] = vm, ["actions"] = new JsonArray(action) }));
    }

    private static async Task<int> Tree(string vm, string[] flags)
    {
        JsonObject args = new() { ["vm"] = vm };
        // --window, --find and --limit each take the next argument. A value flag at the end falls
        // to the usage error, and a repeated flag overwrites the earlier one.
        for (int at = 0; at < flags.Length; at++)
        {
            switch (flags[at])
            {
                case "--no-shell": args["shell"] = false; break;
                case "--window" or "--find" or "--limit" when at + 1 < flags.Length:
                {
                    string value = flags[++at];
                    // at has already moved to the value, so flags[at - 1] is the flag itself.
                    if (flags[at - 1] == "--limit") args["limit"] = int.Parse(value, CultureInfo.InvariantCulture);
                    else args[flags[at - 1] == "--find" ? "text" : "window"] = value;
                    break;
                }
                default: throw new FormatException(
                    "dratafen ui <vm> tree [--window <id>] [--find <text>] [--limit <n>] [--no-shell]: dratafen help ui.");
            }
        }
        return Printed(await AgentTools.Call("dratafen_tree", args));
    }

    /// <summary>Prints the answer's text on standard output, or on the error stream with the failure code when the answer is an error.</summary>
    private static int Printed(JsonObject result)
    {
        // Each text part goes to the error stream when isError is true, and to standard output
        // otherwise. Parts of other types are skipped.
        foreach (var part in result["content"] as JsonArray ?? new JsonArray())
            if ((string?) part?["type"] == "text")
                (((bool?) result["isError"]).GetValueOrDefault() ? (Action<string>) Error : Out)((string?) part["text"] ?? "");
        return ((bool?) result["isError"]).GetValueOrDefault() ? 1 : 0;
    }

    #endregion
}
