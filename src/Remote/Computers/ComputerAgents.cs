using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using DrataFen.Source.Models;
using DrataFen.Source.Service;

namespace DrataFen.Source.Remote.Computers;

/// <summary>
/// The pipe agents reach the user's computers through (AgentTools sends its ops here): one JSON line
/// asked, one answered, an "error" field when it can't be done. Connecting from here makes a link of
/// the agents' own beside any window's; commands and copies run on it as jobs, which exec-result and
/// copy wait on by their id. A PC's DrataFen runs commands on its tools channel; a Mac's own SSH runs
/// them. Copies go over the bulk channel either way.
/// </summary>
internal static class ComputerAgents
{
    /// <summary>This user's pipe; AgentTools checks that its owner is this user too.</summary>
    public static string PipeName => "DrataFen.Computers." + Environment.UserName;

    private static readonly object Sync = new();
    private static readonly Dictionary<Guid, Agent> Agents = [];
    private static readonly Dictionary<Guid, Job> Jobs = [];
    private static CancellationTokenSource? stopping;

    /// <summary>A computer connected for agents: its link and what it said of itself.</summary>
    private sealed record Agent(ComputerLink Link, ComputerHello Hello);

    /// <summary>A command or a copy under way, and its answer once it has one.</summary>
    private sealed class Job
    {
        public Task<JsonObject> Done = Task.FromResult(new JsonObject());
        public CancellationTokenSource Cancel = new();
        public long Moved;
    }

    /// <summary>Starts answering on the pipe, for the computers of this store.</summary>
    public static void Serve(ComputerStore store)
    {
        var stop = new CancellationTokenSource();
        lock (Sync)
        {
            if (stopping is not null) return;
            stopping = stop;
        }
        new Thread(() => Listen(store, stop.Token)) { IsBackground = true, Name = "DrataFen computers' pipe" }.Start();
    }

    /// <summary>Stops answering and ends the agents' links and jobs.</summary>
    public static void Stop()
    {
        List<Agent> agents;
        lock (Sync)
        {
            stopping?.Cancel();
            stopping = null;
            agents = [.. Agents.Values];
            Agents.Clear();
            foreach (var job in Jobs.Values) job.Cancel.Cancel();
        }
        foreach (var agent in agents) agent.Link.Close();
    }

