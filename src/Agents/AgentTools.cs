using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using DrataFen.Source.Models;
using DrataFen.Source.Remote.Computers;
using DrataFen.Source.Service;

namespace DrataFen.Source.Agents;

/// <summary>
/// Lets agents manage DrataFen's VMs and computers.
/// </summary>
internal static partial class AgentTools
{
    private const string ComputerNote = "A real computer: once dratafen_start_vm connects it, dratafen_exec, dratafen_exec_admin, dratafen_send_files, dratafen_copy_in and dratafen_copy_out (dratafen cp) work where it lets DrataFen run commands (dratafen_status says executionAvailable). It has no snapshots, clones or settings here, and what's done there can't be undone: do risky work in a VM.";
    /// <summary>
    /// Tools whose names are here belong to the container engine.
    /// </summary>
    private static readonly HashSet<string> ContainerToolNames =
    [
        "dratafen_list_containers",
        "dratafen_get_container",
        "dratafen_pull_image",
        "dratafen_search_images",
        "dratafen_get_image_tags",
        "dratafen_run_container",
        "dratafen_container_exec",
        "dratafen_container_result",
        "dratafen_get_container_logs",
        "dratafen_start_container",
        "dratafen_stop_container",
        "dratafen_restart_container",
        "dratafen_remove_container",
        "dratafen_remove_image",
        "dratafen_remove_volume",
    ];
    public const string Instructions =
        "Manages DrataFen's virtual machines on this PC (Hyper-V's engine), as DrataFen's windows do: listing, starting, stopping, suspending, cloning, making and deleting them, their settings (processors, memory, the PC's GPU, forwarded ports, shared folders) and snapshots. dratafen_exec, dratafen_exec_admin, dratafen_tree, dratafen_screenshot and dratafen_act work inside a VM through DrataFen Tools, once Windows in it has signed in (dratafen_status says when: tools.connected); its window opens in DrataFen for them. Read a Windows VM's screen with dratafen_tree first (its windows, buttons, fields and any UAC prompt, with references like e12 that dratafen_act aims at), and take a screenshot only when it misses what you need. vm is a VM's id from dratafen_list_vms, its folder, or its name when only one has it. What's done in a VM can't always be undone: take a snapshot first. Delete snapshots, revert, and turn VMs off only when the user asked.\n\ndratafen_list_vms lists the computers of DrataFen's Remote section too (kind computer: Macs with DrataFen Remote, PCs with DrataFen for Windows), which DrataFen reaches over ssh; vm names one as it does a VM. dratafen_start_vm connects one (it keeps running, as it was) and dratafen_stop_vm disconnects it. dratafen_exec, dratafen_exec_admin, dratafen_send_files, dratafen_copy_in and dratafen_copy_out work there where it lets DrataFen run commands (dratafen_status says executionAvailable, or what the user turns on there); nothing else does. Only the user adds a computer, in DrataFen's Remote section. What's done there can't be undone: do risky work in a VM.\n\nDrataFen's Containers runs Linux containers on this PC, in DrataFen's own engine: a small Linux VM on Hyper-V's engine that starts with the first container (in about 2 seconds) and stops 2 minutes after the last. With it on, the container tools run images with nothing else installed, and without a VM's agent control: dratafen_run_container (ports on this PC's localhost; folders in the user folder, C:\\Users\\<name>, by their full paths), dratafen_container_exec, dratafen_get_container_logs, dratafen_stop_container, dratafen_remove_container, dratafen_pull_image and the rest. They run amd64 images (linux/amd64) only: there's no emulation for others. Use containers for Linux services, tools, builds and tests, and a VM for a desktop, a whole system (systemd, kernel modules, Docker in Docker) or Windows. Containers that work together, such as an app and its database, go on one network: give each the same network, which dratafen_run_container makes when it isn't there, and they reach each other by name and their own ports (db:5432, not a port published on this PC). From a container, host.docker.internal is this PC: the ports containers publish, and its services that listen on all its addresses (0.0.0.0). dratafen_list_containers says whether Containers is on, with what to do next when it isn't: the user turns it on in DrataFen's Settings › Containers, or dratafen_update_containers_settings does when the user asked for containers. dratafen_search_images and dratafen_get_image_tags find images on Docker Hub, and another registry's by a link or its full name. The user's own containers, and other agents', are in the same engine: stop and remove only the containers you made (mine true) or the user asked for; in others, run commands and read environmentValues only as the user asked, and remove images and volumes only when the user asked. The docker command, set up for DrataFen's engine, uses the same containers (docker compose, docker build).";

