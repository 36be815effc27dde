using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DrataFen.Source.Containers;

/// <summary>
/// The engine's HTTP side: the connection loop and the router, a route for each engine method that
/// serves one. The image, build, session and archive routes live in a file of their own, which
/// adds them through <see cref="AddImageRoutes"/>.
/// </summary>
internal sealed partial class DockerEngine
{
    /// <summary>One API call: the request, its body, the connection to answer on, and the path's {} parts.</summary>
    internal sealed record Call(HttpRequest Request, HttpBody Body, HttpConnection Connection, string[] Arguments)
    {
        public string this[int index] => Arguments[index];
        public string? Value(string name) => Request.Value(name);
        public bool Flag(string name) => Request.Flag(name);
        public void Answer(int status, JsonNode? json) => Connection.Respond(status, json);
        /// <summary>
        /// Answers with the status and an empty body.
        /// </summary>
        public void Answer(int status) => Connection.Respond(status, Array.Empty<byte>());
    }

    /// <summary>A method and a path pattern: <c>{}</c> takes one component, <c>{*}</c> one or more (image names have slashes).</summary>
    internal sealed record Route(string Method, string[] Pattern, Action<Call> Handle);

    /// <summary>
    /// Empty entries are dropped, so "/containers/{}/json" becomes ["containers", "{}", "json"],
    /// and a leading or doubled slash makes no difference.
    /// </summary>
    internal static Route On(string method, string pattern, Action<Call> handle) =>
        new(method, pattern.Split('/', StringSplitOptions.RemoveEmptyEntries), handle);

    /// <summary>The image, build, session and archive routes, added by their own file.</summary>
    partial void AddImageRoutes(List<Route> table);

    private List<Route>? routes;

    private List<Route> Routes
    {
        get
        {
            // Built on first use. The engine's own routes come first and the image routes are
            // appended, so where both fit a path, the engine's route is the one used.
            if (routes == null)
            {
                List<Route> table = EngineRoutes();
                AddImageRoutes(table);
                routes = table;
            }
            return routes;
        }
    }

    /// <summary>Answers a connection's requests until it closes or is taken over.</summary>
    public void Serve(Stream stream, string where)
    {
        HttpConnection connection = new(stream);
        try
        {
            while (true)
            {
                HttpRequest? request;
                try
                {
                    request = connection.ReadRequest();
                }
                catch (ContainerError error)
                {
                    connection.Fail(error.Status, error.Message);
                    return;
                }
                // A null request means the peer closed between requests.
                if (request == null)
                {
                    return;
                }
                HttpBody body = new(connection, request.Headers);
                // The client description is passed as a function, so it is worked out only when an
                // unsupported request gets logged.
                Dispatch(request, body, connection, () => Client(stream, where));
                // A connection that was streamed on or taken over can't carry another request, and
                // neither can one whose client asked for close.
                if (!connection.CanContinue || request.Headers.GetValueOrDefault("connection")?.Contains("close", StringComparison.OrdinalIgnoreCase) == true)
                {
                    return;
                }
                // Any body the handler left unread is consumed, so the next request is read from
                // its first line.
                body.Drain();
            }
        }
        finally
        {
            // A taken-over connection is left open, because the handler that took it now decides
            // when it closes.
            if (!connection.IsTaken)
            {
                connection.Close();
            }
        }
    }

    /// <summary>Routes one request and answers it; a ContainerError becomes the error answer with its status.</summary>
    public void Dispatch(HttpRequest request, HttpBody body, HttpConnection connection, Func<string>? client = null)
    {
        (Route? route, string[] arguments) = Match(request);
        if (route == null)
        {
            // The request is logged before the 404 goes out.
            Unsupported(request, client?.Invoke() ?? "a client");
            connection.Fail(404, "page not found");
            return;
        }
        try
        {
            route.Handle(new Call(request, body, connection, arguments));
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            int status = error is ContainerError containerError ? containerError.Status : 500;
            // Only server-side failures are logged; 4xx answers are the client's own mistakes.
            if (status >= 500)
            {
                EngineLog.Write($"{request.Method} {request.Path}: {error.Message}");
            }
            // Once the answer has begun, all that is left is to end it.
            if (connection.HasAnswered)
            {
                // A status line has already gone out, so no second one can be sent.
                connection.EndStream();
            }
            else
            {
                connection.Fail(status, error.Message);
            }
        }
    }

    /// <summary>
    /// The first route in table order whose method and pattern fit wins. A route added later never
    /// takes a path that an earlier one also fits.
    /// </summary>
    private (Route?, string[]) Match(HttpRequest request)
    {
        foreach (Route route in Routes)
        {
            if (route.Method == request.Method && Match(route.Pattern, request.Components) is { } arguments)
            {
                return (route, arguments);
            }
        }
        return (null, []);
    }

