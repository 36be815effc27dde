namespace DrataFen.Source.Agents;

using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DrataFen.Source.Containers;

/// <summary>
/// DrataFen's command line: running commands and moving files in a VM, through DrataFen Tools, and waiting until
/// they're there.
/// </summary>
internal static partial class CommandLine
{
    /// <summary>
    /// The long help of a topic (for example <c>exec</c>, <c>ui</c>, <c>containers</c>); the usage when there's none.
    /// </summary>
    internal static string Help (string? topic) => topic?.ToLowerInvariant() switch
    {
        null or "" => Usage,
        "setup" => """
            dratafen on this PC: DrataFen's command line, cli\dratafen.exe where DrataFen is installed (%LOCALAPPDATA%\Programs\DrataFen by
            default). Add that folder to PATH, or call it by its full path. It talks to DrataFen, which runs VMs through DrataFen
            Service: start a VM in DrataFen once first, and approve Windows' prompt, so DrataFen installs the service.
            For coding agents: dratafen mcp is an MCP server on standard input and output. For Claude Code:
              claude mcp add --scope user dratafen -- "%LOCALAPPDATA%\Programs\DrataFen\cli\dratafen.exe" mcp
            Agents use a VM's screen, keyboard, mouse, commands and files only where its Settings allow agent control.
            """,
        "exec" => """
            dratafen exec [--admin] [--cwd <folder>] <vm> <command> [arguments…]
            Runs a command in a running VM through DrataFen Tools, as its signed-in user (or as administrator with --admin), with
            no shell: pass cmd.exe /c, powershell.exe -Command, or /bin/sh -c for scripts. Its output comes here as it comes,
            and dratafen exits with its exit code. dratafen wait <vm> --tools waits until DrataFen Tools in it connect.
              dratafen exec "Windows VM" cmd.exe /c ver
              dratafen exec --admin "Windows VM" powershell.exe -Command "Get-Service"
              dratafen exec "Ubuntu VM" /bin/sh -c "uname -a"
            On a computer of DrataFen's Remote section, it runs as the account DrataFen signs in with there (--admin elevated, with
            the password DrataFen keeps), where that computer lets DrataFen run commands: dratafen start <computer> connects it, and
            dratafen status <computer> says what to turn on there when it doesn't.
            """,
        "cp" => """
            dratafen cp [--admin] <from> <to>
            Copies a file or folder into or out of a running VM, any size: one of the two is <vm>:<path>, a path in the VM,
            relative to the account's home. Into a folder that's there, else as <to>, as cp -R does.
              dratafen cp .\build "Windows VM":Desktop\build
              dratafen cp "Ubuntu VM":logs\test.log .\test.log
            A computer of DrataFen's Remote section copies over DrataFen's connection to it (dratafen start <computer>), as its account,
            where it lets DrataFen run commands. A path given as . or dir\. copies what's in the folder. --timeout <duration>
            stops it (1h by default, up to 24h):
              dratafen cp .\site\. "Studio Mac":Sites\site
              dratafen cp "Build PC":Desktop\out .\out
            """,
        "run" => """
            dratafen run <vm> [--copy-in <PC path>:<VM path>]… [--copy-out <VM path>:<PC path>]… [--admin] [--keep] [--] <command> [arguments…]
            A CI job in a throwaway clone of a shut-down VM: clone, start, copy in, run the command, copy out (also when it
            fails), then delete the clone for good. dratafen exits with the command's exit code; Ctrl+C stops it and deletes the
            clone. Prepare the VM once (its tools, SDKs), shut it down, and every run starts from it as it is.
              dratafen run "Build VM" --copy-in .:src --copy-out src\out:out -- cmd.exe /c "cd src && build.cmd"
            """,
        "ui" => """
            dratafen ui <vm> tree [--window <id>] [--find <text>] [--limit <n>] [--no-shell]
            The VM's windows and the focused one's buttons, fields and links, the taskbar's, and any prompt of Windows in
            front, such as UAC or the lock screen, with what to do there. It reads them from the apps themselves rather than
            the image: quicker, and exact, with DrataFen Tools 0.76 in the VM. Read the screen with it first, and take a
            screenshot when it misses something:
            dratafen screenshot <vm> <file.jpg> [width], then dratafen ui <vm> …, in that screenshot's pixels:
              dratafen ui <vm> click <x> <y> [right|double]
              dratafen ui <vm> type <text…>
              dratafen ui <vm> key <keys…>         such as ctrl+s, Return, alt+F4; several with spaces
              dratafen ui <vm> scroll <up|down|left|right> [notches]
            Through DrataFen Tools in the VM, which need agent control on (the VM's Settings).
            """,
        "sign-in" => """
            dratafen sign-in <vm>
            Signs in at Windows' lock screen in the VM with the password DrataFen keeps, which is never shown: DrataFen brings the
            VM's window forward and types it there. A password that didn't sign in isn't typed again until it's given again
            (the VM's Settings, Account), as wrong ones can lock the account. dratafen check-password <vm> checks it through
            DrataFen Tools without signing in.
            """,
        "containers" => ContainersGuide,
        var other => $"dratafen has no guide named “{other}”: setup, exec, cp, run, ui, sign-in or containers."
    };

