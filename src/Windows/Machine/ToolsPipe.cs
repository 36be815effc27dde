// ToolsPipe.cs: the named pipe a machine's display window listens on, so
// requests from outside the window reach the open window

using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using DrataFen.Source.Machines;

namespace DrataFen.Source.Windows.Machine;

/// <summary>
/// The named pipe one machine's display window answers on. Requests and
/// replies are one JSON line each way
/// </summary>
internal sealed class ToolsPipe : IDisposable
{
    private Guid machine;
    private DrataFen.Source.Machines.GuestTools tools;
    private Action<string> log;
    
    /// <summary>
    /// A request line stops at this long: an unclosed quote stops a
    /// request line from growing until the window runs out of memory
    /// </summary>
    private const int RequestLimit = 1048576;
    
    /// <summary>
    /// The most pipe instances open at once, so several callers are
    /// answered side by side
    /// </summary>
    private const int Instances = 16;
    
    private readonly CancellationTokenSource stopping;
    
    /// <summary>
    /// One machine's pipe, named by its id
    /// </summary>
    public ToolsPipe(Guid machine, DrataFen.Source.Machines.GuestTools tools, Action<string> log)
    {
        this.machine = machine;
        this.tools = tools;
        this.log = log;
        stopping = new CancellationTokenSource();
    }
    
    /// <summary>
    /// Starts answering on a background task, until Dispose
    /// </summary>
    public void Start()
    {
        Task.Run(new Func<Task>(Serve));
    }
    
    /// <summary>
    /// Opens a pipe instance, waits for a caller and answers that caller
    /// on a task of its own, then opens the next instance. If the very
    /// first instance can't open, the failure is logged and serving stops;
    /// later failures are retried after a short pause
    /// </summary>
    private async Task Serve()
    {
        var opened = false;
        while (!stopping.IsCancellationRequested)
        {
            // Only read after Listen returned, because every failure path either returns or
            // continues first.
            NamedPipeServerStream pipe = null!;
            var failed = 0;
            try { pipe = Listen(); }
            catch (IOException failure) when (!opened)
            {
                log($"The window's command pipe couldn't open: {failure.Message}");
                return;
            }
            catch (IOException) { failed = 1; }
            // A later open failure, such as all instances being busy, waits 100 ms and tries
            // again; cancellation during that pause ends serving.
            if (failed == 1)
                try { await Task.Delay(100, stopping.Token); continue; }
                catch (OperationCanceledException) { break; }
            // From here on, open failures are treated as passing, since the pipe has opened at
            // least once.
            opened = true;
            var started = true;
            try { await pipe.WaitForConnectionAsync(stopping.Token); }
            catch (OperationCanceledException) { started = false; }
            // Cancellation while waiting leaves an instance nobody connected to, so it's disposed
            // here before serving ends; a connected instance is owned by its Answer task instead.
            if (!started) { await pipe.DisposeAsync(); break; }
            // Not awaited, so the loop opens the next instance at once and one slow caller doesn't
            // hold up the others, up to the instance limit.
            _ = Task.Run(() => Answer(pipe));
        }
    }
    
    /// <summary>
    /// A pipe instance the current account owns and may use. The network
    /// is denied, so a request can't be pushed onto the window from
    /// outside the machine
    /// </summary>
    private NamedPipeServerStream Listen()
    {
        // The identity is disposed once the rules are built; the rules keep the account's SID, not
        // the identity object.
        using var account = WindowsIdentity.GetCurrent();
        var rules = new PipeSecurity();
        rules.AddAccessRule(new PipeAccessRule(account.User, PipeAccessRights.FullControl, AccessControlType.Allow));
        var network = new SecurityIdentifier(WellKnownSidType.NetworkSid, null);
        // A deny rule outranks the allow for a network logon, so a network caller is refused even
        // under the same account.
        rules.AddAccessRule(new PipeAccessRule(network, PipeAccessRights.FullControl, AccessControlType.Deny));
        return NamedPipeServerStreamAcl.Create(DrataFen.Source.Machines.GuestTools.PipeFor(machine), PipeDirection.InOut, Instances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, rules);
    }
    
