/*
 * Describes the library, VM-management and input tools an agent can call as JSON schemas, routes
 * each call by tool name to its handler, and reads VMs still being made from disk.
 * LibraryDefinitions yields one schema per tool, and CallLibrary pulls each argument out of the
 * call's JSON object, filling in defaults where an argument is absent. Making walks every
 * location's subfolders, reading each one's new-machine settings and status into the rows the VM
 * list shows. MakingOf looks a name up in those rows. PhysicalMemoryGB and DiskMost give whole-GB
 * ceilings for the hardware a new VM can get.
 */
using System;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using DrataFen.Source.Machines;
using DrataFen.Source.Windows.Library.Machines;

namespace DrataFen.Source.Agents;

/// <summary>The tools a connected agent may call: reading and changing the VMs that work, and making new ones.</summary>
internal static partial class AgentTools
{
    /// <summary>
    /// Yields the schemas one at a time as the caller enumerates them, in the order written here;
    /// each is built fresh on each enumeration, so no schema object is shared between calls.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<JsonObject> LibraryDefinitions()
    {
        // This tool takes only a name and a description, with no schema object, because listing
        // systems needs no arguments.
        yield return Tool("dratafen_list_systems",
            "What dratafen_create_vm can install: each system's id, name, source (a Base OS file kept, or a download), the account DrataFen makes, the PC's GPU, and the hardware's defaults and ranges on this PC.");
        // No names follow this schema, unlike the tools that act on an existing VM, and
        // CallLibrary hands Create the whole arguments object rather than a resolved VM.
        yield return Tool("dratafen_create_vm",
            "Create a VM, as New Virtual Machine does: DrataFen gets its system (Windows 11 from Microsoft, Ubuntu from Ubuntu, downloaded once and kept as a Base OS file; or file, an ISO, ESD or WIM of Windows or an Ubuntu ISO on this PC), makes its disk, then starts it, and it installs itself: a while (minutes; a first download more). DrataFen makes the account, with userName (this PC's by default) and a password it makes (20 letters and digits), which the answer has and DrataFen keeps. Answers at once: dratafen_list_vms shows it making (state making, activity) until it's made and starts; dratafen_status then says when DrataFen Tools in it connect, for dratafen_exec. DrataFen makes it in its window, which it opens where it isn't open.",
            new JsonObject
            {
                ["system"] = new JsonObject()
                {
                    ["type"] = "string",
                    ["enum"] = new JsonArray("windows", "ubuntu", "ubuntu-server"),
                    ["description"] = "A system's id from dratafen_list_systems (windows by default).",
                },
                ["file"] = PathArgument("An ISO, ESD or WIM of Windows, or an Ubuntu ISO, in place of system."),
                ["edition"] = Text("Windows: the edition's EDITIONID in file (Professional by default) or its index."),
                ["name"] = Text("Its name. Default: “Windows VM”, “Ubuntu VM”, with a number where it's taken."),
                ["location"] = PathArgument("The folder it goes in, on an NTFS or ReFS disk of this PC (dratafen_get_library's locations). Default: DrataFen's own."),
                ["cpuCount"] = Number("Processors (dratafen_list_systems' range)."),
                ["memoryGB"] = Number("Memory in GB."),
                ["diskGB"] = Number("Its disk's size in GB: it takes only the space its system uses."),
                ["gpu"] = Flag("The PC's GPU in it. Windows draws with it (on by default); Ubuntu's apps compute with it, such as CUDA on an NVIDIA GPU, which DrataFen Tools set up as Ubuntu starts (off by default). Hyper-V can't suspend such a VM."),
                ["agentControl"] = Flag("Allow agent control of the new VM: its screen, keyboard, mouse, commands and files. Default true."),
                ["userName"] = Text("The account's user name. Default: this PC's, made to fit the system's rules."),
            });
        // When force is left out, CallLibrary passes false, so a running VM is refused unless the
        // agent sets it.
        yield return Tool("dratafen_delete_vm", "Move a VM to the Recycle Bin, as Move to Recycle Bin does: the user can restore it from there (Windows asks first, on this PC's screen, when it's too big for the Recycle Bin). A running VM is refused unless force: true, which turns it off first, losing what isn't saved in it. Only when the user asked.",
            new JsonObject { ["vm"] = Vm, ["force"] = Flag("Turn a running VM off first.") }, "vm");
        // The mode enum has no description of its own; when mode is absent, CallLibrary falls back
        // to "restart", the gentlest of the three.
        yield return Tool("dratafen_restart_vm",
            "Restart a running VM. mode restart (default): its system restarts itself, as its own Restart does (through DrataFen Tools). reset: turned off and started again at once, losing what isn't saved. applySettings: shut down (waiting up to 3 minutes) and started again, which applies settings changed meanwhile. Answers once it runs again.",
            new JsonObject
            {
                ["vm"] = Vm,
                ["mode"] = new JsonObject()
                {
                    ["type"] = "string",
                    ["enum"] = new JsonArray("restart", "reset", "applySettings"),
                },
            },
            "vm");
        // Cancel is given the raw arguments rather than Find's result, because a VM still being
        // made is found through MakingOf below by id, path or name.
        yield return Tool("dratafen_cancel", "Stop making a VM that's being made (dratafen_list_vms' state making): nothing of it is kept but its row, with Delete, in DrataFen's window. What was downloaded stays, for the next.",
            new JsonObject { ["vm"] = Vm }, "vm");
        // CallLibrary runs CollectDiagnostics through Task.Run, so zipping logs happens off the
        // calling thread.
        yield return Tool("dratafen_collect_diagnostics",
            "Zip what a bug report needs for DrataFen's developers (MelsaVel) into one file, and say how the user sends it: VMs' logs, their settings files, DrataFen's logs and crash logs, Windows' reports of DrataFen's crashes, and what DrataFen says of this PC and its VMs, all without passwords (VM names, folders and the user's name are in it). Use it when DrataFen or a VM went wrong in a way you can't fix, or the user wants to report it. Nothing is sent: tell the user howToSend, and where the file is (path). The last 5 are kept.",
            new JsonObject
            {
                ["vm"] = Text("The VM with the problem, as vm is elsewhere: its whole log goes in. Without it, the end of every VM's."),
                ["problem"] = Text("What went wrong, in the user's words, for the README."),
            });

        // Like the systems list, this takes no arguments; the handler is Library().
        yield return Tool("dratafen_get_library",
            "DrataFen's locations (the folders VMs are kept in: path, whether it's DrataFen's own, free space) and the Base OS files kept for new VMs (id, name, size).");
        // Both flags are optional and the handler receives the arguments object, so a call can
        // change one default and leave the other as it is.
        yield return Tool("dratafen_update_defaults",
            "Change DrataFen's defaults for new VMs, as its Settings' Virtual Machines section does: agentControl (whether a new VM allows agent control) and gpu (whether a new Windows VM gets the PC's GPU). dratafen_get_library's defaults says them. Only when the user asked.",
            new JsonObject
            {
                ["agentControl"] = Flag("New VMs allow agent control."),
                ["gpu"] = Flag("New Windows VMs get the PC's GPU."),
            });
        // Both vm and location are listed after the schema; shutDown is the only optional
        // argument.
        yield return Tool("dratafen_move_vm",
            "Move a shut-down VM into another folder, as Move To does: one of DrataFen's locations (dratafen_get_library) or another folder on an NTFS or ReFS disk of this PC, which becomes one. On the same disk it's at once; on another its files are copied, a while for a big disk (dratafen_list_vms shows it making, with how far, until it's there), and the original deleted once the copy is whole. It stays the same VM: its id, account, snapshots and settings. shutDown: true shuts a running or suspended VM down first (a suspended one resumes for that), waiting up to 3 minutes. Only when the user asked.",
            new JsonObject
            {
                ["vm"] = Vm,
                ["location"] = PathArgument("The folder it goes in."),
                ["shutDown"] = Flag("Shut a running or suspended VM down first."),
            },
            "vm", "location");
        // When path is missing, CallLibrary passes an empty string to AddLocation; the same holds
        // for removing a location and deleting a Base OS file.
        yield return Tool("dratafen_add_location", "Add a folder DrataFen keeps VMs in, as New Virtual Machine's Location does: the VMs in it are listed.",
            new JsonObject { ["path"] = PathArgument("The folder.") }, "path");
        yield return Tool("dratafen_remove_location",
            "Remove a location from DrataFen's list: its VMs stay in the folder, and leave DrataFen's list (adding it again lists them again). Refused while one of them runs, and for DrataFen's own.",
            new JsonObject { ["path"] = PathArgument("The location, from dratafen_get_library.") }, "path");
        yield return Tool("dratafen_delete_base_os",
            "Move a Base OS file kept for new VMs to the Recycle Bin (dratafen_get_library lists them). VMs made from one don't need it; new ones download it again. Refused while a VM is being made.",
            new JsonObject { ["id"] = Text("Its id from dratafen_get_library.") }, "id");

        // For example, a point at px = 480 in a 1920-wide screenshot gives x = 0.25. When x or y
        // is missing, CallLibrary passes -1, outside Fraction's 0 to 1 range.
        yield return Tool("dratafen_mouse_move", "Move the pointer in a VM, one event. x and y are fractions of its screen from the top left, 0 to 1: a point (px, py) of dratafen_screenshot's W×H image is x = px/W, y = py/H. A held button drags.",
            new JsonObject { ["vm"] = Vm, ["x"] = Fraction(), ["y"] = Fraction() }, "vm", "x", "y");
        // When button or action is omitted, CallLibrary uses a left click.
        yield return Tool("dratafen_mouse_button", "Click, hold (down) or release (up) a mouse button where the pointer is in a VM, one event. A held button stays held until up.",
            new JsonObject
            {
                ["vm"] = Vm,
                ["button"] = new JsonObject()
                {
                    ["type"] = "string",
                    ["enum"] = new JsonArray("left", "right", "middle"),
                },
                ["action"] = new JsonObject()
                {
                    ["type"] = "string",
                    ["enum"] = new JsonArray("click", "down", "up"),
                },
            },
            "vm", "button", "action");
        // CallLibrary reads dx and dy as integers, defaulting each to 0; dy = 2 scrolls about 6
        // lines down.
        yield return Tool("dratafen_scroll", "Scroll by wheel notches where the pointer is in a VM, about 3 lines of text each: positive dy scrolls down, positive dx right.",
            new JsonObject
            {
                ["vm"] = Vm,
                ["dx"] = Number("Notches right (left when negative)."),
                ["dy"] = Number("Notches down (up when negative)."),
            },
            "vm");
        // The keys array must hold 1 to 8 names, and a missing array reaches Key as an empty
        // JsonArray; action defaults to press.
        yield return Tool("dratafen_key", "Press, hold (down) or release (up) keys in a VM, one event: KeyboardEvent.code names such as [ControlLeft, KeyC], or dratafen_act's names such as [ctrl, c]. press holds them in order and releases them in reverse. Held keys stay held until up. Keys are physical: what they type follows the VM's keyboard layout (dratafen_act's type types text).",
            new JsonObject
            {
                ["vm"] = Vm,
                ["keys"] = new JsonObject() { ["type"] = "array", ["items"] = new JsonObject() { ["type"] = "string" }, ["minItems"] = 1, ["maxItems"] = 8 },
                ["action"] = new JsonObject()
                {
                    ["type"] = "string",
                    ["enum"] = new JsonArray("press", "down", "up"),
                },
            },
            "vm", "keys", "action");
    }

