/*
 * Answers an agent's MCP tools/call request by running the named tool against DrataFen's VMs and
 * wrapping the result as MCP content. Call first checks the license, then sends the call to
 * CallComputer when the vm argument names a computer. Otherwise it switches on the tool name, and
 * names it doesn't know go on to the library, file and container handlers. Most handlers resolve
 * their VM through Find, which reads the current list from Machines(). Their result passes through
 * Json to become a single text item. Failures of the listed exception types, and ToolAnswer, come
 * back as content marked isError rather than escaping.
 */
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using DrataFen.Source.Machines;
using DrataFen.Source.Models;
using DrataFen.Source.Service;
using DrataFen.Source.Windows.Library.Machines;
using DrataFen.Source.Windows.Machine;

namespace DrataFen.Source.Agents;

/// <summary>Drives what the agent's tools do: the same work DrataFen's own windows do.</summary>
internal static partial class AgentTools
{
    /// <summary><c>dratafen_exec</c>'s and <c>dratafen_exec_admin</c>'s arguments.</summary>
    private static JsonObject ExecProperties() => new JsonObject
    {
        ["vm"] = Vm,
        ["command"] = Text("The program: a name on the PATH or a full path."),
        ["args"] = new JsonObject
        {
            ["type"] = "array",
            ["items"] = new JsonObject { ["type"] = "string" },
            ["description"] = "Its arguments, one string each.",
        },
        ["cwd"] = Text("Its working folder in the VM."),
        ["timeoutSeconds"] = Number("Seconds before it's stopped (30 by default, a day at most)."),
        ["waitSeconds"] = Number("Seconds to wait for it before answering a jobId (10 by default, 30 at most)."),
    };

