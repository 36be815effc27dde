/*
 * Runs the container engine's commands from the command line. ExecRelay carries an interactive
 * exec session over an upgraded connection: a background thread sends what is typed, while the
 * calling thread reads, splits and routes the output and keeps its first bytes. Ended then asks
 * the engine for the exec's details and turns them, together with those kept bytes, into an exit
 * status and a plain message. The other ExecRelay methods map engine errors to statuses 125, 126,
 * 127 or 255. EngineCommand sends a plan's command to its handler and turns any failure into
 * status 1 with a message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using DrataFen.Source.Containers;

namespace DrataFen.Source.Agents;

internal static partial class CommandLine
{
    /// <summary>
    /// Carries a command's session inside a container: what is typed goes in,
    /// what the command writes comes out, and how it ended is told in plain words.
    /// </summary>
    private sealed partial class ExecRelay
    {
        /// <summary>The shell started when no command is given: bash where the container has it, sh otherwise.</summary>
        private static readonly string[] Shell = { "/bin/sh", "-c", "command -v bash >/dev/null 2>&1 && exec bash || exec sh" };

        /// <summary>
        /// Relays the session until the container closes it, and keeps the start of
        /// what was shown, so a command that couldn't start can be told apart.
        /// </summary>
        private Shown Relay(DockerUpgradedStream connection, byte[] buffered, string id, bool isTerminal, (int Height, int Width)? size)
        {
            // Raw mode is only tried for a terminal session, and raw records whether it took, so
            // that the finally block restores the console only when it was actually changed.
            var raw = isTerminal && TerminalConsole.Enter(true);
            if (isTerminal && !raw)
            {
                // A console that can't go raw only gets a warning; the session still runs,
                // line-buffered.
                Error("dratafen: this console can't be made raw: what you type goes to the container a line at a time, and shows twice.");
            }
            // A non-terminal session gets no watcher, so the sizes?.Now() call further down does
            // nothing; otherwise each size change is posted through Resize, and the watcher is
            // disposed when Relay returns.
            using var sizes = isTerminal ? new SizeWatch(size, now => Resize(id, now)) : null;
            try
            {
                var reader = new InputReader(isTerminal);
                // Input runs on a background thread so that a Read that is still blocked can't
                // keep the process alive after output ends.
                new Thread(() =>
                {
                    while (true)
                    {
                        var typed = reader.Read();
                        // An empty read marks the end of input and stops the loop.
                        if (typed.Length == 0)
                        {
                            break;
                        }
                        try
                        {
                            connection.Write(typed);
                        }
                        catch (IOException)
                        {
                            // A failed write means the connection is gone; the loop stops, but the
                            // write side is still closed below.
                            break;
                        }
                    }
                    // Half-closing the write side tells the command its input has ended while its
                    // output can go on arriving on the read side.
                    connection.CloseWrite();
                })
                { IsBackground = true, Name = "dratafen containers exec input" }.Start();

                var output = StandardOutput();
                var errors = StandardError();
                // Output goes through a ConsoleWriter only when it is a real console; when it is
                // redirected, plain stream writes are used even in a terminal session.
                ConsoleWriter? console = isTerminal && TerminalConsole.OutputIsConsole() ? new ConsoleWriter() : null;
                // The decoder's flag matches isTerminal: a terminal session's output comes
                // unframed, a non-terminal one starts framed until the first bytes show otherwise.
                var decoder = new DockerLogDecoder(isTerminal);
                var plainErrors = false;
                var started = false;
                var shown = new Shown();

                // Show is used for the bytes already buffered and for every read, in order, so the
                // first-data check and the kept prefix both see the stream from its very start.
                void Show(byte[] data)
                {
                    if (data.Length == 0)
                    {
                        return;
                    }
                    if (!started)
                    {
                        started = true;
                        // The terminal's size is sent once the first output arrives, and at most
                        // once per session from here.
                        sizes?.Now();
                        // A framed stream starts with its stream byte; anything else is raw output.
                        if (!isTerminal && data[0] > 3)
                        {
                            // Unframed output on a non-terminal session is decoded as raw, and all
                            // of it is then written to standard error.
                            decoder = new DockerLogDecoder(true);
                            plainErrors = true;
                        }
                    }
                    foreach (var piece in decoder.Append(data))
                    {
                        // Only the first Shown.Limit bytes are kept. Example: with 2000 kept and a
                        // 100-byte piece, IsWhole turns false and 48 bytes are written; a 48-byte
                        // piece would fit exactly and leave IsWhole true.
                        if (shown.Data.Length + piece.Data.Length > Shown.Limit)
                        {
                            shown.IsWhole = false;
                        }
                        // Once the kept bytes reach the limit, the count is zero and nothing more
                        // is kept, but the piece is still shown below.
                        shown.Data.Write(piece.Data, 0, (int)Math.Min(piece.Data.Length, Shown.Limit - shown.Data.Length));
                        // Stderr pieces, and every piece of a session found unframed, go to
                        // standard error; the rest go to the console writer or standard output.
                        if (piece.Stream == DockerLogDecoder.Stream.Stderr || plainErrors)
                        {
                            WriteAll(errors, piece.Data);
                        }
                        else if (console != null)
                        {
                            console.Write(piece.Data);
                        }
                        else
                        {
                            WriteAll(output, piece.Data);
                        }
                    }
                }

                // Bytes read past the upgrade response are shown first; if there are none, Show
                // returns at once and the first-data check waits for the first read.
                Show(buffered);
                var buffer = new byte[65536];
                while (true)
                {
                    // A read of zero or less means the container closed the session.
                    var read = connection.Read(buffer, 0, buffer.Length);
                    if (read <= 0)
                    {
                        break;
                    }
                    // The range makes a new array holding only the bytes read, so the shared
                    // buffer can be filled again by the next read.
                    Show(buffer[..read]);
                }
                return shown;
            }
            finally
            {
                if (raw)
                {
                    TerminalConsole.Restore();
                }
            }
        }

        /// <summary>The status the command ended with, or why there is none.</summary>
        private int Ended(string id, Shown shown)
        {
            DockerExecDetails details;
            try
            {
                // Asks the engine for the exec's details; whatever the last argument stands for is
                // passed as 10 here.
                details = DockerClient.Request("GET", "/exec/" + id + "/json", pipe, null, null, 10).Check(false).Decode<DockerExecDetails>();
            }
            catch (Exception error) when (error is DockerClientError or IOException)
            {
                // No client connection or an I/O error means the engine itself is gone, reported
                // with 255.
                return Fail("Containers stopped, and “" + exec.Container + "” with them. dratafen containers on turns them on, as DrataFen's Settings › Containers does.", 255);
            }
            catch (Exception error) when (error is DockerAPIError or JsonException)
            {
                // An engine refusal or an answer that doesn't parse gives 125.
                return Fail("The container engine didn't say how the command ended: " + Clause(error.Message) + ".", 125);
            }

            // With no exit code, Running decides the message: still running means only the
            // connection ended; anything else means the command never started.
            if (details.ExitCode is not { } code)
            {
                if (details.Running == true)
                {
                    return Fail("The connection to “" + exec.Container + "” ended, but the command still runs in it.", 125);
                }
                return Fail("The command couldn't start in “" + exec.Container + "”.", 125);
            }

            // The exit code and the kept start of the output, with whether that start is complete,
            // decide whether this was a failure to start rather than the command's own result.
            if (ExecStartFailures.From(code, shown.Data.ToArray(), shown.IsWhole) is { } failure)
            {
                var container = DockerSetup.ShellWord(exec.Container);
                // No command means the default shell was run, so the messages talk about sh rather
                // than a named command.
                var command = exec.Command.Count > 0 ? "“" + exec.Command[0] + "”" : null;
                // Not found gives 127 and any other start failure gives 126, with the wording
                // chosen by whether a command was named.
                return (failure, command) switch
                {
                    (ExecStartFailure.NotFound, null) => Fail("This container has no shell (sh). Run a command that exists in it: dratafen containers exec " + container + " -- <command>", 127),
                    (ExecStartFailure.NotFound, _) => Fail(command + " isn't in “" + exec.Container + "”, or not on its PATH: give its full path, or a command it has.", 127),
                    (_, null) => Fail($"The shell in “{exec.Container}” (sh) can't run. Run a command that can: dratafen containers exec {container} -- <command>", 126),
                    _ => Fail(command + " can't run in “" + exec.Container + "”: it isn't a program, or it isn't executable.", 126),
                };
            }
            // A code outside 0 to 255 can't be an exit status and becomes 1: -1 gives 1, 300 gives
            // 1, 42 stays 42.
            return code < 0 || code > 255 ? 1 : code;
        }

        /// <summary>What the engine's refusal means for the command, said plainly.</summary>
        private int Refused(DockerAPIError error, bool starting)
        {
            // A 404 means no such container only before starting; while starting it falls through
            // to the general message, like any status other than 409.
            switch (error.Status)
            {
                case 404 when !starting:
                    // Shared with LookupFailed, so both paths word a missing container the same
                    // way.
                    return NoSuchContainer();
                case 409:
                    // A 409 means the container exists but isn't running, and the message names
                    // the start command, with the name written by DockerSetup.ShellWord.
                    return Fail($"“{exec.Container}” isn't running: dratafen containers start {DockerSetup.ShellWord(exec.Container)} starts it.", 125);
                default:
                    return Fail($"The container engine couldn't run the command in “{exec.Container}”: {Clause(error.Message)}.", 125);
            }
        }

        /// <summary>
        /// Every missing-container case ends here with status 125.
        /// </summary>
        private int NoSuchContainer()
        {
            // Points to ps -a, which also lists stopped containers.
            return Fail("There's no container “" + exec.Container + "”: dratafen containers ps -a lists your containers.", 125);
        }

        /// <summary>Why looking the container up failed, said plainly.</summary>
        private int LookupFailed(ContainerActionError error) => error switch
        {
            ContainerActionError.NoSuchContainer => NoSuchContainer(),
            ContainerActionError.EngineOff => Unreachable(new ContainerEngineState.Off()),
            ContainerActionError.EngineNotReady notReady => Unreachable(notReady.State),
            ContainerActionError.TimedOut => Unreachable(new DockerClientError.TimedOut()),
            ContainerActionError.Io io => Unreachable(new DockerClientError.Io(io.Text)),
            _ => Fail($"The container engine couldn't run the command in “{exec.Container}”: {Clause(error.Message)}.", 125),
        };

        /// <summary>Why the container engine couldn't be reached, said plainly.</summary>
        private int Unreachable(Exception error) => error switch
        {
            DockerClientError.NotRunning => Unreachable(isLibraryEngine ? ContainerEngine.NotListening(pipe, paths, null) : new ContainerEngineState.NothingListening(pipe)),
            DockerClientError.TimedOut => Fail("The container engine didn't answer in time: dratafen containers status says how it is.", 255),
            _ => Fail(Clause(error.Message) + ": dratafen containers status says how the container engine is.", 255),
        };

        /// <summary>What state the container engine is in, when it isn't answering.</summary>
        private int Unreachable(ContainerEngineState state) => state switch
        {
            ContainerEngineState.NothingListening => Fail("Nothing answers on " + pipe + ": give the container engine's pipe, or leave --pipe out for DrataFen's.", 255),
            ContainerEngineState.Off => Fail("Containers are off. dratafen containers on turns them on, as DrataFen's Settings › Containers does.", 255),
            ContainerEngineState.Downloading => Fail("Containers are on, and DrataFen is getting the Linux kernel containers run on, the first time: try again in a minute. dratafen containers status says how far it is.", 255),
            ContainerEngineState.Failed(var failure) => Fail("Containers are on, but the container engine didn't start (" + Clause(failure.Message) + "): dratafen containers on tries again, and DrataFen's Settings › Containers says what to do.", 255),
            _ => Fail("Containers are on, but the container engine isn't answering: dratafen containers status says why.", 255),
        };

        /// <summary>Tells the engine the terminal's new size; a size that doesn't get there is let go.</summary>
        private void Resize(string id, (int Height, int Width) size)
        {
            // A resize that fails is dropped: the session goes on at the old size.
            try
            {
                // Height and width go as invariant-culture query values, so digits never follow a
                // local number format.
                DockerClient.Request("POST", "/exec/" + id + "/resize", pipe,
                    [("h", size.Height.ToString(CultureInfo.InvariantCulture)), ("w", size.Width.ToString(CultureInfo.InvariantCulture))],
                    null, 5);
            }
            catch (Exception error) when (error is DockerClientError or IOException)
            {
            }
        }

        private static int Fail(string message, int status)
        {
            // Every message is prefixed and written through Error; the status is passed back so
            // callers can return it directly.
            Error("dratafen: " + message);
            return status;
        }

        /// <summary>The start of what the command showed, and whether that is all of it.</summary>
        private sealed class Shown
        {
            /// <summary>
            /// The most bytes of a command's output that are kept for recognizing a start failure.
            /// </summary>
            public const int Limit = 2048;

            public MemoryStream Data { get; } = new MemoryStream();

            /// <summary>
            /// Starts true and only ever turns false, once output goes past the limit.
            /// </summary>
            public bool IsWhole { get; set; } = true;
        }
    }

    /// <summary>
    /// The container engine's commands, run against its pipe.
    /// </summary>
    private sealed partial class EngineCommand
    {
        /// <summary>
        /// The parsed command line; its Command, Output and Names choose what Run does.
        /// </summary>
        private readonly ContainersEnginePlan plan;
        private readonly ContainerActions actions;

        public EngineCommand(ContainersEnginePlan plan, ContainerPaths paths)
        {
            this.plan = plan;
            // One ContainerActions for all of this command's calls, bound to the plan's pipe and
            // the given paths.
            actions = new ContainerActions(plan.Pipe, paths, MadeBy.Dratafen, null);
        }

        /// <summary>
        /// Runs it; the status it ends with.
        /// </summary>
        public int Run()
        {
            // A plan with a Run part runs a container and skips the named-command dispatch and its
            // error handling here.
            if (plan.Run is { } run)
            {
                return RunContainer(run);
            }

            try
            {
                // Inspect and the default branch return their own status; every other command
                // returns 0 once it finishes without throwing.
                switch (plan.Command)
                {
                    case "ps":
                    case "images":
                    case "volumes":
                        List();
                        break;

                    case "pull":
                        Pull();
                        break;

                    case "logs":
                        Logs();
                        break;

                    case "search":
                        Search();
                        break;

                    case "tags":
                        Tags();
                        break;

                    case "inspect":
                        return Inspect();

                    case "open":
                        Open();
                        break;

                    default:
                        // Any command not named above goes to Each.
                        return Each();
                }

                return 0;
            }
            catch (DrataFen.Source.Containers.ContainerActionError error)
            {
                // Action errors are reworded by Words; other engine, I/O, JSON and
                // invalid-operation errors print their own message. Both give status 1.
                return Fail(Words(error), 1);
            }
            catch (Exception error) when (error is DockerClientError or DockerAPIError or IOException or JsonException or System.InvalidOperationException)
            {
                return Fail(error.Message, 1);
            }
        }

        /// <summary>
        /// Lists containers, images or volumes: as JSON, as bare ids or names, or as a table.
        /// </summary>
        private void List()
        {
            // List is only called for ps, images and volumes, so the default branch here handles
            // volumes.
            switch (plan.Command)
            {
                case "ps":
                    // plan.All passes through to the container listing.
                    var containers = actions.Containers(plan.All);
                    switch (plan.Output)
                    {
                        case ContainersEnginePlan.OutputInfo.Json:
                            // JSON output is a single object holding the whole list under one key,
                            // printed as one item.
                            Say(new[] { Encoded(new JsonObject
                            {
                                ["containers"] = new JsonArray(containers.Select(item => ContainerTools.Json(item)).ToArray()),
                            }) });
                            break;

                        case ContainersEnginePlan.OutputInfo.Quiet:
                            // Quiet output is one short id per line.
                            Say(containers.Select(item => DrataFen.Source.Containers.DockerText.ShortID(item.Id)).ToArray());
                            break;

                        default:
                            var lines = new List<string[]>
                            {
                                new[] { "CONTAINER ID", "IMAGE", "COMMAND", "CREATED", "STATUS", "PORTS", "NAMES" },
                            };
                            // The command is cut to 20 characters and quoted, and a missing
                            // created time gives an empty cell.
                            lines.AddRange(containers.Select(item => new[]
                            {
                                DockerText.ShortID(item.Id),
                                item.Image, "\"" + Shortened(item.Command, 20) + "\"",
                                item.Created is { } created ? Ago(created) : "",
                                item.Status,
                                String.Join(", ", item.Ports.Select(port => port.Title)),
                                item.Name,
                            }));
                            // All rows, header included, are aligned by Columns and printed as one
                            // block.
                            Say(new[] { Columns(lines) });
                            break;
                    }
                    break;

                case "images":
                    var images = actions.Images();
                    switch (plan.Output)
                    {
                        case ContainersEnginePlan.OutputInfo.Json:
                            Say(new[] { Encoded(new JsonObject
                            {
                                ["images"] = new JsonArray(images.Select(image => ContainerTools.Json(image)).ToArray()),
                            }) });
                            break;

                        case ContainersEnginePlan.OutputInfo.Quiet:
                            Say(images.Select(image => DrataFen.Source.Containers.DockerText.ShortID(image.Id)).ToArray());
                            break;

                        default:
                            var lines = new List<string[]>
                            {
                                new[] { "REPOSITORY", "TAG", "IMAGE ID", "CREATED", "SIZE" },
                            };
                            // An image with no tag still gets a row of its own.
                            foreach (var image in images)
                            {
                                var tags = image.Tags.Count > 0 ? image.Tags : new[] { "<none>:<none>" };
                                foreach (var tag in tags)
                                {
                                    // An image with several tags gets a row per tag, all with the
                                    // same id, age and size.
                                    var (repository, name) = Split(tag);
                                    lines.Add(new[]
                                    {
                                        repository, name, DockerText.ShortID(image.Id),
                                        image.Created is { } created ? Ago(created) : "",
                                        DockerSize(image.Size),
                                    });
                                }
                            }
                            Say(new[] { Columns(lines) });
                            break;
                    }
                    break;

                default:
                    var volumes = actions.Volumes();
                    switch (plan.Output)
                    {
                        case ContainersEnginePlan.OutputInfo.Json:
                            Say(new[] { Encoded(new JsonObject
                            {
                                ["volumes"] = new JsonArray(volumes.Select(volume => ContainerTools.Json(volume)).ToArray()),
                            }) });
                            break;

                        case ContainersEnginePlan.OutputInfo.Quiet:
                            // Volumes have no id here, so quiet output lists their names.
                            Say(volumes.Select(volume => volume.Name).ToArray());
                            break;

                        default:
                            var lines = new List<string[]>
                            {
                                new[] { "DRIVER", "VOLUME NAME", "USED BY" },
                            };
                            lines.AddRange(volumes.Select(volume => new[]
                            {
                                volume.Driver, volume.Name, String.Join(", ", volume.Users),
                            }));
                            Say(new[] { Columns(lines) });
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// Pulls an image, with its progress unless quiet, and then names the reference pulled.
        /// </summary>
        private void Pull()
        {
            // The plan must hold at least one name; only the first is pulled.
            var reference = plan.Names[0];
            // Quiet pulls get no progress callback at all; otherwise progress is written to
            // standard error as it comes in.
            actions.Pull(reference, plan.Platform, null,
                         plan.Output == ContainersEnginePlan.OutputInfo.Quiet ? null : Progress(null));
            // Once the pull has returned, the reference is printed on standard output, so scripts
            // can use it.
            Say(new[] { reference });
        }

        /// <summary>The progress a pull prints: a header and its reports as the stage advances, each once, a line each.</summary>
        private static Action<PullProgress> Progress(string? missing)
        {
            // State kept across callbacks: whether the header is out, and the last message
            // printed.
            var announced = false;
            DockerProgressMessage? last = null;
            return progress =>
            {
                if (!announced)
                {
                    announced = true;
                    // Pull passes null, so no missing-image header is printed on that path.
                    if (missing != null)
                    {
                        Error("Unable to find image '" + missing + "' locally");
                    }
                }
                // A message is printed only when it differs from the last printed one, isn't a
                // byte count and has a status, so repeated progress reports give one line.
                if (progress.Latest is { } message
                    && message != last
                    && !message.IsByteCount
                    && message.Status is { } status)
                {
                    last = message;
                    // An id, when present, comes before the status, as in id: status.
                    Error((message.Id is string id ? id + ": " : "") + status);
                }
            };
        }

        /// <summary>Writes a container's logs, its standard output and standard error each to its own.</summary>
        private void Logs()
        {
            var name = plan.Names[0];
            // The container is looked up first, so a missing name fails as an action error before
            // any logs are asked for.
            var container = actions.Container(name);
            var parameters = new List<(string Name, string Value)>
            {
                ("stdout", "1"), ("stderr", "1"), ("tail", plan.Logs.Tail),
            };
            if (plan.Logs.Follow)
            {
                parameters.Add(("follow", "1"));
            }
            if (plan.Logs.Timestamps)
            {
                parameters.Add(("timestamps", "1"));
            }
            if (plan.Logs.Since is { } since)
            {
                parameters.Add(("since", since));
            }

            // The initial decoder is replaced once the response head arrives, based on its content
            // type.
            var decoder = new DrataFen.Source.Containers.DockerLogDecoder(false);
            var output = StandardOutput();
            var errors = StandardError();
            DockerResponse response;
            try
            {
                // Each chunk is split into pieces and written to standard output or error; All
                // stops at the first piece WriteAll reports false for, and that result is what the
                // callback returns.
                response = DrataFen.Source.Containers.DockerClient.Stream("GET",
                    "/containers/" + DrataFen.Source.Containers.ContainerActions.Segment(container.Id ?? name) + "/logs",
                    actions.Pipe, data => decoder.Append(data).All(piece =>
                        WriteAll(piece.Stream == DrataFen.Source.Containers.DockerLogDecoder.Stream.Stderr ? errors : output,
                                 piece.Data)),
                    parameters, null, null, 30,
                    head => decoder = new DrataFen.Source.Containers.DockerLogDecoder(head.ContentType));
            }
            catch (Exception error) when (error is not DrataFen.Source.Containers.ContainerActionError)
            {
                // Any error that isn't already an action error is turned into one by
                // actions.Failure, so Run words every failure here the same way.
                throw actions.Failure(error);
            }

            if (!response.IsSuccess)
            {
                // A response that isn't a success becomes a refusal tied to the name given and to
                // the container resource.
                throw actions.Refusal(new DockerAPIError(response), name, ContainerResource.Container);
            }
        }
    }
}
