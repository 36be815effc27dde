/*
 * Turns a container's host configuration and image into an OCI runtime spec, then supervises the
 * process started from it until it exits. MakeSpec builds that spec. Pump reads the agent stream
 * and hands output frames to Output, which writes to the log and to live attachments. On the exit
 * frame, or when the stream ends, Pump calls Finish. Finish tears down runtime state, decides
 * whether to restart or auto-remove, and schedules Relaunch after a backoff delay. Kill and
 * Restart set client flags under Condition, and ShouldRestart reads those flags, so these methods
 * share that lock and use PulseAll to wake waiters.
 */
using System.Text.Json.Nodes;

namespace DrataFen.Source.Containers;

// One container's runtime state, the OCI configuration every process inside it runs under,
// and the monitor that survives any individual client: it pumps the agent frames, fans
// output out to attachments, and reaps the bundle and recreates the process when the restart
// policy asks.
internal sealed partial class DockerContainer
{
    /// <summary>
    /// Builds the process, mounts, namespaces, cgroup resources, sysctls and seccomp sections from
    /// HostConfig, the resolved user, per-target mount sources and the network setup, and returns
    /// the complete spec document.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "InconsistentlySynchronizedField")]
    private JsonObject MakeSpec(DockerImage image,
        (int Uid, int Gid, List<int> Additional) user,
        Dictionary<string, string> sources,
        NetworkSetup network)
    {
        var host = HostConfig;
        var privileged = Flag(host["Privileged"]);

        // The open-files limit defaults to 1048576. A Ulimits entry named "nofile" replaces it,
        // because the loop below first removes any existing entry of the same type.
        var rlimits = new List<JsonObject>
        {
            new JsonObject { ["type"] = "RLIMIT_NOFILE", ["hard"] = 1048576, ["soft"] = 1048576 }
        };
        foreach (var ulimit in Objects(host["Ulimits"]) ?? [])
        {
            if (Text(ulimit["Name"]) is { } name)
            {
                // For example, Name "nofile" becomes "RLIMIT_NOFILE". Removing before adding means
                // the last Ulimits entry for a name wins. A missing Hard or Soft becomes 0, and
                // entries without a Name are skipped.
                var type = "RLIMIT_" + name.ToUpperInvariant();
                rlimits.RemoveAll(entry => Text(entry["type"]) == type);
                rlimits.Add(new JsonObject
                {
                    ["type"] = type,
                    ["hard"] = ulimit["Hard"]?.DeepClone() ?? 0,
                    ["soft"] = ulimit["Soft"]?.DeepClone() ?? 0
                });
            }
        }

        var caps = Capabilities;
        var process = new JsonObject
        {
            ["terminal"] = false,
            ["user"] = new JsonObject
            {
                ["uid"] = user.Uid,
                ["gid"] = user.Gid,
                ["additionalGids"] = JsonArrayOf(user.Additional)
            },
            ["args"] = JsonArrayOf(ProcessArguments(image)),
            ["env"] = JsonArrayOf(Environment(image, ProcessEnvironment(network.Endpoints))),
            ["cwd"] = WorkingDirectory(image),
            ["capabilities"] = new JsonObject
            {
                ["bounding"] = JsonArrayOf(caps),
                ["effective"] = JsonArrayOf(caps),
                ["permitted"] = JsonArrayOf(caps)
            },
            ["rlimits"] = JsonArrayOf(rlimits),
            ["noNewPrivileges"] = (Texts(host["SecurityOpt"]) ?? []).Contains("no-new-privileges")
        };

        // A ShmSize of 0 or less, or none at all, gives /dev/shm the 67108864-byte default further
        // down.
        var shmSize = Integer(host["ShmSize"]) ?? 0L;
        var etcFolder = Folder;
        var hostname = Hostname;
        // A container joined to another's network namespace bind-mounts that owner's hosts,
        // hostname and resolv.conf files and takes its hostname, so both see the same name
        // resolution.
        if (network.Mode is NetworkSetup.NamespaceMode.Joined joinedMode)
        {
            etcFolder = joinedMode.Owner.Folder;
            hostname = joinedMode.Owner.Hostname;
        }
        // Only privileged containers get sysfs and the cgroup filesystem writable.
        var sysRW = privileged ? "rw" : "ro";

        var mounts = new List<JsonObject>
        {
            SpecMount("/proc", type: "proc", source: "proc"),
            SpecMount("/dev", type: "tmpfs", source: "tmpfs", "nosuid", "strictatime", "mode=755",
                "size=65536k"),
            SpecMount("/dev/pts", type: "devpts", source: "devpts", "nosuid", "noexec", "newinstance",
                "ptmxmode=0666", "mode=0620", "gid=5"),
            SpecMount("/dev/shm", type: "tmpfs", source: "shm",
                "nosuid", "noexec", "nodev", "mode=1777", "size=" + (shmSize > 0 ? shmSize : 67108864)),
            SpecMount("/dev/mqueue", type: "mqueue", source: "mqueue", "nosuid", "noexec", "nodev"),
            SpecMount("/sys", type: "sysfs", source: "sysfs", "nosuid", "noexec", "nodev", sysRW),
            SpecMount("/sys/fs/cgroup", type: "cgroup", source: "cgroup", "nosuid", "noexec", "nodev",
                "relatime", sysRW),
            SpecMount("/etc/hosts", type: "bind", source: etcFolder + "/hosts", "rbind", "rw"),
            SpecMount("/etc/hostname", type: "bind", source: etcFolder + "/hostname", "rbind", "rw"),
            SpecMount("/etc/resolv.conf", type: "bind", source: etcFolder + "/resolv.conf", "rbind", "rw")
        };

        if (Flag(host["Init"]))
        {
            // With Init set, a static init binary is bound read-only at this path.
            mounts.Add(SpecMount("/sbin/docker-init", type: "bind", source: "/sbin/tini-static", "rbind", "ro"));
        }

        // Shallowest first, so an anonymous volume over /app masks one inside it.
        foreach (var mount in Mounts(true).OrderBy(mount => Depth(mount.Target)))
        {
            // tmpfs volumes keep their own options, with "ro" appended when read-only. Every other
            // kind becomes a bind mount whose source is looked up by target in sources, falling
            // back to the mount's declared Source.
            if (mount.Kind == "tmpfs")
            {
                mounts.Add(SpecMount(mount.Target, type: "tmpfs", source: "tmpfs", [.. mount.Options,
                    .. mount.ReadOnly ? new[] { "ro" } : []]));
            }
            else
            {
                mounts.Add(SpecMount(mount.Target, type: "bind", source:
                    sources.GetValueOrDefault(mount.Target) ?? mount.Source,
                    "rbind", mount.ReadOnly ? "ro" : "rw"));
            }
        }

        // These five namespaces are always requested fresh. JoinNamespace gets the list by ref
        // together with the PidMode and IpcMode strings, so it can rewrite the pid and ipc
        // entries.
        List<JsonObject> namespaces =
        [
            new JsonObject { ["type"] = "pid" },
            new JsonObject { ["type"] = "ipc" },
            new JsonObject { ["type"] = "uts" },
            new JsonObject { ["type"] = "mount" },
            new JsonObject { ["type"] = "cgroup" }
        ];
        JoinNamespace("pid", Text(host["PidMode"]), ref namespaces);
        JoinNamespace("ipc", Text(host["IpcMode"]), ref namespaces);

        switch (network.Mode)
        {
            case NetworkSetup.NamespaceMode.Own:
                // Without a namespace name, no network entry is added, and the spec then lists no
                // network namespace.
                if (network.Run is { } name)
                {
                    namespaces.Add(new JsonObject { ["type"] = "network", ["path"] = "/run/netns/" + name });
                }
                break;
            case NetworkSetup.NamespaceMode.Joined joined:
                string? joinedName;
                // Run belongs to another object, so it is read under that object's own lock rather
                // than this one.
                lock (joined.Owner.Condition)
                {
                    joinedName = joined.Owner.Run;
                }
                if (joinedName != null)
                {
                    namespaces.Add(new JsonObject
                    {
                        ["type"] = "network",
                        ["path"] = "/run/netns/" + joinedName
                    });
                }
                break;
        }

        var resources = new JsonObject
        {
            ["devices"] = JsonArrayOf([new JsonObject { ["allow"] = privileged, ["access"] = "rwm" }])
        };
        if (Integer(host["Memory"]) is > 0 and var limit)
        {
            resources["memory"] = new JsonObject { ["limit"] = limit };
        }
        var cpu = new JsonObject();
        if (Integer(host["CpuShares"]) is > 0 and var shares)
        {
            cpu["shares"] = shares;
        }
        // NanoCpus takes precedence over CpuQuota. For example, NanoCpus 1500000000 (1.5 CPUs)
        // gives a quota of 150000 per 100000 period. CpuQuota without CpuPeriod also uses a 100000
        // period.
        if (Integer(host["NanoCpus"]) is > 0 and var nanos)
        {
            // quota microseconds every 100ms is 1e9 nanoseconds: quota = NanoCpus / 10000
            cpu["quota"] = nanos / 10000;
            cpu["period"] = 100000;
        }
        else if (Integer(host["CpuQuota"]) is > 0 and var quota)
        {
            cpu["quota"] = quota;
            cpu["period"] = Integer(host["CpuPeriod"]) ?? 100000L;
        }
        // Zero or negative limits are all omitted, and the cpu object is added only when at least
        // one field was set.
        if (cpu.Count > 0)
        {
            resources["cpu"] = cpu;
        }
        if (Integer(host["PidsLimit"]) is > 0 and var pids)
        {
            resources["pids"] = new JsonObject { ["limit"] = pids };
        }

        // Privileged containers see the whole of /proc and /sys, with nothing masked or made
        // read-only.
        var maskedPaths = privileged
            ? Array.Empty<string>()
            : [
                "/proc/acpi", "/proc/asound", "/proc/kcore", "/proc/keys", "/proc/latency_stats",
                "/proc/timer_list", "/proc/timer_stats", "/proc/sched_debug", "/sys/firmware", "/proc/scsi"
            ];
        var readonlyPaths = privileged ? Array.Empty<string>() : [.. new[] { "/proc/bus", "/proc/fs",
                "/proc/irq", "/proc/sys", "/proc/sysrq-trigger" }];
        var linux = new JsonObject
        {
            ["namespaces"] = JsonArrayOf(namespaces),
            ["resources"] = resources,
            ["cgroupsPath"] = "/dratafen/" + Id,
            ["maskedPaths"] = JsonArrayOf(maskedPaths),
            ["readonlyPaths"] = JsonArrayOf(readonlyPaths)
        };

        var sysctls = TextMap(host["Sysctls"]) ?? new Dictionary<string, string>();
        // TryAdd lets user-supplied Sysctls win. With its own network namespace, the container may
        // bind ports from 0 and every group may ping. A non-empty Domainname is applied the same
        // way.
        if (network.Mode is NetworkSetup.NamespaceMode.Own)
        {
            sysctls.TryAdd("net.ipv4.ip_unprivileged_port_start", "0");
            sysctls.TryAdd("net.ipv4.ping_group_range", "0 2147483647");
        }
        if (NonEmpty(Text(config["Domainname"])) is { } domain)
        {
            sysctls.TryAdd("kernel.domainname", domain);
        }
        if (sysctls.Count > 0)
        {
            linux["sysctl"] = JsonMap(sysctls);
        }

        try
        {
            // An invalid seccomp option is reported as a client error with status 400, not as an
            // internal failure.
            if (SeccompProfile.Spec(Texts(host["SecurityOpt"]) ?? [], privileged, caps) is { } seccomp)
            {
                linux["seccomp"] = seccomp;
            }
        }
        catch (SeccompProfile.Failure failure)
        {
            throw new ContainerError(failure.Description, 400);
        }

        return new JsonObject
        {
            ["ociVersion"] = "1.0.0",
            ["process"] = process,
            ["root"] = new JsonObject { ["path"] = Rootfs, ["readonly"] = Flag(host["ReadonlyRootfs"]) },
            ["hostname"] = hostname,
            ["mounts"] = JsonArrayOf(mounts),
            ["linux"] = linux,
            ["annotations"] = new JsonObject { ["org.dratafen.container"] = Id }
        };
    }

