using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DrataFen.Source.Containers;

namespace DrataFen.Source.Agents;

/// <summary>The agent model's side of Agents: an MCP server on its stdio. MCP is a standard way for an agent's model to call tools,
/// built on JSON-RPC 2.0 messages, one per line both ways.</summary>
static class AgentServer
{
    /// <summary>The protocol revision this server answers with when the client's initialize doesn't name one.</summary>
    const string ProtocolVersion = "2025-06-18";

    /// <summary>Serves its work (the process's MCP server) or a subcommand when its arguments ask for one (true); false when it doesn't, and DrataFen's window starts.</summary>
    public static bool HandleIfAsked(string[] arguments, out int code)
    {
        // This is the exit code used when the arguments ask for nothing. Callers read it only when
        // the method returns true.
        code = 1;
        if (arguments is { Length: >= 1 } and [var first, ..])
        {
            switch (first)
            {
                case "--mcp":
                    // Task.Run keeps the async loop off the calling thread's synchronization
                    // context, so blocking on the result can't deadlock against it.
                    code = Task.Run(Serve).GetAwaiter().GetResult();
                    return true;
                case "--cli":
                    // Only the arguments after the "--cli" flag go to the command line.
                    string[] rest = arguments[1..];
                    code = Task.Run(() => CommandLine.Run(rest)).GetAwaiter().GetResult();
                    return true;
            }
        }
        // This covers no arguments, a null array, or an unrecognized first argument. In each case
        // the window starts.
        return false;
    }

