using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DrataFen.Source.Machines;

/// <summary>
/// DrataFen Service: the elevated Windows service that makes the compute API's calls, which the
/// user running DrataFen may not make. The app and the agents ask it over a pipe, one request a
/// connection: a JSON line in; lines of progress (`log`) and then one answer (`error` when it
/// failed) out.
/// </summary>
internal static partial class MachineService
{
    /// <summary>Its name with the service manager.</summary>
    public const string ServiceName = "DrataFenService";
    private const string DisplayName = "DrataFen Service";

    /// <summary>The pipe it listens on.</summary>
    internal const string PipeName = "DrataFen.Service";

    /// <summary>The service manager starts it with this first argument.</summary>
    private const string ServiceArgument = "--dratafen-service";

    /// <summary>The elevated copy Install starts writes the service with this one.</summary>
    private const string InstallArgument = "--install-dratafen-service";

    /// <summary>How long a caller waits for the pipe before the service counts as not running.</summary>
    private const int ConnectTimeout = 5000;

    /// <summary>A VM the compute service runs for DrataFen, in its state ("Running", "Paused").</summary>
    public sealed record Started(Guid Id, string? State);

    // --- what its callers ask ---------------------------------------------------------------

    /// <summary>The VMs that run now.</summary>
    public static IReadOnlyList<Started> List() =>
        [.. Ask(new JsonObject { ["call"] = "list" }, null)["machines"]!.AsArray()
            .Select(machine => new Started(Guid.Parse((string)machine!["id"]!), (string?)machine["state"]))];

    /// <summary>Starts the VM in the folder, from its saved state when it has one.</summary>
    public static void Start(string folder, Action<string> log) =>
        Ask(new JsonObject { ["call"] = "start", ["folder"] = folder }, log);

    /// <summary>Asks its system to shut down.</summary>
    public static void ShutDown(Guid id) => Ask(new JsonObject { ["call"] = "shutdown", ["id"] = id.ToString() }, null);

    /// <summary>Pulls its power.</summary>
    public static void TurnOff(Guid id) => Ask(new JsonObject { ["call"] = "turnoff", ["id"] = id.ToString() }, null);

    /// <summary>Saves its state into its folder and stops it.</summary>
    public static void Suspend(Guid id, string folder, Action<string> log) =>
        Ask(new JsonObject { ["call"] = "suspend", ["id"] = id.ToString(), ["folder"] = folder }, log);

    public static void Resume(Guid id) => Ask(new JsonObject { ["call"] = "resume", ["id"] = id.ToString() }, null);

    public static void Pause(Guid id) => Ask(new JsonObject { ["call"] = "pause", ["id"] = id.ToString() }, null);

    /// <summary>Whether the VM in the folder was saved, and so goes on instead of booting.</summary>
    public static bool IsSuspended(string folder) => File.Exists(Path.Combine(folder, HyperVMachine.SavedStateFile));

    /// <summary>Forgets its saved state, so it boots next time.</summary>
    public static void DiscardSavedState(string folder) => File.Delete(Path.Combine(folder, HyperVMachine.SavedStateFile));

    /// <summary>
    /// Puts image <paramref name="index"/> of a .wim or .esd onto a new VM's empty disk, ready to boot, with
    /// <paramref name="answers"/> (an answer file) for its first start.
    /// </summary>
    public static void Apply(string image, int index, string disk, string answers, Action<string> log) =>
        Ask(new JsonObject { ["call"] = "apply", ["image"] = image, ["index"] = index, ["disk"] = disk, ["answers"] = answers }, log);

    /// <summary>Starts the user's containers' VM; gives the ID it runs under and its MAC.</summary>
    public static (Guid RuntimeId, string Mac) StartContainers(string kernel, string root, string data, int cpus,
        int memoryMB, string cmdline, string? mac, Action<string> log)
    {
        JsonObject answer = Ask(new JsonObject
        {
            ["call"] = "startContainers",
            ["kernel"] = kernel,
            ["root"] = root,
            ["data"] = data,
            ["cpus"] = cpus,
            ["memoryMB"] = memoryMB,
            ["cmdline"] = cmdline,
            ["mac"] = mac,
        }, log);
        return (Guid.Parse((string)answer["runtimeId"]!), (string?)answer["mac"] ?? "");
    }