    private static void Listen(ComputerStore store, CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            var pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            try { pipe.WaitForConnectionAsync(stop).Wait(stop); }
            catch (OperationCanceledException) { pipe.Dispose(); return; }
            catch (AggregateException) { pipe.Dispose(); continue; }
            new Thread(() => Talk(store, pipe)) { IsBackground = true, Name = "DrataFen computers' agent" }.Start();
        }
    }

    private static void Talk(ComputerStore store, NamedPipeServerStream pipe)
    {
        using (pipe)
        {
            try
            {
                var line = new StreamReader(pipe, Encoding.UTF8).ReadLine();
                if (line is null || JsonNode.Parse(line) is not JsonObject request) return;
                var answer = Answer(store, request);
                pipe.Write(Encoding.UTF8.GetBytes(answer.ToJsonString() + "\n"));
                pipe.Flush();
            }
            catch (Exception e) when (e is IOException or System.Text.Json.JsonException or ObjectDisposedException) { }
        }
    }

    /// <summary>The answer to one op.</summary>
    internal static JsonObject Answer(ComputerStore store, JsonObject request)
    {
        var op = (string?)request["op"];
        if (op == "list")
            return new JsonObject { ["computers"] = new JsonArray([.. store.Computers.Select(c => (JsonNode)State(store, c))]) };
        if (op == "exec-result") return Wait((string?)request["jobId"], (int?)request["wait"] ?? 0, false);
        if (op == "copy" && (string?)request["jobId"] is { } job) return Wait(job, (int?)request["wait"] ?? 0, (bool?)request["cancel"] == true);

        if (!Guid.TryParse((string?)request["computer"], out var id) || store.Find(id) is not { } computer)
            return new JsonObject { ["error"] = "DrataFen has no such computer in its Remote section: dratafen_list_vms lists them." };
        return op switch
        {
            "status" => Status(store, computer),
            "connect" => Connect(store, computer),
            "disconnect" => Disconnect(computer),
            "exec" => Exec(computer, request),
            "copy" => Copy(computer, request),
            _ => new JsonObject { ["error"] = $"DrataFen doesn't know “{op}”: update DrataFen." },
        };
    }

    /// <summary>How a computer stands for agents: connected here, or as its window's link has it.</summary>
    private static JsonObject State(ComputerStore store, Computer computer)
    {
        lock (Sync)
            if (Agents.ContainsKey(computer.Id))
                return new JsonObject { ["id"] = computer.Id.ToString(), ["state"] = "connected" };
        var state = store.StateOf(computer.Id);
        var row = new JsonObject
        {
            ["id"] = computer.Id.ToString(),
            ["state"] = state?.Phase switch
            {
                ComputerPhase.Connected => "connected",
                ComputerPhase.Connecting => "connecting",
                ComputerPhase.Failed => "failed",
                _ => "disconnected",
            },
        };
        if (state?.Why is { } why) row["problem"] = why;
        return row;
    }

    private static JsonObject Status(ComputerStore store, Computer computer)
    {
        Agent? agent;
        lock (Sync) Agents.TryGetValue(computer.Id, out agent);
        if (agent is null)
        {
            var answer = ComputerAgentTexts.Disconnected(computer);
            var state = State(store, computer);
            if ((string?)state["problem"] is { } problem) answer["problem"] = problem;
            return answer;
        }
        var described = ComputerAgentTexts.Disconnected(computer);
        var name = computer.DisplayName;
        var commands = ComputerAgentTexts.CommandsProblem(agent.Hello, name);
        var admin = commands
            ?? (!agent.Hello.TakesAdminCommands || !agent.Hello.Features.Contains(RemoteFeature.AdminCommands.RawValue())
                ? ComputerAgentTexts.CommandsOff(agent.Hello, name)
                : computer.SignIn == ComputerSignIn.Password && ComputerPasswords.Has(computer.Id) ? null : ComputerAgentTexts.NoPassword(computer));
        described["state"] = "connected";
        described["system"] = agent.Hello.System ?? computer.System;
        described["executionAvailable"] = commands is null;
        described["executionNote"] = commands ?? $"Commands run on “{name}” as {agent.Hello.Account ?? computer.Account}.";
        described["adminExecutionAvailable"] = admin is null;
        described["adminExecutionNote"] = admin ?? $"Administrator commands run on “{name}” with the password of {computer.Account}.";
        return described;
    }

    private static JsonObject Connect(ComputerStore store, Computer computer)
    {
        lock (Sync)
            if (Agents.ContainsKey(computer.Id))
                return Status(store, computer);
        ComputerLink? link = null;
        try
        {
            link = new ComputerLink(computer, ComputerSession.Credential(computer)) { Log = RemoteLog.Write };
            var control = link.Connect();
            var hello = ComputerHello.Ask(control) ?? throw control.Ended();
            lock (Sync)
            {
                if (Agents.ContainsKey(computer.Id)) { link.Close(); return Status(store, computer); }
                Agents[computer.Id] = new Agent(link, hello);
            }
            // The control channel ending is the link ending: the computer is no longer connected here.
            var ended = link;
            new Thread(() =>
            {
                while (control.ReadLine() is not null) { }
                Forget(computer.Id, ended);
            }) { IsBackground = true, Name = "DrataFen agents' link" }.Start();
            return Status(store, computer);
        }
        catch (Exception e) when (e is ComputerLinkException or Ssh.SshKeyFileException)
        {
            link?.Close();
            return new JsonObject { ["state"] = "failed", ["problem"] = e.Message };
        }
    }

    private static JsonObject Disconnect(Computer computer)
    {
        Agent? agent;
        lock (Sync)
        {
            Agents.Remove(computer.Id, out agent);
        }
        agent?.Link.Close();
        return ComputerAgentTexts.Disconnected(computer);
    }

    private static void Forget(Guid id, ComputerLink link)
    {
        lock (Sync)
            if (Agents.TryGetValue(id, out var agent) && agent.Link == link)
                Agents.Remove(id);
        link.Close();
    }

    private static Agent? Connected(Computer computer)
    {
        lock (Sync) return Agents.GetValueOrDefault(computer.Id);
    }

    private static JsonObject Exec(Computer computer, JsonObject request)
    {
        if (Connected(computer) is not { } agent)
            return new JsonObject { ["error"] = ComputerAgentTexts.NotConnected(computer.DisplayName) };
        if (ComputerAgentTexts.CommandsProblem(agent.Hello, computer.DisplayName) is { } problem)
            return new JsonObject { ["error"] = problem };
        var asked = request["request"] as JsonObject ?? [];
        var administrator = (bool?)request["administrator"] == true;
        string? password = null;
        if (administrator && (computer.SignIn != ComputerSignIn.Password || (password = ComputerPasswords.Load(computer.Id)) is null))
            return new JsonObject { ["error"] = ComputerAgentTexts.NoPassword(computer) };
        return Start(job => Task.Run(() => agent.Hello.IsMac
            ? ExecOnMac(agent.Link, asked, password)
            : ExecOnPc(agent.Link, asked, administrator, computer.Account, password)));
    }

    /// <summary>On a PC's DrataFen: the tools channel runs it, as administrator through its admin service.</summary>
    private static JsonObject ExecOnPc(ComputerLink link, JsonObject asked, bool administrator, string account, string? password)
    {
        var run = (JsonObject)asked.DeepClone();
        run["administrator"] = administrator;
        if (administrator) { run["account"] = account; run["password"] = password; }
        var tools = link.Open("tools");
        try
        {
            tools.Send("run " + Convert.ToBase64String(Encoding.UTF8.GetBytes(run.ToJsonString())));
            var line = tools.ReadLine(8 << 20) ?? throw tools.Ended();
            if (!line.StartsWith("result ", StringComparison.Ordinal)) throw tools.Ended();
            var result = JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(line["result ".Length..]))) as JsonObject ?? [];
            result["state"] = "done";
            return result;
        }
        finally { tools.Close(); }
    }

    /// <summary>On a Mac: its own SSH runs the command line, with sudo for an administrator's, which reads the password first.</summary>
    private static JsonObject ExecOnMac(ComputerLink link, JsonObject asked, string? password)
    {
        var words = new List<string> { (string?)asked["command"] ?? "" };
        words.AddRange((asked["args"] as JsonArray ?? []).Select(a => (string?)a ?? ""));
        var line = string.Join(' ', words.Select(Quoted));
        if (password is not null) line = "sudo -S -p '' " + line;
        if ((string?)asked["cwd"] is { } cwd) line = $"cd {Quoted(cwd)} && {line}";
        var seconds = (int?)asked["timeoutSeconds"] ?? 30;
        var channel = link.Exec(line);
        using (channel)
        {
            if (password is not null) channel.Write(Encoding.UTF8.GetBytes(password + "\n"));
            var output = new MemoryStream();
            var reading = Task.Run(() => channel.CopyTo(output));
            var timedOut = !reading.Wait(TimeSpan.FromSeconds(seconds));
            if (timedOut) link.CloseChannel(channel);
            return new JsonObject
            {
                ["state"] = "done",
                ["exitCode"] = timedOut ? null : channel.WaitForExit(5000),
                ["stdout"] = Encoding.UTF8.GetString(output.ToArray()),
                ["stderr"] = channel.Errors,
                ["timedOut"] = timedOut,
                ["elevated"] = password is not null,
            };
        }
    }

    private static string Quoted(string word) => "'" + word.Replace("'", "'\\''") + "'";

    private static JsonObject Copy(Computer computer, JsonObject request)
    {
        if (Connected(computer) is not { } agent)
            return new JsonObject { ["error"] = ComputerAgentTexts.NotConnected(computer.DisplayName) };
        if (!agent.Hello.TakesCopies)
            return new JsonObject { ["error"] = ComputerAgentTexts.NoCopies(agent.Hello, computer.DisplayName) };
        if (ComputerAgentTexts.CommandsProblem(agent.Hello, computer.DisplayName) is { } problem)
            return new JsonObject { ["error"] = problem };
        var into = (bool?)request["into"] == true;
        var path = (string?)request["path"] ?? "";
        var contents = (bool?)request["contents"] == true;
        var hosts = request["hosts"] is JsonArray many ? many.Select(h => (string?)h ?? "").ToList() : [(string?)request["host"] ?? ""];
        var seconds = Math.Clamp((int?)request["timeoutSeconds"] ?? 3600, 10, 86400);
        var started = Start(job => Task.Run(() =>
        {
            job.Cancel.CancelAfter(TimeSpan.FromSeconds(seconds));
            try
            {
                string landed = "";
                foreach (var host in hosts)
                {
                    var before = job.Moved;
                    landed = into
                        ? ComputerCopies.In(agent.Link, host, path, contents, (moved, _) => job.Moved = before + moved, job.Cancel.Token)
                        : ComputerCopies.Out(agent.Link, path, host, contents, moved => job.Moved = before + moved, job.Cancel.Token);
                }
                return new JsonObject { ["state"] = "done", ["landed"] = landed, ["copied"] = job.Moved };
            }
            catch (OperationCanceledException)
            {
                return new JsonObject { ["state"] = "failed", ["error"] = $"The copy didn't finish within {ComputerAgentTexts.Spoken(seconds)}, or was cancelled." };
            }
        }));
        return Wait((string?)started["jobId"], (int?)request["wait"] ?? 0, false);
    }

    /// <summary>Starts a job under a new id.</summary>
    private static JsonObject Start(Func<Job, Task<JsonObject>> run)
    {
        var id = Guid.NewGuid();
        var job = new Job();
        job.Done = run(job).ContinueWith(done => done.IsCompletedSuccessfully ? done.Result
            : new JsonObject { ["state"] = "failed", ["error"] = done.Exception?.GetBaseException().Message ?? "It stopped." }, TaskScheduler.Default);
        lock (Sync) Jobs[id] = job;
        return new JsonObject { ["jobId"] = id.ToString() };
    }

    /// <summary>Waits up to <paramref name="seconds"/> for a job: its answer once it has one (and it is forgotten), else "running".</summary>
    private static JsonObject Wait(string? id, int seconds, bool cancel)
    {
        Job? job = null;
        lock (Sync)
            if (Guid.TryParse(id, out var key)) Jobs.TryGetValue(key, out job);
        if (job is null)
            return new JsonObject { ["error"] = "DrataFen has no such job: it ended, or DrataFen was restarted since." };
        if (cancel) job.Cancel.Cancel();
        if (!job.Done.Wait(TimeSpan.FromSeconds(Math.Clamp(seconds, 0, 60))))
            return new JsonObject { ["state"] = "running", ["jobId"] = id, ["copied"] = job.Moved };
        lock (Sync) Jobs.Remove(Guid.Parse(id!));
        var answer = (JsonObject)job.Done.Result.DeepClone();
        answer["jobId"] = id;
        return answer;
    }
}
