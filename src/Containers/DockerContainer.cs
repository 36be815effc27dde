using System.IO;
using System.Text;
using System.Text.Json.Nodes;

namespace DrataFen.Source.Containers;

/// <summary>
/// One container the engine knows about: the config as the client created it, how it is to run (HostConfig),
/// the networks it is on, its running state and its log. Starting it writes a bundle that crun runs in the VM.
/// </summary>
internal sealed partial class DockerContainer
{
    public DockerEngine Engine { get; }
    public string Id { get; }

    // A rename is rare and the name is read on almost every API line, so they go
    // through this lock rather than around the whole object.
    private string storedName;
    private readonly object nameLock = new();

    public string Name
    {
        get { lock (nameLock) return storedName; }
        set { lock (nameLock) storedName = value; }
    }
    public DateTime Created { get; }

    // The config as created, unchanged after that.
    private readonly JsonObject config;

    public string Image { get; }
    public string ImageID { get; }

    /// <summary>A copy: changing it doesn't change the container's config</summary>
    public JsonObject Config => (JsonObject)config.DeepClone();

    private readonly object hostConfigLock = new();

    private JsonObject storedHostConfig;

    /// <summary>
    /// How the container is to run, in HostConfig's wire shape. Reads and writes are copies.
    /// </summary>
    public JsonObject HostConfig
    {
        get { lock (hostConfigLock) return (JsonObject)storedHostConfig.DeepClone(); }
        // The clone is made outside the lock, so a large value does not hold up readers.
        set { var clone = (JsonObject)value.DeepClone(); lock (hostConfigLock) storedHostConfig = clone; }
    }

    // Changes HostConfig in place, under its lock.
    public T ChangeHostConfig<T>(Func<JsonObject, T> change) { lock (hostConfigLock) return change(storedHostConfig); }

    /// <summary>
    /// The action gets the stored object itself, not a copy, and must not keep it after returning.
    /// </summary>
    public void ChangeHostConfig(Action<JsonObject> change) { lock (hostConfigLock) change(storedHostConfig); }

    private JsonNode? Host(string key) { lock (hostConfigLock) return storedHostConfig[key]?.DeepClone(); }

    private string? NetworkMode => Text(Host("NetworkMode"));

    /// <summary>name → aliases it is on.</summary>
    public Dictionary<string, List<string>> Networks { get; private set; } = [];

    /// <summary>
    /// The endpoints of the current run.
    /// </summary>
    public List<Endpoint> Endpoints { get; private set; } = [];

    /// <summary>
    /// The client's endpoint config for each network, as recorded.
    /// </summary>
    public Dictionary<string, JsonObject> EndpointConfigs { get; private set; } = [];

    public bool IsMember(string name) { lock (Condition) return Networks.ContainsKey(name); }

    public object Condition { get; } = new();
    public ContainerLog Log { get; }

    public HealthState Health { get; } = new();

    private DockerContainer(DockerEngine engine, string id, string name, DateTime created,
                            string image, string imageID, JsonObject config, JsonObject hostConfig)
    {
        Engine = engine;
        Id = id;
        storedName = name;
        Created = created;
        Image = image;
        ImageID = imageID;
        // The config is settled once here. Config then hands out copies, so it stays as created.
        this.config = Settled(config);
        isTTY = Flag(config["Tty"]);
        storedHostConfig = hostConfig;
        Log = new ContainerLog(Path.Combine(engine.Paths.Logs, id + ".log"));
    }