    /// <summary>
    /// Calls a tool and reads its answer; null when it failed (with its message shown).
    /// </summary>
    static async Task<JsonObject?> Answer (string tool, JsonObject arguments)
    {
        var outcome = await AgentTools.Call(tool, arguments);
        // The answer's text is the first content item's. Missing content reads as empty.
        var text = (string?) outcome["content"]?[0]?["text"] ?? "";
        // Only an explicit true counts as an error, and a missing flag reads as success.
        if ((bool?) outcome["isError"] == true)
        {
            Error(text);
            return null;
        }
        // Valid JSON that isn't an object gives null without a message, and text that isn't JSON
        // throws from JsonNode.Parse.
        return JsonNode.Parse(text) as JsonObject;
    }

    /// <summary>
    /// There is one source for the whole process, so cancelling it stops every pending delay that
    /// uses its token.
    /// </summary>
    static readonly CancellationTokenSource Stopping = new ();

    /// <summary>
    /// Line endings become the platform's, and the text and its newline go out in a single write,
    /// so one message is one call to the stream.
    /// </summary>
    static void Out (string text) => StandardOutput()
        .Write(Encoding.UTF8.GetBytes(text.ReplaceLineEndings() + Environment.NewLine));

    static void Error (string text) => StandardError()
        .Write(Encoding.UTF8.GetBytes(text.ReplaceLineEndings() + Environment.NewLine));

    /// <summary>
    /// Text bound for one of the terminal's buffers: decoded from UTF-8, then handed to the terminal as ready text.
    /// </summary>
    sealed class ConsoleText : Stream
    {
        public ConsoleText (bool error)
        {
            isError = error;
            // The encoding has no byte order mark, so no marker is emitted for text that starts
            // with one.
            decoder = new UTF8Encoding(false).GetDecoder();
            gate = new object();
            chars = new char [4096];
        }

        readonly bool isError;
        readonly System.Text.Decoder decoder;
        readonly object gate;
        char [] chars;

        public override bool CanRead => false;

        public override bool CanSeek => false;

