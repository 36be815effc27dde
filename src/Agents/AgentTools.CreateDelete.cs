using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using DrataFen.Source.Machines;
using DrataFen.Source.Remote;
using DrataFen.Source.Service;
using DrataFen.Source.Windows.Library.Machines;
using DrataFen.Source.Windows.Machine;
using static DrataFen.Source.Machines.MachineService;

namespace DrataFen.Source.Agents;

internal static partial class AgentTools
{
    /// <summary>
    /// Reports the systems DrataFen installs and the hardware bounds Create enforces; the defaults and
    /// limits here must match Create's checks, or a listed value gets refused there.
    /// </summary>
    static JsonObject Systems()
    {
        // Read once so the memory default and max come from the same figure.
        int memoryGB = PhysicalMemoryGB();
        return new()
        {
            ["systems"] = new JsonArray(
                Offer("windows", "Windows 11 Pro", BaseImage.Windows().FirstOrDefault(), "Microsoft's newest Windows 11, about 5 GB", true),
                Offer("ubuntu", LinuxMedia.Name(UbuntuEdition.Desktop, "26.04 LTS"), BaseImage.Ubuntu(UbuntuEdition.Desktop), "Ubuntu's newest LTS, about 6 GB", GpuDriver.HasLinuxFiles),
                Offer("ubuntu-server", LinuxMedia.Name(UbuntuEdition.Server, "26.04 LTS"), BaseImage.Ubuntu(UbuntuEdition.Server), "Ubuntu Server's newest LTS, about 3 GB", GpuDriver.HasLinuxFiles)),
            ["hardware"] = new JsonObject
            {
                ["cpuCount"] = new JsonObject
                {
                    ["default"] = Math.Clamp(Environment.ProcessorCount / 2, 2, 16),
                    ["min"] = 1,
                    ["max"] = Environment.ProcessorCount,
                },
                ["memoryGB"] = new JsonObject
                {
                    ["default"] = Math.Clamp(memoryGB / 2, 4, 16),
                    ["min"] = 2,
                    ["max"] = Math.Max(2, memoryGB - 2),
                },
                ["diskGB"] = new JsonObject
                {
                    ["default"] = Math.Min(512, DiskMost(FilePaths.Machines)),
                    ["min"] = 32,
                    ["max"] = DiskMost(FilePaths.Machines),
                },
            },
        };
    }

    /// <summary>
    /// Twenty characters drawn with a cryptographic generator from an alphabet without look-alikes
    /// (no I, O, l, 0 or 1), each picked independently and uniformly.
    /// </summary>
    static string MakePassword() =>
        new([.. Enumerable.Range(0, 20).Select(_ => "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789"[RandomNumberGenerator.GetInt32("ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789".Length)])]);

    /// <summary>Asks to make a VM: returns at once, names where it is, says what to do while.</summary>
    static Task<JsonObject> Create(JsonObject arguments)
    {
        // Checked first, since nothing can be made without a matching service and no argument
        // should be judged before that.
        if (!MachineService.IsCurrent)
            throw new AgentException(
                "DrataFen Service isn't installed, or is from another DrataFen: start or make a VM in DrataFen once, and approve Windows' prompt, so DrataFen installs it.");
        return Create(arguments, SendToDrataFen);
    }