    /// <summary>
    /// Reads request lines off one caller's pipe and writes each result
    /// back in arrival order
    /// </summary>
    private async Task Answer(NamedPipeServerStream pipe)
    {
        try
        {
            while (pipe.IsConnected)
            {
                string line;
                // A null line means the caller closed its end, and that ends this caller's loop.
                try { line = await GuestTools.ReadLine(pipe, RequestLimit, stopping.Token); }
                catch (InvalidDataException bad)
                {
                    // a line longer than any request carries: fail it like
                    // a malformed one and read on
                    await Write(pipe, new JsonObject {["ok"] = false, ["error"] = bad.Message}); continue;
                }
                catch (OperationCanceledException) { break; }
                catch (IOException) { break; }
                if (line is null) break;
                JsonObject reply;
                // Any failure, whether a bad JSON parse, a wrong value type or a thrown handler,
                // becomes an ok false reply, so one bad request never drops the connection.
                try { reply = await Answer(JsonNode.Parse(line)); }
                catch (Exception bad) { reply = new JsonObject {["ok"] = false, ["error"] = bad.Message}; }
                // Replies are written in the same order the requests arrived, because the next
                // line isn't read until this write completes.
                await Write(pipe, reply);
            }
        }
        finally
        {
            await pipe.DisposeAsync();
        }
    }
    
    /// <summary>
    /// Writes one answer line and flushes, until the caller's gone
    /// </summary>
    private async Task Write(NamedPipeServerStream pipe, JsonObject reply)
    {
        try
        {
            // The trailing newline ends the reply line, matching the one-line-each-way framing a
            // caller reads by.
            var bytes = Encoding.UTF8.GetBytes(reply.ToJsonString() + "\n");
            await pipe.WriteAsync(bytes, stopping.Token);
            await pipe.FlushAsync(stopping.Token);
        }
        catch (Exception gone) when (gone is IOException or OperationCanceledException or ObjectDisposedException) { }
    }

    /// <summary>
    /// One request's answer in this window: an op the VM's DrataFen Tools answer, one the window
    /// itself does, or a command to run when there is no op
    /// </summary>
    internal async Task<JsonObject> Answer(JsonNode request)
    {
        if (request is not JsonObject body)
            return new JsonObject {["ok"] = false, ["error"] = "A request is a JSON object"};
            var op = body["op"]?.GetValue<string>();
            try
            {
            switch (op)
            {
                case "status":
                    return new JsonObject {["ok"] = true, ["connected"] = tools.IsConnected, ["version"] = tools.Version, ["system"] = tools.SystemName,
                        ["features"] = new JsonArray(tools.Features.Order().Select(feature => (JsonNode)feature).ToArray())};
                case "screenshot": {
                    var captured = await tools.Screenshot(body["maxWidth"] is JsonValue wide && wide.TryGetValue<int>(out var most) ? most : 1280);
                        return new JsonObject {["ok"] = true, ["jpeg"] = Convert.ToBase64String(captured.Jpeg), ["width"] = captured.Width, ["height"] = captured.Height,
                            ["screenWidth"] = captured.ScreenWidth, ["screenHeight"] = captured.ScreenHeight};
                }
                case "tree":
                    return new JsonObject {["ok"] = true, ["tree"] = await tools.Tree(body["options"] as JsonObject ?? [])};
                case "input": {
                    if (Lines(body) is not { Count: > 0 } lines)
                        return new JsonObject {["ok"] = false, ["error"] = "An input request needs at least one line"};
                        await tools.Input(lines);
                        return new JsonObject {["ok"] = true};
                }
                case "send-files": {
                    if (Lines(body, "paths") is not { Count: > 0 } paths)
                        return new JsonObject {["ok"] = false, ["error"] = "A send-files request needs at least one path"};
                        // Dropped on the VM, as dragging them onto its window does: the files land
                        // on the signed-in user's desktop.
                        await tools.PutFiles(paths, true, (_, _) => { }, stopping.Token);
                        return new JsonObject {["ok"] = true};
                }
                case "feature list": {
                    if (body["id"]?.GetValue<string>() is not string id)
                        return new JsonObject {["ok"] = false, ["error"] = "A feature-list request names a features file id"};
                        var items = Machine.MachineLibrary.CachedFeatureList(id);
                        return items is null
                            ? new JsonObject {["ok"] = false, ["error"] = $"This machine's cached {id} features file couldn't be read, for a clone not yet downloaded"}
                            : new JsonObject {["ok"] = true, ["file"] = id, ["features"] = new JsonArray(items.Select(feature => (JsonNode)feature).ToArray())};
                }
                case "keys" or "mask" or "window" or "reinstall-tools" or "check-password" or "sign-in" or "type-password" or "type" or "mask-touched" or "reinstall tools":
                    return await InWindow(op, body);
                case null: {
                    // No op: a command to run in the VM, as DrataFen Tools run it.
                    if (body["command"]?.GetValue<string>() is not string command)
                        return new JsonObject {["ok"] = false, ["error"] = "A request names an op, or a command to run"};
                        var result = await tools.Run(command, Lines(body, "args") ?? [], body["timeoutSeconds"] is JsonValue limit && limit.TryGetValue<int>(out var seconds) ? seconds : 30,
                            body["administrator"] is JsonValue flag && flag.TryGetValue<bool>(out var yes) && yes, body["cwd"]?.GetValue<string>());
                        return new JsonObject {["exitCode"] = result.ExitCode, ["output"] = result.Output, ["errors"] = result.Errors, ["timedOut"] = result.TimedOut,
                            ["truncated"] = result.Truncated, ["user"] = result.User, ["elevated"] = result.Elevated, ["error"] = result.Error};
                }
                default: return new JsonObject {["ok"] = false, ["error"] = $"Unknown op \"{op}\""};
            }
            }
            // DrataFen Tools missing, too old or gone answer as an error the agent words: "aren't
            // connected" lets it wait for them.
            catch (Exception failed) when (failed is IOException or TimeoutException)
            {
                return new JsonObject {["ok"] = false, ["error"] = failed.Message};
            }
    }