    /// <summary>
    /// Matches one route pattern against a path's components and returns the values of its {} and
    /// {*} parts, or null when it doesn't fit. Without {*} the lengths must be equal. With {*} the
    /// path may be longer, and the greedy part takes the extra components. For example, the pattern
    /// "images/{*}/json" against "images/library/redis/json" gives tail = 1, so {*} takes
    /// "library/redis" and "json" is then compared with the last component.
    /// </summary>
    private static string[]? Match(string[] pattern, string[] path)
    {
        int greedy = Array.IndexOf(pattern, "{*}");
        // {*} must take at least one component, so the path can never be shorter than the pattern.
        if (greedy < 0 ? path.Length != pattern.Length : path.Length < pattern.Length)
        {
            return null;
        }
        List<string> arguments = [];
        int tail = path.Length - pattern.Length;
        for (int index = 0, at = 0; index < pattern.Length; index++, at++)
        {
            if (index == greedy)
            {
                arguments.Add(string.Join('/', path[at..(at + tail + 1)]));
                // Moves the path index past the extra components the greedy part took, so the
                // parts after it line up with the end of the path.
                at += tail;
            }
            else if (pattern[index] == "{}")
            {
                arguments.Add(path[at]);
            }
            else if (pattern[index] != path[at])
            {
                return null;
            }
        }
        return [.. arguments];
    }