    /// <summary>
    /// Builds a new object on every call, since a System.Text.Json node can belong to only one
    /// parent and x and y each need their own.
    /// </summary>
    private static JsonObject Fraction() => new() { ["type"] = "number", ["minimum"] = 0, ["maximum"] = 1 };

    /// <summary>
    /// Switches on the tool name and wraps each handler's result with Json; any name not listed
    /// here yields null.
    /// </summary>
    private static async Task<JsonArray?> CallLibrary(string name, JsonObject arguments) => name switch
    {
        "dratafen_list_systems" => Json(Systems()),
        "dratafen_create_vm" => Json(await Create(arguments)),
        "dratafen_delete_vm" => Json(await Delete(Find(arguments), (bool?)arguments["force"] ?? false)),
        "dratafen_restart_vm" => Json(await Restart(Find(arguments), (string?)arguments["mode"] ?? "restart")),
        "dratafen_cancel" => Json(await Cancel(arguments)),
        "dratafen_get_library" => Json(Library()),
        "dratafen_collect_diagnostics" => Json(await Task.Run(() => CollectDiagnostics((string)arguments["vm"]!, (string)arguments["problem"]!))),
        "dratafen_move_vm" => Json(await MoveMachine(Find(arguments), arguments)),
        "dratafen_update_defaults" => Json(UpdateDefaults(arguments)),
        "dratafen_add_location" => Json(AddLocation((string?)arguments["path"] ?? "")),
        "dratafen_remove_location" => Json(RemoveLocation((string?)arguments["path"] ?? "")),
        "dratafen_delete_base_os" => Json(DeleteBaseOS((string?)arguments["id"] ?? "")),
        "dratafen_mouse_move" => Json(await MouseMove(Find(arguments), (double?)arguments["x"] ?? -1, (double?)arguments["y"] ?? -1)),
        "dratafen_mouse_button" => Json(await MouseButton(Find(arguments), (string?)arguments["button"] ?? "left", (string?)arguments["action"] ?? "click")),
        "dratafen_scroll" => Json(await Scroll(Find(arguments), (int?)arguments["dx"] ?? 0, (int?)arguments["dy"] ?? 0)),
        "dratafen_key" => Json(await Key(Find(arguments), arguments["keys"] as JsonArray ?? [], (string?)arguments["action"] ?? "press")),
        _ => null,
    };