    /// <summary>
    /// A request's list of strings; non-string entries become an empty string, keeping the list
    /// the same length as the request's array
    /// </summary>
    private static List<string>? Lines(JsonObject body, string name = "lines") =>
        (body[name] as JsonArray)?.Select(item => item is JsonValue text && text.TryGetValue<string>(out var line) ? line : "").ToList();

    /// <summary>
    /// The requests the window answers itself, through its display: apart from the rest so that
    /// answering the others never loads the window
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private async Task<JsonObject> InWindow(string op, JsonObject body)
    {
            switch (op)
            {
                case "type-password": {
                        // A missing or non-bool flag counts as true, as the agents' tool says:
                        // Return follows unless submit is false.
                        var submit = body["submit"] is not JsonValue flag || !flag.TryGetValue<bool>(out var yes) || yes;
                        // The given text isn't passed on; the window types its own password.
                        return await MachineWindow.TypePasswordIn(machine, submit);
                }
                case "type": {
                    if (body["text"]?.GetValue<string>() is not string text)
                        return new JsonObject {["ok"] = false, ["error"] = "A type request needs text"};
                        // A missing or non-bool flag counts as false, so only an explicit true
                        // submits.
                        var submit = body["submit"] is JsonValue flag && flag.TryGetValue<bool>(out var yes) && yes;
                        var password = body["password"] is JsonValue secret && secret.TryGetValue<bool>(out var masked) && masked;
                        // For a password the given text isn't passed on; the window types its own
                        // password.
                        return password ? await MachineWindow.TypePasswordIn(machine, submit) : await MachineWindow.TypeTextIn(machine, text, submit, body["return"]?.GetValue<string>());
                }
                case "keys": {
                    var keys = Lines(body);
                    if (keys is null || keys.Count is 0)
                        return new JsonObject {["ok"] = false, ["error"] = "A keys request needs at least one key"};
                        return await MachineWindow.KeysIn(machine, keys);
                }
                case "check-password": return await MachineWindow.CheckPasswordIn(machine);
                case "sign-in": return await MachineWindow.SignInIn(machine);
                // A missing or non-integer idleSeconds becomes 0.
                case "mask": return new JsonObject {["ok"] = true, ["state"] = MachineWindow.MaskIn(machine, body["on"] is JsonValue toggle && toggle.TryGetValue<bool>(out var on) && on, body["message"]?.GetValue<string>(), body["idleSeconds"] is JsonValue grace && grace.TryGetValue<int>(out var idle) ? idle : 0)};
                case "mask-touched": return new JsonObject {["ok"] = true, ["action"] = MachineWindow.MaskTouched(machine)};
                case "window": { var verb = body["action"]?.GetValue<string>();
                        var refused = string.IsNullOrEmpty(verb) ? $"Unknown window action \"{verb}\"" : MachineWindow.WindowAction(machine, verb);
                        return refused is null ? new JsonObject {["ok"] = true, ["action"] = verb} : new JsonObject {["ok"] = false, ["error"] = refused};
                }
                case "reinstall tools": return new JsonObject {["ok"] = true, ["action"] = MachineWindow.ReinstallToolsIn(machine)};
                // Answer sends only the ops above and this one here.
                case "reinstall-tools": default: { var refused = MachineWindow.ReinstallToolsIn(machine);
                        return refused is null ? new JsonObject {["ok"] = true} : new JsonObject {["ok"] = false, ["error"] = refused};
                }
            }
    }
    
    /// <summary>
    /// Stops answering
    /// </summary>
    public void Dispose()
    {
        // Cancels pending waits and reads; connected instances are closed by their own Answer
        // tasks.
        stopping.Cancel();
    }
}