    /// <summary>A container from a record written by Record. Null if the record doesn't have what it needs</summary>
    public static DockerContainer? FromRecord(JsonObject record, DockerEngine engine)
    {
        // Id, Name, Image and ImageID are required. Without any one of them the record is skipped
        // rather than restored half-built.
        if (Text(record["Id"]) is not { } id || Text(record["Name"]) is not { } name
            || Text(record["Image"]) is not { } image || Text(record["ImageID"]) is not { } imageID) return null;
        var c = new DockerContainer(engine, id, name,
            Utc(DockerTime.Parse(Text(record["Created"]) ?? "")) ?? DateTime.UtcNow,
            image, imageID, ObjectCopy(record["Config"]), ObjectCopy(record["HostConfig"]));
        c.Networks = [];
        if (record["Networks"] is JsonObject nets)
            foreach (var (k, v) in nets) c.Networks[k] = Texts(v) ?? [];
        c.EndpointConfigs = [];
        if (record["Endpoints"] is JsonObject eps)
            foreach (var (k, v) in eps)
                if (v is JsonObject e) c.EndpointConfigs[k] = Settled((JsonObject)e.DeepClone());
        // A container that was running when the record was written isn't any more.
        var recorded = ParseState(Text(record["State"]) ?? "") ?? State.Exited;
        // Only Created survives a reload. Every other recorded state becomes Exited, because no
        // process from an earlier run of the engine is still attached.
        c.state = recorded == State.Created ? State.Created : State.Exited;
        // A record can say Running or Paused only if the process ended without the state being
        // saved, so the run counts as lost and gets exit code 255 instead of the recorded one.
        c.exitCode = recorded is State.Running or State.Paused ? 255 : (int)(Integer(record["ExitCode"]) ?? 0);
        c.startedAt = Utc(DockerTime.Parse(Text(record["StartedAt"]) ?? ""));
        c.finishedAt = Utc(DockerTime.Parse(Text(record["FinishedAt"]) ?? ""));
        c.restartCount = (int)(Integer(record["RestartCount"]) ?? 0);
        return c;
    }

    /// <summary>
    /// The engine's record, plus the running state: kept on disk so a restart of the process doesn't look like the container was removed.
    /// </summary>
    public JsonObject Record
    {
        get
        {
            lock (Condition)
            {
                var networks = new JsonObject();
                foreach (var (network, aliases) in Networks) networks[network] = JsonArrayOf(aliases);
                var endpoints = new JsonObject();
                foreach (var (network, config) in EndpointConfigs) endpoints[network] = config.DeepClone();
                var record = new JsonObject
                {
                    ["Id"] = Id,
                    ["Name"] = Name,
                    ["Image"] = Image,
                    ["ImageID"] = ImageID,
                    ["Created"] = DockerTime.String(Created),
                    ["Config"] = config.DeepClone(),
                    ["HostConfig"] = HostConfig,
                    ["Networks"] = networks,
                    ["Endpoints"] = endpoints,
                    ["State"] = DockerContainerStateNames.RawValue(state),
                    ["ExitCode"] = exitCode,
                    ["RestartCount"] = restartCount,
                };
                if (startedAt is { } s) record["StartedAt"] = DockerTime.String(s);
                if (finishedAt is { } f) record["FinishedAt"] = DockerTime.String(f);
                return record;
            }
        }
    }

    // ---- running state
    private bool starting;
    private bool cancelStart;
    private (State, int, DateTime?, string)? beforeStart;
    private State state;
    private int exitCode;
    private int pid;
    private DateTime? startedAt;
    private DateTime? finishedAt;
    private int restartCount;
    private int exits;
    private bool isRemoved;
    private bool stoppedByClient;
    private int backoff;
    private bool restartingByClient;
    private bool removalClaimed;

    public DockerContainer.State CurrentState { get { lock (Condition) return state; } }
    /// <summary>
    /// Restarting counts as running, so a container between runs is not taken as stopped.
    /// </summary>
    public bool IsRunning { get { lock (Condition) return state is DockerContainer.State.Running or DockerContainer.State.Paused or DockerContainer.State.Restarting; } }
    public bool IsStarting { get { lock (Condition) return starting; } }
    public bool IsRemoved { get { lock (Condition) return isRemoved; } }
    public int ExitCode { get { lock (Condition) return exitCode; } }
    public int Pid { get { lock (Condition) return pid; } }
    public DateTime? StartedAt { get { lock (Condition) return startedAt; } }
    public DateTime? FinishedAt { get { lock (Condition) return finishedAt; } }
    public string ErrorMessage { get { lock (Condition) return errorMessage; } }
    public int RestartCount { get { lock (Condition) return restartCount; } }