    /// <summary>
    /// The options key is left out entirely when none are passed, as for /proc.
    /// </summary>
    private static JsonObject SpecMount(string destination, string? type, string? source,
        params string[] options)
    {
        var mount = new JsonObject { ["destination"] = destination, ["type"] = type, ["source"] = source };
        if (options.Length > 0)
        {
            mount["options"] = JsonArrayOf(options);
        }
        return mount;
    }

    // Drains the agent in the background, which owns all output accounting, then finishes
    // the container from the single exit event.
    private void Pump(AgentStream stream, List<AgentFrame> early)
    {
        int? status = null;
        void Handle(AgentFrame frame)
        {
            switch (frame)
            {
                case AgentFrame.Stdout { Data: var data }:
                    Output(data, 1);
                    break;
                case AgentFrame.Stderr { Data: var data }:
                    Output(data, 2);
                    break;
                case AgentFrame.Exited { Status: var code }:
                    status = code;
                    break;
            }
        }

        foreach (var frame in early)
        {
            Handle(frame);
        }
        while (status == null && stream.Next() is { } frame)
        {
            Handle(frame);
        }
        stream.Close();
        Finish(status ?? 255, status == null ? "the container VM stopped" : "");
    }

    private void Output(byte[] data, byte stream)
    {
        // The log is written before any attachment, so output reaches the log even with no one
        // attached.
        Log.Append(data, stream);
        List<Attachment> snapshot;
        lock (Condition)
        {
            // Sends happen on a copy taken outside the lock. An attachment whose Send returns
            // false is then dropped under the lock.
            snapshot = attachments.ToList();
        }
        foreach (var attachment in snapshot)
        {
            if (!attachment.Send(data, stream, isTTY))
            {
                lock (Condition)
                {
                    attachments.Remove(attachment);
                }
            }
        }
    }