    /// <summary>The VMs there are but aren't processes yet, as dratafen_list_vms lists them: being made, or whose making failed.</summary>
    internal static System.Collections.Generic.IReadOnlyList<JsonObject> Making()
    {
        // Collects one row per folder that ReadNew recognises, across all locations.
        var found = new System.Collections.Generic.List<JsonObject>();
        foreach (var location in MachineFolders.Locations())
        {
            // A location whose folder is gone is skipped, because Directory.GetDirectories would
            // throw DirectoryNotFoundException on it.
            if (!System.IO.Directory.Exists(location))
            {
                continue;
            }
            // Subfolders are sorted by name, ignoring case, so dratafen_list_vms lists machines being
            // made in a stable order from one call to the next.
            foreach (var path in System.Linq.Enumerable.Order(System.IO.Directory.GetDirectories(location), System.StringComparer.CurrentCultureIgnoreCase))
            {
                // A subfolder that ReadNew returns null for is not a VM being made and adds no
                // row.
                var settings = MachineFolders.ReadNew(path);
                if (settings is null)
                {
                    continue;
                }
                // With no status read yet, the row shows state making and activity "Preparing…";
                // only a status with Failed set turns it into failed.
                var status = MachineFolders.ReadStatus(path);
                // memoryGB is MemoryMB divided by 1024 with integer division, so 6144 MB shows 6
                // and 1536 MB shows 1.
                found.Add(new JsonObject
                {
                    ["id"] = settings.Id.ToString(),
                    ["name"] = settings.Name,
                    ["path"] = path,
                    ["state"] = status is { Failed: true } ? "failed" : "making",
                    ["activity"] = status?.Step ?? "Preparing…",
                    ["cpuCount"] = settings.Processors,
                    ["memoryGB"] = settings.MemoryMB / 1024,
                    ["gpu"] = settings.Gpu,
                });
            }
        }
        // An empty list means no location holds a VM being made or whose making failed.
        return found;
    }

