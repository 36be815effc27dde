/*
 * Builds the JSON that a Docker-compatible API returns for one container: the short entry used in
 * container lists, the full inspect document, and the port, network and mount sections inside
 * them. Each builder copies the changing runtime fields (state, port bindings, exit code, exec
 * IDs) while holding the Condition lock, then does image lookup, network resolution and JSON
 * assembly after releasing it. The image's configuration sits beneath the container's own config,
 * so the image supplies a value only where the container leaves it unset. Fields that are absent
 * are filled with fixed defaults, so the output keeps a steady set of keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace DrataFen.Source.Containers;

internal sealed partial class DockerContainer
{
    /// <summary>
    /// Turns the time elapsed since a UTC moment into a phrase, truncating to whole units: 150
    /// seconds gives "2 minutes", 5400 gives "About an hour", and 90000 gives "1 days". A moment in
    /// the future gives negative seconds and so "Less than a second".
    /// </summary>
    public static string Duration(DateTime since)
    {
        // The cast drops the fraction, so 59.9 seconds counts as 59 and still reads "59 seconds".
        var seconds = (long)(DateTime.UtcNow - since).TotalSeconds;
        if (seconds < 1) return "Less than a second";
        if (seconds == 1) return "1 second";
        if (seconds < 60) return seconds + " seconds";
        if (seconds < 120) return "About a minute";
        if (seconds < 3600) return (seconds / 60) + " minutes";
        if (seconds < 7200) return "About an hour";
        if (seconds < 86400) return (seconds / 3600) + " hours";
        return (seconds / 86400) + " days";
    }

    /// <summary>
    /// Returns an empty object unless the container is running or paused. Otherwise every exposed
    /// port from the container or its image is first added with a null value. Then each bound port
    /// is overwritten with its binding entries. For example, if 80/tcp and 443/tcp are exposed and
    /// only 80/tcp is bound, 443/tcp stays null and 80/tcp holds an array.
    /// </summary>
    JsonObject PortsJson()
    {
        var json = new JsonObject();
        Dictionary<string, List<HostPort>> snapshot;
        DockerImage? image;
        lock (Condition)
        {
            if (state is not (State.Running or State.Paused)) return json;
            // The port map is copied under the lock, so the loop below runs over a fixed set of
            // keys. The lists inside it are not copied.
            snapshot = new Dictionary<string, List<HostPort>>(ports);
        }
        image = Engine.Images.Lookup(ImageID);
        foreach (var key in Keys(config["ExposedPorts"]).Concat(Keys(image?.Config["ExposedPorts"])))
        {
            json[key] = null;
        }
        foreach (var (key, hostPorts) in snapshot)
        {
            json[key] = JsonArrayOf(hostPorts.SelectMany(hostPort => hostPort.Entries));
        }
        return json;
    }

    /// <summary>
    /// Builds one object per attached network, keyed by network name. The object combines the
    /// stored endpoint config with the live endpoint, if one exists, and the network resolved
    /// through the engine.
    /// </summary>
    JsonObject NetworksJson()
    {
        var json = new JsonObject();
        Dictionary<string, List<string>> networks;
        Dictionary<string, JsonObject> endpointConfigs;
        List<Endpoint> endpoints;
        lock (Condition)
        {
            networks = Networks;
            endpointConfigs = EndpointConfigs;
            endpoints = Endpoints;
        }
        foreach (var (network, aliasesList) in networks)
        {
            DockerNetwork? resolved;
            // Condition is not held at this point, so this method never holds the engine lock and
            // the container lock at the same time.
            lock (Engine.Lock) resolved = Engine.FindNetwork(network);
            var endpointConfig = endpointConfigs.GetValueOrDefault(network) ?? new JsonObject();
            var endpoint = endpoints.FirstOrDefault(each => each.NetworkName == network);
            var dnsNames = new List<string>();
            // DNS names are produced only for a network that resolves and is not predefined. They
            // run in the order name, aliases, short ID, hostname, and only the first copy of each
            // is kept. A name "web" with alias "web" yields web, the short ID, then the hostname.
            if (resolved is { IsPredefined: false })
            {
                foreach (var alias in (IEnumerable<string>)[Name, ..aliasesList, ShortId, Hostname])
                {
                    if (!dnsNames.Contains(alias)) dnsNames.Add(alias);
                }
            }
            // The live endpoint's MAC is preferred over the configured one. Gateway is blank when
            // the network's Internal option is set. The IPv6 fields are always empty or zero.
            json[network] = new JsonObject
            {
                ["IPAMConfig"] = endpointConfig["IPAMConfig"]?.DeepClone(),
                ["Links"] = endpointConfig["Links"]?.DeepClone(),
                ["Aliases"] = aliasesList.Count == 0 ? null : JsonArrayOf(aliasesList),
                ["MacAddress"] = endpoint != null ? endpoint.Mac : endpointConfig["MacAddress"]?.DeepClone() ?? "",
                ["DriverOpts"] = endpointConfig["DriverOpts"]?.DeepClone(),
                ["GwPriority"] = Integer(endpointConfig["GwPriority"]) ?? 0,
                ["NetworkID"] = resolved?.Id ?? network,
                ["EndpointID"] = endpoint?.Id ?? "",
                ["Gateway"] = resolved != null && Flag(resolved.Options["Internal"]) ? "" : endpoint?.Gateway.ToString() ?? "",
                ["IPAddress"] = endpoint?.Address.ToString() ?? "",
                ["IPPrefixLen"] = endpoint?.Subnet.Prefix ?? 0,
                ["IPv6Gateway"] = "",
                ["GlobalIPv6Address"] = "",
                ["GlobalIPv6PrefixLen"] = 0,
                ["DNSNames"] = dnsNames.Count == 0 ? null : JsonArrayOf(dnsNames)
            };
        }
        return json;
    }

    /// <summary>
    /// Builds the container-list entry from the engine passed in. It adds one port object per host
    /// IP of each binding: key "8080/udp" gives PrivatePort 8080 and Type udp. A key with no
    /// protocol part defaults to tcp, and an unparsable number becomes 0.
    /// </summary>
    public JsonObject Summary(DockerEngine engine)
    {
        var image = engine.Images.Lookup(ImageID);
        Dictionary<string, List<HostPort>> snapshot;
        bool running;
        string stateName;
        lock (Condition)
        {
            snapshot = new Dictionary<string, List<HostPort>>(ports);
            running = state is State.Running or State.Paused;
            stateName = DockerContainerStateNames.RawValue(state);
        }
        var portsJson = new JsonArray();
        foreach (var (key, hostPorts) in snapshot)
        {
            var privateParts = key.Split('/', StringSplitOptions.RemoveEmptyEntries);
            foreach (var hostPort in hostPorts)
            {
                foreach (var ip in hostPort.HostIps)
                {
                    portsJson.Add(new JsonObject
                    {
                        ["IP"] = ip,
                        ["PrivatePort"] = privateParts.Length == 0 ? 0 : ParseInt(privateParts[0]) ?? 0,
                        ["PublicPort"] = hostPort.Port,
                        ["Type"] = privateParts.Length > 1 ? privateParts[1] : "tcp"
                    });
                }
            }
        }
        // Exposed ports from the container and the image are merged into a set, so a port listed
        // by both counts once.
        var exposed = Keys(config["ExposedPorts"]).Concat(Keys(image?.Config["ExposedPorts"])).ToHashSet();
        if (running)
        {
            // For a running or paused container, exposed ports with no binding are listed without
            // IP or PublicPort. They are sorted ordinally so their order stays the same between
            // calls.
            foreach (var key in exposed.Except(snapshot.Keys).Order(StringComparer.Ordinal))
            {
                var parts = key.Split('/', StringSplitOptions.RemoveEmptyEntries);
                portsJson.Add(new JsonObject
                {
                    ["PrivatePort"] = parts.Length == 0 ? 0 : ParseInt(parts[0]) ?? 0,
                    ["Type"] = parts.Length > 1 ? parts[1] : "tcp"
                });
            }
        }
        // The image's process arguments are joined with spaces. If the image cannot be found,
        // Command is empty.
        var command = image == null ? [] : ProcessArguments(image);
        return new JsonObject
        {
            ["Id"] = Id,
            ["Names"] = JsonArrayOf(["/" + Name]),
            ["Image"] = Image,
            ["ImageID"] = ImageID,
            ["Command"] = string.Join(' ', command),
            ["Created"] = UnixSeconds(Created),
            ["Ports"] = portsJson,
            ["Labels"] = JsonMap(TextMap(config["Labels"]) ?? []),
            ["State"] = stateName,
            ["Status"] = StatusText,
            ["HostConfig"] = new JsonObject { ["NetworkMode"] = NetworkMode ?? "bridge" },
            ["NetworkSettings"] = new JsonObject { ["Networks"] = NetworksJson() },
            ["Mounts"] = JsonArrayOf(Mounts(true).Select(MountJson))
        };
    }

    /// <summary>
    /// Source prefers the path as given over the resolved one. Propagation is rprivate only for
    /// bind mounts. Only named mounts get Name and the "local" Driver.
    /// </summary>
    static JsonObject MountJson(Mount mount)
    {
        var result = new JsonObject
        {
            ["Type"] = mount.Kind,
            ["Source"] = mount.Given ?? mount.Source,
            ["Destination"] = mount.Target,
            ["Mode"] = mount.ReadOnly ? "ro" : "",
            ["RW"] = !mount.ReadOnly,
            ["Propagation"] = mount.Kind == "bind" ? "rprivate" : ""
        };
        if (mount.Name is { } name)
        {
            result["Name"] = name;
            result["Driver"] = "local";
        }
        return result;
    }

    /// <summary>
    /// Builds the full inspect document. It starts from a deep copy of the stored config, merges in
    /// image values when the image is found, fills missing config and host fields with defaults,
    /// and adds a state object read under the lock.
    /// </summary>
    public JsonObject Inspect()
    {
        var image = Engine.Images.Lookup(ImageID);
        var imageArgs = image == null ? new List<string>() : ProcessArguments(image);
        // The deep copy keeps the edits below from reaching the container's stored config.
        var configJson = (JsonObject)config.DeepClone();
        if (image != null)
        {
            var baseConfig = image.Config;
            configJson["Env"] = JsonArrayOf(Environment(image, null));
            var (entrypoint, cmd) = MergedCommand(image);
            configJson["Cmd"] = cmd is null ? null : JsonArrayOf(cmd);
            configJson["Entrypoint"] = entrypoint is null ? null : JsonArrayOf(entrypoint);
            var workingDirectory = WorkingDirectory(image);
            // A working directory of "/" is treated as unset and falls back to the image's
            // WorkingDir, or to "" if the image has none.
            configJson["WorkingDir"] = workingDirectory != "/" ? workingDirectory : Text(baseConfig["WorkingDir"]) ?? "";
            var labels = new Dictionary<string, string>();
            // Image labels go in first, and container labels with the same key replace them.
            if (image.Labels is not null) foreach (var (key, value) in image.Labels) labels[key] = value;
            foreach (var (key, value) in TextMap(config["Labels"]) ?? []) labels[key] = value;
            configJson["Labels"] = JsonMap(labels);
            // The container's User wins only when it is non-empty text. Otherwise the image's user
            // is used, then "".
            configJson["User"] = NonEmpty(Text(config["User"])) is { } user ? JsonValue.Create(user)! : baseConfig["User"]?.DeepClone() ?? JsonValue.Create("")!;
            configJson["ExposedPorts"] = Merged(baseConfig["ExposedPorts"], config["ExposedPorts"]);
            configJson["Volumes"] = Merged(baseConfig["Volumes"], config["Volumes"]);
            // TryGetPropertyValue succeeds even for a key holding JSON null, so a container key
            // set to null hides the image's value and outputs null. A key absent from both is
            // removed.
            if (config.TryGetPropertyValue("StopSignal", out var stopSignal) || baseConfig.TryGetPropertyValue("StopSignal", out stopSignal))
            {
                configJson["StopSignal"] = stopSignal?.DeepClone();
            }
            else
            {
                configJson.Remove("StopSignal");
            }
            // The indexer gives null for a missing key or a null value, so a healthcheck is copied
            // only if one side has a real value.
            if ((config["Healthcheck"] ?? baseConfig["Healthcheck"]) is { } healthcheck) configJson["Healthcheck"] = healthcheck.DeepClone();
        }
        // These placeholders apply only to absent keys. Hostname is then overwritten anyway with
        // the container's own value.
        foreach (var key in new[] { "Hostname", "Domainname", "User", "WorkingDir" })
        {
            if (!configJson.ContainsKey(key)) configJson[key] = "";
        }
        configJson["Hostname"] = Hostname;
        foreach (var key in new[] { "AttachStdin", "AttachStdout", "AttachStderr", "Tty", "OpenStdin", "StdinOnce" })
        {
            if (!configJson.ContainsKey(key)) configJson[key] = false;
        }
        configJson["Image"] = Image;
        var host = HostConfig;
        // This key is removed so it does not appear in the returned HostConfig.
        host.Remove("DrataFenAnonymousVolumes");
        // A LogConfig that is missing or not an object is replaced by an empty object, which the
        // next two lines then fill in.
        if (host["LogConfig"] is not JsonObject logConfig)
        {
            logConfig = new JsonObject();
            host["LogConfig"] = logConfig;
        }
        if ((Text(logConfig["Type"]) ?? "").Length == 0) logConfig["Type"] = "json-file";
        if (logConfig["Config"] is null) logConfig["Config"] = new JsonObject();
        if ((Text(host["Runtime"]) ?? "").Length == 0) host["Runtime"] = "runc";
        if (!host.ContainsKey("NetworkMode")) host["NetworkMode"] = "bridge";
        if (!host.ContainsKey("RestartPolicy")) host["RestartPolicy"] = new JsonObject { ["Name"] = "no", ["MaximumRetryCount"] = 0 };
        foreach (var key in new[] { "Memory", "MemorySwap", "NanoCpus", "CpuShares", "CpuQuota", "CpuPeriod", "ShmSize" })
        {
            if (!host.ContainsKey(key)) host[key] = 0;
        }
        foreach (var key in new[] { "Privileged", "PublishAllPorts", "ReadonlyRootfs", "AutoRemove" })
        {
            if (!host.ContainsKey(key)) host[key] = false;
        }
        if (!host.ContainsKey("PortBindings")) host["PortBindings"] = new JsonObject();
        State stateSnapshot;
        int exitSnapshot, pidSnapshot, restartSnapshot;
        DateTime? startedSnapshot, finishedSnapshot;
        string? errorSnapshot;
        List<string> execSnapshot;
        // All the state fields are read under one lock, so the reported status, exit code, pid and
        // times belong to the same moment.
        lock (Condition)
        {
            stateSnapshot = state;
            exitSnapshot = exitCode;
            pidSnapshot = pid;
            startedSnapshot = startedAt;
            finishedSnapshot = finishedAt;
            errorSnapshot = errorMessage;
            restartSnapshot = restartCount;
            execSnapshot = execIDs.ToList();
        }
        // Running is true for a paused container as well, and Paused tells the two apart.
        var stateJson = new JsonObject
        {
            ["Status"] = DockerContainerStateNames.RawValue(stateSnapshot),
            ["Running"] = stateSnapshot is State.Running or State.Paused,
            ["Paused"] = stateSnapshot == State.Paused,
            ["Restarting"] = stateSnapshot == State.Restarting,
            ["OOMKilled"] = false,
            ["Dead"] = stateSnapshot == State.Dead,
            ["Pid"] = pidSnapshot,
            ["ExitCode"] = exitSnapshot,
            ["Error"] = errorSnapshot,
            ["StartedAt"] = startedSnapshot is { } started ? DockerTime.String(started) : DockerTime.Zero,
            ["FinishedAt"] = finishedSnapshot is { } finished ? DockerTime.String(finished) : DockerTime.Zero
        };
        // A Health section appears only when the health tracker has JSON to report.
        if (Health.Json is { } health) stateJson["Health"] = health.DeepClone();
        // Path is the first process argument and Args holds the rest. Both are empty when the
        // image cannot be found.
        return new JsonObject
        {
            ["Id"] = Id,
            ["Created"] = DockerTime.String(Created),
            ["Path"] = imageArgs.FirstOrDefault() ?? "",
            ["Args"] = JsonArrayOf(imageArgs.Skip(1)),
            ["State"] = stateJson,
            ["Image"] = ImageID,
            ["ResolvConfPath"] = Folder + "/resolv.conf",
            ["HostnamePath"] = Folder + "/hostname",
            ["HostsPath"] = Folder + "/hosts",
            ["LogPath"] = Log.Path,
            ["Name"] = "/" + Name,
            ["RestartCount"] = restartSnapshot,
            ["Driver"] = "overlayfs",
            ["Platform"] = "linux",
            ["MountLabel"] = "",
            ["ProcessLabel"] = "",
            ["AppArmorProfile"] = "",
            ["ExecIDs"] = execSnapshot.Count == 0 ? null : JsonArrayOf(execSnapshot),
            ["HostConfig"] = host,
            ["GraphDriver"] = new JsonObject
            {
                ["Name"] = "overlayfs",
                ["Data"] = new JsonObject
                {
                    ["UpperDir"] = Folder + "/upper",
                    ["WorkDir"] = Folder + "/work",
                    ["MergedDir"] = Rootfs
                }
            },
            ["Mounts"] = JsonArrayOf(Mounts(true).Select(MountJson)),
            ["Config"] = configJson,
            ["NetworkSettings"] = NetworkSettingsJson()
        };
    }
}