    private string errorMessage = "";

    /// <summary>The run set up by the last start, if any</summary>
    public string? Run { get; private set; }
    /// <summary>The VM boot the last start happened in</summary>
    public int RunBoot { get; private set; }

    /// <summary>Attachers of the current run; ended when a start fails</summary>
    private readonly List<Attachment> attachments = [];

    // The host ports the current run's listeners are on, and how they're displayed.
    private Dictionary<string, List<HostPort>> ports = [];
    private List<PublishedPort> listeners = [];

    /// <summary>
    /// Only the dictionary is copied; the port lists inside it are shared.
    /// </summary>
    public Dictionary<string, List<HostPort>> Ports { get { lock (Condition) return new(ports); } }

    private readonly List<string> execIDs = [];

    public void AddExec(string id) { lock (Condition) execIDs.Add(id); }

    public bool IsTTY { get { return isTTY; } }

    // The process running inside the container in the VM.
    private AgentStream? stream;
    private bool stdinEnded;
    private readonly bool isTTY;

    /// <summary>How a TTY process should believe the terminal is sized: HostConfig.ConsoleSize, or 24x80 when it's missing or out of range</summary>
    public (int rows, int cols) ConsoleSize
    {
        get
        {
            var size = (Host("ConsoleSize") as JsonArray)?.Select(node => Integer(node)).ToList() ?? [];
            // A size is used only if it has exactly two entries, both in 1..int.MaxValue. [30,120]
            // gives (30,120); [0,80] or a single entry gives (24,80).
            return size is { Count: 2 }
                                && size[0] is > 0 and <= int.MaxValue
                                && size[1] is > 0 and <= int.MaxValue ? ((int)size[0]!, (int)size[1]!) : (24, 80);
        }
    }

    public int ProcessID { get { lock (Condition) return pid; } }

    /// <summary>
    /// The container's own folder; its rootfs is inside it.
    /// </summary>
    public string Folder => "/data/containers/" + Id;

    public string Rootfs => Folder + "/rootfs";
    public string Bundle => Path.Combine(Engine.Paths.Bundles, Id);
    private string ShortId => Short(Id);

    public string FilesView
    {
        get
        {
            var binds = Mounts(true).Where(mount => mount.Kind is not "tmpfs")
                                    .Select(mount => (flag: mount.ReadOnly ? "-r" : "-b", source: mount.Base, sub: mount.Subpath ?? ".", target: mount.Target)).ToList();
            var owner = NetworkOwner().Folder; // /etc/hosts does not belong to this container if the network is not its own
            // hosts, hostname and resolv.conf come from the network owner's folder only when the
            // client has not bound that /etc path itself.
            foreach (var name in new[] { "hosts", "hostname", "resolv.conf" })
                if (!binds.Any(bind => bind.target == "/etc/" + name))
                    binds.Add((flag: "-o", source: owner + "/" + name, sub: ".", target: "/etc/" + name));
            // Binds are layered by the depth of their target, whatever order the mounts were given
            // in.
            var layers = binds.OrderBy(bind => Depth(bind.target));
            return string.Join(' ', new[] { "vroot" }
                .Concat(layers.SelectMany(bind => new[] { bind.flag, Quote(bind.source), Quote(bind.sub), Quote(bind.target) }))
                .Append(Rootfs));
        }
    }