    /// <summary>Answers the requests that come in on stdin until its agent's tools go away, running calls at the same time. Replies never
    /// miss one another: a call whose answer takes a while doesn't hold up the others, and the answers go through one at a time.
    /// No notifications are sent.</summary>
    public static async Task<int> Serve()
    {
        using var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        var output = Console.OpenStandardOutput();
        var writing = new SemaphoreSlim(1, 1); // One reply writing at a time: two at once would interleave a line in the middle of another
        var calls = new List<Task>(); // Running calls, whose answers mustn't be left out when the tools go away
        while (await input.ReadLineAsync() is { } line)
        {
            if (line.Length == 0) continue;
            JsonObject? message;
            try { message = JsonNode.Parse(line) as JsonObject; }
            catch (JsonException) { await WriteAsync(Error(null, -32700, "That isn't JSON.")); continue; }
            // Valid JSON that isn't an object, such as an array or a number, is dropped without a
            // reply.
            if (message is null) continue;
            // A line without a string method is skipped and gets no answer. If method isn't a
            // string, GetValue throws, and nothing here catches that.
            if (message["method"]?.GetValue<string>() is not { } method) continue; // A notification coming back (nothing asked for one)
            // The id is cloned because a JsonNode can have only one parent. Adding the id from the
            // message to a reply would throw while the message still holds it.
            var id = message["id"]?.DeepClone();
            if (id is null) continue; // A notification coming in, e.g. that a request's been cancelled: nothing to answer

            // A request without params, or with params that aren't an object, is read as empty, so
            // the lookups below give null instead of throwing.
            var parameters = message["params"] as JsonObject ?? new JsonObject();
            switch (method)
            {
                case "initialize":
                    await WriteAsync(Result(id, new JsonObject
                    {
                        ["protocolVersion"] = parameters["protocolVersion"]?.GetValue<string>() ?? ProtocolVersion,
                        ["capabilities"] = new JsonObject { ["tools"] = new JsonObject { ["listChanged"] = false } },
                        ["serverInfo"] = new JsonObject { ["name"] = "dratafen", ["version"] = typeof(AgentServer).Assembly.GetName().Version?.ToString() ?? "1" },
                        ["instructions"] = "Manages DrataFen's virtual machines on this PC (Hyper-V's engine), as DrataFen's windows do: listing, starting, stopping, suspending, cloning, making and deleting them, their settings (processors, memory, the PC's GPU, forwarded ports, shared folders) and snapshots. dratafen_exec, dratafen_exec_admin, dratafen_tree, dratafen_screenshot and dratafen_act work inside a VM through DrataFen Tools, once Windows in it has signed in (dratafen_status says when: tools.connected); its window opens in DrataFen for them. Read a Windows VM's screen with dratafen_tree first (its windows, buttons, fields and any UAC prompt, with references like e12 that dratafen_act aims at), and take a screenshot only when it misses what you need. vm is a VM's id from dratafen_list_vms, its folder, or its name when only one has it. What's done in a VM can't always be undone: take a snapshot first. Delete snapshots, revert, and turn VMs off only when the user asked.\n\ndratafen_list_vms lists the computers of DrataFen's Remote section too (kind computer: Macs with DrataFen Remote, PCs with DrataFen for Windows), which DrataFen reaches over ssh; vm names one as it does a VM. dratafen_start_vm connects one (it keeps running, as it was) and dratafen_stop_vm disconnects it. dratafen_exec, dratafen_exec_admin, dratafen_send_files, dratafen_copy_in and dratafen_copy_out work there where it lets DrataFen run commands (dratafen_status says executionAvailable, or what the user turns on there); nothing else does. Only the user adds a computer, in DrataFen's Remote section. What's done there can't be undone: do risky work in a VM.\n\nDrataFen's Containers runs Linux containers on this PC, in DrataFen's own engine: a small Linux VM on Hyper-V's engine that starts with the first container (in about 2 seconds) and stops 2 minutes after the last. With it on, the container tools run images with nothing else installed, and without a VM's agent control: dratafen_run_container (ports on this PC's localhost; folders in the user folder, C:\\Users\\<name>, by their full paths), dratafen_container_exec, dratafen_get_container_logs, dratafen_stop_container, dratafen_remove_container, dratafen_pull_image and the rest. They run amd64 images (linux/amd64) only: there's no emulation for others. Use containers for Linux services, tools, builds and tests, and a VM for a desktop, a whole system (systemd, kernel modules, Docker in Docker) or Windows. Containers that work together, such as an app and its database, go on one network: give each the same network, which dratafen_run_container makes when it isn't there, and they reach each other by name and their own ports (db:5432, not a port published on this PC). From a container, host.docker.internal is this PC: the ports containers publish, and its services that listen on all its addresses (0.0.0.0). dratafen_list_containers says whether Containers is on, with what to do next when it isn't: the user turns it on in DrataFen's Settings › Containers, or dratafen_update_containers_settings does when the user asked for containers. dratafen_search_images and dratafen_get_image_tags find images on Docker Hub, and another registry's by a link or its full name. The user's own containers, and other agents', are in the same engine: stop and remove only the containers you made (mine true) or the user asked for; in others, run commands and read environmentValues only as the user asked, and remove images and volumes only when the user asked. The docker command, set up for DrataFen's engine, uses the same containers (docker compose, docker build)."
                    }));
                    break;
                case "ping":
                    await WriteAsync(Result(id, new JsonObject()));
                    break;
                case "tools/list":
                    await WriteAsync(Result(id, new JsonObject { ["tools"] = AgentTools.Definitions() }));
                    break;
                case "tools/call":
                    var name = parameters["name"]?.GetValue<string>() ?? "";
                    var arguments = parameters["arguments"] as JsonObject ?? new JsonObject();
                    // The call runs off the read loop, so a slow tool doesn't stop the next line
                    // being read. The id was cloned above, which lets this reply use it after the
                    // message is gone. The calls may answer in any order, and the client matches
                    // each answer by its id.
                    calls.Add(Task.Run(async () => await WriteAsync(Result(id, await AgentTools.Call(name, arguments)))));
                    // Only finished tasks are dropped, so the WhenAll below still waits for every
                    // call that is running.
                    calls.RemoveAll(call => call.IsCompleted); // The list shrinks as calls finish (it holds only the ones still running)
                    break;
                default:
                    // The JSON-RPC code for an unknown method.
                    await WriteAsync(Error(id, -32601, "DrataFen doesn't know " + method + "."));
                    break;
            }
        }
        // Stdin has closed: the calls still running finish and answer, and the container jobs end after them.
        try { await Task.WhenAll(calls); }
        finally { ContainerJobs.Shared.EndAll(); }
        return 0;

        // Every reply goes through here, so the semaphore keeps each line whole. The line is
        // encoded before the wait, so the lock covers only the write and the flush. The flush
        // sends each answer at once instead of leaving it in a buffer.
        async Task WriteAsync(JsonObject message)
        {
            var bytes = Encoding.UTF8.GetBytes(message.ToJsonString() + "\n");
            await writing.WaitAsync();
            try { await output.WriteAsync(bytes); await output.FlushAsync(); }
            finally { writing.Release(); }
        }

        // Result and Error build the JSON-RPC 2.0 envelope. The error's id may be null, as it is
        // for a parse failure.
        static JsonObject Result(JsonNode id, JsonObject result) => new() { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result };
        static JsonObject Error(JsonNode? id, int code, string message) => new() { ["jsonrpc"] = "2.0", ["id"] = id, ["error"] = new JsonObject { ["code"] = code, ["message"] = message } };
    }
}

/// <summary>A tool's answer that is an error: its content is what goes back to the agent's model.</summary>
sealed class ToolAnswer(JsonArray content) : Exception("The tool's answer is an error.")
{
    public JsonArray Content { get; } = content;
}

sealed class AgentException(string message) : Exception(message);
