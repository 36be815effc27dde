using System.Buffers.Binary;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json.Nodes;
using DrataFen.Source.Containers;

namespace DrataFen.Source.Agents;

internal static partial class CommandLine
{
    private sealed partial class EngineCommand
    {
        /// <summary>
        ///     What to say when a container engine command fails, from its typed error.
        /// </summary>
        private string Words(ContainerActionError error) =>
            error switch
            {
                ContainerActionError.EngineOff => "Containers is off: dratafen containers on turns it on, as DrataFen's Settings › Containers does.",
                ContainerActionError.EngineNotReady { State: var state } => state switch
                {
                    ContainerEngineState.Downloading =>
                        "Containers is on, and DrataFen is getting the Linux kernel containers run on,"
                        + " the first time: try again in a minute. dratafen containers status says"
                        + " how far it is.",
                    ContainerEngineState.Failed(var failure) =>
                        $"Containers is on, but the container engine didn't start ({Clause(failure.Message)}):"
                        + " dratafen containers on tries again, and DrataFen's Settings › Containers"
                        + " says what to do.",
                    ContainerEngineState.Unreachable(var detail) =>
                        "The container engine doesn't answer as it should"
                        + $" ({Clause(detail)}): turn Containers off and on"
                        + " (dratafen containers off, then dratafen containers on).",
                    ContainerEngineState.NothingListening(var pipe) =>
                        $"Nothing answers on {pipe}: give the container engine's pipe, or leave "
                        + "--pipe out for DrataFen's.",
                    _ => ContainerSwitch.State(actions.Paths) is null
                        ? "Containers is on, but the container engine isn't running, as DrataFen isn't open: "
                            + "dratafen containers on starts it again."
                        : "Containers is on, but the container engine is starting or isn't answering: "
                            + "try again in a few seconds. dratafen containers status says why."
                },
                ContainerActionError.NoSuchContainer { Name: var name } =>
                    $"There's no container “{name}”: dratafen containers ps -a lists them.",
                ContainerActionError.NoSuchImage { Name: var name } =>
                    plan.Command == "rmi"
                        ? $"There's no image “{name}” on this PC: dratafen containers images lists them."
                        : $"There's no image “{name}” on this PC: "
                          + $"dratafen containers pull {DockerSetup.ShellWord(name)} pulls it.",
                ContainerActionError.NoSuchVolume { Name: var name } =>
                    $"There's no volume “{name}”: dratafen containers volumes lists them.",
                ContainerActionError.NotRunning { Name: var name } =>
                    $"“{name}” isn't running: dratafen containers start {DockerSetup.ShellWord(name)} "
                    + "starts it.",
                ContainerActionError.Running { Name: var name } =>
                    $"“{name}” is running: dratafen containers stop {DockerSetup.ShellWord(name)} stops "
                    + "it, or rm -f removes it at once.",
                ContainerActionError.NameInUse { Name: var name } =>
                    $"Another container is named “{name}”: give another --name, or "
                    + $"dratafen containers rm {DockerSetup.ShellWord(name)} removes that one.",
                ContainerActionError.InUse { Kind: ContainerResource.Image, Running: true, Name: var name, Users: var users } =>
                    $"Running containers use “{name}” ({ContainerTools.Names(users)}), so it stays, "
                    + "with -f too: dratafen containers stop and rm "
                    + "remove them first.",
                ContainerActionError.InUse { Kind: ContainerResource.Image, Name: var name, Users: var users } =>
                    $"Stopped containers were made from “{name}” ({ContainerTools.Names(users)}): "
                    + "dratafen containers rm removes them first, or rmi -f "
                    + "removes only its names, and the image stays for them.",
                ContainerActionError.InUse { Name: var name, Users: var users } =>
                    $"Containers mount “{name}” ({ContainerTools.Names(users)}), stopped ones too: "
                    + "dratafen containers rm removes them first.",
                ContainerActionError.StartFailed { Name: var name, EngineMessage: var message } when
                    ContainerTools.StoppedWhileStarting(message) =>
                    $"“{name}” didn't start: a stop came as it started, so it's as it was. "
                    + $"dratafen containers start {DockerSetup.ShellWord(name)} starts it again.",
                ContainerActionError.StartFailed { Name: var name, EngineMessage: var message, Removed: var removed } =>
                    $"“{name}” didn't start: {Clause(message)}."
                    + (message.Contains("port is already allocated", StringComparison.Ordinal)
                       || message.Contains("address already in use", StringComparison.Ordinal)
                        ? " Another program or container uses that port on this PC: publish another with -p."
                        : "")
                    + (ContainerActions.MissingNetwork(404, message) is { } network
                        ? $" {NetworkGone(network)}"
                        : removed
                            ? " It's removed, as --rm asked."
                            : $" It's exited: dratafen containers rm {DockerSetup.ShellWord(name)} removes it."),
                ContainerActionError.PullFailed { Name: var name, EngineMessage: var message } => PullProblems.From(message) switch
                {
                    PullProblem.NotFound => $"“{name}” isn't in its registry ({Clause(message)}): check its "
                                            + "name and tag, such as nginx:alpine.",
                    PullProblem.Denied => $"The registry refused “{name}” ({Clause(message)}): its name "
                                          + "may be wrong, or it's private. dratafen pulls public images: for a "
                                          + "private one, docker login and docker pull, then run it here.",
                    PullProblem.RateLimited =>
                        $"The registry's limit for pulls was reached ({Clause(message)}): try again later, or "
                        + "sign in with docker login and pull it with docker.",
                    PullProblem.NoPlatform => $"“{name}” has no build for this PC, linux/amd64 "
                                              + $"({Clause(message)}): try another tag or image.",
                    PullProblem.Unreachable =>
                        $"The registry can't be reached ({Clause(message)}): check this PC's network, then "
                        + "try again.",
                    _ => $"“{name}” couldn't be pulled: {Clause(message)}. Try again, or another tag."
                },
                ContainerActionError.OutdatedEngine =>
                    "The container engine is an older DrataFen's: it restarts on this DrataFen's once no "
                    + "container runs, then try again.",
                ContainerActionError.BadArgument { Text: var text } => text,
                ContainerActionError.Refused { Status: var status, EngineMessage: var message } when
                    ContainerActions.MissingNetwork(status, message) is { } name => plan.Command == "run"
                        ? "There's no network “" + name + "” now: run it again, which makes it."
                        : NetworkGone(name),
                ContainerActionError.Refused { Status: var status, EngineMessage: var message } =>
                    "The container engine said no: " + (message.Length == 0
                        ? $"it answered {status}"
                        : Clause(message)) + ".",
                ContainerActionError.TimedOut =>
                    "The container engine didn't answer in time: try again. "
                    + "dratafen containers status says how it is.",
                ContainerActionError.Io { Text: var text } =>
                    Clause(text) + ": dratafen containers status says how the container engine is.",
                ContainerActionError.Hub hub => hub.Error switch
                {
                    DockerHubError.Unreachable => "Docker Hub can't be reached: check this PC's connection, "
                                                  + "then try again.",
                    DockerHubError.RateLimited { RetryAfter: var retry } => "Docker Hub takes 180 calls a minute from this "
                                                             + "PC: try again "
                                                             + (retry is { } seconds
                                                                 ? $"in {seconds} seconds."
                                                                 : "in a minute."),
                    DockerHubError.Other { Status: var status } => $"Docker Hub answered {status}: try again in a " +
                                                        "moment.",
                    _ => hub.Message
                },
                ContainerActionError.Registry fromRegistry => fromRegistry.Error switch
                {
                    RegistryError.NotFound { Image: var image, Registry: var registry } =>
                        $"{registry} has no image “{image}”: check its name and tag, as its publisher's page "
                        + "gives them.",
                    RegistryError.Denied { Image: var image, Registry: var registry } =>
                        $"{registry} wants an account for “{image}”, or doesn't have it. For a private "
                        + "image, run docker login and docker pull.",
                    RegistryError.Unreachable { Registry: var registry } =>
                        $"{registry} can't be reached: check this PC's connection, then try again.",
                    RegistryError.Other { Status: var status, Registry: var registry } =>
                        $"{registry} answered {status}: try again in a moment.",
                    RegistryError.NotRegistry { Registry: var registry } =>
                        $"{registry} isn't a registry of container images: give the image's own name, as "
                        + "its docker pull command has it.",
                    RegistryError.NotLinux { Image: var image, Registry: var registry } =>
                        $"“{image}” on {registry} is built for Windows only: containers here run Linux.",
                    _ => fromRegistry.Message
                },
                _ => error.Message
            };
        private static void Say(params string[] lines)
        {
            // With no lines, nothing is written at all, not even an empty line.
            if (lines.Length == 0)
                return;
            // The lines are joined with a bare "\n", so any newline translation is left to Out.
            Out(string.Join("\n", lines));
        }
        /// <summary>
        /// Every error this command reports starts with "dratafen: ", so it can be told apart from the
        /// container's own error output.
        /// </summary>
        private static void Note(string text) => Error("dratafen: " + text);
        /// <summary>
        /// Reports the message and hands back the status, so a caller can write "return Fail(...)"
        /// in one step.
        /// </summary>
        private static int Fail(string message, int status)
        {
            Note(message);
            return status;
        }
    }
    /// <summary>
    ///     Carries a container's output and its keys: typing meets the moment a container stops reading them, and
    ///     instead of readings abandoned to another thread, the two stop together when the output ends.
    /// </summary>
    private sealed class RunRelay
    {
        private DockerUpgradedStream connection;
        private byte[] buffered;
        private bool tty;
        private bool input;
        private (string Id, string Name) container;
        private ContainerActions actions;
        /// <summary>
        ///     Set when the stream has ended: waiting on it has nothing left to block.
        /// </summary>
        private readonly ManualResetEventSlim ended = new();
        /// <summary>
        ///     The window's size, followed as <c>docker exec</c>'s TTY size is.
        /// </summary>
        private SizeWatch? sizes;
        /// <summary>
        ///     Forwards <c>CTRL_C</c> in place of killing the process.
        /// </summary>
        private CancellationTokenRegistration interrupt;
        /// <summary>
        ///     Whether the console was switched, to be switched back once the container's output has ended.
        /// </summary>
        private bool raw;
        /// <summary>
        /// The constructor only stores its arguments. Nothing touches the console or starts a
        /// thread until Begin.
        /// </summary>
        public RunRelay(
            DockerUpgradedStream connection,
            byte[] buffered,
            bool tty,
            bool input,
            (string Id, string Name) container,
            ContainerActions actions)
        {
            this.connection = connection;
            this.buffered = buffered;
            this.tty = tty;
            this.input = input;
            this.container = container;
            this.actions = actions;
        }
        /// <summary>
        ///     Arms what needs no thread yet: the console, Ctrl+C, and thread starts.
        /// </summary>
        public void Begin()
        {
            // Keys are read raw only when input is wanted and standard input really is a console.
            // A piped stdin is passed through as bytes.
            var keys = input && TerminalConsole.InputIsConsole();
            // The console is switched only for a TTY, and only when input or output is a console.
            // raw then records whether Enter succeeded, so End restores only what was changed.
            raw = tty && (keys || TerminalConsole.OutputIsConsole()) && TerminalConsole.Enter(keys);
            // cleansUp is set before the Ctrl+C registration below, so a Ctrl+C that arrives from
            // here on finds cleanup already armed.
            Volatile.Write(ref cleansUp, true);
            // Ctrl+C is forwarded to the container rather than left to end dratafen. The registration
            // is disposed in End.
            interrupt = Stopping.Token.Register(Forward);
            // The window size is followed only for a TTY on a console input, since with no console
            // there is no window to resize.
            if (tty && TerminalConsole.InputIsConsole())
                if (TerminalConsole.Size() is { } size)
                    sizes = new SizeWatch(size, Resize);
            // Output starts flowing before Started, so anything the container prints at once is
            // not held back. It is a background thread, so it never keeps the process alive on its
            // own.
            new Thread(Pump) { IsBackground = true, Name = "dratafen containers run output" }.Start();
        }
        /// <summary>
        ///     Announces the container as started, and only once keys can be sent for it.
        /// </summary>
        public void Started()
        {
            // The current size is sent before any key, so the container's TTY has the right
            // dimensions from the start.
            sizes?.Now();
            if (!input)
                return;
            // Whether stdin is a console is decided once, when reading begins.
            var reader = new InputReader(TerminalConsole.InputIsConsole());
            new Thread(() =>
            {
                while (true)
                {
                    var bytes = reader.Read();
                    // An empty read means stdin has ended, for example at end of file on a pipe or
                    // when the console reader stops.
                    if (bytes.Length == 0)
                        break;
                    try
                    {
                        connection.Write(bytes);
                    }
                    catch (IOException)
                    {
                        // A failed write means the connection is gone, and there is nothing left
                        // to send keys to.
                        break;
                    }
                }
                // Only the write half is closed. The container sees end of input while its output
                // keeps arriving on the same connection. This runs on both exits from the loop.
                connection.CloseWrite();
            })
            { IsBackground = true, Name = "dratafen containers run input" }.Start();
        }
        /// <summary>
        ///     Waits for the container's output to end, then gives the console back once.
        /// </summary>
        public void End(
            double? timeout)
        {
            // With a timeout, End can return while output is still flowing. Without one, it waits
            // for Pump to reach the end of the stream.
            if (timeout is { } seconds) ended.Wait(TimeSpan.FromSeconds(seconds));
            else ended.Wait();
            // The size watch and the Ctrl+C forwarding stop before the console is given back, so
            // neither acts on a container that is no longer attached.
            sizes?.Dispose();
            interrupt.Dispose();
            // Cleanup is disarmed before Restore, which End now does itself.
            Volatile.Write(ref cleansUp, false);
            if (raw) TerminalConsole.Restore();
            // raw is cleared so that a second call to End does not restore again.
            raw = false;
        }
        /// <summary>
        ///     Carry output: what the engine replayed first, then the container's own until it ends.
        /// </summary>
        private void Pump()
        {
            // With a TTY the engine sends one plain stream. Without one, the stream is multiplexed
            // into stdout and stderr frames, which the decoder splits apart.
            var decoder = new DockerLogDecoder(tty);
            var output = StandardOutput();
            var errors = StandardError();
            // TTY output goes through the console writer only when stdout is a console. Redirected
            // output gets the raw bytes.
            var console = tty && TerminalConsole.OutputIsConsole() ? new ConsoleWriter() : null;
            // Stderr pieces always go to standard error. Only stdout pieces take the console path.
            void Deliver(byte[] data) { foreach (var piece in decoder.Append(data)) { if (piece.Stream == DockerLogDecoder.Stream.Stderr) WriteAll(errors, piece.Data); else if (console is not null) console.Write(piece.Data); else WriteAll(output, piece.Data); } }
            // Bytes the engine sent along with the upgraded response were already read, so they
            // are delivered before anything read from the connection.
            try
            {
                Deliver(buffered);
                // 64 * 1024 = 65536 bytes are read per call. A frame larger than that is put back
                // together by the decoder across calls.
                var chunk = new byte[64 * 1024];
                while (true)
                {
                    var count = connection.Read(chunk, 0, chunk.Length);
                    // A read of zero or fewer bytes is the end of the container's output.
                    if (count <= 0)
                        break;
                    // The range copies only the bytes actually read, so the decoder never sees
                    // leftovers from an earlier, longer read.
                    Deliver(chunk[..count]);
                }
            }
            catch (IOException)
            {
                // A dropped connection or a failed write ends the container's output here.
            }
            finally
            {
                // The end is signalled only after the last piece is delivered, so End never restores
                // the console while output is still being written.
                ended.Set();
            }
        }
        /// <summary>
        ///     Passes Ctrl+C to the container: stdin is its own stream, so Ctrl+C would kill only dratafen.
        /// </summary>
        private void Forward()
        {
            // The name is quoted as a shell word, so the suggested commands can be pasted as they
            // are.
            var name = DockerSetup.ShellWord(container.Name);
            Error($"dratafen: Ctrl+C again leaves “{container.Name}” running: "
                  + $"dratafen containers stop {name} stops it, and "
                  + $"dratafen containers logs -f {name} shows its output.");
            // The container gets SIGINT, as a terminal's Ctrl+C would give it. If the engine
            // refuses, the hint above has already been printed and nothing more is done.
            try { actions.Kill(container.Id, "INT"); }
            catch (ContainerActionError) { return; }
        }
        /// <summary>
        ///     Follows one change of the window: where it belongs must follow a TTY's.
        /// </summary>
        private void Resize((int Rows, int Columns) size)
        {
            // A resize the engine refuses is dropped. The next change of the window sends the size
            // again.
            try { actions.Resize(container.Id, size.Rows, size.Columns); }
            catch (ContainerActionError) { return; }
        }
    }
    /// <summary>
    ///     Reads and sets this console's input mode and attaches to a parent one, for the Win32 application.
    /// </summary>
    private static partial class TerminalConsole
    {
        /// <summary>
        ///     Whether this process is attached to a console, once it has tried.
        /// </summary>
        private static bool? attached;
        /// <summary>
        ///     The input handle whose mode was changed.
        /// </summary>
        private static IntPtr input;
        /// <summary>
        ///     The output handle whose mode was changed.
        /// </summary>
        private static IntPtr output;
        /// <summary>
        ///     The modes the input and output had before they were changed.
        /// </summary>
        private static uint savedInput, savedOutput;
        /// <summary>
        ///     Whether the input's and output's modes were changed, and whether <see cref="Restore" /> is hooked to
        ///     the process's exit.
        /// </summary>
        private static bool inputChanged, outputChanged, exitHooked;
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GetStdHandle(int which);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetStdHandle(int which, IntPtr handle);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint GetFileType(IntPtr handle);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetConsoleMode(
            IntPtr handle,
            out uint mode);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetConsoleMode(
            IntPtr handle,
            uint mode);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AttachConsole(
            uint processId);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetConsoleCtrlHandler(
            ConsoleControlHandler handler,
            bool add);
        /// <summary>
        ///     The console's screen buffer and window.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetConsoleScreenBufferInfo(
            IntPtr output,
            out ScreenBufferInfo info);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
        private static extern IntPtr CreateFileW(
            string name,
            uint access,
            uint share,
            IntPtr security,
            uint disposition,
            uint flags,
            IntPtr template);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
        private static extern bool ReadConsoleW(
            IntPtr input,
            [Out] char[] buffer,
            uint count,
            out uint read,
            IntPtr control);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
        private static extern bool WriteConsoleW(
            IntPtr output,
            char[] buffer,
            uint count,
            out uint written,
            IntPtr reserved);
        /// <summary>
        /// These are the Win32 standard handle ids for input, output and error.
        /// </summary>
        private const int StdInput = -10;
        private const int StdOutput = -11;
        private const int StdError = -12;
        /// <summary>
        /// FILE_TYPE_CHAR is what a console handle reports. GetConsoleMode then tells a console
        /// apart from other character devices.
        /// </summary>
        private const uint FileTypeChar = 2;
        /// <summary>
        /// ATTACH_PARENT_PROCESS attaches to the console of the process that launched this one.
        /// </summary>
        private const uint AttachParentProcess = 0xFFFFFFFF;
        /// <summary>
        /// AttachConsole fails with ERROR_ACCESS_DENIED when the process already has a console.
        /// That is treated as being attached.
        /// </summary>
        private const int ErrorAccessDenied = 5;
        /// <summary>
        ///     ReadConsole hands characters and does its own line editing; <see cref="VirtualTerminalInput" /> hands
        ///     the arrow, delete and function keys as the VT sequences they are typed as, which is the protocol every
        ///     terminal and the engine's share.
        /// </summary>
        private const uint ProcessedInput = 1, LineInput = 2, EchoInput = 4, WindowInput = 8, MouseInput = 16;
        /// <summary>
        ///     Insert and quick edit modes, which take effect only with <see cref="ExtendedFlags" /> set.
        /// </summary>
        private const uint InsertMode = 0x20, QuickEditMode = 0x40, ExtendedFlags = 0x80;
        /// <summary>
        ///     Takes the VT sequences a terminal emulator typed, as ReadFile gave them when console redirected.
        /// </summary>
        private const uint VirtualTerminalInput = 0x0200;
        /// <summary>
        /// DisableNewlineAutoReturn keeps a bare LF from also returning the cursor, as a VT
        /// terminal expects.
        /// </summary>
        private const uint ProcessedOutput = 1, VirtualTerminalProcessing = 4, DisableNewlineAutoReturn = 8;
        public static bool IsRaw
        {
            get
            {
                // Reports whether the input mode is currently switched.
                lock (gate)
                    return inputChanged;
            }
        }
        /// <summary>
        ///     Whether standard input is a console to read keys from.
        /// </summary>
        public static bool InputIsConsole()
        {
            lock (gate)
            {
                var handle = GetStdHandle(StdInput);
                // Attach runs only after the handle proves to be a character device, so a piped or
                // redirected stdin never attaches to a console.
                return handle != IntPtr.Zero && handle != Invalid && GetFileType(handle) == FileTypeChar &&
                       Attach() && GetConsoleMode(handle, out _);
            }
        }
        /// <summary>
        ///     Whether standard output is a console to write to.
        /// </summary>
        public static bool OutputIsConsole()
        {
            lock (gate)
            {
                var handle = GetStdHandle(StdOutput);
                return handle != IntPtr.Zero && handle != Invalid && GetFileType(handle) == FileTypeChar &&
                       Attach() && GetConsoleMode(handle, out _);
            }
        }
        /// <summary>
        ///     <see cref="Attach" />es to a parent console if one of this process's standard handles is closed or a
        ///     console.
        /// </summary>
        public static void AttachIfConsole()
        {
            lock (gate)
            {
                foreach (var which in new[] { StdInput, StdOutput, StdError })
                {
                    var handle = GetStdHandle(which);
                    // A closed handle or a console handle is reason enough to attach. Every other
                    // handle is left alone, and attaching happens at most once.
                    if (handle == IntPtr.Zero || handle == Invalid || GetFileType(handle) == FileTypeChar)
                    {
                        Attach();
                        return;
                    }
                }
            }
        }
        /// <summary>
        ///     Whether standard output, or standard error when asked, is a console.
        /// </summary>
        public static bool IsConsole(
            bool error)
        {
            lock (gate)
            {
                var handle = GetStdHandle(error ? StdError : StdOutput);
                return handle != IntPtr.Zero && handle != Invalid && GetFileType(handle) == FileTypeChar &&
                       Attach() && GetConsoleMode(handle, out _);
            }
        }
        /// <summary>
        ///     Attaches to the parent's console once, opening the console for whichever standard handles are closed,
        ///     and says whether this process has one.
        /// </summary>
        private static bool Attach()
        {
            // The result is cached, including false, so the parent console is tried only once per
            // process.
            if (attached is { } already)
                return already;
            // The handles are read before attaching, so only those that were closed at launch are
            // opened from the console.
            var handles = new[] { GetStdHandle(StdInput), GetStdHandle(StdOutput), GetStdHandle(StdError) };
            // The error code must be read right after AttachConsole, before any other call can
            // change it.
            var got = AttachConsole(AttachParentProcess) || Marshal.GetLastWin32Error() == ErrorAccessDenied;
            var which = new[] { StdInput, StdOutput, StdError };
            for (var index = 0; index < which.Length; index++)
            {
                var handle = handles[index];
                if (got && (handle == IntPtr.Zero || handle == Invalid))
                {
                    // Index 0 is input and reads from CONIN$. Output and error both write to
                    // CONOUT$.
                    var name = index == 0 ? "CONIN$" : "CONOUT$";
                    // GENERIC_READ | GENERIC_WRITE, shared for reading and writing, opening only
                    // an existing console.
                    const uint ReadWrite = 0xC0000000u, Shared = 3, OpenExisting = 3;
                    handle = CreateFileW(name, ReadWrite, Shared, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
                }
                // Every slot is set again, including handles that were left unchanged.
                SetStdHandle(which[index], handle);
            }
            if (got)
                SetConsoleCtrlHandler(LeaveToDratafen, true);
            attached = got;
            return got;
        }
        /// <summary>
        ///     Switches the input to whole keystrokes, as VT sequences where the console takes them, and the output to
        ///     VT processing, saving the modes to put back on exit.
        /// </summary>
        public static bool Enter(
            bool keys)
        {
            lock (gate)
            {
                // Restore is hooked to process exit once, so the console is put back even when End
                // is never reached.
                if (!exitHooked)
                {
                    exitHooked = true;
                    AppDomain.CurrentDomain.ProcessExit += (_, _) => Restore();
                }
                if (keys && !inputChanged)
                {
                    input = GetStdHandle(StdInput);
                    // If the mode cannot be read, nothing is changed and inputChanged stays false.
                    if (!GetConsoleMode(input, out savedInput))
                        return false;
                    // Clearing processed, line and echo input hands each key over at once, with
                    // Ctrl+C read as a byte instead of a signal. Window and mouse events are left
                    // out.
                    var line = savedInput & ~(ProcessedInput | LineInput | EchoInput | WindowInput |
                                                    MouseInput);
                    // ExtendedFlags is needed for the insert and quick edit bits to take effect.
                    var request = line | ExtendedFlags | InsertMode | QuickEditMode;
                    // VT input is tried first. A console that refuses it still gets raw keys
                    // without it.
                    if (!SetConsoleMode(input, request | VirtualTerminalInput) &&
                        !SetConsoleMode(input, request))
                        return false;
                    inputChanged = true;
                }
                // The output is switched independently of the input. A failure here does not make
                // Enter fail.
                if (!outputChanged)
                {
                    var handle = GetStdHandle(StdOutput);
                    if (GetFileType(handle) == FileTypeChar && GetConsoleMode(handle, out savedOutput))
                    {
                        output = handle;
                        const uint NewLine = VirtualTerminalProcessing | DisableNewlineAutoReturn;
                        // If a console rejects DisableNewlineAutoReturn, it is tried again with VT
                        // processing alone.
                        outputChanged = SetConsoleMode(handle, savedOutput | ProcessedOutput | NewLine) ||
                                        SetConsoleMode(handle, savedOutput | ProcessedOutput | VirtualTerminalProcessing);
                    }
                }
                return true;
            }
        }
        /// <summary>
        ///     Puts back the modes <see cref="Enter" /> changed.
        /// </summary>
        public static void Restore()
        {
            lock (gate)
            {
                // Only handles that Enter actually changed are put back, each with its own saved
                // mode.
                if (inputChanged)
                    SetConsoleMode(input, savedInput);
                if (outputChanged)
                    SetConsoleMode(output, savedOutput);
                // The flags are cleared, so a later Restore, such as the one on process exit, does
                // nothing.
                inputChanged = outputChanged = false;
            }
        }
        /// <summary>
        ///     The rows and columns of the console's window, or null without one.
        /// </summary>
        public static (int Rows, int Columns)? Size()
        {
            lock (gate)
            {
                // There is no size without a console.
                if (!Attach())
                    return null;
                // When stdout is redirected, the size is read from CONOUT$ instead. That handle is
                // opened once and kept in screen.
                if (!GetConsoleScreenBufferInfo(GetStdHandle(StdOutput), out var info))
                {
                    if (screen == IntPtr.Zero)
                    {
                        const uint ReadWrite = 0xC0000000u, Shared = 3, OpenExisting = 3;
                        screen = CreateFileW("CONOUT$", ReadWrite, Shared, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
                    }
                    if (screen == Invalid || !GetConsoleScreenBufferInfo(screen, out info))
                        return null;
                }
                // Window coordinates are inclusive. For example, Top 0 and Bottom 29 give 30 rows.
                var rows = info.Window.Bottom - info.Window.Top + 1;
                var columns = info.Window.Right - info.Window.Left + 1;
                // An empty or inverted window counts as having no size.
                if (rows <= 0 || columns <= 0)
                    return null;
                return (rows, columns);
            }
        }
    }
}
