/*
 * Handles the agent's tools for moving files between this PC and a VM, and passes container tools
 * through to ContainerTools. CallFiles picks the operation from the tool name and reads its
 * arguments. SendFiles, CopyIn and CopyOut then check that the machine can be controlled and is
 * running before any copying starts. On Linux, and for every copy in or out, the work goes through
 * GuestCopy, which is given a Runner that sends each command to the VM's window through AskWindow.
 * Sending to a Windows VM's desktop is a single send-files request to that window instead.
 */
using System.IO;
using System.Text.Json.Nodes;
using DrataFen.Source.Containers;
using DrataFen.Source.Windows.Machine;

namespace DrataFen.Source.Agents;

internal static partial class AgentTools
{
    /// <summary>
    /// Returns null when the name isn't a container tool, and the content of the answer when it is.
    /// </summary>
    async static Task<JsonArray?> CallContainers(string name, JsonObject? arguments)
    {
        if (!ContainerToolNames.Contains(name))
            return null;

        ContainerTools.Answer answer;
        try
        {
            // A new ContainerTools is built for every call, and the call runs through Task.Run
            // rather than on the caller's thread.
            answer = await Task.Run(() => new ContainerTools(false, null, null, null, null).Call(name, arguments));
        }
        catch (ContainerToolFailure failure)
        {
            // Container failures reach the agent only as their message, wrapped in an
            // AgentException.
            throw new AgentException(failure.Message);
        }
        catch (Exception exception) when (exception is not AgentException)
        {
            throw new AgentException(exception.Message);
        }

        JsonArray content = Json(answer.Value);
        // An error answer is thrown as a ToolAnswer that carries its content, not returned as an
        // ordinary result.
        if (answer.IsError)
            throw new ToolAnswer(content);
        return content;
    }

    /// <summary>The tools that move files between this PC and a VM.</summary>
    static IEnumerable<JsonObject> FileDefinitions() =>
    [
        Tool("dratafen_send_files", "Copy files and folders from this PC into a running VM, as dropping them on its window does: onto the desktop of the user signed in to it (a Windows VM's, through DrataFen Tools; Ubuntu's Desktop folder, or its home). Into another folder of the VM: dratafen_copy_in. To a computer of DrataFen's Remote section, onto its Desktop, any size, as dratafen_copy_in copies: call dratafen_copy_out with vm and the jobId it gives to wait for the copy.",
            new JsonObject { ["vm"] = Vm,
                ["paths"] = new JsonObject { ["type"] = "array", ["minItems"] = 1, ["maxItems"] = 64, ["items"] = PathArgument("A file or folder.") } }, "vm", "paths"),
        Tool("dratafen_copy_out", "Copy a file or folder out of a running VM, or a computer of DrataFen's Remote section, to this PC, any size, as dratafen cp <VM>:<path> <to> does: into to when it's a folder that's there, else as to; what's in the folder for a path given as . or dir/. A folder is shared with the VM for the copy meanwhile (Windows: its DrataFen drive, which needs WinFsp there). A computer must let DrataFen run commands (dratafen_status's executionAvailable); it waits waitSeconds, then answers state done, with where the copy is, or running, with a jobId: call it again with vm and jobId alone to wait again.",
            new JsonObject { ["vm"] = Vm,
                ["path"] = Text("What to copy: a path in the VM, absolute or relative to the account's home."),
                ["to"] = PathArgument("Where on this PC, in a folder that's there."),
                ["admin"] = Flag("Read it as administrator (root). Not with a computer."),
                ["timeoutSeconds"] = Number("A computer: seconds before the copy is stopped (3600 by default, a day at most)."),
                ["waitSeconds"] = Number("A computer: seconds to wait for the copy before answering its jobId (30 by default and at most)."),
                ["jobId"] = Text("A computer's copy this tool, dratafen_copy_in or dratafen_send_files started: waits for it again, with vm, and nothing else.") }, "vm"),
        Tool("dratafen_copy_in", "Copy a file or folder from this PC into a running VM, or a computer of DrataFen's Remote section, any size, as dratafen cp <from> <VM>:<path> does: into path when it's a folder there, else as path; what's in the folder for a from ending in \\. What's copied is shared with the VM, read only, for the copy meanwhile (Windows: its DrataFen drive, which needs WinFsp there). A computer must let DrataFen run commands (dratafen_status's executionAvailable); it waits waitSeconds, then answers state done, with where the copy is, or running, with a jobId: call it again with vm and jobId alone to wait again.",
            new JsonObject { ["vm"] = Vm,
                ["from"] = PathArgument("The file or folder."),
                ["path"] = Text("Where in the VM: a path, absolute or relative to the account's home."),
                ["admin"] = Flag("Write it as administrator (root). Not with a computer."),
                ["timeoutSeconds"] = Number("A computer: seconds before the copy is stopped (3600 by default, a day at most)."),
                ["waitSeconds"] = Number("A computer: seconds to wait for the copy before answering its jobId (30 by default and at most)."),
                ["jobId"] = Text("A computer's copy this tool started: waits for it again, with vm, and nothing else.") }, "vm")
    ];