    // ---- the process ------------------------------------------------------
    public void Start()
    {
        var removeAfterFailure = false;
        lock (Condition)
        {
            if (state is State.Running or State.Paused)
                throw new ContainerError("container already started", 304);
            if (isRemoved) throw new ContainerError("No such container: " + Id, 404);
            if (removalClaimed) throw new ContainerError("container is marked for removal and cannot be started", 409);
            if (starting || state == State.Restarting)
                throw new ContainerError("cannot start container " + ShortId + ": it is already starting", 409);
            stoppedByClient = false; restartCount = 0; backoff = 0;
            starting = true;
            cancelStart = false;
            // The state before this start is kept so that, if a stop cancels the start, the
            // container goes back to exactly how it was, not to a failed exit.
            beforeStart = (state, exitCode, finishedAt, errorMessage);
        }
        try
        {
            try { StartLaunch(ref removeAfterFailure); }
            finally { lock (Condition) { starting = false; Monitor.PulseAll(Condition); } }
        }
        catch
        {
            // Removal runs after starting has been cleared and waiters pulsed, so Remove does not
            // find the container still starting.
            if (removeAfterFailure) Quietly(() => Remove(true, true));
            throw;
        }
        Engine.Emit("container", "start", Id, EventAttributes);
        Engine.SaveState();
    }