    private static readonly JsonSerializerOptions Pretty = new() { WriteIndented = true };
    private static readonly JsonSerializerOptions Camel = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// Detached command runs, while their connection is still open: the computer ends a command when it
    /// lets it run without holding a connection for it.
    /// </summary>
    private static readonly Dictionary<Guid, Task<JsonObject>> Jobs = [];

    /// <summary>
    /// The screen DrataFen last screenshotted of each VM, its width, height and scale: dratafen_tree and
    /// dratafen_act give positions in the screenshot's pixels, which don't follow a window's DPI.
    /// </summary>
    private static readonly Dictionary<Guid, (int width, int height, int screenWidth, int screenHeight)> Screens = [];

    /// <summary>
    /// Windows' secure desktop takes over for a UAC prompt, and input from inside the VM can't reach it:
    /// the prompt is answered with the keyboard (dratafen_act key, type) and Windows' focus order.
    /// </summary>
    private const string SecureKeys = "Windows' secure desktop shows it, which input from inside the VM can't reach: answer it with keys (dratafen_act key or type), which DrataFen presses through the VM's window, as its keyboard would, bringing the window forward for them. Tab moves between its buttons (dratafen_tree says which has the focus), Return presses that one, and Escape answers No. Clicks don't reach it.";

    private const string PasswordNote = "When it asks for the account's password, dratafen_type_password types the one DrataFen keeps once its password field has the keyboard focus: you never see it, and needn't ask the user for it.";

    /// <summary>
    /// What each VM's current screenshot's elements are, by reference: dratafen_tree's (and act's) reference
    /// (eN) points name an element of it, by the number of the screenshot that numbered them.
    /// </summary>
    private static readonly Dictionary<Guid, (Dictionary<int, Element> elements, int nextReference)> References = [];

    /// <summary>
    /// Keyed by VM id, holding a time and a text per VM.
    /// </summary>
    private static readonly Dictionary<Guid, (DateTime At, string Kind)> PromptChecks = [];

    internal static IReadOnlyList<Computer> RemoteComputers() =>
        [.. ComputerStore.Load(FilePaths.Computers).Computers];

    /// <summary>
    /// The computer a vm argument names: its id, or its name when only one was given. A VM by the same name takes precedence; asking by id works regardless.
    /// </summary>
    internal static Computer ComputerNamed(string vm)
    {
        // An empty name or a full path names a VM (by its folder), never a computer, so these skip
        // the computer list.
        if (vm.Length == 0 || Path.IsPathFullyQualified(vm)) return null;
        var computers = RemoteComputers();
        if (computers.Count == 0) return null;
        // An id is matched exactly and never by name, so a GUID-looking argument that matches no
        // computer gives null rather than a name match.
        if (Guid.TryParse(vm, out var id)) return computers.FirstOrDefault(computer => computer.Id == id);
        var matches = computers.Where(computer => string.Equals(computer.DisplayName, vm, StringComparison.CurrentCultureIgnoreCase)).ToList();
        if (matches.Count == 0) return null;
        var vmMatches = Machines().Count(machine => string.Equals(machine.Settings.Name, vm, StringComparison.CurrentCultureIgnoreCase));
        // Computers and VMs sharing the name are counted together: one computer plus one VM of
        // that name is ambiguous too, and the agent must use the id.
        if (matches.Count + vmMatches > 1) throw new AgentException($"{matches.Count + vmMatches} VMs and computers are named “{vm}”: say which by its id (dratafen_list_vms).");
        return matches[0];
    }

    /// <summary>
    /// The computers of DrataFen's Remote section as toolVm answers, each with DrataFen's last idea of whether
    /// it's connected: the agent's answer comes from DrataFen, which asks each computer when it opens its
    /// own screen, and otherwise from the saved settings.
    /// </summary>
    private static async Task<IEnumerable<JsonNode>> ComputerRows()
    {
        var computers = RemoteComputers();
        if (computers.Count == 0) return [];
        List<JsonObject> states = [];
        try
        {
            // The computer states come from the running DrataFen with a 5-second limit; if it doesn't
            // answer or fails, every computer is listed as disconnected instead of the whole list
            // failing.
            if (await AskMachineAsync(new JsonObject { ["op"] = "list" }, TimeSpan.FromSeconds(5), false) is { } answer && answer["computers"] is JsonArray found)
                states = found.OfType<JsonObject>().ToList();
        }
        catch (AgentException) { }
        return computers.Select(computer =>
        {
            // Ids are compared as strings, so they match only when DrataFen writes them in the same
            // Guid.ToString form used here.
            JsonObject state = states.FirstOrDefault(item => (string)item["id"] == computer.Id.ToString());
            JsonObject row = new()
            {
                ["kind"] = "computer",
                ["id"] = computer.Id.ToString(),
                ["name"] = computer.DisplayName,
                ["address"] = computer.Address,
                ["system"] = computer.System,
                ["dratafenRemote"] = computer.RemoteVersion,
                ["state"] = (string)state?["state"] ?? "disconnected",
            };
            if ((string)state?["problem"] is { } problem) row["problem"] = problem;
            row["note"] = ComputerNote;
            return row;
        });
    }

