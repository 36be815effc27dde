/*
 * Carries out a container's lifecycle actions: stop, pause and resume, waiting, renaming, joining
 * and leaving networks, attaching and stdin, publishing ports, and building event attributes and
 * status text. All mutable state is read and changed under a lock on Condition. Threads block with
 * Monitor.Wait and wake on pulses. Agent and Fabric calls run outside that lock, and afterwards
 * the methods check again that nothing changed meanwhile. The exits counter serves as a generation
 * stamp: a caller records it, and a later mismatch shows that the run it knew has ended.
 */
using System.Text.Json.Nodes;

namespace DrataFen.Source.Containers;

internal sealed partial class DockerContainer
{
    /// <summary>Stops the container's main process, escalating if it doesn't exit within <paramref name="timeout"/> seconds. Returns false when it isn't running.</summary>
    public bool Stop(int? timeout, string? signal)
    {
        bool stopped;
        bool paused;
        // EndStart runs first, so a start in flight is told to cancel and has settled before the
        // state is read.
        lock (Condition)
        {
            EndStart();
            switch (state)
            {
                case State.Running:
                case State.Paused:
                case State.Restarting:
                    stopped = true;
                    stoppedByClient = true;
                    // A restart wait ends here by moving straight to Exited and pulsing, so
                    // threads blocked in Wait or WaitForExit check again and see the container
                    // stopped.
                    if (state == State.Restarting) // a crash-loop restart wait is rudely interrupted
                    {
                        state = State.Exited;
                        Monitor.PulseAll(Condition);
                    }
                    break;
                default:
                    stopped = false;
                    break;
            }
            paused = state == State.Paused;
        }
        if (!stopped)
        {
            return false;
        }
        // A paused container is resumed before it is signalled. Resume throws if the state changed
        // in the meantime, and it runs through Quietly like the kill calls below.
        if (paused)
        {
            Quietly(Resume);
        }
        // The signal comes from the argument, then the config's StopSignal, then TERM. It is
        // upper-cased and every "SIG" is removed, so "sigint" is sent as "INT".
        string stopSignal = signal ?? Text(config["StopSignal"]) ?? "TERM";
        // The grace period comes from the argument, then the config's StopTimeout, then 10
        // seconds.
        int gracePeriod = timeout ?? (int)(Integer(config["StopTimeout"]) ?? 10);
        Quietly(() => Engine.Agent.Shell("crun kill " + Id + " " + Quote(stopSignal.ToUpperInvariant().Replace("SIG", ""))));
        if (WaitForExit(gracePeriod))
        {
            return true;
        }
        // Escalation sends KILL up to 30 times, waiting one second after each, which adds roughly
        // 30 seconds after the grace period.
        for (int attempt = 0; attempt < 30; attempt++)
        {
            Quietly(() => Engine.Agent.Shell("crun kill " + Id + " KILL"));
            if (WaitForExit(1))
            {
                return true;
            }
        }
        // The result reports that a stop was issued to a stoppable container, not that it exited.
        return true;
    }

    /// <summary>Waits for a container start in flight to settle, telling it to stop the moment it can.</summary>
    private void WaitForStart()
    {
        lock (Condition)
        {
            EndStart();
        }
    }

    /// <summary>
    /// The caller must hold Condition, because Monitor.Wait requires it. The method sets
    /// cancelStart and then waits until another thread clears starting and pulses Condition.
    /// </summary>
    private void EndStart()
    {
        if (!starting)
        {
            return;
        }
        cancelStart = true;
        while (starting)
        {
            Monitor.Wait(Condition);
        }
    }