    /// <summary>Create's arguments made into the "new" message that <paramref name="send"/> hands DrataFen.</summary>
    internal static async Task<JsonObject> Create(JsonObject arguments, Func<string, Task> send)
    {
        // A given file decides the system: the system argument is then overridden, whatever it
        // said.
        string? path = (string?)arguments["file"];
        string system = (string?)arguments["system"] ?? "windows";
        UbuntuIso? ubuntuIso = null; //what it is, when it's an Ubuntu
        if (path is not null)
        {
            if (!Path.IsPathFullyQualified(path) || !File.Exists(path))
                throw new AgentException($"{path} isn't a file on this PC.");
            // Only an .iso is examined; any other file, or an ISO Identify doesn't recognise,
            // counts as Windows.
            if (path.EndsWith(".iso", StringComparison.OrdinalIgnoreCase))
                ubuntuIso = await Task.Run(() => LinuxMedia.Identify(path));
            system = ubuntuIso is null ? "windows" : ubuntuIso.Edition == UbuntuEdition.Server ? "ubuntu-server" : "ubuntu";
        }
        // Reached with the caller's own system only when no file was given.
        if (system is not ("windows" or "ubuntu" or "ubuntu-server"))
            throw new AgentException($"DrataFen doesn't install “{system}” here: dratafen_list_systems lists what it does.");
        bool linux = system != "windows";
        int processorsMost = Environment.ProcessorCount;
        // An explicit null or a missing location both take DrataFen's folder.
        string location = (string?)arguments["location"] ?? FilePaths.Machines; //null (an explicit null too) takes DrataFen's folder: a schema doesn't always fill a default in
        string? location_problem = MachineFolders.LocationProblem(location);
        if (location_problem is not null)
            throw new AgentException(location_problem);
        string name = ((string?)arguments["name"])?.Trim() ?? "";
        // Names in use: existing VMs and those still being made, compared ignoring case so "Win"
        // and "win" clash.
        HashSet<string> taken = new(
            Machines().Select(machine => machine.Settings.Name).Concat(Making().Select(made => (string?)made["name"] ?? "")),
            StringComparer.CurrentCultureIgnoreCase);
        // A blank name gets the suggested one, then "suggestion 2", "suggestion 3" and so on,
        // until neither a VM nor a folder at the location has it.
        if (name == "")
        {
            string suggestion = Locale.Localized(linux ? "NewMachineSuggestedLinuxName" : "NewMachineSuggestedName");
            name = suggestion;
            for (int tried = 2; taken.Contains(name) || Directory.Exists(Path.Combine(location, name)); tried++)
                name = $"{suggestion} {tried}";
        }
        // A given name isn't checked against taken names here; only length and control characters
        // are.
        if (name.Length > 128 || name.Any(char.IsControl)) //here, before anything is written
            throw new AgentException("That can't be a VM's name.");
        // A blank user name isn't replaced by the default, only a missing one; the user problem
        // check below judges the blank.
        string user = ((string?)arguments["userName"])?.Trim() ?? DefaultUser(linux);
        string? user_problem = linux ? LinuxMedia.UserProblem(user) : MachineAnswers.UserProblem(user);
        if (user_problem is not null)
            throw new AgentException(user_problem);
        int machineMemoryGB = PhysicalMemoryGB();
        // Default is half the processors, kept to 2..16: 12 logical processors give 6, 4 give 2.
        int cpuCount = (int?)arguments["cpuCount"] ?? Math.Clamp(processorsMost / 2, 2, 16);
        // Default is half the PC's memory, kept to 4..16 GB: 64 GB gives 16, 6 GB gives 4.
        int memoryGB = (int?)arguments["memoryGB"] ?? Math.Clamp(machineMemoryGB / 2, 4, 16);
        int diskMost = DiskMost(location);
        // Default is 512 GB, or less when the location has less room.
        int diskGB = (int?)arguments["diskGB"] ?? Math.Min(512, diskMost);
        if (cpuCount is < 1 || cpuCount > processorsMost)
            throw new AgentException($"cpuCount is 1 to {processorsMost} on this PC.");
        // The upper bound leaves the PC 2 GB but never drops below 2: 16 GB allows up to 14, 3 GB
        // allows only 2.
        if (memoryGB is < 2 || memoryGB > Math.Max(2, machineMemoryGB - 2))
            throw new AgentException($"memoryGB is 2 to {Math.Max(2, machineMemoryGB - 2)} on this PC.");
        if (diskGB is < 32 || diskGB > diskMost)
            throw new AgentException($"diskGB is 32 to {diskMost} there.");
        // GPU defaults on only for Windows and only if DrataFen's default says so; Linux needs it
        // asked for explicitly.
        bool gpu = (bool?)arguments["gpu"] ?? (!linux && AppDefaults.Gpu);
        // Refused only when asked for, so a Linux VM without GPU still works on any PC.
        if (linux && gpu && !GpuDriver.HasLinuxFiles)
            throw new AgentException("This PC's GPU driver has no Linux libraries, which Ubuntu's apps use the GPU with (NVIDIA's have them, for CUDA).");
        Guid id = Guid.NewGuid();
        // Made here, not in DrataFen, so it can be handed back to the caller with the reply.
        string password = MakePassword();
        JsonObject details = new()
        {
            ["id"] = id.ToString(),
            ["name"] = name,
            ["system"] = linux ? "ubuntu" : "windows", //which kind of OS is installed: ubuntu covers both editions below
            ["file"] = path,
            ["ubuntuEdition"] = system == "ubuntu-server" ? "server" : "desktop",
            ["ubuntuVersion"] = ubuntuIso?.Version,
            ["edition"] = (string?)arguments["edition"], //Windows only
            ["location"] = location,
            ["user"] = user,
            ["password"] = password,
            ["processors"] = cpuCount,
            ["memoryGB"] = memoryGB,
            ["diskGB"] = diskGB,
            ["gpu"] = gpu,
            ["agentControl"] = (bool?)arguments["agentControl"] ?? AppDefaults.AgentControl,
        };
        // Base64 keeps the JSON, names with spaces or quotes included, as one token after the "new
        // " verb.
        await send("new " + Convert.ToBase64String(Encoding.UTF8.GetBytes(details.ToJsonString())));
        return new JsonObject
        {
            ["id"] = id.ToString(),
            ["name"] = name,
            ["state"] = "making",
            ["userName"] = user,
            ["password"] = password,
            ["note"] =
                "DrataFen makes it in its window: dratafen_list_vms shows how far (state making, activity), then it's listed as a VM that runs and installs itself. " +
                "dratafen_status says when DrataFen Tools in it connect, for dratafen_exec. DrataFen keeps its password.",
        };
    }

