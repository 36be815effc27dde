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
                        ["instructions"] = AgentTools.Instructions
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