        public override bool CanWrite => true;

        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override void Write (byte [] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

        public override void Write (ReadOnlySpan<byte> buffer)
        {
            // The decoder holds state between calls, so writes from different threads must not
            // interleave inside it.
            lock (gate)
            {
                // The decoder is called without flushing, so a UTF-8 sequence cut between two
                // writes stays in its state until the next write. A three-byte character split 1+2
                // decodes to 0 chars, then 1.
                var count = decoder.GetCharCount(buffer, false);
                // The buffer only grows, to the largest count seen, and is reused under the lock.
                if (chars.Length < count)
                    chars = new char [count];
                var written = decoder.GetChars(buffer, chars, false);
                // Writes that ended mid-sequence decode to nothing and skip the terminal. A
                // refused write throws, so callers see a failed stream rather than lost text.
                if (written > 0 && !TerminalConsole.Write(chars, written, isError))
                    throw new IOException("The console can't be written to.");
            }
        }

        /// <summary>
        /// Nothing is buffered here. Bytes go to the terminal as they are written, and only an
        /// unfinished sequence waits in the decoder.
        /// </summary>
        public override void Flush ()
        {
        }

        public override int Read (byte [] buffer, int offset, int count) => throw new NotSupportedException();

        public override long Seek (long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength (long value) => throw new NotSupportedException();
    }

    static async Task<int> Wait (string vm, string [] rest)
    {
        var tools = rest.Contains("--tools");
        var at = Array.IndexOf(rest, "--timeout");
        // The wait defaults to 300 seconds, also when --timeout is last with nothing after it. A
        // value that isn't a whole number makes int.Parse throw.
        var timeout = at >= 0 && at + 1 < rest.Length ? int.Parse(rest [at + 1]) : 300;
        // A timeout of zero or less skips the loop and reports failure at once.
        var until = DateTime.UtcNow.AddSeconds(timeout);
        while (DateTime.UtcNow < until)
        {
            var status = await Answer("dratafen_status", new JsonObject { ["vm"] = vm });
            if (status is null)
                return 1;
            // A computer of the Remote section ends on "connected" or "disconnected". Any other
            // state of it, like a VM that isn't running yet, polls again.
            if ((string?) status["kind"] == "computer")
            {
                if ((string?) status["state"] == "connected")
                {
                    // For a computer, --tools means it lets DrataFen run commands, not that DrataFen
                    // Tools connected.
                    if (!tools || (bool?) status["executionAvailable"] == true)
                    {
                        Out(tools ? "It's connected, and lets DrataFen run commands." : "It's connected.");
                        return 0;
                    }
                    Error("dratafen: " + ((string?) status["executionNote"] ?? "it doesn't let DrataFen run commands."));
                    return 1;
                }
                if ((string?) status["state"] == "disconnected")
                {
                    Error("dratafen: " + ((string?) status["problem"]
                        ?? $$"""DrataFen isn't connected to it: dratafen start "{{vm}}" connects it."""));
                    return 1;
                }
            }
            else if ((string?) status["state"] == "running" && (!tools || (bool?) status["tools"]?["connected"] == true))
            {
                Out(tools ? "DrataFen Tools are connected." : "It runs.");
                return 0;
            }
            // The wait polls every two seconds, so it can end up to two seconds past the timeout.
            // Cancelling Stopping ends the delay with an exception instead of a message.
            await Task.Delay(2000, Stopping.Token);
        }
        Error($"dratafen: it didn't {(tools ? "connect" : "run")} within {timeout} seconds.");
        return 1;
    }

    /// <summary>
    /// A <c>dratafen containers</c> command.
    /// </summary>
    internal abstract record ContainersPlan
    {
        /// <summary>
        /// <c>dratafen containers setup</c>.
        /// </summary>
        public sealed record SetUp (bool? Use) : ContainersPlan;

        /// <summary>
        /// <c>dratafen containers status</c>.
        /// </summary>
        public sealed record Status : ContainersPlan;

        /// <summary>
        /// <c>dratafen containers remove</c>.
        /// </summary>
        public sealed record Remove : ContainersPlan;

        /// <summary>
        /// <c>dratafen containers exec</c>.
        /// </summary>
        public sealed record Exec (ContainersExec Command) : ContainersPlan;

        /// <summary>
        /// <c>dratafen containers engine</c>.
        /// </summary>
        public sealed record Engine (ContainersEnginePlan Command) : ContainersPlan;

        /// <summary>
        /// <c>dratafen containers on|off</c>: start or stop the engine.
        /// </summary>
        public sealed record Turn (bool On, bool StopRunning) : ContainersPlan;

        /// <summary>
        /// <c>dratafen containers settings</c>: the memory and processors the engine gets.
        /// </summary>
        public sealed record Settings (int? MemoryGB, int? Cpus, bool Json) : ContainersPlan;
    }

    /// <summary>
    /// <c>dratafen containers exec</c>'s work: a container, the command to run in it, and a pipe.
    /// </summary>
    internal sealed partial record ContainersExec (string Container, IReadOnlyList<string> Command, string Pipe);

    /// <summary>
    /// Splits <c>&lt;from&gt;:&lt;to&gt;</c> at its colon, past a drive letter when the text isn't a path in a VM.
    /// </summary>
    internal static (string Before, string After) SplitPair (string text)
    {
        // A colon at index 1 of text that isn't a VM path is taken as a drive letter, so the
        // search starts past it. For example, "C:\src:out" splits into "C:\src" and "out", while
        // "src:out" splits at index 3.
        var index = !InVm(text).HasValue && text.Length > 2 && text [1] == ':'
            ? text.IndexOf(':', 2) : text.IndexOf(':');
        // No colon gives -1 and a leading colon gives 0, and both throw, so neither side of a pair
        // is ever empty on the left. Only the first colon splits, and the rest stays in After.
        return index <= 0
            ? throw new FormatException($"“{text}” isn't <from>:<to>.")
            : (text[..index], text[(index + 1)..]);
    }

#if false // Another version's parser: nothing calls it, and its Options, Cursor and Fail aren't in this one.
    /// <summary>
    /// This consumes the value and moves the cursor past it. An option given last fails with its
    /// own name.
    /// </summary>
    static string Value (ref Options options, ref Cursor cursor, ref Fail fail) => cursor.at >= options.arguments.Length
        ? throw new FormatException($"{fail.option} needs a value.") : options.arguments [cursor.at++];
#endif
}