    private static async Task<JsonArray> CallComputer(string name, Computer computer, JsonObject arguments)
    {
        return name switch
        {
            "dratafen_get_vm" or "dratafen_status" => Json(await ComputerStatus(computer)),
            "dratafen_start_vm" => Json(await Connect(computer)),
            "dratafen_stop_vm" => Json(await Disconnect(computer)),
            "dratafen_exec" => Json(await ComputerExec(computer, arguments, false)),
            "dratafen_exec_admin" => Json(await ComputerExec(computer, arguments, true)),
            "dratafen_copy_out" or "dratafen_copy_in" or "dratafen_send_files" => Json(await ComputerCopy(computer, name, arguments)),
            _ => throw new AgentException($"{name} doesn't reach computers of DrataFen's Remote section on this PC, as “{computer.DisplayName}” is: agents here run commands and copy files there (dratafen_exec, dratafen_exec_admin, dratafen_copy_in, dratafen_copy_out, dratafen_send_files), and the user sees its screen in DrataFen's Remote section."),
        };
    }

    /// <summary>
    /// Whether the computer is connected, through its open window only – connecting from here waits for
    /// it to sign in, and reconnecting would take down a running command. The answer is as what dratafen_get_vm gives a
    /// VM, plus executionAvailable.
    /// </summary>
    private static async Task<JsonObject> ComputerStatus(Computer computer)
    {
        // A null answer means DrataFen had nothing to say about the computer, which is reported as
        // disconnected rather than as an error.
        JsonObject answer = await AskMachineAsync(new JsonObject { ["op"] = "status", ["computer"] = computer.Id.ToString() }, TimeSpan.FromSeconds(10), false)
            ?? ComputerAgentTexts.Disconnected(computer);
        answer["note"] = ComputerNote;
        return answer;
    }

    /// <summary>
    /// Connects the computer from here, waiting for its own ssh to accept what its signing doesn't name:
    /// a first connection that offers a public key asks DrataFen's GUI to approve it, so the answer says
    /// whether DrataFen's own connection was waiting for that. Once it's connected, executionAvailable says
    /// whether DrataFen lets this run commands there: nothing keeps waiting once it doesn't, because what's
    /// done there is up to it, as exec says.
    /// </summary>
    private static async Task<JsonObject> Connect(Computer computer)
    {
        var name = computer.DisplayName;
        // A computer with no saved host key has never been trusted by the user, so this refuses to
        // connect rather than accepting an unknown key from here.
        if (computer.HostKey.Length == 0) throw new AgentException($"“{name}” hasn't connected from DrataFen yet: ask the user to connect to it once in DrataFen's Remote section, which asks them to trust it.");
        // 40 seconds, well above the other requests, since connecting may wait for ssh to sign in;
        // passing true here, unlike the other calls, suits a connect that may need DrataFen's window.
        JsonObject answer = await AskMachineAsync(new JsonObject { ["op"] = "connect", ["computer"] = computer.Id.ToString() }, TimeSpan.FromSeconds(40), true);
        switch ((string)answer["state"])
        {
            case "connected":
                answer["message"] = ((bool?)answer["executionAvailable"]) == true
                    ? $"“{name}” is connected, and lets DrataFen run commands."
                    : $"“{name}” is connected, but it doesn't let DrataFen run commands: {(string)answer["executionNote"]}";
                break;
            case "connecting":
                answer["message"] = $"“{name}” is still connecting: dratafen_status says when it's connected.";
                break;
            default:
                // Any state other than connected or connecting is a failure, and DrataFen's stated
                // problem is preferred over the generic retry message.
                throw new AgentException((string)answer["problem"] ?? $"DrataFen didn't connect to “{name}”: dratafen_start_vm tries again.");
        }
        answer["note"] = ComputerNote;
        return answer;
    }