    /// <summary>Copies files and folders between this PC and a VM: sends them onto its desktop, as dropping
    /// them on its window does, or copies them into or out of it, as <c>dratafen cp</c> does.</summary>
    async static Task<JsonArray?> CallFiles(string name, JsonObject? arguments)
    {
        // A name that isn't one of the three file tools gives null.
        switch (name)
        {
            case "dratafen_send_files":
                var machine = Find(arguments);
                // If paths is missing, the array is empty: nothing fails validation, and the
                // result reports sent 0.
                var paths = arguments?["paths"] as JsonArray ?? [];
                return Json(await SendFiles(machine, paths));
            case "dratafen_copy_out":
            {
                var out_machine = Find(arguments);
                // admin counts only when it is exactly true, so a missing or false value copies as
                // the signed-in account.
                var from = (string?) arguments!["path"] ?? throw new AgentException("Say what to copy: path.");
                return Json(await CopyOut(out_machine, from,
                    (string?) arguments["to"] ?? throw new AgentException("Say where it goes: to."),
                    (bool?) arguments["admin"] == true));
            }
            case "dratafen_copy_in":
            {
                var in_machine = Find(arguments);
                var copy_from = (string?) arguments!["from"] ?? throw new AgentException("Say what to copy: from.");
                return Json(await CopyIn(in_machine, copy_from,
                    (string?) arguments["path"] ?? throw new AgentException("Say where it goes: path."),
                    (bool?) arguments["admin"] == true));
            }
            default:
                return null;
        }
    }

    async static Task<JsonObject> SendFiles(Machine machine, JsonArray paths)
    {
        // A null entry becomes "", which is not fully qualified and so is reported by the check
        // below.
        var items = paths.Select(path => (string?) path ?? "").ToList();
        foreach (var item in items)
        {
            // Every path is checked before anything is sent. For example, with C:\a.txt and b.txt,
            // the relative b.txt throws and a.txt is not sent either.
            if (!Path.IsPathFullyQualified(item) || (!File.Exists(item) && !Directory.Exists(item)))
                throw new AgentException(item + " isn't a file or folder on this PC.");
        }

        // The checks run in a fixed order: the paths, then control of the VM, then whether it is
        // running.
        RequireControl(machine, "files can't be sent to it");
        if (!machine.IsRunning)
            throw new AgentException("That VM isn't running: dratafen_start_vm starts it.");

        if (machine.IsLinux)
        {
            // as dropping files on it does, copies into the user's Desktop folder, if there is one, else into
            // their home
            var (_, desktop, _) = await Run(machine, "/bin/sh",
                ["-c", "if [ -d \"$HOME/Desktop\" ]; then echo \"$HOME/Desktop\"; else echo \"$HOME\"; fi"],
                false, 60);
            // The trim removes the newline that echo prints after the folder.
            var folder = desktop.Trim();
            foreach (var item in items)
                await GuestCopy.In(machine.Folder, true, Runner(machine), item, folder, false);
            return new JsonObject { ["sent"] = items.Count, ["to"] = folder };
        }

        // A Windows VM is given all the paths in one request, with up to an hour to answer. A
        // non-null error field becomes an AgentException.
        var error = (string?) (await AskWindow(machine, new JsonObject
            {
                ["op"] = "send-files",
                ["paths"] = new JsonArray([.. items.Select(item => (JsonNode?) item)])
            }, true, TimeSpan.FromHours(1)))["error"];
        if (error is not null)
            throw new AgentException(error);
        // A Windows VM's answer gives no folder, so the result describes the destination in words.
        return new JsonObject { ["sent"] = items.Count, ["to"] = "the desktop of the user signed in to the VM" };
    }

    async static Task<JsonObject> CopyIn(Machine machine, string from, string path, bool administrator)
    {
        RequireControl(machine, "files can't be copied in or out of it");
        if (!machine.IsRunning)
            throw new AgentException("That VM isn't running: dratafen_start_vm starts it.");

        // Both copy methods return the location that GuestCopy reports, next to the source path
        // they were given.
        var answer = await GuestCopy.In(machine.Folder, machine.IsLinux, Runner(machine), from, path, administrator);
        return new JsonObject { ["copied"] = from, ["to"] = answer };
    }

    async static Task<JsonObject> CopyOut(Machine machine, string path, string to, bool administrator)
    {
        RequireControl(machine, "files can't be copied in or out of it");
        if (!machine.IsRunning)
            throw new AgentException("That VM isn't running: dratafen_start_vm starts it.");

        var answer = await GuestCopy.Out(machine.Folder, machine.IsLinux, Runner(machine), path, to, administrator);
        return new JsonObject { ["copied"] = path, ["to"] = answer };
    }

    /// <summary>What <see cref="GuestCopy"/> runs on the VM.</summary>
    static GuestCopy.Runner Runner(Machine machine) =>
        (command, arguments, administrator, timeout) => Run(machine, command, arguments, administrator, timeout);

    /// <summary>
    /// Runs a command on the VM through its window and returns the exit status, the output and the
    /// error text.
    /// </summary>
    async static Task<(int? Status, string Output, string Errors)> Run(
        Machine machine, string command, string[] arguments, bool administrator, int timeoutSeconds)
    {
        var request = new JsonObject
        {
            ["command"] = command,
            ["args"] = new JsonArray([.. arguments.Select(argument => (JsonNode?) argument)]),
            ["timeoutSeconds"] = timeoutSeconds,
            ["administrator"] = administrator
        };
        // The window is given the command's timeout plus 30 seconds. With a timeout of 60, it
        // waits 90 seconds, so the VM's own timeout can run out and be reported first.
        var answer = await AskWindow(machine, request, true, TimeSpan.FromSeconds(timeoutSeconds + 30));
        // A missing exitCode gives a null status. The error text comes from errors, then error,
        // then "".
        return ((int?) answer["exitCode"], (string?) answer["output"] ?? "",
            (string?) answer["errors"] ?? (string?) answer["error"] ?? "");
    }

    /// <summary>
    /// Adds a note that the path must be absolute on this PC, which SendFiles also checks for every
    /// item.
    /// </summary>
    static JsonObject PathArgument(string description) => Text(description + " An absolute path on this PC.");
}