    /// <summary>Turns the user's containers' VM off.</summary>
    public static void StopContainers() => Ask(new JsonObject { ["call"] = "stopContainers" }, null);

    /// <summary>
    /// The ID of a user's containers' VM: the same user always gets the same one, and no two
    /// users share one.
    /// </summary>
    public static Guid ContainersId(SecurityIdentifier? user) => ContainersId(user?.Value ?? "");

    private static Guid ContainersId(string user) =>
        new(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes("DrataFen containers " + user)).AsSpan(0, 16));

    // --- installing it ----------------------------------------------------------------------

    /// <summary>Whether the service manager knows it.</summary>
    public static bool IsInstalled => InstalledCommand is not null;

    /// <summary>Whether it is this DrataFen's, this version's.</summary>
    public static bool IsCurrent => InstalledCommand == Command;

    /// <summary>The command line the service manager starts it with, when it is installed.</summary>
    private static string? InstalledCommand
    {
        get
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{ServiceName}");
            return key?.GetValue("ImagePath") as string;
        }
    }

    /// <summary>
    /// The command line this copy installs: its own program and version, so that another
    /// DrataFen, or this one updated, counts as not current.
    /// </summary>
    private static string Command =>
        $"\"{Environment.ProcessPath}\" {ServiceArgument} {typeof(MachineService).Assembly.GetName().Version}";

    /// <summary>
    /// Installs or updates it through an elevated copy of this program, which Windows asks the
    /// user about. False when the user said no or it failed.
    /// </summary>
    public static bool Install()
    {
        string? program = Environment.ProcessPath;
        if (program is null) return false;
        try
        {
            using Process? process = Process.Start(new ProcessStartInfo(program, InstallArgument)
            {
                UseShellExecute = true,
                Verb = "runas",
            });
            if (process is null) return false;
            process.WaitForExit();
            return process.ExitCode == 0 && IsCurrent;
        }
        catch (Win32Exception)
        {
            // The prompt was declined.
            return false;
        }
    }

    // --- the pipe ---------------------------------------------------------------------------

    /// <summary>Asks the service, passing its progress to <paramref name="log"/>.</summary>
    private static JsonObject Ask(JsonObject request, Action<string>? log)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.None,
                TokenImpersonationLevel.Impersonation);
            pipe.Connect(ConnectTimeout);
            return Exchange(pipe, request, log);
        }
        catch (TimeoutException)
        {
            throw new MachineServiceException("DrataFen Service isn't running.");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw new MachineServiceException("DrataFen Service couldn't be asked: " + error.Message);
        }
    }

    /// <summary>One request and its answer over a connection to the service.</summary>
    private static JsonObject Exchange(Stream stream, JsonObject request, Action<string>? log)
    {
        var reader = new StreamReader(stream, Encoding.UTF8);
        Write(stream, request);
        while (reader.ReadLine() is { } line)
        {
            JsonObject said = JsonNode.Parse(line)!.AsObject();
            if (said["log"] is { } progress) log?.Invoke((string)progress!);
            else if (said["error"] is { } error) throw new MachineServiceException((string)error!);
            else return said;
        }
        throw new MachineServiceException("DrataFen Service stopped before it answered.");
    }

    /// <summary>Writes one line of JSON.</summary>
    private static void Write(Stream stream, JsonObject said)
    {
        stream.Write(Encoding.UTF8.GetBytes(said.ToJsonString() + "\n"));
        stream.Flush();
    }

    // --- the service's side -----------------------------------------------------------------

    /// <summary>What the service does for its callers; the one it runs is on Hyper-V.</summary>
    internal interface IHost
    {
        IReadOnlyList<Started> List();
        void Start(string folder, string user, Action<string> log);
        void ShutDown(Guid id, string user);
        void TurnOff(Guid id, string user);
        void Suspend(Guid id, string folder, string user, Action<string> log);
        void Resume(Guid id, string user);
        void Pause(Guid id, string user);
        void Apply(string image, int index, string disk, string answers, Action<string> log);
        (Guid RuntimeId, string Mac) StartContainers(Guid id, string kernel, string root, string data, int cpus, int memoryMB,
            string cmdline, string? mac, string user, Action<string> log);
        void StopContainers(Guid id, string user);
    }

    /// <summary>
    /// Answers one connection: reads its request, does it as <paramref name="user"/> (a SID) asks,
    /// and writes the progress and the answer. <paramref name="asCaller"/> runs a check under the
    /// caller's own rights, so no one gets a VM onto files they can't open themselves.
    /// </summary>
    internal static void Serve(Stream stream, string user, Action<Action> asCaller, IHost host)
    {
        var reader = new StreamReader(stream, Encoding.UTF8);
        if (reader.ReadLine() is not { } line) return;
        JsonObject answer;
        try
        {
            // A caller that went away stops hearing the progress, but what was asked is finished,
            // so no VM is left half started.
            answer = Answer(JsonNode.Parse(line)!.AsObject(), user, asCaller, host, progress =>
            {
                try { Write(stream, new JsonObject { ["log"] = progress }); }
                catch (IOException) { }
            });
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            answer = new JsonObject { ["error"] = error.Message };
        }
        Write(stream, answer);
    }

    private static JsonObject Answer(JsonObject request, string user, Action<Action> asCaller, IHost host, Action<string> log)
    {
        string call = (string?)request["call"] ?? "";
        Guid Id() => Guid.Parse((string?)request["id"] ?? "");
        string Text(string name) => (string?)request[name] ?? throw new MachineServiceException($"The call {call} needs {name}.");
        switch (call)
        {
            case "list":
                return new JsonObject
                {
                    ["machines"] = new JsonArray([.. host.List().Select(machine =>
                        (JsonNode)new JsonObject { ["id"] = machine.Id.ToString(), ["state"] = machine.State })]),
                };
            case "start":
                string folder = Text("folder");
                asCaller(() =>
                {
                    HyperVMachineSettings settings = HyperVMachineSettings.Load(folder);
                    Openable(Path.Combine(folder, settings.Disk), FileAccess.ReadWrite);
                    foreach (string media in settings.Media) Openable(media, FileAccess.Read);
                });
                host.Start(folder, user, log);
                break;
            case "shutdown": host.ShutDown(Id(), user); break;
            case "turnoff": host.TurnOff(Id(), user); break;
            case "suspend": host.Suspend(Id(), Text("folder"), user, log); break;
            case "resume": host.Resume(Id(), user); break;
            case "pause": host.Pause(Id(), user); break;
            case "apply":
                string image = Text("image"), disk = Text("disk");
                asCaller(() =>
                {
                    Openable(image, FileAccess.Read);
                    Openable(disk, FileAccess.ReadWrite);
                });
                host.Apply(image, (int?)request["index"] ?? 0, disk, Text("answers"), log);
                break;
            case "startContainers":
                string kernel = Text("kernel"), root = Text("root"), data = Text("data");
                asCaller(() =>
                {
                    Openable(kernel, FileAccess.Read);
                    Openable(root, FileAccess.ReadWrite);
                    Openable(data, FileAccess.ReadWrite);
                });
                (Guid runtimeId, string mac) = host.StartContainers(ContainersId(user), kernel, root, data,
                    (int?)request["cpus"] ?? 0, (int?)request["memoryMB"] ?? 0, Text("cmdline"), (string?)request["mac"], user, log);
                return new JsonObject { ["runtimeId"] = runtimeId.ToString(), ["mac"] = mac };
            case "stopContainers": host.StopContainers(ContainersId(user), user); break;
            default: throw new MachineServiceException($"DrataFen Service has no call “{call}”.");
        }
        return new JsonObject { ["done"] = true };
    }

    /// <summary>Throws unless the file opens as asked.</summary>
    private static void Openable(string path, FileAccess access) =>
        new FileStream(path, FileMode.Open, access, FileShare.ReadWrite | FileShare.Delete).Dispose();
}