    /// <summary>A VM that's being made--by its id, path or name--if there is one.</summary>
    private static JsonObject? MakingOf(string vm) =>
        System.Linq.Enumerable.FirstOrDefault(Making(), (made) =>
            (string)made["id"]! == vm
            || string.Equals((string)made["path"]!, vm, StringComparison.OrdinalIgnoreCase)
            || string.Equals((string)made["name"]!, vm, StringComparison.CurrentCultureIgnoreCase));

    /// <summary>The PC's memory in GB, at least 4.</summary>
    private static int PhysicalMemoryGB()
    {
        // TotalAvailableMemoryBytes is the memory the runtime's garbage collector sees as
        // available, which under a memory limit can be that limit rather than the installed RAM.
        var total = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        // Integer division floors, so 15.9 GB of memory reports 15. Anything under 4 GB is raised
        // to 4, which keeps the range handed to dratafen_list_systems from falling below that.
        return (int)Math.Max(4, total / (1L << 30));
    }

    /// <summary>The free space a new VM's disk fits in, leaving 20 GB for this PC, in GB.</summary>
    private static int DiskMost(string location)
    {
        try
        {
            // GetPathRoot turns a folder such as D:\VMs into D:\, the drive DriveInfo measures.
            var root = Path.GetPathRoot(location);
            // Free bytes become whole GB, less 20 kept for the PC, then clamped to 32 through
            // 65536. For example, 500 GB free gives 480, and 30 GB free gives 10, which is raised
            // to 32.
            return (int)Math.Clamp(new DriveInfo(root!).AvailableFreeSpace / (1L << 30) - 20, 32, 65536);
        }
        catch (Exception failure) when (failure is IOException or ArgumentException)
        {
            // When the root is empty or null, or the drive can't be read, DriveInfo throws and the
            // answer falls back to 32, the same floor as the clamp.
            return 32;
        }
    }
}