    /// <summary>What a client asked for that the engine doesn't serve, kept for us to see.</summary>
    private void Unsupported(HttpRequest request, string client)
    {
        try
        {
            // Lines are appended, one per request, with a UTC timestamp accurate to milliseconds.
            File.AppendAllText(Paths.Unsupported, $"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ss.fffZ} {request.Method} {request.Path} from {client}\n");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }

    private List<Route> EngineRoutes() =>
    [
        // DrataFen's own
        On("GET", "/_dratafen", call => call.Answer(200, Status())),
        On("POST", "/_dratafen/restart", call => { call.Answer(204); RequestRestart("the app"); }),
        // system
        On("GET", "/_ping", call => call.Connection.Respond(200, "OK"u8.ToArray(), "text/plain; charset=utf-8")),
        On("HEAD", "/_ping", call => call.Connection.Respond(200, [], "text/plain; charset=utf-8")),
        On("GET", "/version", call => call.Answer(200, VersionJson())),
        On("GET", "/info", call => call.Answer(200, Info())),
        On("GET", "/events", Events),
        On("GET", "/system/df", DiskUsage),
        // containers
        On("GET", "/containers/json", ListContainers),
        On("POST", "/containers/create", CreateContainer),
        On("POST", "/containers/prune", PruneContainers),
        On("GET", "/containers/{}/json", call => call.Answer(200, Container(call[0]).Inspect())),
        On("POST", "/containers/{}/start", call => { Container(call[0]).Start(); call.Answer(204); }),
        On("POST", "/containers/{}/stop", call => call.Answer(Container(call[0]).Stop(call.Request.Int("t"), call.Value("signal")) ? 204 : 304)),
        On("POST", "/containers/{}/restart", call => { Container(call[0]).Restart(call.Request.Int("t"), call.Value("signal")); call.Answer(204); }),
        On("POST", "/containers/{}/kill", call => { Container(call[0]).Kill(call.Value("signal") ?? "KILL"); call.Answer(204); }),
        On("POST", "/containers/{}/pause", call => { Container(call[0]).Pause(); call.Answer(204); }),
        On("POST", "/containers/{}/unpause", call => { Container(call[0]).Resume(); call.Answer(204); }),
        On("POST", "/containers/{}/wait", Wait),
        On("POST", "/containers/{}/rename", Rename),
        On("POST", "/containers/{}/attach", Attach),
        On("GET", "/containers/{}/logs", Logs),
        On("POST", "/containers/{}/resize", call => { Agent.Resize(Container(call[0]).Pid, call.Request.Int("h") ?? 0, call.Request.Int("w") ?? 0); call.Answer(200); }),
        On("DELETE", "/containers/{}", call => { Container(call[0]).Remove(call.Flag("force"), call.Flag("v")); call.Answer(204); }),
        On("POST", "/containers/{}/exec", CreateExec),
        // exec
        On("POST", "/exec/{}/start", StartExec),
        On("GET", "/exec/{}/json", call => call.Answer(200, Exec(call[0]).Json)),
        On("POST", "/exec/{}/resize", call => { Exec(call[0]).Resize(call.Request.Int("h") ?? 0, call.Request.Int("w") ?? 0); call.Answer(200); }),
        On("POST", "/exec/{}/kill", call => { Exec(call[0]).Signal(ExecSignals.Name(call.Value("signal"))); call.Answer(204); }),
        On("POST", "/exec/{}/limit", call =>
        {
            // The time limit may be 0 to 31,536,000 seconds (365 × 86,400). The grace may be 0 to
            // 3600 seconds and is 10 when not given.
            Exec(call[0]).Deadline(ExecSignals.Seconds(call.Value("seconds"), "time limit", 0, 31_536_000),
                ExecSignals.Seconds(call.Value("grace") ?? "10", "grace", 0, 3600));
            call.Answer(204);
        }),
        // networks
        On("GET", "/networks", ListNetworks),
        On("POST", "/networks/create", CreateNetwork),
        On("POST", "/networks/prune", PruneNetworks),
        On("GET", "/networks/{}", call => call.Answer(200, Network(call[0]).Json(this))),
        On("DELETE", "/networks/{}", call => { RemoveNetwork(Network(call[0])); call.Answer(204); }),
        On("POST", "/networks/{}/connect", ConnectNetwork),
        On("POST", "/networks/{}/disconnect", DisconnectNetwork),
        // volumes
        On("GET", "/volumes", ListVolumes),
        On("POST", "/volumes/create", CreateVolume),
        On("POST", "/volumes/prune", PruneVolumes),
        On("GET", "/volumes/{}", call => call.Answer(200, VolumeNamed(call[0]).Json())),
        On("DELETE", "/volumes/{}", call => { RemoveVolume(call[0], call.Flag("force")); call.Answer(204); }),
    ];

    // ---- lookups that answer 404 ---------------------------------------------

    private DockerContainer Container(string reference) =>
        FindContainer(reference) ?? throw new ContainerError("No such container: " + reference, 404);

    private DockerNetwork Network(string reference)
    {
        lock (Lock)
        {
            return FindNetwork(reference) ?? throw new ContainerError("network " + reference + " not found", 404);
        }
    }

    private DockerExec Exec(string id)
    {
        lock (Lock)
        {
            // An exec whose container has been removed answers 404 even while it is still kept in
            // execs.
            return execs.TryGetValue(id, out DockerExec? exec) && !exec.Container.IsRemoved
                ? exec : throw new ContainerError("No such exec instance: " + id, 404);
        }
    }

    private DockerVolume VolumeNamed(string name)
    {
        lock (Lock)
        {
            return volumes.GetValueOrDefault(name) ?? throw new ContainerError($"get {name}: no such volume", 404);
        }
    }

    // ---- system ----------------------------------------------------------

    private static JsonObject VersionJson() => new()
    {
        ["Platform"] = new JsonObject { ["Name"] = "DrataFen" },
        ["Version"] = Version,
        ["ApiVersion"] = ApiVersion,
        ["MinAPIVersion"] = MinimumApiVersion,
        ["Os"] = "linux",
        ["Arch"] = "amd64",
        ["KernelVersion"] = "",
        ["Components"] = new JsonArray(new JsonObject
        {
            ["Name"] = "Engine",
            ["Version"] = Version,
            ["Details"] = new JsonObject { ["ApiVersion"] = ApiVersion, ["MinAPIVersion"] = MinimumApiVersion, ["Os"] = "linux", ["Arch"] = "amd64" },
        }),
    };

    private JsonObject Info()
    {
        int running, paused, total;
        // All three counts come from one locked snapshot. Every state other than running or paused
        // (created or exited, for example) is counted as stopped.
        lock (Lock)
        {
            total = Containers.Count;
            running = Containers.Values.Count(container => container.CurrentState == DockerContainer.State.Running);
            paused = Containers.Values.Count(container => container.CurrentState == DockerContainer.State.Paused);
        }
        return new JsonObject
        {
            ["ID"] = Paths.PipeName,
            ["Name"] = "DrataFen",
            ["Containers"] = total,
            ["ContainersRunning"] = running,
            ["ContainersPaused"] = paused,
            ["ContainersStopped"] = total - running - paused,
            ["Images"] = Images.All.Count,
            ["Driver"] = "overlayfs",
            ["OperatingSystem"] = "DrataFen",
            ["OSType"] = "linux",
            ["Architecture"] = "x86_64",
            ["NCPU"] = Vm.CpuCount,
            ["MemTotal"] = (long)Vm.MemoryMB * 1024 * 1024,
            ["ServerVersion"] = Version,
            ["DockerRootDir"] = "/data",
            ["SecurityOptions"] = new JsonArray("name=seccomp,profile=builtin"),
        };
    }

    private void Events(Call call)
    {
        DateTime? since = DockerTime.Parse(call.Value("since") ?? "");
        DateTime? until = DockerTime.Parse(call.Value("until") ?? "");
        var filters = call.Request.Filters;
        // The 200 and headers go out before any event, and the peer is watched, so a client that
        // hangs up ends the stream.
        call.Connection.BeginStream(200, "application/json");
        call.Connection.WatchPeer();
        events.Stream(since, until, () => call.Connection.IsClosedByPeer,
            @event => !@event.Matches(filters) || call.Connection.Write([.. Json.Data(@event.Json), (byte)'\n']));
        call.Connection.EndStream();
    }

    private void DiskUsage(Call call)
    {
        var kinds = DockerDiskUsage.KindsFor(call.Request.Query.GetValueOrDefault("type")!, call.Request.ApiVersion ?? ApiVersion);
        var sizes = meter.Sizes(kinds);
        List<DockerContainer> containers;
        List<DockerVolume> all;
        // Containers and volumes are copied under the lock, and the sizes are read outside it.
        lock (Lock)
        {
            containers = [.. Containers.Values];
            all = [.. volumes.Values];
        }
        IEnumerable<JsonObject>? containerItems = kinds.Containers
            ? containers.Select(container =>
            {
                JsonObject summary = container.Summary(this);
                // A container with no measured size reports 0, while a volume with none reports
                // -1.
                summary["SizeRw"] = sizes.Container(container.Id) ?? 0;
                return summary;
            })
            : null;
        IEnumerable<JsonObject>? volumeItems = kinds.Volumes
            ? all.Select(volume => volume.Json((sizes.Volume(volume.Name) ?? -1, containers.Count(container => container.Uses(volume.Name)))))
            : null;
        var (images, layersSize, reclaimable) = kinds.Images ? ImageUsage() : (null, 0, null);
        call.Answer(200, DockerDiskUsage.Response(images, layersSize, reclaimable, containerItems, volumeItems,
            kinds.BuildCache ? sizes.BuildCache : null, sizes.BuildCacheBytes, call.Request.ApiVersion ?? ApiVersion, call.Flag("verbose")));
    }

    /// <summary>The images' part of the disk usage, which the image store's file gives.</summary>
    private (IEnumerable<JsonObject>? Images, long LayersSize, long? Reclaimable) ImageUsage()
    {
        (IEnumerable<JsonObject>? Images, long LayersSize, long? Reclaimable) usage = (null, 0, null);
        // If the image store adds no body for ImageDiskUsage, the call is dropped and the defaults
        // stay: no images, 0 layer bytes and no reclaimable figure.
        ImageDiskUsage(ref usage);
        return usage;
    }

    partial void ImageDiskUsage(ref (IEnumerable<JsonObject>? Images, long LayersSize, long? Reclaimable) usage);

    // ---- containers ------------------------------------------------------

    private void ListContainers(Call call)
    {
        var filters = call.Request.Filters;
        bool all = call.Flag("all");
        List<DockerContainer> list;
        lock (Lock)
        {
            list = [.. Containers.Values];
        }
        // Removed containers are never listed. Stopped ones appear only with all, and the newest
        // come first.
        IEnumerable<DockerContainer> shown = list
            .Where(container => !container.IsRemoved && (all || container.IsRunning) && container.Matches(filters))
            .OrderByDescending(container => container.Created);
        // A limit of 0, a negative limit or a missing one lists every match.
        if (call.Request.Int("limit") is > 0 and var limit)
        {
            shown = shown.Take(limit);
        }
        call.Answer(200, ImageJson.ArrayOf(shown.Select(container => (JsonNode?)container.Summary(this))));
    }

    /// <summary>
    /// The name must have at least two characters, and an optional leading slash is allowed and
    /// then trimmed. A one-character name is refused.
    /// </summary>
    private static readonly Regex ContainerName = new("^/?[a-zA-Z0-9][a-zA-Z0-9_.-]+$", RegexOptions.CultureInvariant);

    private static string CheckName(string name)
    {
        if (!ContainerName.IsMatch(name))
        {
            throw new ContainerError($"Invalid container name ({name}), only [a-zA-Z0-9][a-zA-Z0-9_.-] are allowed", 400);
        }
        return name.TrimStart('/');
    }

    // Caller holds Lock.
    private void CheckNameFree(string name)
    {
        if (Containers.Values.FirstOrDefault(container => container.Name == name) is { } holder)
        {
            throw new ContainerError($"Conflict. The container name \"/{name}\" is already in use by container \"{holder.Id}\". You have to remove (or rename) that container to be able to reuse that name.", 409);
        }
    }

    private void CreateContainer(Call call)
    {
        JsonObject body = call.Body.Json();
        string? given = call.Value("name");
        // An unnamed container gets "dratafen_" followed by the first 8 characters of a fresh ID.
        string name = string.IsNullOrEmpty(given) ? "dratafen_" + DockerID.Make()[..8] : CheckName(given);
        string image = ImageJson.String(body["Image"]) ?? throw new ContainerError("No image was given for the container", 400);
        DockerImage found = Images.Lookup(image) ?? throw new ContainerError("No such image: " + image, 404);
        // The host config and the rest of the body are deep-cloned, so the record never shares
        // nodes with the parsed request.
        JsonObject host = body["HostConfig"] as JsonObject is { } hostConfig ? (JsonObject)hostConfig.DeepClone() : [];
        JsonObject endpointConfigs = (body["NetworkingConfig"] as JsonObject)?["EndpointsConfig"] as JsonObject ?? [];
        JsonObject config = (JsonObject)body.DeepClone();
        config.Remove("HostConfig");
        config.Remove("NetworkingConfig");
        string mode = ImageJson.NonEmpty(ImageJson.String(host["NetworkMode"])) ?? "default";
        // A "default" mode is stored as "bridge".
        host["NetworkMode"] = mode == "default" ? "bridge" : mode;
        // The networks the container is on: the mode's own (a bridge or user network), then the others the client named.
        List<string> wanted = mode is "host" or "none" || mode.StartsWith("container:", StringComparison.Ordinal) ? [] : [mode == "default" ? "bridge" : mode];
        wanted.AddRange(endpointConfigs.Select(entry => entry.Key).Where(key => !wanted.Contains(key)));
        JsonObject networks = [], endpoints = [];
        List<string> warnings = [];
        lock (Lock)
        {
            foreach (string reference in wanted)
            {
                DockerNetwork network = FindNetwork(reference) ?? throw new ContainerError("network " + reference + " not found", 404);
                // The endpoint settings are looked up under the reference the client wrote, but
                // stored under the network's real name.
                JsonObject endpoint = endpointConfigs[reference] as JsonObject is { } settings ? (JsonObject)settings.DeepClone() : [];
                ValidateEndpoint(endpoint, network);
                networks[network.Name] = endpoint["Aliases"]?.DeepClone() ?? new JsonArray();
                endpoints[network.Name] = endpoint;
                if (network.Warning.Length > 0)
                {
                    warnings.Add(network.Warning);
                }
            }
            // "container:" is 10 characters long, so mode[10..] is the referenced container.
            if (mode.StartsWith("container:", StringComparison.Ordinal) && FindContainer(mode[10..]) == null)
            {
                throw new ContainerError("No such container: " + mode[10..], 404);
            }
            // Checked here first, so a taken name fails before the record is built.
            CheckNameFree(name);
        }
        JsonObject record = new()
        {
            ["Id"] = DockerID.Make(),
            ["Name"] = name,
            ["Image"] = image,
            ["ImageID"] = found.Id,
            ["Created"] = DockerTime.String(DateTime.UtcNow),
            ["Config"] = config,
            ["HostConfig"] = host,
            ["Networks"] = networks,
            ["Endpoints"] = endpoints,
            ["State"] = "created",
        };
        DockerContainer container = DockerContainer.FromRecord(record, this)!;
        container.NameAnonymousVolumes();
        lock (Lock)
        {
            // Checked again: another create may have taken the name meanwhile.
            CheckNameFree(name);
            Containers[container.Id] = container;
        }
        // Volumes are made only after the container is registered. The state is saved before the
        // event is emitted and the answer is sent.
        container.MakeVolumes();
        SaveState();
        Emit("container", "create", container.Id, container.EventAttributes);
        call.Answer(201, new JsonObject { ["Id"] = container.Id, ["Warnings"] = ImageJson.Array(warnings) });
    }

    private void PruneContainers(Call call)
    {
        var filters = call.Request.Filters;
        // When until is given more than once, only its last value counts.
        string until = filters.GetValueOrDefault("until")?.LastOrDefault() ?? "";
        List<DockerContainer> list;
        lock (Lock)
        {
            list = [.. Containers.Values];
        }
        List<string> deleted = [];
        foreach (DockerContainer container in list)
        {
            // Running and starting containers are always kept. The label filter is applied as a
            // fresh filter holding only the labels.
            if (container.IsRunning || container.IsStarting || !DockerTime.Created(container.Created, until)
                || !container.Matches(new() { ["label"] = filters.GetValueOrDefault("label") ?? [] })
                || DockerLabels.Excluded(container.EventAttributes, filters.GetValueOrDefault("label!") ?? []))
            {
                continue;
            }
            try
            {
                container.Remove(false, false);
                deleted.Add(container.Id);
            }
            catch (ContainerError error)
            {
                EngineLog.Write($"Prune left {container.LogName}: {error.Message}");
            }
        }
        call.Answer(200, new JsonObject { ["ContainersDeleted"] = ImageJson.Array(deleted), ["SpaceReclaimed"] = 0 });
    }

    private void Wait(Call call)
    {
        DockerContainer container = Container(call[0]);
        // An empty or missing condition means not-running.
        string condition = call.Value("condition") is { Length: > 0 } given ? given : "not-running";
        if (condition is not ("not-running" or "next-exit" or "removed"))
        {
            throw new ContainerError("invalid condition: " + condition, 400);
        }
        // The exit count is read before waiting, so next-exit waits for an exit after this point.
        int since = container.ExitCount;
        // The 200 is sent before waiting, so the client knows the wait has begun.
        call.Connection.BeginStream(200, "application/json");
        call.Connection.WatchPeer();
        // Wait gives null when the peer hangs up, and then no status line is written.
        if (container.Wait(condition, since, () => !call.Connection.IsClosedByPeer) is { } code)
        {
            string error = container.ErrorMessage;
            call.Connection.Write([.. Json.Data(new JsonObject
            {
                ["StatusCode"] = code,
                ["Error"] = error.Length == 0 ? null : new JsonObject { ["Message"] = error },
            }), (byte)'\n']);
        }
        call.Connection.EndStream();
    }

    private void Rename(Call call)
    {
        DockerContainer container = Container(call[0]);
        string name = CheckName(call.Value("name") ?? "");
        lock (Lock)
        {
            if (container.Name == name)
            {
                // Renaming a container to its own name is a conflict, not a no-op.
                throw new ContainerError("Renaming a container with the same name as its current name", 409);
            }
            CheckNameFree(name);
        }
        container.Rename(name);
        call.Answer(204);
    }

    private static string StreamType(bool tty) =>
        tty ? "application/vnd.docker.raw-stream" : "application/vnd.docker.multiplexed-stream";

    private void Attach(Call call)
    {
        DockerContainer container = Container(call[0]);
        // The exit count read at attach is passed with every stdin write and with the close.
        int attachedAt = container.ExitCount;
        bool stdin = call.Flag("stdin");
        Attachment attachment = new(call.Connection, call.Flag("stdout"), call.Flag("stderr"));
        call.Connection.Hijack(call.Request.WantsUpgrade, StreamType(container.IsTTY));
        // Without stdin, the handler returns once output is attached, and the taken-over
        // connection stays open.
        if (!container.Attach(attachment, call.Flag("logs"), attachedAt) || !stdin)
        {
            return;
        }
        DetachKeys keys = new(call.Value("detachKeys") ?? "");
        // Input is read in chunks of up to 64 KiB.
        while (call.Connection.Read(64 * 1024) is { } data)
        {
            var (forwarded, detached) = keys.Filter(data);
            if (forwarded.Length > 0 && !container.WriteStdin(forwarded, attachedAt))
            {
                return;
            }
            if (detached)
            {
                // On the detach keys, the attachment ends but stdin is left open.
                attachment.End();
                return;
            }
        }
        // Stdin is closed only when the client's input ends.
        container.CloseStdin(attachedAt);
    }

    private void Logs(Call call)
    {
        DockerContainer container = Container(call[0]);
        bool stdout = call.Flag("stdout"), stderr = call.Flag("stderr"), timestamps = call.Flag("timestamps");
        if (!stdout && !stderr)
        {
            throw new ContainerError("You must choose at least one stream", 400);
        }
        DateTime? since = DockerTime.Parse(call.Value("since") ?? "");
        DateTime? until = DockerTime.Parse(call.Value("until") ?? "");
        bool tty = container.IsTTY;
        Attachment sink = new(call.Connection, stdout, stderr);
        bool Send(ContainerLog.Record record)
        {
            // Records outside since and until return true, so they are skipped without ending the
            // stream.
            if (since is { } from && record.Time < from || until is { } to && record.Time > to)
            {
                return true;
            }
            byte[] data = timestamps ? [.. Encoding.UTF8.GetBytes(DockerTime.Nanos(record.Time) + " "), .. record.Data] : record.Data;
            return sink.Send(data, record.Stream, tty);
        }
        call.Connection.BeginStream(200, StreamType(tty));
        long offset = 0;
        // NumberStyles.None refuses signs and spaces. So "all", "-1" or any other value that isn't
        // a plain count sends the whole log from offset 0.
        if (call.Value("tail") is { } tail && tail != "all" && int.TryParse(tail, NumberStyles.None, CultureInfo.InvariantCulture, out int count))
        {
            var (records, end) = container.Log.Tail(count);
            // The stream resumes after the tail, so the tailed records are not sent twice.
            offset = end;
            if (!records.All(Send))
            {
                call.Connection.EndStream();
                return;
            }
        }
        bool follow = call.Flag("follow");
        if (follow)
        {
            call.Connection.WatchPeer();
        }
        while (true)
        {
            // Whether it still runs is read before the log, so output written before it ended is sent.
            bool live = follow && container.IsRunning && !container.IsRemoved;
            if (container.Log.Stream(offset, records => records.All(Send)) is not { } reached)
            {
                break;
            }
            offset = reached;
            // Following stops once the container has ended, the peer hangs up, or until has
            // passed.
            if (!live || call.Connection.IsClosedByPeer || until is { } end && DateTime.UtcNow > end)
            {
                break;
            }
            container.Log.WaitForMore(offset, 1);
        }
        call.Connection.EndStream();
    }

    private void CreateExec(Call call)
    {
        DockerContainer container = Container(call[0]);
        JsonObject options = call.Body.Json();
        // The command must have at least one element.
        if (ImageJson.Strings(options["Cmd"]) is not { Count: > 0 } command)
        {
            throw new ContainerError("No exec command specified", 400);
        }
        // Paused is checked first, so a paused container gets its own message rather than "not
        // running".
        if (container.CurrentState == DockerContainer.State.Paused)
        {
            throw new ContainerError($"Container {container.Id} is paused, unpause the container before exec", 409);
        }
        if (!container.IsRunning)
        {
            throw new ContainerError($"Container {container.Id} is not running", 409);
        }
        DockerExec exec = new(DockerID.Make(), container, options);
        lock (Lock)
        {
            execs[exec.Id] = exec;
        }
        container.AddExec(exec.Id);
        Emit("container", "exec_create: " + string.Join(' ', command), container.Id,
            new Dictionary<string, string>(container.EventAttributes) { ["execID"] = exec.Id });
        call.Answer(201, new JsonObject { ["Id"] = exec.Id });
    }

    private void StartExec(Call call)
    {
        DockerExec exec = Exec(call[0]);
        JsonObject options = call.Body.Json();
        bool detach = ImageJson.Bool(options["Detach"]) ?? false;
        // The Tty from the start request wins over the one given at create, and the default is
        // false.
        bool tty = ImageJson.Bool(options["Tty"]) ?? ImageJson.Bool(exec.Options["Tty"]) ?? false;
        List<long> size = (options["ConsoleSize"] ?? exec.Options["ConsoleSize"]) is JsonArray { Count: 2 } pair
            ? [.. pair.Select(item => ImageJson.Long(item) ?? 0)] : [];
        (int, int)? console = size is [> 0 and <= int.MaxValue, > 0 and <= int.MaxValue] ? ((int)size[0], (int)size[1]) : null;
        exec.Start(detach, tty, console, () =>
        {
            // A detached start answers 200 and gives no connection, so there is nothing to stream
            // on.
            if (detach)
            {
                call.Answer(200);
                return null;
            }
            call.Connection.Hijack(call.Request.WantsUpgrade, StreamType(tty));
            return call.Connection;
        });
        if (!detach)
        {
            call.Connection.EndStream();
        }
    }

    // ---- networks --------------------------------------------------------

    private void ListNetworks(Call call)
    {
        var filters = call.Request.Filters;
        List<DockerNetwork> all;
        lock (Lock)
        {
            all = [.. DockerNetwork.Predefined.Concat(Networks.Values)];
        }
        call.Answer(200, ImageJson.ArrayOf(all.Where(network => network.Matches(filters)).Select(network => (JsonNode?)network.Json(this))));
    }

    private void CreateNetwork(Call call)
    {
        JsonObject body = call.Body.Json();
        string name = ImageJson.NonEmpty(ImageJson.String(body["Name"])) ?? throw new ContainerError("network name is required", 400);
        string driver = ImageJson.NonEmpty(ImageJson.String(body["Driver"])) ?? "bridge";
        if (driver is not ("bridge" or "macvlan" or "ipvlan"))
        {
            throw new ContainerError($"plugin \"{driver}\" not found", 404);
        }
        JsonObject record = new()
        {
            ["Id"] = DockerID.Make(),
            ["Name"] = name,
            ["Driver"] = driver,
            ["Labels"] = body["Labels"]?.DeepClone(),
            ["Created"] = DockerTime.String(DateTime.UtcNow),
            ["Options"] = body.DeepClone(),
        };
        DockerNetwork network = DockerNetwork.FromRecord(record)!;
        List<DockerNetwork> all;
        lock (Lock)
        {
            // FindNetwork may find a network under another reference, so only an exact name match
            // counts as a conflict.
            if (FindNetwork(name) is { } existing && existing.Name == name)
            {
                throw new ContainerError($"network with name {name} already exists", 409);
            }
            all = [.. DockerNetwork.Predefined.Concat(Networks.Values)];
        }
        // Addresses are assigned outside the lock, against the subnets taken when the snapshot was
        // made.
        network.AssignAddresses(Fabric.TakenSubnets(all), NetworkFabric.HostSubnets(), Fabric.Uplink().network);
        lock (Lock)
        {
            // Checked again, because another create may have taken the name while addresses were
            // assigned.
            if (FindNetwork(name) is { } existing && existing.Name == name)
            {
                throw new ContainerError($"network with name {name} already exists", 409);
            }
            Networks[network.Id] = network;
        }
        SaveState();
        Emit("network", "create", network.Id, new Dictionary<string, string> { ["name"] = name, ["type"] = driver });
        call.Answer(201, new JsonObject { ["Id"] = network.Id, ["Warning"] = network.Warning });
    }

    private bool HasMembers(DockerNetwork network)
    {
        List<DockerContainer> list;
        lock (Lock)
        {
            list = [.. Containers.Values];
        }
        // A network counts as in use when it holds leases or when a running container is a member.
        return Fabric.HasLeases(network.Id) || list.Any(container => container.IsRunning && container.IsMember(network.Name));
    }

    private void RemoveNetwork(DockerNetwork network)
    {
        // Predefined networks are refused with 403, and so are networks that still have members.
        if (network.IsPredefined)
        {
            throw new ContainerError($"{network.Name} is a pre-defined network and cannot be removed", 403);
        }
        if (HasMembers(network))
        {
            throw new ContainerError($"error while removing network: network {network.Name} id {network.Id} has active endpoints", 403);
        }
        lock (Lock)
        {
            Networks.Remove(network.Id);
        }
        Fabric.RemoveBridge(network);
        SaveState();
        Emit("network", "destroy", network.Id, new Dictionary<string, string> { ["name"] = network.Name, ["type"] = network.Driver });
    }

    private void PruneNetworks(Call call)
    {
        var filters = call.Request.Filters;
        string until = filters.GetValueOrDefault("until")?.LastOrDefault() ?? "";
        List<DockerNetwork> all;
        lock (Lock)
        {
            // Only user networks are candidates, because the predefined ones are not in Networks.
            all = [.. Networks.Values];
        }
        List<string> deleted = [];
        foreach (DockerNetwork network in all)
        {
            if (!network.CreatedBefore(until) || !DockerLabels.Match(network.Labels, filters.GetValueOrDefault("label") ?? [])
                || DockerLabels.Excluded(network.Labels, filters.GetValueOrDefault("label!") ?? []) || HasMembers(network))
            {
                continue;
            }
            RemoveNetwork(network);
            // Deleted networks are reported by name, not by ID.
            deleted.Add(network.Name);
        }
        call.Answer(200, new JsonObject { ["NetworksDeleted"] = ImageJson.Array(deleted) });
    }

    private void ConnectNetwork(Call call)
    {
        DockerNetwork network = Network(call[0]);
        JsonObject body = call.Body.Json();
        DockerContainer container = Container(ImageJson.String(body["Container"]) ?? "");
        container.Connect(network, body["EndpointConfig"] as JsonObject ?? []);
        SaveState();
        call.Answer(200);
    }

    private void DisconnectNetwork(Call call)
    {
        DockerNetwork network = Network(call[0]);
        JsonObject body = call.Body.Json();
        DockerContainer container = Container(ImageJson.String(body["Container"]) ?? "");
        container.Disconnect(network, ImageJson.Bool(body["Force"]) ?? false);
        SaveState();
        call.Answer(200);
    }

    // ---- volumes ---------------------------------------------------------

    private void ListVolumes(Call call)
    {
        var filters = call.Request.Filters;
        List<DockerVolume> all;
        List<DockerContainer> list;
        lock (Lock)
        {
            all = [.. volumes.Values];
            list = [.. Containers.Values];
        }
        JsonArray shown = ImageJson.ArrayOf(all
            .Where(volume => volume.Matches(filters, list.Any(container => container.Uses(volume.Name))))
            .Select(volume => (JsonNode?)volume.Json()));
        call.Answer(200, new JsonObject { ["Volumes"] = shown, ["Warnings"] = new JsonArray() });
    }

    private void CreateVolume(Call call)
    {
        JsonObject body = call.Body.Json();
        string? given = ImageJson.NonEmpty(ImageJson.String(body["Name"]));
        string driver = ImageJson.NonEmpty(ImageJson.String(body["Driver"])) ?? "local";
        // Only the local driver is accepted; any other is answered with 404.
        if (driver != "local")
        {
            throw new ContainerError($"plugin \"{driver}\" not found", 404);
        }
        if (given != null)
        {
            DockerVolume.Check(given);
        }
        // An unnamed volume gets a fresh ID as its name and is marked anonymous. Labels default to
        // none.
        DockerVolume volume = Volume(given ?? DockerID.Make(), ImageJson.StringMap(body["Labels"]) ?? [], given == null);
        call.Answer(201, volume.Json());
    }

    private void PruneVolumes(Call call)
    {
        var filters = call.Request.Filters;
        // Since API 1.42 only anonymous volumes go, unless all=true is asked.
        bool everything = filters.GetValueOrDefault("all")?.Any(value => value is "true" or "1") == true
            || DockerDiskUsage.IsBefore(call.Request.ApiVersion ?? ApiVersion, "1.42");
        List<DockerVolume> all;
        List<DockerContainer> list;
        lock (Lock)
        {
            all = [.. volumes.Values];
            list = [.. Containers.Values];
        }
        List<string> deleted = [];
        foreach (DockerVolume volume in all)
        {
            // A volume used by any container that isn't removed is always kept.
            if (!everything && !volume.Anonymous || list.Any(container => !container.IsRemoved && container.Uses(volume.Name))
                || !DockerLabels.Match(volume.Labels, filters.GetValueOrDefault("label") ?? [])
                || DockerLabels.Excluded(volume.Labels, filters.GetValueOrDefault("label!") ?? []))
            {
                continue;
            }
            RemoveVolume(volume.Name, false);
            deleted.Add(volume.Name);
        }
        call.Answer(200, new JsonObject { ["VolumesDeleted"] = ImageJson.Array(deleted), ["SpaceReclaimed"] = 0 });
    }
}
