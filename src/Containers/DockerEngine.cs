using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DrataFen.Source.Containers;

/// <summary>
/// DrataFen's container engine, the process <c>DrataFen.exe --containers --service [--root folder]</c>:
/// it holds the engine's state (containers, networks, volumes, exec sessions), runs them in the
/// container VM, and serves the Docker API on its named pipe and on the VM's /run/docker.sock.
/// </summary>
internal sealed partial class DockerEngine
{
    /// <summary>
    /// Taken from HttpConnection so the engine's answers and its HTTP layer report the same server
    /// and API versions.
    /// </summary>
    private const string Version = HttpConnection.ServerVersion;
    private const string ApiVersion = HttpConnection.ApiVersion;
    private const string MinimumApiVersion = "1.24";

    /// <summary>Exit code that asks the app to start a new engine at once.</summary>
    internal const int RestartCode = 75;

    /// <summary>Where buildkitd listens in the VM.</summary>
    private const string BuildKitSocket = "/run/buildkit/buildkitd.sock";

    /// <summary>
    /// Lock guards Containers, Networks and volumes. SaveState takes stateGate before Lock, so
    /// never take stateGate while holding Lock.
    /// </summary>
    public object Lock { get; } = new();
    public ContainerPaths Paths { get; }
    public ContainerVM Vm { get; }
    public ContainerAgent Agent { get; }
    public NetworkFabric Fabric { get; }
    public ImageStore Images { get; }

    /// <summary>User networks by id; the predefined ones are in <see cref="DockerNetwork.Predefined"/>.</summary>
    public Dictionary<string, DockerNetwork> Networks { get; } = [];
    public Dictionary<string, DockerContainer> Containers { get; } = [];
    private readonly Dictionary<string, DockerVolume> volumes = [];
    private readonly Dictionary<string, DockerExec> execs = [];
    private readonly EventBus events = new();
    private readonly DiskUsageMeter meter;
    /// <summary>
    /// Lets only one SaveState build and write state.json at a time, so two saves can't interleave
    /// their writes.
    /// </summary>
    private readonly object stateGate = new();

    /// <summary>
    /// Guards only restartPending and exitCode, so the exit path never waits on Lock.
    /// </summary>
    private readonly object exitGate = new();
    private bool restartPending;
    private int? exitCode;
    // When the VM's current boot began, for the disk usage meter.
    private int seenBoot = -1;
    /// <summary>
    /// The time the engine first noticed the boot, not the moment the VM actually started.
    /// </summary>
    private DateTime bootBegan;

    public DockerEngine(ContainerPaths paths, ContainerVM vm)
    {
        Paths = paths;
        Vm = vm;
        Agent = new ContainerAgent(vm);
        Fabric = new NetworkFabric(this);
        Images = new ImageStore(paths, (command, failure) => Agent.Run(command, failure), path => Agent.RemoveInVm(path), Emit);
        meter = new DiskUsageMeter(paths.DiskUsage, paths.DataDisk, VmRun,
            (command, timeout) => Agent.ShellQuietly(command, timeout),
            (kinds, buildKitSize) => DockerDiskUsage.MeasureCommand(kinds, buildKitSize,
                "own() { pgrep -x \"$1\" >/dev/null 2>&1; }; ", "unix://" + BuildKitSocket));
        // A measurement that held the VM's idle stop lets it be checked again when it is done.
        meter.IdleMeasured = vm.CheckIdleSoon;
        // The VM calls back into the engine: it asks IsBusy before an idle stop, reports its stop
        // through VmStopped, and hands over connections to /run/docker.sock.
        vm.IsBusy = () => IsBusy;
        vm.OnStop = VmStopped;
        vm.OnDockerSocketConnection = stream => Serve(stream, "/run/docker.sock");
    }