    /// <summary>A login name taken from this PC's user name.</summary>
    static string DefaultUser(bool linux)
    {
        // Windows keeps the PC's user name as is when MachineAnswers accepts it, else falls back
        // to "user".
        string user = Environment.UserName;
        if (!linux)
            return MachineAnswers.UserProblem(user) is null ? user : "user";
        // For Linux, lowercases and keeps only a-z, 0-9, _ and -: "John.Smith" gives "johnsmith";
        // it must then start with a letter, so "2bob" or an all-symbol name gives "user".
        string name = new(user.ToLowerInvariant().Where(character => character is >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '-').ToArray());
        return name.Length > 0 && char.IsAsciiLetterLower(name[0]) && LinuxMedia.UserProblem(name) is null ? name : "user";
    }

    /// <summary>Stops making a VM: it isn't one yet, so this isn't deleting it.</summary>
    static async Task<JsonObject> Cancel(JsonObject arguments)
    {
        string vm = (string?)arguments["vm"] ?? throw new AgentException("Say which VM: vm.");
        JsonObject? made = MakingOf(vm);
        if (made is null || (string?)made["state"] != "making")
            throw new AgentException($"No VM “{vm}” is being made: dratafen_list_vms lists them.");
        // No readable status means the files aren't being copied by DrataFen's window, so a cancel
        // sent to it wouldn't stop anything.
        if (MachineFolders.ReadStatus((string?)made["path"] ?? "") is null) //someone else's process is copying the files
            throw new AgentException($"“{(string?)made["name"]}” is being cloned by another process (dratafen clone, dratafen run, or an agent's dratafen_clone_vm): stopping that stops it.");
        await SendToDrataFen("cancel " + (string?)made["id"]);
        return new JsonObject { ["cancelled"] = (string?)made["name"] };
    }