    public void VmStopped()
    {
        // Takes the current stream under the lock and closes it outside it. With no process
        // running, the stream is null and nothing happens.
        AgentStream? stream;
        lock (Condition)
        {
            stream = this.stream;
        }
        stream?.Close();
    }

    private void Finish(int code, string error)
    {
        List<PublishedPort> listeners;
        lock (Condition)
        {
            // Listeners are swapped for an empty list under the lock, and closed outside it.
            listeners = this.listeners;
            this.listeners = [];
        }
        PublishedPort.Close(listeners);
        Health.Stop();
        Engine.Fabric.Release(Id);

        var autoRemove = Flag(Host("AutoRemove"));

        bool keep;
        bool removing;
        List<Endpoint> endpoints;
        List<Attachment> leaving;
        lock (Condition)
        {
            stream = null;
            stdinEnded = false;
            endpoints = Endpoints;
            Endpoints = [];
            Run = null;
            ports = new Dictionary<string, List<HostPort>>();

            // A process that held open for ten seconds of its supervision is doing fine, so
            // the counter starts over there; the anti-flapping rule then applies ordinarily.
            backoff = DateTime.UtcNow - (startedAt ?? DateTime.MinValue) >= TimeSpan.FromSeconds(10)
                ? 0 : backoff + 1;
            exitCode = code;
            // ShouldRestart requires Condition to be held, which it is here.
            keep = ShouldRestart(code);
            state = keep ? State.Restarting : State.Exited;
            pid = 0;
            finishedAt = DateTime.UtcNow;
            errorMessage = error;
            exits++;

            leaving = attachments.ToList();
            attachments.Clear();
            // Wakes threads blocked on Condition, such as Wait, now that the state is Restarting
            // or Exited.
            Monitor.PulseAll(Condition);
            // Auto-removal is skipped during a client Restart. A kept restart also takes
            // precedence over it below.
            removing = !restartingByClient && autoRemove;
        }

        foreach (var attachment in leaving)
        {
            attachment.End();
        }
        // Names are refreshed once for all dropped endpoints, before the per-endpoint disconnect
        // events.
        if (endpoints.Count > 0)
        {
            Engine.Fabric.UpdateNames();
        }
        foreach (var endpoint in endpoints)
        {
            Engine.Emit("network", "disconnect", endpoint.NetworkID, new Dictionary<string, string>
            {
                ["container"] = Id,
                ["name"] = endpoint.NetworkName,
                ["type"] = NetworkType(endpoint)
            });
        }

        var dieAttributes = EventAttributes;
        dieAttributes["exitCode"] = code.ToString(System.Globalization.CultureInfo.InvariantCulture);
        Engine.Emit("container", "die", Id, dieAttributes);
        Engine.SaveState();

        if (keep)
        {
            double delay;
            lock (Condition)
            {
                restartCount++;
                // The delay is capped at 60 seconds: backoff 11 or more gives exponent 10, so
                // 0.1·1024 = 102.4 s, clamped to 60.
                delay = Math.Min(
                    60.0, 0.1 * Math.Pow(2, Math.Min(Math.Max(backoff - 1, 0), 10)));
            }
            new Thread(() =>
            {
                Thread.Sleep(TimeSpan.FromSeconds(delay));
                // Relaunch checks the state again, because a client may have started, restarted or
                // removed the container during the sleep.
                Relaunch();
            })
            { IsBackground = true, Name = "container " + ShortId + " restart" }.Start();
        }
        else if (removing)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                Quietly(() => Remove(true, true));
            });
        }
    }

    private void Relaunch()
    {
        lock (Condition)
        {
            // Gives up if the state changed during the delay, the container is being removed, or
            // another start is already underway.
            if (state != State.Restarting || isRemoved || removalClaimed || starting)
            {
                return;
            }
            starting = true;
            cancelStart = false;
        }
        try
        {
            Launch();
            Engine.Emit("container", "restart", Id, EventAttributes);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            List<Attachment> leaving;
            lock (Condition)
            {
                state = State.Exited;
                errorMessage = exception.Message;
                finishedAt = DateTime.UtcNow;
                stdinEnded = false;
                exits++;
                Monitor.PulseAll(Condition);
                leaving = attachments.ToList();
                attachments.Clear();
            }
            foreach (var attachment in leaving)
            {
                attachment.End();
            }
        }
        finally
        {
            lock (Condition)
            {
                starting = false;
                Monitor.PulseAll(Condition);
            }
        }
    }

    // Caller holds Condition.
    private bool ShouldRestart(int code)
    {
        // Nothing restarts once the container has been removed or while the VM is down.
        if (isRemoved || !Engine.Vm.IsRunning)
        {
            return false;
        }
        var policy = Host("RestartPolicy") as JsonObject ?? new JsonObject();
        switch (Text(policy["Name"]) ?? "")
        {
            case "always" or "unless-stopped":
                return !stoppedByClient;
            case "on-failure":
                var max = Integer(policy["MaximumRetryCount"]) ?? 0;
                // MaximumRetryCount 0 means unlimited. With 3, restarts happen while restartCount
                // is 0, 1 and 2, and the fourth failure stays Exited.
                return code != 0 && !stoppedByClient && (max == 0 || restartCount < max);
            default:
                return false;
        }
    }

    /// <summary>
    /// Restart is Stop, a wait for the process to leave the running state, and an honest
    /// Start. The supervisor reads the restartingByClient flag so that auto-removal doesn't
    /// race the window between the two.
    /// </summary>
    public void Restart(int? timeout, string? signal)
    {
        lock (Condition)
        {
            restartingByClient = true;
        }
        try
        {
            Stop(timeout, signal);
        }
        catch
        {
            // A failed Stop clears the flag again, so a later exit may still auto-remove.
            lock (Condition)
            {
                restartingByClient = false;
            }
            throw;
        }
        // Waits for the process to leave the running state before Start; the flag is cleared only
        // after that wait.
        Wait("not-running", null, null);
        lock (Condition)
        {
            restartingByClient = false;
        }
        Start();
    }

    public void Kill(string signal = "KILL")
    {
        string signalName;
        Dictionary<string, string> attributes;
        lock (Condition)
        {
            // Only Running or Paused containers accept signals; any other state is a 409 conflict.
            switch (state)
            {
                case State.Running:
                case State.Paused:
                    break;
                default:
                    throw new ContainerError(
                        $"cannot kill container: {ShortId}: container {Id} is not running", 409);
            }
            // Set before the signal is sent: the supervisor reads this flag when it decides
            // whether to keep restarting.
            stoppedByClient = true;
        }
        // A "SIG" prefix is matched case-insensitively but stripped from the original text:
        // "sigterm" becomes "term". A signal of just "SIG" leaves an empty name, and KILL is sent
        // instead.
        signalName = signal.ToUpperInvariant().StartsWith("SIG", StringComparison.Ordinal)
            ? signal[3..] : signal;
        Engine.Agent.Run(
            "crun kill " + Id + " " + Quote(signalName.Length == 0 ? "KILL" : signalName),
            "The signal couldn't be sent");
        attributes = EventAttributes;
        attributes["signal"] = signalName;
        Engine.Emit("container", "kill", Id, attributes);
    }
}
