/*
 * Carries out agent tool requests on one VM and returns the JSON the agent receives. The requests
 * cover window actions, a Tools reinstall, cloning, settings changes, snapshots, status, commands
 * and screenshots. Failures the agent can act on are thrown as AgentException with a message
 * saying what to do next. Work inside the guest goes through AskWindow, which sends a JSON op to
 * the VM's window, opening the window first when asked, and waits up to a timeout. Steps that
 * report progress collect lines in a list and hand them to Log. Exec and ExecResult share the Jobs
 * dictionary under a lock, so a command started by one call can be collected by a later one.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using DrataFen.Source.Machines;
using DrataFen.Source.Remote;
using DrataFen.Source.Windows.Library.Machines;
using DrataFen.Source.Windows.Machine;

namespace DrataFen.Source.Agents;

internal static partial class AgentTools
{
    static async Task<JsonObject> Window(Machine machine, string action)
    {
        // A stopped or suspended VM is refused before anything is sent to its window.
        if (!machine.IsRunning) throw new AgentException("That VM isn't running: dratafen_start_vm starts it.");
        // Closing sends open: false, so the request doesn't open the window it is about to close.
        JsonObject reply = await AskWindow(machine, new JsonObject { ["op"] = "window", ["action"] = action },
            open: action != "close", TimeSpan.FromSeconds(30));
        // An error field in the reply becomes an AgentException, so "done" is only returned when
        // the window reported no error.
        if ((string?)reply["error"] is { } error) throw new AgentException(error);
        return new JsonObject { ["done"] = action };
    }

    static async Task<JsonObject> ReinstallTools(Machine machine)
    {
        if (!machine.IsRunning) throw new AgentException("That VM isn't running: dratafen_start_vm starts it.");
        // Unlike the window actions, this always opens the window and allows 60 seconds. It
        // returns as soon as the window accepts the request, without waiting for the Tools to
        // reconnect.
        JsonObject reply = await AskWindow(machine, new JsonObject { ["op"] = "reinstall-tools" }, open: true,
            TimeSpan.FromSeconds(60));
        if ((string?)reply["error"] is { } error) throw new AgentException(error);
        return new JsonObject
        {
            ["reinstalling"] = true,
            ["note"] = "DrataFen Tools install themselves and connect again in a few seconds: dratafen_status says when.",
        };
    }

    static async Task<JsonObject> Show(Machine machine)
    {
        // There is no running check here; OpenWindow is awaited as it stands.
        await OpenWindow(machine);
        return new JsonObject { ["shown"] = true };
    }

    static async Task<JsonObject> Clone(Machine machine, JsonObject arguments)
    {
        List<string> lines = [];
        // Any state other than "stopped", suspended included, needs a shutdown first, because the
        // clone copies what is on the disk.
        if (machine.State != "stopped")
        {
            // A missing shutDown and shutDown false are both refused; only an explicit true goes
            // on.
            if (arguments["shutDown"]?.GetValue<bool>() != true) throw new AgentException(
                $"“{machine.Settings.Name}” is {machine.State}: a clone starts from what's on its disk, " +
                "which is complete once it's shut down. Shut it down first, or pass shutDown: true.");
            // The synchronous shutdown runs on the thread pool so this async method isn't blocked.
            // Its progress lines are logged whether or not it succeeds.
            bool done = await Task.Run(() => MachineClone.ShutDown(machine.Folder, machine.Settings.Id, lines.Add));
            Log(machine, lines);
            if (!done) throw new AgentException(
                $"“{machine.Settings.Name}” didn't shut down within 3 minutes, so it wasn't cloned: its system "
                + "may be asking to save work (dratafen_screenshot).");
            // The shutdown lines were already logged, so they are cleared to keep them from being
            // logged again with the clone's lines.
            lines.Clear();
        }
        // Prepare receives the requested name together with the names of every listed machine.
        MachineClone.Plan plan = MachineClone.Prepare(machine.Folder, (string)arguments["name"]!,
            Machines().Select(other => other.Settings.Name));
        // The clone's progress callback is ignored, and the finally logs its lines even when Make
        // throws.
        try { await Task.Run(() => MachineClone.Make(plan, _ => { }, lines.Add, CancellationToken.None)); }
        finally { Log(machine, lines); }
        // The new VM is found again by the id in the plan, so the reply describes the clone and
        // not the source.
        return Describe(Find(plan.Settings.Id.ToString()), false);
    }

    // The VM's settings, changed: a name, processors, memory, whether it has the GPU. While it
    // runs, the ones but the name change at its next start.
    static JsonObject Update(Machine machine, JsonObject arguments)
    {
        // Each `with` below makes a new copy and leaves saved as loaded, so the comparisons
        // further down see only the changes that were asked for.
        HyperVMachineSettings saved = HyperVMachineSettings.Load(machine.Folder), edited = saved;

        if ((string?)arguments["name"] is { } typed)
        {
            string name = typed.Trim();
            // The name is checked after trimming, so a name of only spaces becomes empty and is
            // refused, as is one longer than 128 characters or one with a control character.
            if (name.Length is 0 or > 128 || name.Any(char.IsControl))
                throw new AgentException("That can't be a VM's name.");
            edited = edited with { Name = name };
        }

        if ((int?)arguments["cpuCount"] is { } cpus)
        {
            // The upper bound is the host's logical processor count: on a 16-thread PC, cpuCount
            // 16 passes and 17 is refused.
            if (cpus < 1 || cpus > Environment.ProcessorCount)
                throw new AgentException($"cpuCount is 1 to {Environment.ProcessorCount} on this PC.");
            edited = edited with { Processors = cpus };
        }

        if ((int?)arguments["memoryGB"] is { } memory)
        {
            if (memory < 2) throw new AgentException("memoryGB is 2 at least.");
            // memoryGB is stored in MB: 4 becomes 4096. Only a lower bound of 2 is checked here.
            edited = edited with { MemoryMB = memory * 1024 };
        }

        if ((bool?)arguments["gpu"] is { } gpu)
        {
            // The Linux driver check applies only when a Linux VM that had no GPU is given one.
            // Turning the GPU off, or keeping it on, is never refused.
            if (gpu && !saved.Gpu && machine.IsLinux && !GpuDriver.HasLinuxFiles) throw new AgentException(
                "This PC's GPU driver has no Linux libraries, which Ubuntu's apps use the GPU with "
                + "(NVIDIA's have them, for CUDA).");
            edited = edited with { Gpu = gpu };
        }

        if ((bool?)arguments["nestedVirtualization"] is { } nested)
            edited = edited with { NestedVirtualization = nested };

        // A name change alone doesn't count as hardware, so it neither discards a saved state nor
        // adds the next-start note.
        bool hardware = edited.Processors != saved.Processors
            || edited.MemoryMB != saved.MemoryMB
            || edited.Gpu != saved.Gpu
            || edited.NestedVirtualization != saved.NestedVirtualization;

        // Hyper-V can't change a suspended VM's processors, memory or GPU, and what it left of
        // the work would be one the VM can't go on with: drop the save, so the next run starts.
        if (hardware && !machine.IsRunning && MachineService.IsSuspended(machine.Folder))
            MachineService.DiscardSavedState(machine.Folder);

        // The settings are written only when at least one value differs from what was loaded.
        if (edited != saved) edited.Save(machine.Folder);

        // The ports it forwards, the folders it shares, whether it starts at sign-in and whether
        // its agents control it
        IReadOnlyList<ForwardedPort> ports = MachineOptions.Ports(machine.Folder);
        IReadOnlyList<SharedFolder> folders = MachineOptions.SharedFolders(machine.Folder);
        // A forwardedPorts array replaces the whole list, and an empty array clears it. Items that
        // aren't objects are skipped. A missing port reads as 0 and is refused. Two entries may
        // share a VM port but not a PC port, and everyone defaults to false.
        if (arguments["forwardedPorts"] is JsonArray portList)
        {
            List<ForwardedPort> kept = [];
            foreach (JsonObject item in portList.OfType<JsonObject>())
            {
                int askedPc = (int?)item["pcPort"] ?? 0, askedVm = (int?)item["vmPort"] ?? 0;
                if (askedPc is < 1 or > 65535 || askedVm is < 1 or > 65535)
                    throw new AgentException("A port is 1 to 65535.");
                if (kept.Any(port => port.PcPort == askedPc))
                    throw new AgentException($"The PC's port {askedPc} is forwarded twice.");
                kept.Add(new ForwardedPort(askedPc, askedVm, (bool?)item["everyone"] ?? false));
            }
            ports = kept;
        }
        if (arguments["sharedFolders"] is JsonArray folderList)
        {
            List<SharedFolder> kept = [];
            foreach (JsonObject folder in folderList.OfType<JsonObject>())
            {
                string path = (string?)folder["path"] ?? "";
                // The path must be absolute and an existing folder, so a relative or empty path is
                // refused.
                if (!Path.IsPathFullyQualified(path) || !Directory.Exists(path))
                    throw new AgentException($"{path} isn't a folder on this PC.");
                // A blank name is generated by MachineOptions.NameFor, which is given the names
                // kept so far; a typed name is trimmed.
                string folderName = string.IsNullOrWhiteSpace((string?)folder["name"])
                    ? MachineOptions.NameFor(path, kept.Select(other => other.Name))
                    : ((string)folder["name"])!.Trim();
                // Names are compared without regard to case, so "Work" and "work" can't both be
                // used.
                if (folderName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                    || kept.Any(other => string.Equals(other.Name, folderName, StringComparison.OrdinalIgnoreCase)))
                    throw new AgentException($"“{folderName}” can't be a shared folder's name here.");
                kept.Add(new SharedFolder(folderName, path, (bool?)folder["readOnly"] ?? false));
            }
            folders = kept;
        }
        // Both lists are always saved; a list that wasn't given is written back as it was read.
        MachineOptions.Save(machine.Folder, ports, folders);

        // Sign-in start is changed only when it differs, and SignInStart.Update then runs.
        if ((bool?)arguments["startAtLogin"] is { } atLogin
            && atLogin != MachineOptions.StartsAtSignIn(machine.Folder))
        {
            MachineOptions.SetStartsAtSignIn(machine.Folder, atLogin);
            SignInStart.Update();
        }
        if ((bool?)arguments["agentControl"] is { } control && control != MachineOptions.AllowsAgents(machine.Folder))
            MachineOptions.SetAllowsAgents(machine.Folder, control);

        // The VM is looked up again so the description reflects the settings and options just
        // saved.
        JsonObject result = Describe(Find(machine.Settings.Id.ToString()), true);
        // The note is added only when the hardware changed on a running VM; for a stopped VM the
        // change already applies.
        if (hardware && machine.IsRunning)
            result["note"] = "Its processors, memory, GPU and nested virtualization change at its next start.";
        return result;
    }

    /// <summary>
    /// A snapshot is marked current only when its id equals current; a null current marks none.
    /// Creation times are formatted by Utilities.Time using the VM's folder.
    /// </summary>
    static JsonArray SnapshotList(IReadOnlyList<MachineSnapshot> snapshots, Guid? current, string folder) =>
        [.. snapshots.Select(snapshot => (JsonNode)new JsonObject
        {
            ["id"] = snapshot.Id.ToString(),
            ["name"] = snapshot.Name,
            ["createdAt"] = DrataFen.Source.Machines.Utilities.Time(snapshot.Created, folder),
            ["suspended"] = snapshot.Suspended,
            ["current"] = snapshot.Id == current,
        })];

    static JsonObject Snapshots(Machine machine)
    {
        (IReadOnlyList<MachineSnapshot> snapshots, Guid? current) = MachineSnapshots.List(machine.Folder);
        return new JsonObject
        {
            ["snapshots"] = SnapshotList(snapshots, current, machine.Folder),
            ["current"] = current?.ToString(),
        };
    }

    // The snapshot a tool names: by its id, or by its name while only one has it.
    static MachineSnapshot FindSnapshot(Machine machine, JsonObject arguments)
    {
        // An id match is tried first. A valid GUID that matches no snapshot falls through to a
        // name match.
        string which = (string?)arguments["snapshot"] ?? throw new AgentException("Say which snapshot: snapshot.");
        IReadOnlyList<MachineSnapshot> snapshots = MachineSnapshots.List(machine.Folder).Item1;
        if (Guid.TryParse(which, out Guid id) && snapshots.FirstOrDefault(snapshot => snapshot.Id == id) is { } byId)
            return byId;
        List<MachineSnapshot> byName = [.. snapshots.Where(snapshot =>
            string.Equals(snapshot.Name, which, StringComparison.CurrentCultureIgnoreCase))];
        return byName.Count switch
        {
            1 => byName[0],
            0 => throw new AgentException($"“{machine.Settings.Name}” has no snapshot “{which}”."),
            _ => throw new AgentException($"Several snapshots are “{which}”: say which by its id."),
        };
    }

    static void NotRunning(Machine machine)
    {
        // A suspended VM passes this guard, since IsRunning is false for it.
        if (machine.IsRunning) throw new AgentException(
            "Shut the VM down or suspend it first: snapshots change while it doesn't run.");
    }

    static async Task<JsonObject> TakeSnapshot(Machine machine, string name)
    {
        List<string> lines = [];
        if (machine.IsRunning)
        {
            // A running VM with the GPU is refused, because taking its snapshot needs a save that
            // Hyper-V can't do with the GPU.
            if (machine.Settings.Gpu) throw new AgentException(
                "Hyper-V can't save a VM with the PC's GPU: shut it down first (dratafen_stop_vm), then take the snapshot.");
            MachineSnapshot taken;
            try { taken = await MachineSnapshots.TakeRunning(machine.Folder, machine.Settings.Id, name, lines.Add); }
            finally { Log(machine, lines); }
            // After the running snapshot, the window is opened again for the VM that went on
            // running.
            await OpenWindow(machine);
            return new JsonObject
            {
                ["id"] = taken.Id.ToString(),
                ["name"] = taken.Name,
                ["suspended"] = true,
                ["note"] = "It was suspended for the snapshot, then went on: dratafen_status says when "
                    + "DrataFen Tools in it connect again. Reverting to it suspends the VM there.",
            };
        }
        // A VM that isn't running, stopped or suspended, gets a plain snapshot.
        MachineSnapshot done = await MachineSnapshots.Take(machine.Folder, name, lines.Add);
        Log(machine, lines);
        return new JsonObject { ["id"] = done.Id.ToString(), ["name"] = done.Name };
    }

    static async Task<JsonObject> RevertSnapshot(Machine machine, JsonObject arguments)
    {
        NotRunning(machine);
        MachineSnapshot snapshot = FindSnapshot(machine, arguments);
        List<string> lines = [];
        // When asked, a snapshot named after the target is taken first, so the current state can
        // be reverted to later.
        if ((bool?)arguments["takeSnapshotFirst"] == true)
            await MachineSnapshots.Take(machine.Folder, $"Before reverting to “{snapshot.Name}”", lines.Add);
        await MachineSnapshots.Revert(machine.Folder, snapshot.Id, lines.Add);
        Log(machine, lines);
        return new JsonObject
        {
            ["reverted"] = snapshot.Name,
            ["state"] = snapshot.Suspended ? "suspended" : "stopped",
        };
    }

    static async Task<JsonObject> RenameSnapshot(Machine machine, JsonObject arguments)
    {
        // Renaming has no running check, and a missing name is passed on as an empty string. The
        // reply is the refreshed snapshot list.
        MachineSnapshot snapshot = FindSnapshot(machine, arguments);
        await MachineSnapshots.Rename(machine.Folder, snapshot.Id, (string?)arguments["name"] ?? "");
        return Snapshots(machine);
    }

    static async Task<JsonObject> DeleteSnapshot(Machine machine, JsonObject arguments)
    {
        // The reply after deleting is the refreshed list, so the agent sees which snapshot is now
        // current.
        NotRunning(machine);
        MachineSnapshot snapshot = FindSnapshot(machine, arguments);
        List<string> lines = [];
        await MachineSnapshots.Delete(machine.Folder, snapshot.Id, lines.Add);
        Log(machine, lines);
        return Snapshots(machine);
    }

    // The VM's Tools: whether they're connected, as the VM's window tells it.
    static async Task<JsonObject> ToolsStatus(Machine machine, bool open)
    {
        try
        {
            // The window replies within 10 seconds. open decides whether it may be opened to ask.
            return await AskWindow(machine, new JsonObject { ["op"] = "status" }, open, TimeSpan.FromSeconds(10));
        }
        catch (Exception error) when (error is IOException or TimeoutException or AgentException)
        {
            // No connection: say why
            return new JsonObject { ["connected"] = false, ["why"] = error.Message };
        }
    }

    /// <summary>
    /// Tools and screen details are added only while the VM runs.
    /// </summary>
    static async Task<JsonObject> Status(Machine machine)
    {
        JsonObject status = new()
        {
            ["state"] = machine.State,
            ["name"] = machine.Settings.Name,
            ["agentControl"] = MachineOptions.AllowsAgents(machine.Folder),
        };
        if (machine.IsRunning)
        {
            // open is false, so a status check never opens the VM's window.
            JsonObject tools = await ToolsStatus(machine, false);
            status["tools"] = tools;
            if (TreeReason(machine, tools) is { } treeReason)
            {
                status["screenTree"] = false;
                status["screenTreeNote"] = treeReason;
            }
            else status["screenTree"] = true;
            lock (Screens)
            {
                // Screens holds four numbers per VM, and only the third and fourth are reported,
                // as width and height. The entry is absent until a size has been recorded.
                if (Screens.TryGetValue(machine.Settings.Id, out (int, int, int, int) size))
                    status["screen"] = new JsonObject { ["width"] = size.Item3, ["height"] = size.Item4 };
            }
        }
        return status;
    }

    static async Task<JsonObject> Exec(Machine machine, JsonObject arguments, bool administrator)
    {
        // Agent control is checked before the running state, so a VM that forbids agents is
        // refused either way.
        RequireControl(machine, "commands can't run in it");
        if (!machine.IsRunning) throw new AgentException("That VM isn't running: dratafen_start_vm starts it.");
        // The command's timeout defaults to 30 seconds and is kept between 1 second and one day.
        int timeout = Math.Clamp((int?)arguments["timeoutSeconds"] ?? 30, 1, 86400);
        JsonObject request = new()
        {
            ["command"] = (string?)arguments["command"] ?? throw new AgentException("Say what to run: command."),
            ["args"] = arguments["args"]?.DeepClone() ?? new JsonArray(),
            ["timeoutSeconds"] = timeout,
            ["administrator"] = administrator,
        };
        if ((string?)arguments["cwd"] is { } cwd) request["cwd"] = cwd;

        // The command runs on its own, with the window shown
        async Task<JsonObject> Run()
        {
            // The wait allows 30 seconds more than the command's own timeout, so the guest can
            // report a timed-out command before this wait gives up.
            JsonObject reply = await AskWindow(machine, request, open: true, TimeSpan.FromSeconds(timeout + 30));
            return new JsonObject
            {
                ["state"] = "completed",
                ["exitCode"] = reply["exitCode"]?.DeepClone(),
                ["stdout"] = (string?)reply["output"] ?? "",
                ["stderr"] = (string?)reply["errors"] ?? "",
                ["timedOut"] = (bool?)reply["timedOut"] ?? false,
                ["error"] = reply["error"]?.DeepClone(),
                ["user"] = reply["user"]?.DeepClone(),
                ["elevated"] = reply["elevated"]?.DeepClone(),
            };
        }

        // Hold up to waitSeconds for a command that finishes quickly, then hand back a job
        // for a command that's still running
        Task<JsonObject> running = Task.Run(Run);
        // waitSeconds defaults to 10 and is kept between 0 and 30. With 0, any command not yet
        // finished becomes a job.
        int wait = Math.Clamp((int?)arguments["waitSeconds"] ?? 10, 0, 30);
        // Whichever finishes first wins. If the delay wins, the command keeps running and its task
        // is stored under a new job id.
        if (await Task.WhenAny(running, Task.Delay(TimeSpan.FromSeconds(wait))) == running) return await running;

        Guid job = Guid.NewGuid();
        lock (Jobs) Jobs[job] = running;
        return new JsonObject { ["state"] = "running", ["jobId"] = job.ToString() };
    }

    static async Task<JsonObject> ExecResult(JsonObject arguments)
    {
        if (!Guid.TryParse((string?)arguments["jobId"], out Guid job)) throw new AgentException("That isn't a job's id.");
        Task<JsonObject>? running;
        lock (Jobs) Jobs.TryGetValue(job, out running);
        if (running is null) throw new AgentException("There's no such job here: jobs are kept by the MCP server that started them.");
        // Here waitSeconds defaults to 0, so a plain poll returns at once while the command still
        // runs.
        int wait = Math.Clamp((int?)arguments["waitSeconds"] ?? 0, 0, 30);
        if (await Task.WhenAny(running, Task.Delay(TimeSpan.FromSeconds(wait))) != running)
            return new JsonObject { ["state"] = "running", ["jobId"] = job.ToString() };
        // A job is removed only once its result is returned, so polling a running job can be
        // repeated, but a finished job can be collected only once.
        lock (Jobs) Jobs.Remove(job);
        return await running;
    }

    // One screenshot: the picture, with what size its coordinates are in.
    static async Task<JsonArray> Screenshot(Machine machine, int maxWidth)
    {
        (string image, int width, int height, int fullWidth, int fullHeight) = await TakeScreenshot(machine, maxWidth);
        // The text part gives the picture's size next to the full display's size. For example,
        // 1280×720 of a 2560×1440 display means coordinates in the picture are half the display's.
        return
        [
            new JsonObject
            {
                ["type"] = "image",
                ["data"] = image,
                ["mimeType"] = "image/jpeg",
            },
            new JsonObject
            {
                ["type"] = "text",
                ["text"] = $"{width}×{height}, of the VM's {fullWidth}×{fullHeight} display.",
            },
        ];
    }
}