    /// <summary>
    /// Disconnects the computer, as hanging up does; what a command it had doesn't notice, as what DrataFen's
    /// own Disconnect does.
    /// </summary>
    private static async Task<JsonObject> Disconnect(Computer computer)
    {
        JsonObject answer = await AskMachineAsync(new JsonObject { ["op"] = "disconnect", ["computer"] = computer.Id.ToString() }, TimeSpan.FromSeconds(10), false)
            ?? ComputerAgentTexts.Disconnected(computer);
        answer["message"] = $"DrataFen isn't connected to “{computer.DisplayName}” now. The computer keeps running, as it was.";
        return answer;
    }

    /// <summary>
    /// Runs the command where DrataFen lets this run things there, as it does on DrataFen: as the account, or as
    /// its administrators when administrator is asked for. The command starts on the computer and
    /// keeps going even if this connection ends: the answer comes after a bit of it, or later, once it's
    /// asked for again.
    /// </summary>
    private static async Task<JsonObject> ComputerExec(Computer computer, JsonObject arguments, bool administrator)
    {
        string name = computer.DisplayName;
        // The command's own time limit is kept between 1 second and a day (86400 seconds), 30 by
        // default, whatever the agent asks.
        int seconds = Math.Clamp((int?)arguments["timeoutSeconds"] ?? 30, 1, 86400);
        JsonObject request = new()
        {
            ["command"] = (string)arguments["command"] ?? throw new AgentException("Say what to run: command."),
            ["args"] = arguments["args"]?.DeepClone() ?? new JsonArray(),
            ["timeoutSeconds"] = seconds,
        };
        if ((string)arguments["cwd"] is { } cwd) request["cwd"] = cwd;
        JsonObject answer = await AskMachineAsync(new JsonObject { ["op"] = "exec", ["computer"] = computer.Id.ToString(), ["request"] = request, ["administrator"] = administrator }, TimeSpan.FromSeconds(15), false)
            ?? throw new AgentException(ComputerAgentTexts.NotConnected(name));
        string job = (string)answer["jobId"] ?? throw new AgentException($"DrataFen didn't start the command on “{name}”: try again.");
        Task<JsonObject> running = Task.Run(async () =>
        {
            JsonObject result;
            // Each exec-result request asks DrataFen to hold up to 20 seconds, and the 35-second
            // local timeout leaves room for that hold plus the round trip; the loop repeats while
            // the state stays running, however long the command takes.
            do
            {
                result = await AskMachineAsync(new JsonObject { ["op"] = "exec-result", ["jobId"] = job, ["wait"] = 20 }, TimeSpan.FromSeconds(35), false)
                    ?? throw new AgentException($"DrataFen quit, which ended the command on “{name}”: its outcome is unknown.");
            } while ((string)result["state"] == "running");
            // An error only counts as a failure when no exit code came with it: a command that ran
            // and exited, even with a nonzero code, is returned as a result.
            if ((string)result["error"] is { } failure && result["exitCode"] == null) throw new AgentException(failure);
            return result;
        });
        int hold = Math.Clamp((int?)arguments["waitSeconds"] ?? 10, 0, 30);
        // Waits at most 0 to 30 seconds (10 by default) for the command; if it hasn't finished by
        // then, the running task is kept in Jobs under a fresh id and the caller gets state
        // running with that id instead of the result.
        if (await Task.WhenAny(running, Task.Delay(TimeSpan.FromSeconds(hold))) == running) return await running;
        Guid id = Guid.NewGuid();
        // Jobs is shared static state and is read from other calls, so every access takes its
        // lock; the id handed out here is ours, not the computer's jobId.
        lock (Jobs) Jobs[id] = running;
        return new() { ["state"] = "running", ["jobId"] = id.ToString() };
    }

    /// <summary>
    /// Whether a source path is a folder's contents: the folder name, then a separator and a dot, which
    /// Windows removes before reading it.
    /// </summary>
    private static bool IsContents(string path) => path == "." || path.EndsWith(@"\.", StringComparison.Ordinal)
        || path.EndsWith("/.", StringComparison.Ordinal);