    /// <summary>
    /// The deadline is fixed once, and each wake recomputes the remaining time, because pulses also
    /// arrive for unrelated changes. With 10 seconds and an unrelated pulse at 3 seconds, it waits
    /// about 7 more. A negative value becomes 0, so a running container gives false at once. False
    /// means the wait timed out.
    /// </summary>
    private bool WaitForExit(double seconds)
    {
        DateTime deadline = DateTime.UtcNow.AddSeconds(Math.Max(0, seconds));
        lock (Condition)
        {
            while (state is State.Running or State.Paused)
            {
                TimeSpan left = deadline - DateTime.UtcNow;
                if (left <= TimeSpan.Zero || !Monitor.Wait(Condition, left))
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>Suspends the container's processes.</summary>
    public void Pause()
    {
        int exitsAtPause;
        lock (Condition)
        {
            if (state == State.Paused)
            {
                throw new ContainerError("Container " + Id + " is already paused", 409);
            }
            if (state != State.Running)
            {
                throw new ContainerError("Container " + Id + " is not running", 409);
            }
            // The exit count is noted before the agent call, which runs unlocked.
            exitsAtPause = exits;
        }
        Engine.Agent.Run("crun pause " + Id, "The container couldn't be paused");
        bool paused;
        lock (Condition)
        {
            // The state becomes Paused only if the container is still Running and no exit happened
            // during crun pause. Otherwise the exit's state stands and no event is emitted.
            paused = state == State.Running && exits == exitsAtPause;
            if (paused)
            {
                state = State.Paused;
            }
        }
        if (paused)
        {
            Engine.Emit("container", "pause", Id, EventAttributes);
        }
    }

    /// <summary>Resumes a container's processes.</summary>
    public void Resume()
    {
        int exitsAtResume;
        lock (Condition)
        {
            if (state != State.Paused)
            {
                throw new ContainerError("Container " + Id + " is not paused", 409);
            }
            // Resume uses the same exit-count check as Pause, so an exit during crun resume is not
            // overwritten with Running.
            exitsAtResume = exits;
        }
        Engine.Agent.Run("crun resume " + Id, "The container couldn't be resumed");
        bool resumed;
        lock (Condition)
        {
            resumed = state == State.Paused && exits == exitsAtResume;
            if (resumed)
            {
                state = State.Running;
            }
        }
        if (resumed)
        {
            Engine.Emit("container", "unpause", Id, EventAttributes);
        }
    }

    /// <summary>Blocks until the container has reached the wanted condition.</summary>
    public int? Wait(string waitCondition, int? since = null, Func<bool>? waiting = null)
    {
        lock (Condition)
        {
            // A caller can pass an ExitCount it read earlier as since, so an exit that happens
            // before this lock is taken still satisfies "next-exit".
            int start = since ?? exits;
            // "next-exit" needs the exit count to change, and "removed" needs removal. Any other
            // string is met once the state is neither Running nor Paused, so Created, Restarting,
            // Exited and Removing all qualify. Removal satisfies every condition.
            bool Met() => waitCondition switch
            {
                "next-exit" => exits != start || isRemoved,
                "removed" => isRemoved,
                _ => state is not (State.Running or State.Paused) || isRemoved,
            };
            while (!Met())
            {
                // Waiting happens in one-second slices. The waiting callback is polled only when a
                // slice times out without a pulse, and a false answer abandons the wait with null.
                // Without a callback the wait has no limit.
                if (!Monitor.Wait(Condition, TimeSpan.FromSeconds(1)) && waiting?.Invoke() == false)
                {
                    return null;
                }
            }
            // The exit code returned is the one current when the condition is met.
            return exitCode;
        }
    }

    public void Rename(string newName)
    {
        string oldName = Name;
        bool networked;
        lock (Condition)
        {
            // The name changes under the lock, and the saved state and fabric names are refreshed
            // after it. Fabric names are updated only when the container has endpoints.
            Name = newName;
            networked = Endpoints.Count > 0;
        }
        Engine.SaveState();
        if (networked)
        {
            Engine.Fabric.UpdateNames();
        }
        // EventAttributes is read after the rename, so "name" holds the new name and "oldName" the
        // previous one with a leading slash.
        var attributes = EventAttributes;
        attributes["oldName"] = "/" + oldName;
        Engine.Emit("container", "rename", Id, attributes);
    }

    /// <summary>Adds a published network endpoint, wiring it into the member's route when it runs.</summary>
    public bool Connect(DockerNetwork network, JsonObject endpoint)
    {
        string mode = NetworkMode ?? "";
        if (mode == "none")
        {
            throw new ContainerError("container cannot be connected to multiple networks with one of the networks in private (none) mode", 400);
        }
        if (mode is "host" || mode.StartsWith("container:", StringComparison.Ordinal))
        {
            throw new ContainerError("container sharing network namespace with another container or host cannot be connected to any other network", 403);
        }
        if (!network.HasAddresses)
        {
            throw new ContainerError("container cannot be disconnected from host network or connected to host network", 403);
        }
        DockerEngine.ValidateEndpoint(endpoint, network);
        // A deep clone of the endpoint is stored, so later changes to the caller's object have no
        // effect on it.
        JsonObject clone = Settled((JsonObject)endpoint.DeepClone());
        bool running;
        string? run;
        int boot;
        List<string> usedInterfaces;
        List<Endpoint> endpoints;
        lock (Condition)
        {
            // Unlike Stop, this waits for a start in flight to finish rather than cancelling it.
            while (starting)
            {
                Monitor.Wait(Condition);
            }
            running = state is State.Running or State.Paused && Run != null;
            // A duplicate network is rejected only while the container runs. A stopped container
            // instead has its stored endpoint config replaced.
            if (Networks.ContainsKey(network.Name) && running)
            {
                throw new ContainerError("endpoint with name " + Name + " already exists in network " + network.Name, 403);
            }
            // The dictionaries are replaced, never mutated, so references taken earlier keep a
            // consistent snapshot.
            Networks = new Dictionary<string, List<string>>(Networks) { [network.Name] = Texts(clone["Aliases"]) ?? [] };
            EndpointConfigs = new Dictionary<string, JsonObject>(EndpointConfigs) { [network.Name] = clone };
            run = Run;
            boot = RunBoot;
            usedInterfaces = Endpoints.Select(each => each.Interface).ToList();
            endpoints = Endpoints;
        }
        // When nothing is running, only the configuration is recorded and false is returned.
        if (!running || run == null)
        {
            return false;
        }
        // The lowest free ethN is chosen. With eth0 and eth2 in use, the new interface is eth1.
        int number = 0;
        while (usedInterfaces.Contains("eth" + number))
        {
            number++;
        }
        HashSet<string> named;
        // Only Engine.Networks is read here---and it's under no condition---so this thread
        // doesn't hold the container's own lock while waiting for the engine's.
        lock (Engine.Lock)
        {
            named = [.. Engine.Networks.Keys];
        }
        // This is true when the network is listed in Engine.Networks and none of the current
        // endpoints' networks are. In that case the container's Id is passed to Fabric.Change.
        bool becomesOriginal = named.Contains(network.Id) && !endpoints.Any(each => named.Contains(each.NetworkID));
        Endpoint? added = null;
        try
        {
            added = MakeEndpoint(network, clone, number, false);
            // The gateway is chosen from all endpoints, including the new one.
            Engine.Fabric.Change(run, boot, [added], [], Endpoint.GatewayOf([.. endpoints, added])?.Gateway, becomesOriginal ? Id : null);
        }
        catch
        {
            if (added != null)
            {
                Engine.Fabric.Release(Id, network.Id, added.Address);
            }
            lock (Condition)
            {
                var copy = new Dictionary<string, List<string>>(Networks);
                copy.Remove(network.Name);
                Networks = copy;
                var configs = new Dictionary<string, JsonObject>(EndpointConfigs);
                configs.Remove(network.Name);
                EndpointConfigs = configs;
            }
            throw;
        }
        bool sameRun;
        lock (Condition)
        {
            // If Run changed during the fabric call, the container stopped or restarted. The
            // endpoint belongs to a run that is gone, so its address is released and false is
            // returned.
            sameRun = Run == run;
            if (sameRun)
            {
                Endpoints = [.. Endpoints, added];
            }
        }
        if (!sameRun)
        {
            Engine.Fabric.Release(Id, network.Id, added.Address);
            return false;
        }
        RewriteHosts(becomesOriginal);
        Engine.Fabric.UpdateNames();
        return true;
    }

    public void Disconnect(DockerNetwork network, bool force)
    {
        string mode = NetworkMode ?? "";
        // Host and container network modes, and networks without addresses, are refused. A "none"
        // mode container gets the "not connected" error from the check below.
        if (mode is "host" || mode.StartsWith("container:", StringComparison.Ordinal) || !network.HasAddresses)
        {
            throw new ContainerError("container cannot be disconnected from host network or connected to host network", 403);
        }
        string? run;
        int boot;
        Endpoint? leaving;
        List<Endpoint> staying;
        lock (Condition)
        {
            while (starting)
            {
                Monitor.Wait(Condition);
            }
            if (!Networks.ContainsKey(network.Name))
            {
                throw new ContainerError("container " + Id + " is not connected to network " + network.Name, 403);
            }
            // The config entries are removed under the lock, even when no live endpoint exists, so
            // a stopped container leaves the network.
            var copy = new Dictionary<string, List<string>>(Networks);
            copy.Remove(network.Name);
            Networks = copy;
            var configs = new Dictionary<string, JsonObject>(EndpointConfigs);
            configs.Remove(network.Name);
            EndpointConfigs = configs;
            run = Run;
            boot = RunBoot;
            leaving = Endpoints.FirstOrDefault(each => each.NetworkID == network.Id);
            staying = Endpoints.Where(each => each.NetworkID != network.Id).ToList();
        }
        // With no current run, or no live endpoint on this network, the config change is the whole
        // effect.
        if (run == null || leaving is null)
        {
            return;
        }
        // Unsettling the route with the LAN before the member's interface is gone is what
        // keeps the LAN from ever seeing two endpoints claim the same address at once.
        Quietly(() => Engine.Fabric.Change(run, boot, [], [leaving], Endpoint.GatewayOf(staying)?.Gateway, null));
        // The endpoint is removed by Id from the current list, not from the snapshot, because
        // other endpoints may have changed during the fabric call.
        lock (Condition)
        {
            Endpoints = Endpoints.Where(each => each.Id != leaving.Id).ToList();
        }
        // The address is released only after the route change, so it cannot be handed out again
        // while still in use.
        Engine.Fabric.Release(Id, network.Id, leaving.Address);
        RewriteHosts(false);
        Engine.Fabric.UpdateNames();
    }

    /// <summary>Joins this container's attach stream, replaying recent log output first when asked.</summary>
    public bool Attach(Attachment attachment, bool logs, int attachedAt)
    {
        if (logs)
        {
            // Stored log output is replayed from the start, in up to three chunks of 1 MiB
            // (1,048,576 bytes), so at most the first 3 MiB are replayed. records.All stops at the
            // first record that Send refuses.
            long? cursor = 0;
            for (int pass = 0; pass < 3 && cursor != null; pass++)
            {
                long start = cursor.Value;
                cursor = Log.Stream(start, records => records.All(record => attachment.Send(record.Data, record.Stream, isTTY)), 1 << 20);
                // A pass that advanced less than 1 MiB reached the end of the log. A null cursor
                // also ends the replay.
                if (cursor != null && cursor.Value - start < (1L << 20))
                {
                    break;
                }
            }
        }
        List<Attachment> gone;
        bool registered;
        lock (Condition)
        {
            // Attachments whose clients have gone are pruned while the lock is held. They are
            // ended after the lock is released.
            gone = attachments.Where(each => each.IsClientGone).ToList();
            if (gone.Count > 0)
            {
                attachments.RemoveAll(gone.Contains);
            }
            // The attachment registers only if no exit has occurred since attachedAt and the
            // container is neither being removed nor removed. Otherwise it is ended and false is
            // returned.
            registered = exits == attachedAt && state != State.Removing && !isRemoved;
            if (registered)
            {
                attachments.Add(attachment);
            }
        }
        foreach (Attachment each in gone)
        {
            each.End();
        }
        if (!registered)
        {
            attachment.End();
        }
        return registered;
    }

    /// <summary>Writes attach stdin to whichever of the container's runs is current, waiting through a restart.</summary>
    public bool WriteStdin(byte[] data, int attachedAt)
    {
        AgentStream? target;
        lock (Condition)
        {
            // This waits without a timeout until a stream exists, the generation changes, or
            // removal begins. It depends on something pulsing Condition.
            while (stream == null && exits == attachedAt && state != State.Removing && !isRemoved)
            {
                Monitor.Wait(Condition);
            }
            // Data is written only to a stream of the same generation. A later run gets null,
            // which makes the result false.
            target = exits == attachedAt ? stream : null;
        }
        return target?.WriteStdin(data) ?? false;
    }

    /// <summary>
    /// This is the generation value that callers pass as attachedAt or since.
    /// </summary>
    public int ExitCount { get { lock (Condition) { return exits; } } }

    /// <summary>Propagates an attach stdin EOF to the current run.</summary>
    public void CloseStdin(int attachedAt)
    {
        AgentStream? target;
        lock (Condition)
        {
            if (exits != attachedAt)
            {
                return;
            }
            // With no stream yet, the EOF is recorded in stdinEnded instead of being dropped.
            if (stream == null)
            {
                stdinEnded = true;
            }
            target = stream;
        }
        target?.CloseStdin();
    }

    /// <summary>What to publish: every PortBindings entry, and then each port the image shares when PublishAllPorts is set.</summary>
    private List<(string Port, string Address, int Low, int High)> Bindings(DockerImage image)
    {
        JsonObject settings = HostConfig;
        var result = new List<(string Port, string Address, int Low, int High)>();
        if (settings["PortBindings"] is JsonObject bindings)
        {
            foreach ((string port, JsonNode? hosts) in bindings)
            {
                // A port with no host list counts as one empty entry, meaning any address and host
                // port 0.
                var choices = Objects(hosts) ?? [new JsonObject()];
                foreach (JsonObject host in choices)
                {
                    // "8080" gives (8080, 8080) and "8000-8010" gives (8000, 8010). The reversed
                    // range "9000-8000" gives (9000, 9000). An empty or unparsable value gives 0.
                    List<int> range = (Text(host["HostPort"]) ?? "").Trim().Split('-', 2, StringSplitOptions.RemoveEmptyEntries)
                        .Select(bound => ParseInt(bound) ?? 0).ToList();
                    int low = range.Count > 0 ? range[0] : 0;
                    (int lowest, int highest) = range.Count == 2 && range[0] > 0 && range[0] <= range[1] ? (range[0], range[1]) : (low, low);
                    result.Add((port, Text(host["HostIp"]) ?? "", lowest, highest));
                }
            }
        }
        if (Flag(settings["PublishAllPorts"]))
        {
            // Exposed ports from the container config and the image config (which may be null) are
            // merged, deduplicated and sorted ordinally. Only those without an explicit binding
            // are added, with host port 0.
            foreach (string port in Keys(config["ExposedPorts"]).Concat(Keys(image?.Config["ExposedPorts"])).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList())
            {
                if (!result.Any(binding => binding.Port == port))
                {
                    result.Add((port, "", 0, 0));
                }
            }
        }
        return result;
    }

    /// <summary>Every loopback<c> → </c>host port the client asked for, except the Docker API's own.</summary>
    public static IEnumerable<(string Proto, int VM, int Container)> RelayedPorts(Dictionary<string, List<HostPort>> assigned)
    {
        foreach ((string port, List<HostPort> hostPorts) in assigned)
        {
            // A key such as "80/udp" splits into 80 and "udp". "80" alone defaults to tcp, and a
            // non-numeric port is skipped.
            string[] parts = port.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || ParseInt(parts[0]) is not int number)
            {
                continue;
            }
            string proto = parts.Length > 1 ? parts[1] : "tcp";
            // Each distinct host port yields (protocol, host port, container port), in ascending
            // order.
            foreach (int hostPort in hostPorts.Select(hostPort => hostPort.Port).Distinct().Order())
            {
                if (proto != "tcp" || hostPort != 1236)
                {
                    yield return (proto, hostPort, number);
                }
            }
        }
    }

    /// <summary>Opens this container's published ports; published ports are claimed alone, not shared across members.</summary>
    private (List<PublishedPort> Ports, Dictionary<string, List<HostPort>> Assigned) OpenPorts(DockerImage image)
    {
        var assigned = new Dictionary<string, List<HostPort>>();
        var opened = new List<PublishedPort>();
        string mode = NetworkMode;
        // "none" mode publishes nothing.
        if (mode == "none")
        {
            return (new List<PublishedPort>(), assigned);
        }
        Func<string> target = PortTarget;
        try
        {
            foreach ((string port, string address, int low, int high) in Bindings(image))
            {
                // Specs that ParsePortSpec rejects are skipped.
                if (ParsePortSpec(port) is not (int number, bool udp))
                {
                    continue;
                }
                PublishedPort? opening = null;
                ContainerError? failure = null;
                // Each host port in the range is tried in turn, and the first that opens wins. A
                // 0-0 binding is a single attempt at port 0.
                for (int hostPort = low; hostPort <= high; hostPort++)
                {
                    try
                    {
                        opening = new PublishedPort(address, hostPort, udp, Engine.Agent, number, target);
                        break;
                    }
                    catch (ContainerError error)
                    {
                        failure = error;
                    }
                }
                if (opening == null)
                {
                    // A range that fails entirely gives an "already allocated" error for the whole
                    // range. A single port rethrows its own error.
                    if (high > low)
                    {
                        string where = address.Length == 0 ? "0.0.0.0" : address;
                        throw new ContainerError($"Bind for {where}:{low}-{high} failed: port is already allocated", 500);
                    }
                    throw failure ?? new ContainerError("The published port couldn't be opened.", 500);
                }
                opened.Add(opening);
                if (!assigned.TryGetValue(port, out List<HostPort>? hostPorts))
                {
                    assigned[port] = hostPorts = [];
                }
                hostPorts.Add(new HostPort(address, opening.Port));
            }
        }
        catch
        {
            // Any failure closes every port opened so far before rethrowing.
            PublishedPort.Close(opened);
            throw;
        }
        // Host mode also opens each exposed port on the same number toward 127.0.0.1. These ports
        // are not recorded in assigned, and any that fail to open are skipped.
        if (mode == "host")
        {
            foreach (string port in Keys(config["ExposedPorts"]).Concat(Keys(image?.Config["ExposedPorts"])).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList())
            {
                if (ParsePortSpec(port) is (int number, bool udp))
                {
                    try
                    {
                        opened.Add(new PublishedPort("", number, udp, Engine.Agent, number, () => "127.0.0.1"));
                    }
                    catch (ContainerError) { }
                }
            }
        }
        return (opened, assigned);
    }

    public string LogName => $"{Name} ({ShortId}, {Image})";

    public Dictionary<string, string> EventAttributes
    {
        get
        {
            // A new dictionary is built on every read, so Rename can add oldName without side
            // effects. The image and name keys override labels with the same names.
            var attributes = MergedLabels();
            attributes["image"] = Image;
            attributes["name"] = Name;
            return attributes;
        }
    }

    /// <summary>The image's labels, beneath the container's own.</summary>
    private Dictionary<string, string> MergedLabels()
    {
        // Image labels are written first and container labels second, so a container label wins on
        // a key clash.
        var merged = new Dictionary<string, string>();
        if (Engine.Images.Lookup(ImageID)?.Labels is { } imageLabels)
        {
            foreach ((string key, string value) in imageLabels)
            {
                merged[key] = value;
            }
        }
        foreach ((string key, string value) in TextMap(config["Labels"]) ?? [])
        {
            merged[key] = value;
        }
        return merged;
    }

    private string StatusText
    {
        get
        {
            lock (Condition)
            {
                // A missing timestamp falls back to now, which shows a duration near zero.
                // Restarting shows the last exit code. Any state not listed, such as Exited, uses
                // the Exited text.
                return state switch
                {
                    State.Running => "Up " + Duration(startedAt ?? DateTime.UtcNow) + HealthSuffix,
                    State.Paused => "Up " + Duration(startedAt ?? DateTime.UtcNow) + " (Paused)",
                    State.Restarting => $"Restarting ({exitCode}) {Duration(finishedAt ?? DateTime.UtcNow)} ago",
                    State.Created => "Created",
                    State.Removing => "Removal In Progress",
                    _ => $"Exited ({exitCode}) {Duration(finishedAt ?? DateTime.UtcNow)} ago",
                };
            }
        }
    }

    /// <summary>
    /// An empty health status adds nothing. "starting" gains a "health: " prefix, and any other
    /// status is shown bare, for example "(healthy)".
    /// </summary>
    private string HealthSuffix => Health.Status switch
    {
        "" => "",
        "starting" => " (health: starting)",
        var status => " (" + status + ")",
    };
}