    private void StartLaunch(ref bool removeAfterFailure)
    {
        // OutOfMemoryException is let through untouched. State is not rolled back for it, and
        // attachments are not ended.
        try { Launch(); }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            List<Attachment> ends;
            bool wasRestarting;
            lock (Condition)
            {
                // A start cancelled by a stop is not a failure. The previous state, exit code,
                // finish time and error come back, and exit code 128 is not recorded.
                if (cancelStart && beforeStart is { } before)
                    (state, exitCode, finishedAt, errorMessage) = before;
                else
                {
                    state = State.Exited; exitCode = 128; errorMessage = e.Message;
                    finishedAt = DateTime.UtcNow;
                }
                // exits is bumped on a failed start too, so anyone counting exits sees this start
                // as finished.
                stdinEnded = false; exits++;
                Monitor.PulseAll(Condition);
                // Attachments are copied and ended outside the lock, so End cannot call back into
                // this container while Condition is held.
                ends = attachments.ToList(); attachments.Clear();
                wasRestarting = restartingByClient;
            }
            foreach (var attachment in ends) attachment.End();
            Engine.SaveState();
            // AutoRemove applies only to a plain start. While a client restart is in progress, the
            // container has to survive a failed start.
            removeAfterFailure = Flag(Host("AutoRemove")) && !wasRestarting;
            throw;
        }
    }

    private void Launch()
    {
        // Everything that can fail before anything is allocated: the image, the bind sources, the vm, the image mounts and the ports
        var image = Engine.Images.Lookup(ImageID) ?? throw new ContainerError("No such image: " + Image, 404);
        foreach (var mount in Mounts(true))
            if (mount is { Kind: "bind", Given: { } source } && !DockerEngine.IsDockerSocket(source)) SharedBindSource(source);
        Engine.Vm.EnsureRunning();
        Engine.Images.EnsureUnpacked(image);
        foreach (var mount in Objects(Host("Mounts")) ?? [])
        {
            if (Text(mount["Type"]) != "image") continue;
            if (Text(mount["Source"]) is not { } source || Engine.Images.Lookup(source) is not { } target)
                throw new ContainerError("No such image: " + Text(mount["Source"]) + ": pull it first, then start the container again", 404);
            Engine.Images.EnsureUnpacked(target);
        }
        // Ports are opened before anything is allocated. The finally block closes them if the
        // launch does not get as far as allocated.
        var (listeners, ports) = PublishesNothing
            ? (new List<PublishedPort>(), new Dictionary<string, List<HostPort>>())
            : OpenPorts(image);
        var allocated = false;
        try
        {
            var setup = SetUpNetwork();
            var (uid, gid, groups, sources) = Prepare(image, setup);
            var spec = MakeSpec(image, (uid, gid, groups), sources, setup);
            Directory.CreateDirectory(Bundle);
            File.WriteAllBytes(Path.Combine(Bundle, "config.json"), Json.Data(spec));
            var networkPath = Path.Combine(Bundle, "network");
            if (setup.Run is { } run)
            {
                var dnsNames = new List<(string, int, IPv4, int)>();
                // Relayed ports are announced on the gateway endpoint, or on the first endpoint
                // when none is the gateway. With no endpoints, none are announced.
                var primary = Endpoint.GatewayOf(setup.Endpoints) ?? setup.Endpoints.FirstOrDefault();
                if (primary is { } gateway) dnsNames.AddRange(RelayedPorts(ports).Select(port => (port.Proto, port.VM, gateway.Address, port.Container)));
                File.WriteAllText(networkPath, Engine.Fabric.Plan(
                    run, setup.Endpoints, setup.UsesDNS ? Id : null, dnsNames));
            }
            else try { File.Delete(networkPath); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            lock (Condition) { Run = setup.Run; RunBoot = Engine.Vm.Boot; Endpoints = [.. setup.Endpoints]; }
            if (setup.Endpoints.Count > 0) Engine.Fabric.UpdateNames();
            lock (Condition)
            {
                // The last cancel and removal check comes after the network and bundle are set up
                // but before the process is launched. Past this point a removal has to be undone
                // in the VM.
                if (cancelStart)
                    throw new ContainerError("container " + ShortId + " was stopped while it started", 409);
                if (isRemoved || state == State.Removing)
                    throw new ContainerError("No such container: " + Id, 404);
            }
            var stream = Engine.Agent.Stream("RUN", Id, ContainerFolders.VmPath(Bundle),
                isTTY ? ConsoleSize : null);
            // Without OpenStdin the process gets end-of-input at once.
            if (!Flag(config["OpenStdin"])) stream.CloseStdin();
            // The frames that come before the container's start; they go to the pump afterwards
            var pid = 0; var frames = new List<AgentFrame>();
            // Frames that arrive before Started are buffered and handed to the pump thread, so
            // early output and an early exit are not lost.
            while (stream.Next() is { } frame)
            {
                if (frame is AgentFrame.Started s) { pid = s.Pid; break; }
                frames.Add(frame);
                if (frame is AgentFrame.Exited) break;
            }
            // crun exited before the container started: what it wrote to stderr is the error
            if (pid == 0 && frames.Any(frame => frame is AgentFrame.Exited))
            {
                stream.Close();
                var message = string.Concat(frames.OfType<AgentFrame.Stderr>()
                                                   .Select(frame => Encoding.UTF8.GetString(frame.Data))).Trim();
                throw new ContainerError(message.Length == 0 ? "The container's network couldn't be set up in the VM." : message, 500);
            }
            // A removal that came in while the process was starting is handled by killing and
            // deleting the crun container, since it already exists in the VM.
            bool cancelled; lock (Condition) cancelled = isRemoved || state == State.Removing;
            if (cancelled) // The container was removed while it was starting: its crun container is killed and deleted
            { stream.Close(); Quietly(() => Engine.Agent.Shell($"crun kill {Id} KILL 2>/dev/null; crun delete -f {Id} 2>/dev/null")); throw new ContainerError("No such container: " + Id, 404); }
            // From here on the process, ports and run belong to this container, and the finally
            // block no longer closes the listeners or abandons the run.
            allocated = true;
            bool closeInput;
            lock (Condition)
            {
                this.stream = stream; this.pid = pid;
                state = State.Running; startedAt = DateTime.UtcNow; finishedAt = null; errorMessage = "";
                this.listeners = listeners; this.ports = ports;
                Monitor.PulseAll(Condition);
                // A stdin end requested while starting, before a stream existed, is applied now to
                // the new stream.
                closeInput = stdinEnded; stdinEnded = false;
            }
            if (closeInput) stream.CloseStdin();
            // The names include the published ports, known only now
            if (setup.Endpoints.Count > 0 && ports.Count > 0) Engine.Fabric.UpdateNames();
            foreach (var endpoint in setup.Endpoints)
                Engine.Emit("network", "connect", endpoint.NetworkID,
                    new Dictionary<string, string> { ["container"] = Id, ["name"] = endpoint.NetworkName, ["type"] = NetworkType(endpoint) });
            Health.Start(this);
            new Thread(() => Pump(stream, frames)) { IsBackground = true, Name = "container " + ShortId }.Start();
        }
        finally { if (!allocated) { PublishedPort.Close(listeners); AbandonRun(); } }
    }
}
