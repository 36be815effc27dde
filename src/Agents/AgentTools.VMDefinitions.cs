/*
 * Builds the list of VM-control tool definitions that an agent is offered, as JSON nodes. Each
 * entry comes from a call to Tool with a tool name, a description for the agent, a JsonObject of
 * parameter schemas and then further name strings. Simple parameters use the Flag, Text and Number
 * helpers, while richer ones are written inline as JSON Schema fragments using type, enum, items,
 * minItems/maxItems, anyOf and required. The array keeps the order written here, and the entry
 * from TreeDefinition sits between dratafen_screenshot and dratafen_act.
 */
using System.Text.Json.Nodes;

namespace DrataFen.Source.Agents;

/// <summary>
/// The VM-control tools an agent calls, with their JSON Schemas.
/// </summary>
internal static partial class AgentTools
{
    /// <summary>
    /// The expression body with new() builds a fresh JsonArray on every call, and its collection
    /// initializer adds the entries in the order listed. Fresh nodes matter because a
    /// System.Text.Json node can belong to only one parent, so a caller can attach or change the
    /// result without touching later calls. The inline schemas set these rules: each forwardedPorts
    /// item needs pcPort and vmPort, and each sharedFolders item needs only path. An act coordinate
    /// must hold exactly two numbers, such as [640, 360], and target accepts either a string such
    /// as "e12" or that same two-number array.
    /// </summary>
    private static JsonArray VMDefinitions() => new()
    {
        Tool("dratafen_list_vms", "List the VMs on this PC: id, name, folder, system, state (running, stopped, suspended, paused; making, with its activity, or failed, while DrataFen makes one), processors, memory, the PC's GPU, snapshots, forwarded ports. Then the computers of DrataFen's Remote section (kind computer): id, name, address, system, state (connected, connecting or disconnected).",
            new JsonObject()),
        Tool("dratafen_get_vm", "One VM's details: its settings, snapshots, shared folders, and DrataFen Tools in it while it runs.",
            new JsonObject { ["vm"] = Vm }, "vm"),
        Tool("dratafen_start_vm", "Start a VM, or resume a suspended or paused one, and open its window in DrataFen (background: true leaves it closed; commands and the screen need it). Answers once it runs; Windows signs in after (dratafen_status). A computer: DrataFen connects to it, opening first if it isn't open.",
            new JsonObject { ["vm"] = Vm, ["background"] = Flag("Without its window.") }, "vm"),
        Tool("dratafen_stop_vm", "Shut a VM down, as its power button would, or turn it off at once (force: true; only when the user asked: what wasn't saved is lost). A computer: DrataFen disconnects from it, which keeps running.",
            new JsonObject { ["vm"] = Vm, ["force"] = Flag("Turn it off at once.") }, "vm"),
        Tool("dratafen_suspend_vm", "Suspend a running VM: its state saved, then off; dratafen_start_vm goes on from there. Not a VM with the PC's GPU, which Hyper-V can't save: shut it down.",
            new JsonObject { ["vm"] = Vm }, "vm"),
        Tool("dratafen_pause_vm", "Pause a running VM, as Pause does: its processors held where they are and its memory kept, until dratafen_start_vm resumes it. Its window and DrataFen Tools in it wait meanwhile.",
            new JsonObject { ["vm"] = Vm }, "vm"),
        Tool("dratafen_mask", "Put up an invisible mask over a running VM's window on this PC, or take it down, so the user's clicks and keys don't reach the VM while you work: the screen looks as before, with a band saying you use the VM, and message. Take it down as soon as you're done. A click or key of the user's asks them whether to stop you: stopped, your input is refused until they let you continue; or they use the VM beside you, and the mask stays down for 5 minutes. It goes by itself after idleSeconds without a call from you. dratafen_status's tools.mask says its state (off, on, stopped, sharing).",
            new JsonObject
            {
                ["vm"] = Vm,
                ["on"] = Flag("true puts it up, or changes its message; false takes it down."),
                ["message"] = Text("What you're doing, which the window shows (80 characters at most)."),
                ["idleSeconds"] = Number("It goes by itself after this long without a call from you: 30 to 900, 180 by default.")
            }, "vm", "on"),
        Tool("dratafen_release_input", "Give a running VM's keyboard and mouse back to the user: the agent mask goes (dratafen_mask).", new JsonObject { ["vm"] = Vm }, "vm"),
        Tool("dratafen_window", "A running VM's window in DrataFen: show (forward, opened where it isn't), minimize, close (the VM keeps running; dratafen_show_vm opens it again), fullScreen, or exitFullScreen.",
            new JsonObject
            {
                ["vm"] = Vm,
                ["action"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("show", "minimize", "close", "fullScreen", "exitFullScreen") }
            }, "vm", "action"),
        Tool("dratafen_cli_help", "Help for DrataFen's command line, dratafen.exe (in DrataFen's cli folder): its commands, or a guide (topic: setup, exec, cp, run, ui, sign-in, containers), to write scripts and CI jobs with, or walk the user through it.",
            new JsonObject { ["topic"] = Text("A guide: setup, exec, cp, run, ui, sign-in or containers. Without it, every command.") }),
        Tool("dratafen_check_password", "Check the password DrataFen keeps for a running VM's account, through DrataFen Tools in it, as they do as they connect and hourly: result matches, differs (it was changed in the VM: the user updates it in the VM's Settings), uncheckable, notKept or notConnected. The password never goes to the agent.",
            new JsonObject { ["vm"] = Vm }, "vm"),
        Tool("dratafen_sign_in", "Sign in at Windows' lock screen in a running VM with the password DrataFen keeps, which the agent never sees: DrataFen brings the VM's window forward, as it types through it. result: signedIn, notLocked (nothing typed), stillLocked (it may be out of date: DrataFen won't type it again until the user updates it), noPassword, passwordOutOfDate, notConnected, notRunning, agentControlOff, unsupported (Linux), busy or failed, with a message. Don't call it again after stillLocked: wrong passwords can lock the account.",
            new JsonObject { ["vm"] = Vm }, "vm"),
        Tool("dratafen_type_password", "Type the password DrataFen keeps for a running VM's account into Windows Security's credential prompt or User Account Control's in it (as a program asks to run as administrator), only while that prompt's password field has the keyboard focus, as UI Automation in the VM says right before; never into an app's or a web page's field. Then Return, unless submit is false. The password never goes to the agent. result: accepted, typed, stillAsking, notFocused, locked (use dratafen_sign_in), noPassword, passwordOutOfDate, notConnected, notRunning, agentControlOff, unsupported, busy or failed.",
            new JsonObject { ["vm"] = Vm, ["submit"] = Flag("Press Return after it (true by default).") }, "vm"),
        Tool("dratafen_reinstall_tools", "Reinstall DrataFen Tools in a running VM, as its window's Reinstall DrataFen Tools does: DrataFen's own go in again, whatever version it has, through DrataFen Tools that run there, which install them and connect again in a few seconds (dratafen_status). For DrataFen Tools that misbehave.",
            new JsonObject { ["vm"] = Vm }, "vm"),
        Tool("dratafen_show_vm", "Open a VM's window in DrataFen, as its row's Show does.", new JsonObject { ["vm"] = Vm }, "vm"),
        Tool("dratafen_clone_vm", "Clone a shut-down VM, as Clone does: a new VM from what's on its disk, with its settings, its account and a network card of its own, so both can run at once, in a folder beside it. Its disk is copied, which takes a while for a big one (on a Dev Drive it's at once). Snapshots stay with the original. shutDown: true shuts a running or suspended VM down first (a suspended one resumes for that), waiting up to 3 minutes (its system can ask to save work). Returns the clone.",
            new JsonObject { ["vm"] = Vm, ["name"] = Text("The clone's name. Default: “<name> Clone”."), ["shutDown"] = Flag("Shut a running or suspended VM down first.") }, "vm"),
        Tool("dratafen_update_vm", "Change a VM's settings: name, cpuCount, memoryGB, gpu and nestedVirtualization apply at its next start (and discard a suspended VM's saved state); forwardedPorts and sharedFolders replace the lists and apply at once; startAtLogin from the user's next sign-in; agentControl at once. Only what the user asked for.",
            new JsonObject
            {
                ["vm"] = Vm,
                ["name"] = Text("Its name."),
                ["cpuCount"] = Number("Processors."),
                ["memoryGB"] = Number("Memory in GB."),
                ["gpu"] = Flag("The PC's GPU in it: Windows draws with it; Ubuntu's apps compute with it, such as CUDA on an NVIDIA GPU, which DrataFen Tools set up as Ubuntu starts."),
                ["nestedVirtualization"] = Flag("The processors' virtualization passed to it, so WSL, Docker, Hyper-V and other VMs run in it."),
                ["startAtLogin"] = Flag("DrataFen starts it in the background, without its window, as the user signs in to Windows."),
                ["agentControl"] = Flag("Allow agent control of the VM: its screen, keyboard, mouse, commands and files."),
                ["forwardedPorts"] = new JsonObject
                {
                    ["type"] = "array",
                    ["description"] = "Ports of this PC that lead to the VM's (TCP).",
                    ["items"] = new JsonObject
                    {
                        ["type"] = "object",
                        ["properties"] = new JsonObject
                        {
                            ["pcPort"] = Number("The PC's port."),
                            ["vmPort"] = Number("The VM's port."),
                            ["everyone"] = Flag("Others on the network may connect, not only this PC.")
                        },
                        ["required"] = new JsonArray("pcPort", "vmPort")
                    }
                },
                ["sharedFolders"] = new JsonObject
                {
                    ["type"] = "array",
                    ["description"] = "Folders of this PC the VM sees in its DrataFen drive.",
                    ["items"] = new JsonObject
                    {
                        ["type"] = "object",
                        ["properties"] = new JsonObject
                        {
                            ["path"] = Text("The folder's absolute path on this PC."),
                            ["name"] = Text("Its name in the VM (the folder's own by default)."),
                            ["readOnly"] = Flag("The VM can't change it.")
                        },
                        ["required"] = new JsonArray("path")
                    }
                }
            }, "vm"),
        Tool("dratafen_snapshots", "A VM's snapshots, oldest first, and the one it's at.", new JsonObject { ["vm"] = Vm }, "vm"),
        Tool("dratafen_take_snapshot", "Take a snapshot of a VM. One that runs is suspended for a few seconds, its state kept with the snapshot, then goes on (not with the PC's GPU, which Hyper-V can't save: shut it down first).",
            new JsonObject { ["vm"] = Vm, ["name"] = Text("Its name.") }, "vm"),
        Tool("dratafen_revert_snapshot", "Take a VM that's shut down or suspended back to a snapshot. What it did since is lost, unless takeSnapshotFirst keeps it. Only when the user asked.",
            new JsonObject { ["vm"] = Vm, ["snapshot"] = Text("The snapshot's id or name."), ["takeSnapshotFirst"] = Flag("Keep where it is now as a snapshot first.") }, "vm", "snapshot"),
        Tool("dratafen_rename_snapshot", "Rename a snapshot.",
            new JsonObject { ["vm"] = Vm, ["snapshot"] = Text("The snapshot's id or name."), ["name"] = Text("Its new name.") }, "vm", "snapshot", "name"),
        Tool("dratafen_delete_snapshot", "Delete a snapshot of a VM that's shut down or suspended. Only when the user asked.",
            new JsonObject { ["vm"] = Vm, ["snapshot"] = Text("The snapshot's id or name.") }, "vm", "snapshot"),
        Tool("dratafen_status", "Whether a VM runs, whether it allows agent control (agentControl: the screen, input, commands and files need it), and DrataFen Tools in it: connected (commands, the screen and input work), their version, its computer name and Windows. A computer: whether DrataFen is connected to it, and whether it lets DrataFen run commands and copy files (executionAvailable) and administrator commands (adminExecutionAvailable), with notes saying what to do when not.", new JsonObject { ["vm"] = Vm }, "vm"),
        Tool("dratafen_exec", "Run a command in a VM as its signed-in user, through DrataFen Tools, or on a computer of DrataFen's Remote section as the account DrataFen signs in with, with no shell: pass cmd.exe /c or powershell.exe for scripts (on a Mac, /bin/sh -c). Answers its output and exit code once done (waitSeconds, 10 by default), else a jobId for dratafen_exec_result.", ExecProperties(), "vm", "command"),
        Tool("dratafen_exec_admin", "Run a command in a VM as administrator (elevated), through DrataFen Tools, which run elevated for an administrator account. On a PC of DrataFen's Remote section: elevated, with the password DrataFen keeps for its account, which the agent never sees, where it lets DrataFen run administrator commands (dratafen_status's adminExecutionAvailable). As dratafen_exec otherwise.", ExecProperties(), "vm", "command"),
        Tool("dratafen_exec_result", "A job's result from dratafen_exec or dratafen_exec_admin, waiting waitSeconds (0 by default) for it to finish.",
            new JsonObject { ["jobId"] = Text("The job's id."), ["waitSeconds"] = Number("Seconds to wait, 30 at most.") }, "jobId"),
        Tool("dratafen_screenshot", "A VM's screen, as DrataFen Tools in it see Windows' main display: a JPEG at most maxWidth wide (1280 by default). dratafen_act's points are in its pixels.",
            new JsonObject { ["vm"] = Vm, ["maxWidth"] = Number("Its width at most, in pixels.") }, "vm"),
        TreeDefinition(),
        Tool("dratafen_act", "Do actions in a VM, in order, through DrataFen Tools: left_click, right_click, middle_click, double_click, mouse_move (coordinate or target), left_mouse_down, left_mouse_up, scroll (scroll_direction up/down/left/right, scroll_amount notches), type (text), key (text: \"ctrl+s\", \"Return\", several with spaces), wait (duration in seconds), screenshot (answers one after). Coordinates are the pixels of dratafen_screenshot's image; target aims at an element of dratafen_tree's (\"e12\") instead. It answers with the focused window's elements after (observe tree), where the VM reads its screen as a tree. While User Account Control asks, keys go through the VM's window, as its keyboard would, and clicks don't reach it.",
            new JsonObject
            {
                ["vm"] = Vm,
                ["observe"] = new JsonObject
                {
                    ["type"] = "string",
                    ["enum"] = new JsonArray("tree", "screenshot", "none"),
                    ["description"] = "What it answers with after the actions: tree (the focused window's elements; the default where dratafen_status says screenTree), screenshot, or none (the default elsewhere)."
                },
                ["actions"] = new JsonObject
                {
                    ["type"] = "array",
                    ["items"] = new JsonObject
                    {
                        ["type"] = "object",
                        ["properties"] = new JsonObject
                        {
                            ["action"] = new JsonObject
                            {
                                ["type"] = "string",
                                ["enum"] = new JsonArray("left_click", "right_click", "middle_click", "double_click", "mouse_move", "left_mouse_down", "left_mouse_up", "scroll", "type", "key", "wait", "screenshot")
                            },
                            ["coordinate"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "number" }, ["minItems"] = 2, ["maxItems"] = 2 },
                            ["target"] = new JsonObject
                            {
                                ["description"] = "What to aim at instead of coordinate: a reference from dratafen_tree, such as \"e12\", or [x, y].",
                                ["anyOf"] = new JsonArray(
                                    new JsonObject { ["type"] = "string" },
                                    new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "number" }, ["minItems"] = 2, ["maxItems"] = 2 })
                            },
                            ["text"] = Text("type: the text; key: keys such as ctrl+s or Return, several with spaces."),
                            ["scroll_direction"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("up", "down", "left", "right") },
                            ["scroll_amount"] = Number("Wheel notches, 3 by default."),
                            ["duration"] = new JsonObject { ["type"] = "number", ["description"] = "wait: seconds." }
                        },
                        ["required"] = new JsonArray("action")
                    }
                }
            }, "vm", "actions")
    };
}