    /// <summary>The engine process: returns its exit code (0 stopped, 75 restart me, other a failure).</summary>
    public static int Run(string[] args)
    {
        string root = ContainerPaths.DefaultRoot;
        bool service = false;
        for (int index = 0; index < args.Length; index++)
        {
            // A trailing "--root" with no value is ignored and keeps the default root, and unknown
            // arguments are skipped.
            if (args[index] == "--root" && index + 1 < args.Length)
            {
                root = args[++index];
            }
            else if (args[index] == "--service")
            {
                service = true;
            }
        }
        ContainerPaths paths = new(root);
        // As a service nobody watches the console, so what it prints goes to the log as well.
        EngineLog.Redirect(paths.Log, service);
        FileStream engineLock;
        try
        {
            paths.Prepare();
            // FileShare.None makes a second engine on the same root fail here and return 1. The
            // handle stays open for the whole run through the using below.
            engineLock = new FileStream(paths.Lock, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ContainerError)
        {
            EngineLog.Write("The engine's folder can't be had: " + error.Message);
            return 1;
        }
        using (engineLock)
        {
            using EventWaitHandle stop = new(false, EventResetMode.ManualReset, paths.StopEvent);
            DockerEngine engine = new(paths, new ContainerVM(paths, () => ContainerSettings.Load(paths), EngineLog.Write));
            // State is loaded before any pipe is accepted, so no client ever sees an engine
            // without its containers.
            engine.LoadState();
            NamedPipeServerStream docker, buildKit;
            try
            {
                // FirstPipeInstance makes the engine fail if the name is already owned, rather
                // than share the pipe with another server.
                docker = FirstPipe(paths.PipeName);
                buildKit = FirstPipe(paths.BuildKitPipeName);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // UnauthorizedAccessException maps to PipeNameInUse. The low 16 bits of the
                // HResult hold the system error code, and 231 maps to PipeBusy. Everything else
                // maps to Pipe.
                var code = error switch
                {
                    UnauthorizedAccessException => ContainerEngineFailure.FailureCode.PipeNameInUse,
                    IOException { HResult: var hresult } when (hresult & 0xFFFF) == 231 => ContainerEngineFailure.FailureCode.PipeBusy,
                    _ => ContainerEngineFailure.FailureCode.Pipe,
                };
                EngineLog.Write("The engine's pipe can't be had: " + error.Message);
                File.WriteAllBytes(paths.EngineFailure, JsonSerializer.SerializeToUtf8Bytes(
                    new ContainerEngineFailure { Code = code, Message = error.Message, Time = DateTime.UtcNow }));
                return 1;
            }
            // A start that got its pipes clears an earlier failure.
            ImageFiles.TryDelete(paths.EngineFailure);
            // Each pipe gets its own accept thread. Docker API clients are labelled with the full
            // pipe path for the log.
            engine.Accept(docker, paths.PipeName, stream => engine.Serve(stream, @"\\.\pipe\" + paths.PipeName));
            engine.Accept(buildKit, paths.BuildKitPipeName, engine.ServeBuildKit);
            EngineLog.Write($"Serving the Docker API on \\\\.\\pipe\\{paths.PipeName}");
            // Blocks the main thread. The accept and client threads are background threads, so
            // they end with the process.
            int result = engine.WaitForExit(stop);
            EngineLog.Write($"The engine ends ({result})");
            return result;
        }
    }

    private static NamedPipeServerStream FirstPipe(string name) => Pipe(name, PipeOptions.FirstPipeInstance);

    /// <summary>
    /// MaxAllowedServerInstances lets a new instance be created after each connection. Every
    /// instance is asynchronous, and only the first is created with FirstPipeInstance.
    /// </summary>
    private static NamedPipeServerStream Pipe(string name, PipeOptions options = PipeOptions.None) =>
        new(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Message, PipeOptions.Asynchronous | options);

    /// <summary>Takes clients on the pipe, one thread each.</summary>
    private void Accept(NamedPipeServerStream first, string name, Action<Stream> serve)
    {
        new Thread(() =>
        {
            NamedPipeServerStream pipe = first;
            while (true)
            {
                try
                {
                    // If waiting fails, the instance is replaced and waiting goes on, so one
                    // broken connection never ends the accept loop.
                    pipe.WaitForConnection();
                }
                catch (Exception error) when (error is IOException or ObjectDisposedException)
                {
                    pipe.Dispose();
                    pipe = Pipe(name);
                    continue;
                }
                // A local copy is needed because the lambda would otherwise capture the variable
                // that the next line reassigns.
                NamedPipeServerStream connected = pipe;
                new Thread(() => serve(connected)) { IsBackground = true, Name = "API client" }.Start();
                // A fresh instance is created right after the hand-off, so the next client has an
                // instance to connect to.
                pipe = Pipe(name);
            }
        })
        { IsBackground = true, Name = "pipe " + name }.Start();
    }

    /// <summary>Waits for the stop event or an exit the engine asked for itself.</summary>
    private int WaitForExit(EventWaitHandle stop)
    {
        while (true)
        {
            // A signaled stop event shuts down and returns 0. An exit the engine asked for itself
            // returns its code without Shutdown, and is seen within about 500 ms.
            if (stop.WaitOne(TimeSpan.FromMilliseconds(500)))
            {
                Shutdown();
                return 0;
            }
            lock (exitGate)
            {
                if (exitCode is { } code)
                {
                    return code;
                }
            }
        }
    }

    /// <summary>Stops the containers and the VM, keeping the state on disk.</summary>
    private void Shutdown()
    {
        List<DockerContainer> running;
        lock (Lock)
        {
            // Snapshot under Lock. Containers are stopped outside it so the lock isn't held while
            // they stop.
            running = [.. Containers.Values.Where(container => container.IsRunning)];
        }
        foreach (DockerContainer container in running)
        {
            // A container that fails to stop is only logged, and the others are still stopped.
            try { container.Stop(10, null); }
            catch (ContainerError error) { EngineLog.Write($"{container.LogName} didn't stop: {error.Message}"); }
        }
        SaveState();
        // The last disk measurement, so the figures stay exact while the VM is stopped; the meter
        // keeps them in VmStopped, which runs after StopAndWait returns, so the quit waits for it.
        int? boot = meter.MeasureBeforeQuit(last: true, TimeSpan.FromSeconds(10));
        Vm.StopAndWait(TimeSpan.FromSeconds(30));
        if (boot is { } stopped)
        {
            // Waits only when the last measurement returned a boot number.
            meter.WaitForStop(stopped, TimeSpan.FromSeconds(5));
        }
    }

    /// <summary>Whether containers keep the VM up.</summary>
    private bool IsBusy
    {
        get
        {
            lock (Lock)
            {
                // Starting containers count as well, so the VM isn't stopped for idleness while
                // one comes up.
                if (Containers.Values.Any(container => container.IsRunning || container.IsStarting))
                {
                    return true;
                }
            }
            // Asked outside Lock.
            return meter.HoldsIdleStop();
        }
    }

    private (bool Running, int Boot, DateTime Began) VmRun()
    {
        // Usage is read outside Lock. Only seenBoot and bootBegan are touched under it.
        var (running, boot, _) = Vm.Usage;
        lock (Lock)
        {
            // A new boot number stamps a new start time. For example, when boot goes from 3 to 4,
            // bootBegan becomes now, and later calls for boot 4 return that same time.
            if (boot != seenBoot)
            {
                seenBoot = boot;
                bootBegan = DateTime.UtcNow;
            }
            return (running, boot, bootBegan);
        }
    }

    private void VmStopped()
    {
        List<DockerContainer> all;
        lock (Lock)
        {
            all = [.. Containers.Values];
        }
        foreach (DockerContainer container in all)
        {
            container.VmStopped();
        }
        Fabric.VmStopped();
        var (_, boot, lastUse) = Vm.Usage;
        // Tells the meter whether any container started during the boot that just ended.
        meter.VmStopped(boot, lastUse, all.Any(container => container.StartedAt >= bootBegan));
        bool restart;
        lock (exitGate)
        {
            restart = restartPending;
        }
        // A restart asked for while the VM ran happens here, once it has stopped.
        if (restart)
        {
            Exit(RestartCode);
        }
    }

    private void Exit(int code)
    {
        // State is saved before the code is published, so it is on disk when WaitForExit returns
        // the code.
        SaveState();
        lock (exitGate)
        {
            // The first code wins, and a later Exit never replaces it.
            exitCode ??= code;
        }
    }

    // ---- state -----------------------------------------------------------

    /// <summary>Reads state.json: what the engine knew when it last ran.</summary>
    private void LoadState()
    {
        // A missing state file, or one that isn't a JSON object, leaves the engine empty.
        if (ImageFiles.ReadJson(Paths.State) is not JsonObject state)
        {
            return;
        }
        lock (Lock)
        {
            // Missing arrays read as empty. Entries that aren't objects, or whose FromRecord gives
            // null, are skipped. A repeated id or name keeps the last entry.
            foreach (JsonNode? node in state["Networks"] as JsonArray ?? [])
            {
                if (node is JsonObject record && DockerNetwork.FromRecord(record) is { } network)
                {
                    Networks[network.Id] = network;
                }
            }
            foreach (JsonNode? node in state["Volumes"] as JsonArray ?? [])
            {
                if (node is JsonObject record && DockerVolume.FromRecord(record) is { } volume)
                {
                    volumes[volume.Name] = volume;
                }
            }
            foreach (JsonNode? node in state["Containers"] as JsonArray ?? [])
            {
                if (node is JsonObject record && DockerContainer.FromRecord(record, this) is { } container)
                {
                    Containers[container.Id] = container;
                }
            }
        }
    }

    /// <summary>Writes state.json through the Record of every container, network and volume.</summary>
    public void SaveState()
    {
        lock (stateGate)
        {
            JsonArray containers = [], networks = [], volumeRecords = [];
            List<DockerContainer> all;
            lock (Lock)
            {
                all = [.. Containers.Values];
                foreach (DockerNetwork network in Networks.Values)
                {
                    networks.Add(network.Record);
                }
                foreach (DockerVolume volume in volumes.Values)
                {
                    volumeRecords.Add(volume.Record);
                }
            }
            // Removed containers aren't written, so they don't come back on the next load.
            foreach (DockerContainer container in all.Where(container => !container.IsRemoved))
            {
                containers.Add(container.Record);
            }
            JsonObject state = new() { ["Containers"] = containers, ["Networks"] = networks, ["Volumes"] = volumeRecords };
            try
            {
                // A failed write is only logged. The state in memory is kept, and the next save
                // writes it again.
                ImageFiles.WriteAtomically(Paths.State, Json.Data(state));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                EngineLog.Write("The engine's state couldn't be saved: " + error.Message);
            }
        }
    }

    // ---- lookups ---------------------------------------------------------

    /// <summary>A container by full id, name (with or without its slash) or unique id prefix.</summary>
    public DockerContainer? FindContainer(string reference)
    {
        // An empty reference would be a prefix of every id, so it finds nothing.
        if (reference.Length == 0)
        {
            return null;
        }
        string name = reference.TrimStart('/');
        lock (Lock)
        {
            // The lookup order is exact id, then name, then id prefix. The exact lookup uses the
            // reference as given, and the name lookup uses it without leading slashes.
            if (Containers.TryGetValue(reference, out DockerContainer? exact))
            {
                return exact;
            }
            if (Containers.Values.FirstOrDefault(container => container.Name == name) is { } named)
            {
                return named;
            }
            // An ambiguous prefix gives null, the same as no match. For example, "ab" matching
            // both "abc1…" and "abd2…" finds nothing.
            List<DockerContainer> prefixed = [.. Containers.Values.Where(container => container.Id.StartsWith(reference, StringComparison.Ordinal))];
            return prefixed.Count == 1 ? prefixed[0] : null;
        }
    }

    /// <summary>A network by name, full id or unique id prefix, the predefined ones included. The caller holds Lock.</summary>
    public DockerNetwork? FindNetwork(string reference)
    {
        // Networks is read without taking Lock here, which is why the caller must hold it.
        // Predefined networks come first, so their names win over a user network with the same
        // name.
        IEnumerable<DockerNetwork> all = DockerNetwork.Predefined.Concat(Networks.Values);
        if (all.FirstOrDefault(network => network.Name == reference || network.Id == reference) is { } found)
        {
            return found;
        }
        // An empty reference is kept out of prefix matching.
        List<DockerNetwork> prefixed = [.. all.Where(network => reference.Length > 0 && network.Id.StartsWith(reference, StringComparison.Ordinal))];
        return prefixed.Count == 1 ? prefixed[0] : null;
    }

    /// <summary>A network by its id, the predefined ones included.</summary>
    public DockerNetwork? NetworkByID(string id) =>
        Networks.GetValueOrDefault(id) ?? DockerNetwork.Predefined.FirstOrDefault(network => network.Id == id);

    /// <summary>Publishes an event to every events stream.</summary>
    public void Emit(string type, string action, string id, Dictionary<string, string> attributes) =>
        events.Publish(new DockerEvent(type, action, id, attributes));

    /// <summary>Registers a volume a container mounts, if it isn't known yet.</summary>
    public DockerVolume Volume(string name, Dictionary<string, string> labels, bool anonymous)
    {
        DockerVolume volume;
        lock (Lock)
        {
            // A known volume is returned as it is. The labels and anonymous flag of this call are
            // then ignored, and nothing is emitted or saved.
            if (volumes.TryGetValue(name, out DockerVolume? known))
            {
                return known;
            }
            volume = new DockerVolume(name, labels, anonymous);
            volumes[name] = volume;
        }
        Emit("volume", "create", name, new Dictionary<string, string> { ["driver"] = "local" });
        SaveState();
        return volume;
    }

    /// <summary>Removes a volume and its data in the VM; refused while a container uses it.</summary>
    public void RemoveVolume(string name, bool force)
    {
        List<string> users;
        lock (Lock)
        {
            if (!volumes.ContainsKey(name))
            {
                throw new ContainerError($"get {name}: no such volume", 404);
            }
            // Removed containers don't count as users.
            users = [.. Containers.Values.Where(container => !container.IsRemoved && container.Uses(name)).Select(container => container.Id)];
        }
        // With force, a volume in use is removed anyway.
        if (users.Count > 0 && !force)
        {
            throw new ContainerError($"remove {name}: volume is in use - [{string.Join(", ", users)}]", 409);
        }
        // The volume leaves the map only after RemoveInVm returns.
        Agent.RemoveInVm("/data/volumes/" + name);
        lock (Lock)
        {
            volumes.Remove(name);
        }
        meter.Forget(name);
        Emit("volume", "destroy", name, new Dictionary<string, string> { ["driver"] = "local" });
        SaveState();
    }

    /// <summary>Checks a client's endpoint settings for a network before they are recorded.</summary>
    public static void ValidateEndpoint(JsonObject endpointConfig, DockerNetwork network)
    {
        // The address is checked only when one is given. It is refused on predefined networks and
        // must parse.
        if (ImageJson.NonEmpty(ImageJson.String((endpointConfig["IPAMConfig"] as JsonObject)?["IPv4Address"])) is { } text)
        {
            if (network.IsPredefined)
            {
                throw new ContainerError("invalid endpoint settings: user specified IP address is supported on user defined networks only", 400);
            }
            if (IPv4.Parse(text) is not { } address)
            {
                throw new ContainerError("invalid endpoint settings: invalid IPv4 address: " + text, 400);
            }
            // A network without a subnet accepts any address.
            if (network.Subnet is { } subnet && !subnet.Contains(address))
            {
                throw new ContainerError($"invalid endpoint settings: no configured subnet or ip-range contain the IP address {text}", 400);
            }
        }
        if (network.IsPredefined && ImageJson.Strings(endpointConfig["Aliases"]) is { Count: > 0 })
        {
            throw new ContainerError("invalid endpoint settings: network-scoped aliases are only supported for user-defined networks", 400);
        }
        // Six colon-separated hex pairs, such as "02:42:ac:11:00:02". Dashes or other lengths are
        // refused.
        if (ImageJson.NonEmpty(ImageJson.String(endpointConfig["MacAddress"])) is { } mac
            && !System.Text.RegularExpressions.Regex.IsMatch(mac, "^([0-9A-Fa-f]{2}:){5}[0-9A-Fa-f]{2}$"))
        {
            throw new ContainerError("invalid endpoint settings: invalid MAC address: " + mac, 400);
        }
    }

    // ---- the engine's own answers ----------------------------------------

    /// <summary>The engine's status, as ContainerEngineStatus reads it.</summary>
    private JsonObject Status()
    {
        int running;
        lock (Lock)
        {
            running = Containers.Values.Count(container => container.IsRunning);
        }
        var resources = Vm.RunningResources;
        bool restart;
        lock (exitGate)
        {
            restart = restartPending;
        }
        ContainerEngineStatus status = new()
        {
            Build = BuildNumber,
            Executable = Environment.ProcessPath ?? "",
            Pid = Environment.ProcessId,
            Vm = (ContainerEngineStatus.VmState)Vm.CurrentState,
            VmFiles = Paths.VmFilesVersion,
            MemoryMB = resources?.MemoryMB,
            Cpus = resources?.CpuCount,
            ContainersRunning = running,
            Footprint = ProcessFootprint.Total(Vm.IsRunning),
            RestartPending = restart,
        };
        return JsonSerializer.SerializeToNode(status)!.AsObject();
    }

    /// <summary>The app asked for a new engine: it comes once the VM is stopped.</summary>
    private void RequestRestart(string client)
    {
        EngineLog.Write("A restart was asked for by " + client);
        lock (exitGate)
        {
            restartPending = true;
        }
        // If the VM is already stopped, the engine exits at once. Otherwise VmStopped exits once
        // the VM stops.
        if (Vm.CurrentState == ContainerVM.VmState.Stopped)
        {
            Exit(RestartCode);
        }
    }

    // ---- connections -----------------------------------------------------

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(IntPtr pipe, out uint clientProcessId);

    /// <summary>Who is on the other end of a connection, for the log.</summary>
    private static string Client(Stream stream, string where)
    {
        // Pipe clients are named by their process. Other streams, such as /run/docker.sock, fall
        // back to the place they came in on.
        if (stream is NamedPipeServerStream pipe && GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out uint process))
        {
            return EngineClient.Describe((int)process);
        }
        return "a client on " + where;
    }

    /// <summary>BuildKit's clients (buildx) reach buildkitd in the VM.</summary>
    private void ServeBuildKit(Stream client)
    {
        GuestSocket upstream;
        try
        {
            // Starts the VM if needed. Any ContainerError is answered with a gRPC error, and then
            // the client is closed.
            Vm.EnsureRunning();
            upstream = Agent.Proxy(BuildKitSocket);
        }
        catch (ContainerError error)
        {
            GRPCErrorReply.Serve(new HttpConnection(client), [], "DrataFen's container VM has no BuildKit: " + error.Message);
            client.Dispose();
            return;
        }
        Relay.Join(client, upstream);
    }
}