    /// <summary>
    /// Moves the VM's folder to this PC's Recycle Bin. `force` turns a running VM off first.
    /// </summary>
    static async Task<JsonObject> Delete(Machine machine, bool force)
    {
        if (machine.IsRunning)
        {
            if (!force)
                throw new AgentException($"“{machine.Settings.Name}” runs: shut it down first (dratafen_stop_vm), or pass force: true to turn it off.");
            // Turning off is forced, not a shutdown, so the 30 second wait is enough.
            await Task.Run(() => TurnOff(machine.Settings.Id));
            if (!await StoppedWithin(machine.Settings.Id, TimeSpan.FromSeconds(30)))
                throw new AgentException($"“{machine.Settings.Name}” didn't turn off.");
        }
        // IntPtr.Zero means no owner window; false means the user declined on screen, and the
        // account stays too.
        if (!await Task.Run(() => MachineFolders.Recycle(machine.Folder, IntPtr.Zero)))
            throw new AgentException($"“{machine.Settings.Name}” stayed: the user said no on this PC's screen.");
        // Deleted only after the folder is gone, so a refused recycle leaves the VM whole.
        MachineAccount.Delete(machine.Settings.Id); //its sign-in account was here, not in its files
        SignInStart.Update();
        return new JsonObject { ["deleted"] = machine.Settings.Name, ["recycleBin"] = true };
    }