    /// <summary>Runs one tool the agent asked for: the body of an MCP <c>tools/call</c> answer.</summary>
    internal static async Task<JsonObject> Call(string name, JsonObject arguments)
    {
        // The license check sits inside the try, so a refusal reaches the agent as an ordinary
        // isError answer and not as a failed request.
        try
        {
            // A non-null refusal is thrown as an AgentException so it takes the same error path as
            // any other tool failure.
            string? refusal = LicenseRefusal();
            if (refusal is not null) throw new AgentException(refusal);
            // The vm argument is checked against computers before the name switch, so any tool
            // name, the ones listed below included, goes to CallComputer when ComputerNamed
            // returns a computer for it.
            string? vm = (string?)arguments["vm"];
            Models.Computer? computer = vm is null ? null : ComputerNamed(vm);
            if (computer is not null)
                return new JsonObject { ["content"] = await CallComputer(name, computer, arguments) };
            JsonArray content;
            switch (name)
            {
                // The list joins three sources in this order: folder machines described without
                // details, then the entries from Making(), then the rows from ComputerRows().
                case "dratafen_list_vms":
                    var vms = new List<JsonNode>();
                    vms.AddRange(Machines().Select(machine => Describe(machine)));
                    vms.AddRange(Making());
                    vms.AddRange(await ComputerRows());
                    content = Json(new JsonArray([.. vms]));
                    break;
                case "dratafen_get_vm":
                    // The entry from MakingOf wins only when no loaded machine's id string equals
                    // vm. Once a machine with that id exists, or there is no such entry, Find and
                    // Details answer instead.
                    var making = MakingOf((string?)arguments["vm"] ?? "");
                    if (making is not null && !Machines().Any(machine => machine.Settings.Id.ToString() == (string?)arguments["vm"]))
                        content = Json(making);
                    else
                        content = Json(await Details(Find(arguments)));
                    break;
                case "dratafen_start_vm":
                    // background defaults to false, so a plain start also opens the VM's window.
                    content = Json(await Start(Find(arguments), (bool?)arguments["background"] ?? false));
                    break;
                case "dratafen_stop_vm":
                    content = Json(await Stop(Find(arguments), (bool?)arguments["force"] ?? false));
                    break;
                case "dratafen_suspend_vm":
                    content = Json(await Suspend(Find(arguments)));
                    break;
                case "dratafen_pause_vm":
                    content = Json(await Pause(Find(arguments)));
                    break;
                case "dratafen_reinstall_tools":
                    content = Json(await ReinstallTools(Find(arguments)));
                    break;
                case "dratafen_window":
                    // With no action given, the window is shown.
                    content = Json(await Window(Find(arguments), (string?)arguments["action"] ?? "show"));
                    break;
                case "dratafen_mask":
                    // Leaving out on releases the mask, because it defaults to false. idleSeconds
                    // defaults to 180.
                    content = Json(await Mask(
                        Find(arguments),
                        on: (bool?)arguments["on"] ?? false,
                        message: (string?)arguments["message"],
                        idleSeconds: (int?)arguments["idleSeconds"] ?? 180));
                    break;
                case "dratafen_release_input":
                    // Releasing is a Mask call with on false. Mask asks for agent control only
                    // when masking, so input can be released even when control is off.
                    content = Json(await Mask(Find(arguments), on: false, message: null, idleSeconds: 180));
                    break;
                case "dratafen_cli_help":
                    // The help is plain text, so it is built as a text item directly rather than
                    // being serialized to JSON through Json.
                    content = [new JsonObject
                    {
                        ["type"] = "text",
                        ["text"] = CommandLine.Help((string?)arguments["topic"]),
                    }];
                    break;
                case "dratafen_check_password":
                    // Checking passes control false and works without agent control. Signing in
                    // and typing the password pass true, so PasswordOp needs control for them.
                    content = Json(await PasswordOp(Find(arguments),
                        new JsonObject { ["op"] = "check-password" }, control: false));
                    break;
                case "dratafen_sign_in":
                    content = Json(await PasswordOp(Find(arguments),
                        new JsonObject { ["op"] = "sign-in" }, control: true));
                    break;
                case "dratafen_type_password":
                    // submit defaults to true.
                    content = Json(await PasswordOp(Find(arguments), new JsonObject
                    {
                        ["op"] = "type-password",
                        ["submit"] = (bool?)arguments["submit"] ?? true,
                    }, control: true));
                    break;
                case "dratafen_show_vm":
                    content = Json(await Show(Find(arguments)));
                    break;
                case "dratafen_clone_vm":
                    content = Json(await Clone(Find(arguments), arguments));
                    break;
                case "dratafen_update_vm":
                    content = Json(Update(Find(arguments), arguments));
                    break;
                case "dratafen_snapshots":
                    content = Json(Snapshots(Find(arguments)));
                    break;
                case "dratafen_take_snapshot":
                    content = Json(await TakeSnapshot(Find(arguments), (string?)arguments["name"] ?? ""));
                    break;
                case "dratafen_revert_snapshot":
                    content = Json(await RevertSnapshot(Find(arguments), arguments));
                    break;
                case "dratafen_rename_snapshot":
                    content = Json(await RenameSnapshot(Find(arguments), arguments));
                    break;
                case "dratafen_delete_snapshot":
                    content = Json(await DeleteSnapshot(Find(arguments), arguments));
                    break;
                case "dratafen_status":
                    content = Json(await Status(Find(arguments)));
                    break;
                case "dratafen_exec":
                case "dratafen_exec_admin":
                    // Both exec tools share Exec, and administrator is true only for the admin
                    // tool's name.
                    content = Json(await Exec(Find(arguments), arguments, administrator: name == "dratafen_exec_admin"));
                    break;
                case "dratafen_exec_result":
                    content = Json(await ExecResult(arguments));
                    break;
                case "dratafen_screenshot":
                    // Screenshot, Tree and Act build their own content arrays, so Json doesn't
                    // wrap them. maxWidth defaults to 1280.
                    content = await Screenshot(Find(arguments), (int?)arguments["maxWidth"] ?? 1280);
                    break;
                case "dratafen_tree":
                    content = await Tree(Find(arguments), arguments);
                    break;
                case "dratafen_act":
                    content = await Act(Find(arguments), arguments);
                    break;
                default:
                    // A null from one handler passes the name on to the next, and the first
                    // non-null content wins. If all of them return null, the throw expression
                    // turns the unknown name into an AgentException, which the catch below
                    // reports.
                    content = await CallLibrary(name, arguments)
                           ?? await CallFiles(name, arguments)
                           ?? await CallContainers(name, arguments)
                           ?? await CallContainerSettings(name, arguments)
                           ?? throw new AgentException($"DrataFen has no tool named {name}.");
                    break;
            }
            return new JsonObject { ["content"] = content };
        }
        catch (ToolAnswer answer)
        {
            // A ToolAnswer already carries finished content, so it is passed through as-is, with
            // only isError added.
            return new JsonObject { ["content"] = answer.Content, ["isError"] = true };
        }
        catch (Exception caught) when (caught is AgentException or IOException or UnauthorizedAccessException
                                          or JsonException or InvalidDataException
                                          or TimeoutException or InvalidOperationException or FormatException
                                          or System.ComponentModel.Win32Exception
                                          or OperationCanceledException or MachineServiceException)
        {
            // Only the exception types in the filter become error answers. Any other exception
            // propagates out of Call to its caller.
            return new JsonObject
            {
                ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = caught.Message }),
                ["isError"] = true,
            };
        }
    }

    /// <summary>Why an agent is refused: the license off, or the owner's coding-agents
    /// switch. Null lets it run.</summary>
    private static string? LicenseRefusal()
    {
        // A blocking license key file is checked before the per-feature policy, so its message
        // takes precedence over the agents switch.
        LicenseKeyFile? blocked = LicenseFiles.BlockingKeyFile(LicenseFiles.Quiet);
        if (blocked is not null)
            return LicenseFiles.BlockedMessage(blocked);
        // Returns null only when neither the key file nor the Agents policy blocks.
        return
            LicensePolicy.IsOff(LicenseFeature.Agents)
                ? "The license owner turned off coding agents for DrataFen on this PC. Contact your admin to unlock it."
                : null;
    }

    private static JsonArray Json(JsonNode value)
    {
        // Every value becomes one text content item whose text is the value's JSON, written with
        // the Pretty options.
        return new JsonArray(new JsonObject
        {
            ["type"] = "text",
            ["text"] = value.ToJsonString(Pretty),
        });
    }

    // --- the machines ------------------------------------------------------------

    /// <summary>Every VM in the VMs folders, running or not.</summary>
    internal static IReadOnlyList<Machine> Machines()
    {
        IReadOnlyList<MachineService.Started> running;
        // If the service can't be listed, every folder machine is still returned, just with no
        // running entry.
        try { running = MachineService.List(); }
        catch (MachineServiceException) { running = []; }
        List<Machine> machines = [];
        // Missing roots are skipped. Folders are sorted case-insensitively in the current culture,
        // so the list order is stable between calls.
        foreach (var root in MachineFolders.Locations())
        {
            if (!Directory.Exists(root)) continue;
            foreach (var folder in Directory.GetDirectories(root).Order(StringComparer.CurrentCultureIgnoreCase))
            {
                // Only folders holding a Machine.json count as VMs.
                if (!File.Exists(Path.Combine(folder, "Machine.json"))) continue;
                // A folder whose settings fail to load with one of these errors is left out, so
                // one unreadable VM doesn't stop the rest from listing.
                try
                {
                    var settings = HyperVMachineSettings.Load(folder);
                    // The running entry is matched on the settings id. It is null when the service
                    // isn't running that VM.
                    machines.Add(new Machine(folder, settings, running.FirstOrDefault(vm => vm.Id == settings.Id)));
                }
                catch (Exception caught) when (caught is IOException or UnauthorizedAccessException
                                                  or JsonException or InvalidDataException)
                {
                }
            }
        }
        return machines;
    }

    /// <summary>The write tools' guard: refuses when the VM doesn't allow agent control;
    /// <paramref name="what" /> says what that stops.</summary>
    internal static void RequireControl(Machine machine, string what)
    {
        // Write tools call this before acting. It throws rather than returning, and the message
        // tells the agent how agent control gets turned on.
        if (!MachineOptions.AllowsAgents(machine.Folder))
            throw new AgentException(
                $"“{machine.Settings.Name}” doesn't allow agent control, so {what}: the user turns it on in its "
                + "Settings… (Allow agent control), or dratafen_update_vm with agentControl true does when the user asked.");
    }

    // --- finding one ------------------------------------------------------

    internal static Machine Find(JsonObject arguments) =>
        Find((string?)arguments["vm"] ?? throw new AgentException("Say which VM: vm."));

    /// <summary>A VM is chosen by id, path, or name, so the agent can say
    /// <c>Ubuntu</c> or paste the id another tool answered with.</summary>
    internal static Machine Find(string vm)
    {
        // The machines are read fresh from disk on each lookup.
        IReadOnlyList<Machine> machines = Machines();
        // The id is tried first, then the path, then the name. A GUID that matches no id still
        // falls through to path and name matching.
        if (Guid.TryParse(vm, out Guid id))
            if (machines.FirstOrDefault(machine => machine.Settings.Id == id) is { } byId)
                return byId;
        // The path comparison ignores case and a trailing separator, so a folder path with or
        // without its final slash finds the same VM.
        if (Path.IsPathFullyQualified(vm))
            if (machines.FirstOrDefault(machine => string.Equals(Path.TrimEndingDirectorySeparator(machine.Folder),
                    Path.TrimEndingDirectorySeparator(vm), StringComparison.OrdinalIgnoreCase)) is { } byPath)
                return byPath;
        // A name match ignores case. A VM's name can be shared, so there is no first-match
        // fallback here.
        List<Machine> named = machines.Where(machine =>
                string.Equals(machine.Settings.Name, vm, StringComparison.CurrentCultureIgnoreCase))
            .ToList();
        // No match and several matches both throw. With two VMs of the same name, the agent is
        // told to use the id, which the earlier GUID branch resolves.
        return named.Count switch
        {
            0 => throw new AgentException(
                $"No VM is “{vm}”: dratafen_list_vms lists them."),
            1 => named[0],
            _ => throw new AgentException(
                $"{named.Count} VMs are named “{vm}”: say which by its id."),
        };
    }

    // --- the tools ---------------------------------------------------------------

    /// <summary>A machine as the agent reads it; <paramref name="details" /> adds the
    /// longer things listing leaves out.</summary>
    private static JsonObject Describe(Machine machine, bool details = false)
    {
        // The current snapshot is only used by the detailed view.
        var (snapshots, current) = MachineSnapshots.List(machine.Folder);
        JsonObject row = new()
        {
            ["id"] = machine.Settings.Id.ToString(),
            ["name"] = machine.Settings.Name,
            ["path"] = machine.Folder,
            ["system"] = machine.IsLinux ? "ubuntu" : "windows",
            ["state"] = machine.State,
            ["cpuCount"] = machine.Settings.Processors,
            ["memoryGB"] = machine.Settings.MemoryMB / 1024,
            ["gpu"] = machine.Settings.Gpu,
            ["snapshots"] = snapshots.Count,
            ["agentControl"] = MachineOptions.AllowsAgents(machine.Folder),
            ["forwardedPorts"] = JsonSerializer.SerializeToNode(
                MachineOptions.Ports(machine.Folder)
                    .Select(port => new { port.PcPort, port.VmPort, port.Everyone }), Camel),
        };
        // These fields appear only when details is true, as from Details, and never in list rows.
        if (details)
        {
            row["snapshots"] = SnapshotList(snapshots, current, machine.Folder);
            row["sharedFolders"] =
                JsonSerializer.SerializeToNode(MachineOptions.SharedFolders(machine.Folder), Camel);
            row["secureBoot"] = machine.Settings.SecureBoot;
            row["tpm"] = machine.Settings.Tpm;
            row["nestedVirtualization"] = machine.Settings.NestedVirtualization;
            row["startAtLogin"] = MachineOptions.StartsAtSignIn(machine.Folder);
            row["account"] = AccountOf(machine);
        }

        return row;
    }

    private static async Task<JsonObject> Details(Machine machine)
    {
        var described = Describe(machine, details: true);
        // The tools status is asked for only while the VM is running.
        if (machine.IsRunning)
            described["tools"] = await ToolsStatus(machine, false);
        return described;
    }

    private static async Task<JsonObject> Start(Machine machine, bool background)
    {
        // A paused VM is resumed rather than started. A VM that is already running skips both
        // branches and only gets its window opened.
        if (machine.State == "paused")
            await Task.Run(() => MachineService.Resume(machine.Settings.Id));
        else if (!machine.IsRunning)
        {
            // Both preconditions are checked before anything starts, so a failed start leaves the
            // VM untouched.
            if (!VirtualMachinePlatform.IsOn)
                throw new AgentException(
                    "Windows' Virtual Machine Platform is off, which DrataFen runs VMs with: "
                    + "start a VM in DrataFen, which turns it on with Windows' approval, "
                    + "then restart Windows.");
            if (!MachineService.IsCurrent)
                throw new AgentException(
                    "DrataFen Service isn't installed, or is from another DrataFen: start a VM "
                    + "in DrataFen once, and approve Windows' prompt, so DrataFen installs it.");
            // Output lines from both steps collect in one list, which is logged once both have
            // run. BeforeStart always runs before Start.
            List<string> lines = [];
            await Task.Run(() =>
            {
                LinuxMachine.BeforeStart(machine.Folder, lines.Add);
                MachineService.Start(machine.Folder, lines.Add);
            });
            Log(machine, lines);
        }

        // This runs whether or not the VM was already running, so a foreground start of a running
        // VM simply opens its window.
        if (!background)
            await OpenWindow(machine);
        return new JsonObject
        {
            ["state"] = "running",
            ["note"] = machine.IsLinux
                ? "Ubuntu signs in after it starts: dratafen_status says when DrataFen Tools "
                  + "in it connect, for dratafen_exec. Its window shows its console."
                : "Windows signs in after it starts: dratafen_status says when DrataFen "
                  + "Tools in it connect.",
        };
    }

    private static async Task<JsonObject> Stop(Machine machine, bool force)
    {
        // A VM that isn't running answers with its current state instead of an error, so stopping
        // twice doesn't fail.
        if (!machine.IsRunning)
            return new JsonObject { ["state"] = machine.State };
        await Task.Run(() =>
        {
            // Stopping is called before either the forced or the graceful path.
            LinuxMachine.Stopping(machine.Folder);
            if (force) MachineService.TurnOff(machine.Settings.Id);
            else MachineService.ShutDown(machine.Settings.Id);
        });
        // A forced turn-off reports stopped. A graceful shutdown reports only stopping.
        return new JsonObject { ["state"] = force ? "stopped" : "stopping" };
    }

    private static async Task<JsonObject> Suspend(Machine machine)
    {
        if (!machine.IsRunning)
            throw new AgentException("That VM isn't running.");
        // The GPU refusal comes before any service call, pointing the agent to a shutdown instead.
        if (machine.Settings.Gpu)
            throw new AgentException(
                "Hyper-V can't save a VM with the PC's GPU: shut it down instead (dratafen_stop_vm).");
        List<string> lines = [];
        await Task.Run(() => MachineService.Suspend(machine.Settings.Id, machine.Folder, lines.Add));
        Log(machine, lines);
        return new JsonObject { ["state"] = "suspended" };
    }

    private static async Task<JsonObject> Pause(Machine machine)
    {
        // Pausing a VM that is already paused isn't an error, but pausing one that isn't running
        // is.
        if (machine.State == "paused")
            return new JsonObject { ["state"] = "paused" };
        if (!machine.IsRunning)
            throw new AgentException("That VM isn't running.");

        await Task.Run(() => MachineService.Pause(machine.Settings.Id));
        return new JsonObject { ["state"] = "paused", ["note"] = "dratafen_start_vm resumes it." };
    }

    /// <summary>Asks the VM's window to check, sign in with or type the VM's password;
    /// <paramref name="control" /> needs the VM to allow agent control.</summary>
    private static async Task<JsonObject> PasswordOp(Machine machine, JsonObject request, bool control)
    {
        // The refusals here are returned as result objects, not thrown, so the agent gets a result
        // code it can branch on.
        if (!machine.IsRunning)
            return new JsonObject
            {
                ["result"] = "notRunning",
                ["message"] = "That VM isn't running: dratafen_start_vm starts it.",
            };
        if (control && !MachineOptions.AllowsAgents(machine.Folder))
            return new JsonObject
            {
                ["result"] = "agentControlOff",
                ["message"] = $"“{machine.Settings.Name}” doesn't allow agent control, which this takes: "
                              + "the user turns it on in its Settings… (Allow agent control).",
            };
        // Password operations get 90 seconds, where Mask gets 30.
        JsonObject answer = await AskWindow(machine, request, true, TimeSpan.FromSeconds(90));
        string? error = (string?)answer["error"];
        // An error counts as a failure only when the answer has no result. An answer carrying both
        // keeps its result.
        if (error is not null && answer["result"] is null)
            return new JsonObject { ["result"] = "failed", ["message"] = error };
        // The account summary is added to every window answer that gets this far, so the agent
        // sees the password status after the operation.
        answer["account"] = AccountOf(machine);
        return answer;
    }

    /// <summary>The VM's kept account as the agent reads it: its user name and how its
    /// password last checked out, never the password.</summary>
    internal static JsonObject AccountOf(Machine machine)
    {
        // When MachineAccount has nothing stored, Account.json in the VM's folder is tried. Both
        // user and password must be strings, and a read or parse error just leaves the account
        // missing.
        var account = MachineAccount.Load(machine.Settings.Id);
        if (account is null)
        {
            try
            {
                if (JsonNode.Parse(File.ReadAllText(Path.Combine(machine.Folder, "Account.json"))) is JsonObject saved
                    && (string?)saved["user"] is { } user
                    && (string?)saved["password"] is { } password)
                    account = (user, password);
            }
            catch (Exception caught) when (caught is IOException or UnauthorizedAccessException or JsonException)
            {
            }
        }

        MachineOptions.PasswordChecked check = MachineOptions.PasswordCheck(machine.Folder);
        // A missing account reports notKept whatever the check says. Otherwise matches maps to
        // checked, differs to obsolete, uncheckable stays, and any other result reads unchecked.
        string status = account is null
            ? "notKept"
            : check.Result switch
            {
                "matches" => "checked",
                "differs" => "obsolete",
                "uncheckable" => "uncheckable",
                _ => "unchecked",
            };
        JsonObject row = new()
        {
            ["userName"] = account?.Item1,
            ["passwordStatus"] = status,
        };
        // The time of the check, its reason and a failed sign-in appear only when PasswordCheck
        // has them.
        if (check.At is { } at)
            row["checkedAt"] = at.ToString("O");
        if (check.Reason is { } reason)
            row["reason"] = reason;
        if (check.SignInFailed)
            row["signInFailed"] = true;
        return row;
    }

    /// <summary>Masks the VM's screen against the user's input, or releases it.</summary>
    private static async Task<JsonObject> Mask(Machine machine, bool on, string? message, int idleSeconds)
    {
        // A VM that isn't running has nothing to mask, so the answer is off and no error.
        if (!machine.IsRunning)
            return new JsonObject { ["state"] = "off" };
        // Agent control is required only to mask. Releasing is always allowed.
        if (on)
            RequireControl(machine, "it can't be masked for you");
        JsonObject answer = await AskWindow(machine, new JsonObject
        {
            ["op"] = "mask",
            ["on"] = on,
            ["message"] = message,
            ["idleSeconds"] = idleSeconds,
        }, on, TimeSpan.FromSeconds(30));
        string? error = (string?)answer["error"];
        // Unlike PasswordOp, any error from the window is thrown, even when a state came with it.
        if (error is not null)
            throw new AgentException(error);
        // The state node is cloned because a JsonNode can belong to only one parent, and answer
        // still holds the original.
        return new JsonObject { ["state"] = answer["state"]?.DeepClone() };
    }
}