    /// <summary>
    /// Copies files between this PC and the computer, waiting up to waitSeconds for them: the copy runs
    /// on the computer, and what it already copied is kept when this gives up waiting, which a later call
    /// with the job's id from here answers.
    /// </summary>
    private static async Task<JsonObject> ComputerCopy(Computer computer, string tool, JsonObject arguments)
    {
        string name = computer.DisplayName;
        // Copies always run as the computer's account, so admin is refused outright rather than
        // ignored.
        if ((bool?)arguments["admin"] == true) throw new AgentException($"Copies with “{name}” are made as its account: leave out admin, then move what was copied with dratafen_exec_admin.");
        // The wait is 0 to 30 seconds, 30 by default, and the local timeout below adds 15 seconds
        // to it, so DrataFen can answer "running" before this gives up: a 30-second wait allows 45
        // seconds.
        int seconds = Math.Clamp((int?)arguments["waitSeconds"] ?? 30, 0, 30);
        JsonObject request = new() { ["op"] = "copy", ["wait"] = seconds };
        string what = null;
        // With a jobId the call only waits on an earlier copy, and no source, destination or
        // timeout is sent; what stays null, so the answer carries no copied field.
        if ((string)arguments["jobId"] is { } job) request["jobId"] = job;
        else
        {
            request["computer"] = computer.Id.ToString();
            // The copy's own limit is 10 seconds to a day, an hour by default, apart from how long
            // this call waits for it.
            request["timeoutSeconds"] = Math.Clamp((int?)arguments["timeoutSeconds"] ?? 3600, 10, 86400);
            switch (tool)
            {
                case "dratafen_send_files":
                    List<string> paths = ((arguments["paths"] as JsonArray) ?? []).Select(path => (string)path ?? "").ToList();
                    // Empty entries become "", which the check below rejects as not fully
                    // qualified, so a null in paths fails with a message naming it rather than an
                    // exception.
                    if (paths.Count is > 64 or 0) throw new AgentException("paths are 1 to 64 absolute paths on this PC.");
                    foreach (var item in paths)
                        if (!Path.IsPathFullyQualified(item) || (!File.Exists(item) && !Directory.Exists(item)))
                            throw new AgentException($"{item} isn't a file or folder on this PC.");
                    request["into"] = true;
                    request["hosts"] = new JsonArray(paths.Select(item => (JsonNode)item).ToArray());
                    // Files sent this way always land on the computer's Desktop; into true marks
                    // the direction as this PC to the computer.
                    request["path"] = "Desktop";
                    what = paths.Count == 1 ? paths[0] : $"{paths.Count} items";
                    break;
                case "dratafen_copy_in":
                    if ((string)arguments["from"] is not { } from) throw new AgentException("Say what to copy: from, or jobId to wait for a copy.");
                    if (!Path.IsPathFullyQualified(from)) throw new AgentException("from is an absolute path on this PC.");
                    request["into"] = true;
                    request["host"] = Path.GetFullPath(from);
                    // The contents flag is read from the path as given, before GetFullPath
                    // normalises it, because normalising drops the trailing separator and dot that
                    // IsContents looks for: C:\src\. copies what's in src, C:\src copies src
                    // itself.
                    request["contents"] = IsContents(from);
                    request["path"] = (string)arguments["path"] ?? throw new AgentException("Say where it goes: path.");
                    what = from;
                    break;
                default:
                    if ((string)arguments["path"] is not { } path) throw new AgentException("Say what to copy: path, or jobId to wait for a copy.");
                    if (!Path.IsPathFullyQualified((string)arguments["to"] ?? throw new AgentException("Say where it goes: to.")))
                        throw new AgentException("to is an absolute path on this PC.");
                    request["into"] = false;
                    request["host"] = Path.GetFullPath((string)arguments["to"]);
                    request["contents"] = IsContents(path);
                    request["path"] = path;
                    what = path;
                    break;
            }
        }
        JsonObject answer = await AskMachineAsync(request, TimeSpan.FromSeconds(seconds + 15), false)
            ?? throw new AgentException(ComputerAgentTexts.NotConnected(name));
        switch ((string)answer["state"])
        {
            case "done":
                JsonObject done = new() { ["state"] = "done" };
                if (what is not null) done["copied"] = what;
                done["to"] = (string)answer["landed"];
                done["bytes"] = answer["copied"]?.DeepClone();
                return done;
            case "running":
                // dratafen_send_files takes no jobId of its own, so the agent is sent to
                // dratafen_copy_out, which forwards a jobId without needing path or to.
                answer["next"] = $"Still copying: call {(tool == "dratafen_send_files" ? "dratafen_copy_out" : tool)} again with vm and this jobId to wait for it.";
                return answer;
            default:
                throw new AgentException((string)answer["error"] ?? "The copy stopped without saying why.");
        }
    }

    /// <summary>
    /// Stops waiting for a copy and removes it, so it doesn't write after a cancelled call (best effort:
    /// removal finishes once the copy notices).
    /// </summary>
    internal static async Task CancelComputerCopy(string job)
    {
        // Cancelling is best effort: a failure to reach DrataFen is swallowed so the cancelled call
        // doesn't raise a second error.
        try
        {
            await AskMachineAsync(new JsonObject { ["op"] = "copy", ["jobId"] = job, ["cancel"] = true, ["wait"] = 5 }, TimeSpan.FromSeconds(15), false);
        }
        catch (AgentException) { }
    }
}