    /// <summary>
    /// Turns a clone off if it runs, closes its window and deletes its folder outright.
    /// </summary>
    internal static async Task DeleteClone(string id)
    {
        Machine machine = Find(id);
        if (machine.IsRunning)
        {
            await Task.Run(() => TurnOff(machine.Settings.Id));
            if (!await StoppedWithin(machine.Settings.Id, TimeSpan.FromSeconds(60)))
                throw new AgentException(
                    $"“{machine.Settings.Name}” didn't turn off, so it stays: dratafen delete --force deletes it later.");
        }
        try
        {
            // Waits up to 1000 ms; a timeout just means no window answered.
            await SingleInstanceApplication.Send($"close {machine.Settings.Id}", 1000);
        }
        catch (TimeoutException) { } //a clone has no window
        //files still being written defeat the first go: tried again before giving up
        int tries = 0;
        // Up to 20 retries 500 ms apart, about 10 seconds; the 21st failure, or any other
        // exception, propagates and leaves the account in place.
        while (true) try { Directory.Delete(machine.Folder, true); break; }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException && tries < 20) { await Task.Delay(500); tries++; }
        MachineAccount.Delete(machine.Settings.Id); //its sign-in account was here, not in its files
        SignInStart.Update();
    }

    /// <summary>
    /// Restarts a running VM: its system from inside (restart), or the VM itself, turned off and
    /// started again (reset, applySettings).
    /// </summary>
    static async Task<JsonObject> Restart(Machine machine, string mode)
    {
        if (!machine.IsRunning)
            throw new AgentException("That VM isn't running: dratafen_start_vm starts it.");
        if (mode is not ("restart" or "reset" or "applySettings"))
            throw new AgentException("mode is restart, reset or applySettings.");
        if (mode == "restart")
        {
            JsonObject request = new()
            {
                ["command"] = machine.IsLinux ? "/usr/bin/systemctl" : "shutdown.exe",
                ["args"] = new JsonArray(machine.IsLinux
                    ? ["reboot"]
                    : new JsonNode?[] { "/r", "/t", "0" }),
                ["timeoutSeconds"] = 30,
                ["administrator"] = true,
            };
            try
            {
                // An IOException means the connection dropped, taken as the system already going
                // down.
                JsonObject result = await AskWindow(machine, request, true, TimeSpan.FromSeconds(60));
                if ((int?)result["exitCode"] is { } exited and not 0)
                    throw new AgentException($"Its system didn't restart (exit code {exited}): {(string?)result["errors"]}");
            }
            catch (IOException) { } //already dying
            return new JsonObject
            {
                ["state"] = "restarting",
                ["note"] = "Its system restarts: dratafen_status says when DrataFen Tools in it connect again.",
            };
        }
        List<string> lines = [];
        await Task.Run(() => ShutDown(machine, mode));
        Guid id = machine.Settings.Id;
        // Reset turns the VM off, so 30 seconds; applySettings shuts the system down, so 3
        // minutes, which the message names.
        if (!await StoppedWithin(id, TimeSpan.FromSeconds(mode == "reset" ? 30 : 180)))
            throw new AgentException($"“{machine.Settings.Name}” didn't shut down within 3 minutes: its system may be asking to save work (dratafen_screenshot).");
        // Settings are applied only once the VM is gone from the service's list.
        await Task.Run(() => Reapply(machine, mode, lines));
        Log(machine, lines);
        await OpenWindow(machine);
        return new JsonObject { ["state"] = "running", ["note"] = "Started again: dratafen_status says when DrataFen Tools in it connect." };
    }

    /// <summary>Stops a VM for dratafen_restart_vm: reset turns it off at once, applySettings shuts its system down.</summary>
    static void ShutDown(Machine machine, string mode)
    {
        // As dratafen_stop_vm does, Linux hears it's stopping before either kind of stop.
        LinuxMachine.Stopping(machine.Folder);
        if (mode == "reset") TurnOff(machine.Settings.Id);
        else MachineService.ShutDown(machine.Settings.Id);
    }

    /// <summary>Starts a VM that dratafen_restart_vm stopped (either mode) again, as dratafen_start_vm does, with the settings its folder has now.</summary>
    static void Reapply(Machine machine, string mode, List<string> lines)
    {
        LinuxMachine.BeforeStart(machine.Folder, lines.Add);
        MachineService.Start(machine.Folder, lines.Add);
    }

    /// <summary>The VM is stopped, or it didn't stop in time.</summary>
    static async Task<bool> StoppedWithin(Guid id, TimeSpan time)
    {
        DateTime deadline = DateTime.UtcNow + time;
        while (await Task.Run(() =>
        {
            // A service error counts as stopped, so the loop ends instead of waiting out the
            // deadline.
            try { return MachineService.List().Any(vm => vm.Id == id); }
            catch (MachineServiceException) { return false; }
        }))
        {
            // Checked after a list that still shows the VM, so a VM stopping right at the deadline
            // still counts.
            if (DateTime.UtcNow > deadline) return false;
            await Task.Delay(1000);
        }
        return true;
    }

    /// <summary>
    /// Makes a diagnostics ZIP: the PC, DrataFen Service, the library, every VM and, if given, the VM
    /// with the problem. Returns where it is and how to send it.
    /// </summary>
    internal static JsonObject CollectDiagnostics(string? vm, string? problem)
    {
        // Find runs before anything is gathered, so an unknown vm fails with no ZIP made.
        Machine? problem_machine = vm is null ? null : Find(vm);
        IReadOnlyList<Machine> machines = Machines();
        JsonObject report = new()
        {
            ["pc"] = Diagnostics.Computer(),
            ["dratafenService"] = new JsonObject
            {
                ["installed"] = MachineService.IsInstalled,
                ["current"] = MachineService.IsCurrent,
            },
            ["library"] = Library(),
            ["vms"] = new JsonArray(machines.Select(machine => (JsonNode?)Describe(machine, true)).ToArray()),
            ["problemVM"] = problem_machine?.Settings.Id.ToString(),
        };
        string path = Diagnostics.Make(report, problem,
            [.. machines.Select(machine => (machine.Settings.Name, machine.Settings.Id, machine.Folder))],
            problem_machine?.Folder);
        return new JsonObject { ["path"] = path, ["howToSend"] = Diagnostics.HowToSend };
    }
}
