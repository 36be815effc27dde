using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DrataFen.Source.Containers;

/// <summary>
/// What DrataFen's tools, its command line and its jobs do to containers, over the Docker API on one
/// engine's pipe: each call's refusal comes back as a <see cref="ContainerActionError"/>.
/// </summary>
internal sealed class ContainerActions
{
    /// <summary>The label naming who made a container or a network, and the one naming this process.</summary>
    public const string MadeByLabel = "com.melsavel.dratafen.made-by";
    public const string SessionLabel = "com.melsavel.dratafen.made-by-session";

    /// <summary>This process's mark on what it makes, so that it can tell them from earlier ones'.</summary>
    public static string Session { get; } = Guid.NewGuid().ToString("N");

    private readonly Func<bool>? isTurnedOn;

    public ContainerActions(string? pipe, ContainerPaths? paths, MadeBy madeBy, Func<bool>? isTurnedOn)
    {
        Paths = paths ?? ContainerPaths.Current;
        Pipe = pipe ?? Paths.PipeName;
        MadeBy = madeBy;
        this.isTurnedOn = isTurnedOn;
    }

    public string Pipe { get; }
    public ContainerPaths Paths { get; }
    public MadeBy MadeBy { get; }

    /// <summary>Whether the pipe is DrataFen's own engine, which can be turned off.</summary>
    public bool IsLibraryEngine => ContainerEngine.IsLibraryEngine(Pipe, Paths);

    /// <summary>
    /// The callback, when given, decides instead of the paths.
    /// </summary>
    public bool IsTurnedOn() => isTurnedOn?.Invoke() ?? Paths.IsTurnedOn;

    /// <summary>A name or an ID as one segment of a path.</summary>
    public static string Segment(string id) => Uri.EscapeDataString(id);

    // ---- Calls and their refusals -------------------------------------------------------------

    /// <summary>One request, its answer as it came: only a failure to reach the engine throws.</summary>
    public DockerResponse Call(string method, string path, JsonNode? body = null) =>
        Send(method, path, null, body, 30);

    private DockerResponse Send(string method, string path, IEnumerable<(string, string)>? query, object? body, double timeout)
    {
        try
        {
            return DockerClient.Request(method, path, Pipe, query!, body!, timeout);
        }
        catch (Exception error) when (error is not ContainerActionError)
        {
            throw Failure(error);
        }
    }

    /// <summary>An answer that must be a success, or what its refusal means for <paramref name="subject"/>.</summary>
    private DockerResponse Checked(DockerResponse response, string subject, ContainerResource kind) =>
        response.IsSuccess ? response : throw Refusal(new DockerAPIError(response), subject, kind);

    private static T Decode<T>(DockerResponse response)
    {
        try
        {
            return response.Decode<T>();
        }
        catch (JsonException error)
        {
            // A malformed answer becomes an Io error, like other failures to talk with the engine.
            throw new ContainerActionError.Io("The container engine's answer isn't what it should be: " + error.Message);
        }
    }

    /// <summary>What the engine's refusal of something about <paramref name="subject"/> means.</summary>
    public ContainerActionError Refusal(DockerAPIError error, string subject, ContainerResource kind)
    {
        string message = error.EngineMessage;
        switch (error.Status)
        {
            // A 404 about a missing network must not read as a missing container, so this case has
            // to stay before the plain 404 ones.
            case 404 when MissingNetwork(404, message) is not null:
                return new ContainerActionError.Refused(404, message);
            // A missing image during a container call, such as a create, is named from the
            // engine's message. For an image call, the subject already names it.
            case 404 when message.StartsWith("No such image", StringComparison.OrdinalIgnoreCase) && kind != ContainerResource.Image:
                return new ContainerActionError.NoSuchImage(NamedIn(message) ?? subject);
            case 404:
                return kind switch
                {
                    ContainerResource.Image => new ContainerActionError.NoSuchImage(subject),
                    ContainerResource.Volume => new ContainerActionError.NoSuchVolume(subject),
                    _ => new ContainerActionError.NoSuchContainer(subject),
                };
            case 409 when message.Contains("is already in use", StringComparison.OrdinalIgnoreCase):
                return new ContainerActionError.NameInUse(subject);
            case 409 when message.Contains("is not running", StringComparison.OrdinalIgnoreCase):
                return new ContainerActionError.NotRunning(subject);
            // After the two worded 409s, any other conflict on a container is taken to mean that
            // it runs.
            case 409 when kind == ContainerResource.Container:
                return new ContainerActionError.Running(subject);
            case 409:
                // For an image or a volume, a conflict means containers use it. Users costs extra
                // calls, but it never throws.
                bool running = message.Contains("running container", StringComparison.OrdinalIgnoreCase);
                return new ContainerActionError.InUse(kind, subject, Users(kind, subject), running);
            default:
                return new ContainerActionError.Refused(error.Status, message);
        }
    }

    /// <summary>The name an engine's message quotes after its colon, as in "No such image: nginx:latest".</summary>
    private static string? NamedIn(string message) =>
        message.IndexOf(": ", StringComparison.Ordinal) is var colon and >= 0 ? message[(colon + 2)..].Trim() : null;

    /// <summary>What a failure to reach the engine means.</summary>
    public ContainerActionError Failure(Exception error) => error switch
    {
        ContainerActionError ready => ready,
        DockerClientError.NotRunning when IsLibraryEngine && !IsTurnedOn() => new ContainerActionError.EngineOff(),
        DockerClientError.NotRunning => new ContainerActionError.EngineNotReady(ContainerEngine.NotListening(Pipe, Paths, isTurnedOn)),
        DockerClientError.TimedOut => new ContainerActionError.TimedOut(),
        DockerAPIError refused => new ContainerActionError.Refused(refused.Status, refused.EngineMessage),
        _ => new ContainerActionError.Io(error.Message),
    };

    /// <summary>The network a refusal says is gone, or <c>null</c> when it says something else.</summary>
    public static string? MissingNetwork(int status, string message)
    {
        if (status != 404) return null;
        Match match = MissingNetworkPattern.Match(message);
        // Group 1 matches "network X not found" and group 2 matches "No such network: X". Exactly
        // one of them succeeds.
        return match.Success ? match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value : null;
    }

    private static readonly Regex MissingNetworkPattern = new(
        @"network ([^\s]+) not found|No such network: ([^\s]+)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    // ---- Reads -------------------------------------------------------------------------------

    /// <summary>A container as the engine knows it: its ID, when it gives one, and its name.</summary>
    public sealed record Found(string? Id, string DisplayName);

    public Found Container(string nameOrId)
    {
        var details = Decode<DockerContainerDetails>(Checked(
            Send("GET", "/containers/" + Segment(nameOrId) + "/json", null, null, 10), nameOrId, ContainerResource.Container));
        return new Found(details.Id, details.Name is null ? nameOrId : details.DisplayName);
    }

    public ContainerDetails Inspect(string nameOrId)
    {
        var details = Decode<DockerContainerDetails>(Checked(
            Send("GET", "/containers/" + Segment(nameOrId) + "/json", null, null, 10), nameOrId, ContainerResource.Container));
        // The published ports are read from the container's row in the list.
        DockerContainerSummary? summary = null;
        if (details.Id is { } id) summary = Summaries(true).FirstOrDefault(row => row.Id == id);
        return new ContainerDetails(details, summary!);
    }

    public DockerImageDetails Image(string id) =>
        Decode<DockerImageDetails>(Checked(Send("GET", "/images/" + Segment(id) + "/json", null, null, 10), id, ContainerResource.Image));

    /// <summary>The containers, newest first.</summary>
    public IReadOnlyList<ContainerItem> Containers(bool all) =>
        [.. Summaries(all).Where(summary => summary.Id is not null).Select(summary => new ContainerItem(summary))
            .OrderByDescending(item => item.Created ?? DateTime.MinValue)];

    private List<DockerContainerSummary> Summaries(bool all) =>
        Decode<List<DockerContainerSummary>>(Checked(Send("GET", "/containers/json", [("all", all ? "1" : "0")], null, 10),
            "containers", ContainerResource.Container));

    public IReadOnlyList<ImageItem> Images() => Images(Summaries(true));

    private IReadOnlyList<ImageItem> Images(List<DockerContainerSummary> containers) =>
        [.. Decode<List<DockerImageSummary>>(Checked(Send("GET", "/images/json", null, null, 10), "images", ContainerResource.Image))
            .Where(image => image.Id is not null)
            .Select(image => new ImageItem(image.Id!, DockerText.Tags(image.RepoTags), image.Size ?? 0, image.CreatedDate,
                [.. containers.Where(container => container.ImageID == image.Id).Select(container => container.Name)]))
            .OrderByDescending(image => image.Created ?? DateTime.MinValue)];

    public IReadOnlyList<VolumeItem> Volumes() => Volumes(Summaries(true));

    private IReadOnlyList<VolumeItem> Volumes(List<DockerContainerSummary> containers) =>
        [.. (Decode<DockerVolumeList>(Checked(Send("GET", "/volumes", null, null, 10), "volumes", ContainerResource.Volume)).Volumes ?? [])
            .Where(volume => volume.Name is not null)
            .Select(volume => new VolumeItem(volume.Name!, volume.Driver, volume.CreatedDate, volume.IsAnonymous,
                VolumeUsers(containers, volume.Name!)))
            .OrderByDescending(volume => volume.Created ?? DateTime.MinValue)];

    private static List<string> VolumeUsers(IEnumerable<DockerContainerSummary> containers, string volume) =>
        [.. containers.Where(container => (container.Mounts ?? []).Any(mount => mount.Type == "volume" && mount.Name == volume))
            .Select(container => container.Name)];

    /// <summary>The user networks, without the engine's own, newest first.</summary>
    private IReadOnlyList<NetworkItem> Networks(List<DockerContainerSummary> containers)
    {
        var answer = Checked(Send("GET", "/networks", null, null, 10), "networks", ContainerResource.Container);
        var networks = new List<NetworkItem>();
        foreach (JsonNode? node in JsonNode.Parse(answer.Body) as JsonArray ?? [])
        {
            // Only string names count, and the engine's three built-in networks are skipped.
            if (node is not JsonObject network || Text(network["Name"]) is not { } name || name is "bridge" or "host" or "none") continue;
            // Labels whose values aren't strings are dropped.
            var labels = (network["Labels"] as JsonObject ?? []).Where(pair => Text(pair.Value) is not null)
                .ToDictionary(pair => pair.Key, pair => Text(pair.Value)!);
            networks.Add(new NetworkItem(Text(network["Id"]) ?? name, name, Text(network["Driver"]) ?? "bridge", labels,
                Text(network["Created"]) is { } created ? DockerDate.Parse(created) : null,
                [.. containers.Where(container => container.NetworkNames.Contains(name)).Select(container => container.Name)]));
        }
        return [.. networks.OrderByDescending(network => network.Created ?? DateTime.MinValue)];
    }

    /// <summary>
    /// Only a JSON string gives text. Numbers and objects give null.
    /// </summary>
    private static string? Text(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue(out string? text) ? text : null;

    /// <summary>Everything on the engine, each kind newest first.</summary>
    public ContainerOverview Overview(bool all)
    {
        // All containers are read once, to find who uses each image, volume and network, even when
        // only running ones are shown.
        var containers = Summaries(true);
        var shown = Containers(all);
        return new ContainerOverview(shown, Images(containers), Volumes(containers), Networks(containers));
    }

    /// <summary>The names of the containers that use an image or a volume; none when they can't be read.</summary>
    private IReadOnlyList<string> Users(ContainerResource kind, string subject)
    {
        try
        {
            var containers = Summaries(true);
            if (kind == ContainerResource.Volume) return VolumeUsers(containers, subject);
            // Containers list their image by ID, so a name is resolved first.
            string id = Image(subject).Id ?? subject;
            return [.. containers.Where(container => container.ImageID == id).Select(container => container.Name)];
        }
        catch (ContainerActionError)
        {
            // The list is only extra detail for a refusal, so when it can't be read it stays empty
            // and the refusal still reports.
            return [];
        }
    }

    // ---- Pulling -------------------------------------------------------------------------------

    public PulledImage Pull(string reference, string? platform, DockerStreamHandle? handle, Action<PullProgress>? progress)
    {
        var link = ImageLink.FromReference(reference);
        var query = new List<(string, string)> { ("fromImage", link?.Reference ?? reference) };
        string tag = link?.Tag ?? "latest";
        query.Add(("tag", tag));
        if (platform is not null) query.Add(("platform", platform));
        var lines = new DockerLines();
        var steps = new PullProgress();
        string? failure = null;
        bool upToDate = false;
        DockerResponse response;
        try
        {
            response = DockerClient.Stream("POST", "/images/create", Pipe, data =>
            {
                foreach (DockerProgressMessage message in lines.Append<DockerProgressMessage>(data))
                {
                    // A failure reported inside the stream stops it at once, even though the HTTP
                    // status was a success.
                    if (message.Failure is { } said) { failure = said; return false; }
                    if (message.Status?.StartsWith("Status: Image is up to date", StringComparison.Ordinal) == true) upToDate = true;
                    steps.Add(message);
                    // Each report is a copy, so the caller doesn't see later steps added to it.
                    progress?.Invoke(steps with { });
                }
                return true;
            }, query, null, handle, 30);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception error) when (error is not ContainerActionError)
        {
            throw Failure(error);
        }
        // A cancelled stream can end without throwing, so the handle is checked as well.
        if (handle?.IsCancelled == true) throw new OperationCanceledException();
        if (!response.IsSuccess) throw new ContainerActionError.PullFailed(reference, response.Message);
        if (failure is not null) throw new ContainerActionError.PullFailed(reference, failure);
        // The image is read by the reference with its tag, which defaults to "latest", as it was
        // pulled.
        string pulled = link is null ? reference : ContainerCreation.Image(link.Reference, tag);
        DockerImageDetails image = Image(pulled);
        return new PulledImage(image.Id ?? pulled, DockerText.Tags(image.RepoTags), image.Size ?? 0, image.Platform, upToDate);
    }

    // ---- Creating ------------------------------------------------------------------------------

    public CreatedContainer Create(ContainerSpec spec, PullPolicy policy, DockerStreamHandle? handle, Action<PullProgress>? progress)
    {
        // The spec is checked before any image lookup or pull, so a bad argument costs no
        // download. This body is discarded, and the request body is built again with the final
        // name and ports.
        CreateBody(spec, MadeBy);
        bool pulled = false;
        DockerImageDetails? image = null;
        // Always skips the lookup and pulls. Missing pulls only on NoSuchImage. Under any other
        // policy, a missing image throws here.
        if (policy != PullPolicy.Always)
        {
            try { image = Image(spec.Image); }
            catch (ContainerActionError.NoSuchImage) when (policy == PullPolicy.Missing) { }
        }
        if (image is null)
        {
            Pull(spec.Image, spec.Platform, handle, progress);
            pulled = true;
            // The image is read again after the pull because its declared ports are needed below.
            image = Image(spec.Image);
        }

        string? name = spec.Name;
        // The gallery's name is chosen against every container's name, stopped ones included, so
        // the create can't clash.
        if (name is null && spec.GalleryNamed)
            name = ContainerCreation.Name(spec.Image, Summaries(true).Select(container => container.Name).ToHashSet(StringComparer.Ordinal));

        var ports = spec.Ports;
        if (spec.AutoPorts && image.Config?.ExposedPortNames is { Count: > 0 } exposed)
        {
            // Each port the image declares is published too: on the same number where that's free on
            // this PC, or 8000 above one that needs a right to bind, or else on any the engine picks.
            var given = spec.Ports.Select(port => new ContainerCreation.PortChoice(port.ContainerPort, port.Protocol == "udp", port.HostPort)).ToList();
            var taken = spec.Ports.Select(port => port.HostPort).OfType<int>().ToHashSet();
            ports = [.. spec.Ports, .. ContainerCreation.Ports(exposed, given, taken, ContainerCreation.IsFree)
                .Where(port => !given.Any(choice => choice.Key == port.Key))
                .Select(port => ContainerCreation.Parse(port.Key) is (var number, var udp)
                    ? new ContainerSpec.Port(number, port.HostPort, udp ? "udp" : "tcp") : null)
                .OfType<ContainerSpec.Port>()];
        }

        string? madeNetwork = null;
        // Built-in networks and "container:" modes are never made. Only a 404 makes the network,
        // and its name is returned so the caller knows it was made here.
        if (spec.Network is { } network && spec.MakesNetwork && network is not ("bridge" or "host" or "none") && !network.StartsWith("container:", StringComparison.Ordinal))
        {
            var found = Send("GET", "/networks/" + Segment(network), null, null, 10);
            if (found.Status == 404)
            {
                MakeNetwork(network);
                madeNetwork = network;
            }
        }

        var query = new List<(string, string)>();
        if (name is not null) query.Add(("name", name));
        if (spec.Platform is not null) query.Add(("platform", spec.Platform));
        var answer = Send("POST", "/containers/create", query, CreateBody(spec with { Name = name, Ports = ports }, MadeBy), 60);
        var created = Decode<DockerIDResponse>(Checked(answer, name ?? spec.Image, ContainerResource.Container));
        // When the engine picked the name, it is read back. If even that gives none, the short ID
        // stands in.
        name ??= Inspect(created.Id).Name ?? DockerText.ShortID(created.Id);
        return new CreatedContainer(created.Id, name, [.. (created.Warnings ?? []).OfType<string>()], pulled, madeNetwork!);
    }

    /// <summary>The body of <c>POST /containers/create</c> for a spec, labelled for who makes it.</summary>
    /// <exception cref="ContainerActionError.BadArgument">A setting the engine would refuse.</exception>
    public static JsonObject CreateBody(ContainerSpec spec, MadeBy? madeBy = null)
    {
        if (spec.Image.Trim().Length == 0) throw new ContainerActionError.BadArgument("Name the image to run, such as nginx or postgres:16.");
        if (spec.Name is { } name && !ContainerCreation.IsValidName(name))
            throw new ContainerActionError.BadArgument($"“{name}” can't name a container: use letters, digits, “-”, “.” and “_”, starting with a letter or a digit.");
        // An auto-removed container can't also restart. A policy of No is still allowed.
        if (spec.AutoRemove && spec.Restart is { Name: not ContainerSpec.RestartPolicy.NameInfo.No })
            throw new ContainerActionError.BadArgument("A container removed once it ends can't restart: give remove or a restart policy, not both.");
        foreach (string variable in spec.Environment)
            if (variable.Length == 0 || variable[0] == '=')
                throw new ContainerActionError.BadArgument($"“{variable}” isn't a variable: give NAME=value.");

        var exposed = new JsonObject();
        var bindings = new JsonObject();
        foreach (ContainerSpec.Port port in spec.Ports)
        {
            // A host port of 0 or none is allowed. Both reach the engine as a number or an empty
            // string, which lets it choose.
            if (port.ContainerPort is < 1 or > 65535 || port.HostPort is < 0 or > 65535 || port.Protocol is not ("tcp" or "udp"))
                throw new ContainerActionError.BadArgument($"{port.HostPort}:{port.ContainerPort}/{port.Protocol} isn't a port to publish: ports are 1 to 65535, tcp or udp.");
            string key = port.ContainerPort.ToString(CultureInfo.InvariantCulture) + "/" + port.Protocol;
            exposed[key] = new JsonObject();
            var binding = new JsonObject
            {
                ["HostIp"] = port.HostIP ?? "",
                ["HostPort"] = port.HostPort?.ToString(CultureInfo.InvariantCulture) ?? "",
            };
            // Several host ports for one container port share one array. For example, 80/tcp can
            // be published on both 8080 and 8081.
            if (bindings[key] is JsonArray list) list.Add(binding);
            else bindings[key] = new JsonArray(binding);
        }

        var binds = new JsonArray();
        foreach (ContainerSpec.Folder folder in spec.Folders)
        {
            string target;
            // A folder without a path inside the container is mounted at the path the VM sees it
            // at.
            try { target = folder.ContainerPath ?? ContainerFolders.VmPath(folder.Path); }
            catch (ContainerError error) { throw new ContainerActionError.BadArgument(error.Message); }
            if (!target.StartsWith('/'))
                throw new ContainerActionError.BadArgument($"“{target}” isn't a path in the container: it starts with “/”.");
            binds.Add(folder.Path + ":" + target + (folder.ReadOnly ? ":ro" : ""));
        }
        foreach (ContainerSpec.Volume volume in spec.Volumes)
        {
            if (!ContainerCreation.IsValidName(volume.Name))
                throw new ContainerActionError.BadArgument($"“{volume.Name}” can't name a volume: use letters, digits, “-”, “.” and “_”.");
            if (!volume.ContainerPath.StartsWith('/'))
                throw new ContainerActionError.BadArgument($"“{volume.ContainerPath}” isn't a path in the container: it starts with “/”.");
            binds.Add(volume.Name + ":" + volume.ContainerPath + (volume.ReadOnly ? ":ro" : ""));
        }

        var labels = new JsonObject();
        // The made-by labels are written after the spec's, so a spec can't override them.
        foreach ((string key, string value) in spec.Labels) labels[key] = value;
        if (madeBy is { } maker)
        {
            labels[MadeByLabel] = maker.RawValue();
            labels[SessionLabel] = Session;
        }

        var host = new JsonObject
        {
            ["PortBindings"] = bindings,
            ["PublishAllPorts"] = spec.PublishAll,
            ["Binds"] = binds,
            ["AutoRemove"] = spec.AutoRemove,
        };
        if (spec.Restart is { } restart)
            host["RestartPolicy"] = new JsonObject { ["Name"] = restart.Name.RawValue(), ["MaximumRetryCount"] = restart.MaximumRetries ?? 0 };
        if (spec.Network is { } network) host["NetworkMode"] = network;
        if (spec.ConsoleSize is { } size) host["ConsoleSize"] = new JsonArray(size.Rows, size.Columns);

        var body = new JsonObject
        {
            ["Image"] = spec.Image,
            ["Env"] = new JsonArray([.. spec.Environment.Select(variable => (JsonNode)variable)]),
            ["ExposedPorts"] = exposed,
            ["Labels"] = labels,
            ["Tty"] = spec.Tty,
            ["OpenStdin"] = spec.OpenStdin || spec.KeepsInputOpen,
            ["AttachStdin"] = spec.OpenStdin,
            ["StdinOnce"] = spec.OpenStdin,
            ["AttachStdout"] = true,
            ["AttachStderr"] = true,
            ["HostConfig"] = host,
        };
        if (spec.Command is { } command) body["Cmd"] = new JsonArray([.. command.Select(word => (JsonNode)word)]);
        if (spec.Entrypoint is { } entrypoint) body["Entrypoint"] = new JsonArray([.. entrypoint.Select(word => (JsonNode)word)]);
        if (spec.WorkingDir is { } folderInside) body["WorkingDir"] = folderInside;
        if (spec.User is { } user) body["User"] = user;
        return body;
    }

    /// <summary>Made-up values for the passwords a gallery image can't start without, when none was given.</summary>
    public static IEnumerable<ContainerCreation.Variable> GeneratedSettings(string image, IReadOnlyList<string> environment)
    {
        // Each variable's name is read as the text before its first "=". An entry without "="
        // counts whole.
        var given = environment.Select(entry => entry.Split('=', 2)[0]).ToHashSet(StringComparer.Ordinal);
        foreach (ContainerGallery.Setting setting in ContainerGallery.Known(image)?.Settings ?? [])
        {
            if (!setting.Required || setting.Kind is not ContainerGallery.Setting.KindInfo.Password) continue;
            // A required password is generated only when neither it nor one of its alternatives
            // was given.
            if (given.Contains(setting.Name) || setting.Alternatives.Any(given.Contains)) continue;
            yield return new ContainerCreation.Variable(setting.Name, setting.InitialValue());
        }
    }

    // ---- Starting and stopping ---------------------------------------------------------------

    public StartOutcome StartByID(string id, string name, double timeout = 60)
    {
        DockerResponse answer;
        try
        {
            answer = DockerClient.Request("POST", "/containers/" + Segment(id) + "/start", Pipe, null!, null!, timeout);
        }
        catch (DockerClientError.TimedOut)
        {
            // A start that outlasts the timeout isn't a failure: the engine may still be starting
            // the container.
            return StartOutcome.StillStarting;
        }
        catch (Exception error) when (error is not ContainerActionError)
        {
            throw Failure(error);
        }
        // 304 means the container was already running.
        if (answer.Status == 304) return StartOutcome.AlreadyRunning;
        if (answer.IsSuccess) return StartOutcome.Started;
        // A 404 about a network falls through to StartFailed, so that Start can remake the
        // network.
        if (answer.Status == 404 && MissingNetwork(404, answer.Message) is null) throw new ContainerActionError.NoSuchContainer(name);
        // A container that removes itself may be gone once its start failed.
        bool removed = Send("GET", "/containers/" + Segment(id) + "/json", null, null, 10).Status == 404;
        throw new ContainerActionError.StartFailed(name, answer.Message, removed);
    }

    public (ContainerDetails, StartOutcome) Start(string container, double timeout)
    {
        Found found = Container(container);
        string id = found.Id ?? container;
        StartOutcome outcome;
        try
        {
            outcome = StartByID(id, found.DisplayName, timeout);
        }
        catch (ContainerActionError.StartFailed failed) when (!failed.Removed && MissingNetwork(404, failed.EngineMessage ?? "") is { } network
            && Inspect(id).MadeBy is not null)
        {
            // A network that DrataFen made for its container, and that a prune took, is made again.
            MakeNetwork(network);
            outcome = StartByID(id, found.DisplayName, timeout);
        }
        return (Inspect(id), outcome);
    }

    /// <summary>Makes a network, labelled as this one's.</summary>
    private void MakeNetwork(string network) =>
        Checked(Send("POST", "/networks/create", null, new JsonObject
        {
            ["Name"] = network,
            ["Labels"] = new JsonObject { [MadeByLabel] = MadeBy.RawValue(), [SessionLabel] = Session },
        }, 30), network, ContainerResource.Container);

    public (ContainerDetails, StopOutcome) Stop(string container, int? seconds, double? wait)
    {
        Found found = Container(container);
        string id = found.Id ?? container;
        var query = seconds is { } given ? new List<(string, string)> { ("t", given.ToString(CultureInfo.InvariantCulture)) } : null;
        StopOutcome outcome;
        try
        {
            // By default, the request waits the stop grace plus an hour. For example, 30 s of
            // grace waits 3630 s, and no grace given waits 10 + 3600.
            var answer = DockerClient.Request("POST", "/containers/" + Segment(id) + "/stop", Pipe, query!, null!, wait ?? (seconds ?? 10) + 3600);
            // 304 means the container was not running, which is reported rather than refused.
            if (answer.Status != 304) Checked(answer, found.DisplayName, ContainerResource.Container);
            outcome = answer.Status == 304 ? StopOutcome.NotRunning : StopOutcome.Stopped;
        }
        catch (DockerClientError.TimedOut)
        {
            outcome = StopOutcome.StillStopping;
        }
        catch (Exception error) when (error is not ContainerActionError)
        {
            throw Failure(error);
        }
        return (Inspect(id), outcome);
    }

    public (ContainerDetails, RestartOutcome) Restart(string container, int? seconds, double wait)
    {
        Found found = Container(container);
        string id = found.Id ?? container;
        var query = seconds is { } given ? new List<(string, string)> { ("t", given.ToString(CultureInfo.InvariantCulture)) } : null;
        RestartOutcome outcome;
        try
        {
            var answer = DockerClient.Request("POST", "/containers/" + Segment(id) + "/restart", Pipe, query!, null!, wait);
            if (answer.Status == 404 && MissingNetwork(404, answer.Message) is null) throw new ContainerActionError.NoSuchContainer(found.DisplayName);
            // Any other restart failure reads as a failed start that removed nothing.
            if (!answer.IsSuccess) throw new ContainerActionError.StartFailed(found.DisplayName, answer.Message, false);
            outcome = RestartOutcome.Restarted;
        }
        catch (DockerClientError.TimedOut)
        {
            outcome = RestartOutcome.StillRestarting;
        }
        catch (Exception error) when (error is not ContainerActionError)
        {
            throw Failure(error);
        }
        return (Inspect(id), outcome);
    }

    public void Kill(string container, string signal) =>
        Checked(Send("POST", "/containers/" + Segment(container) + "/kill", [("signal", signal)], null, 10), container, ContainerResource.Container);

    public void Resize(string container, int rows, int columns) =>
        Checked(Send("POST", "/containers/" + Segment(container) + "/resize",
            [("h", rows.ToString(CultureInfo.InvariantCulture)), ("w", columns.ToString(CultureInfo.InvariantCulture))], null, 10),
            container, ContainerResource.Container);

    // ---- Removing ------------------------------------------------------------------------------

    public (ContainerRef, RemoveOutcome) Remove(string container, bool force, bool volumes, double timeout)
    {
        Found found = Container(container);
        var removed = new ContainerRef(found.Id ?? container, found.DisplayName);
        return (removed, Delete("/containers/" + Segment(removed.Id), [("force", force ? "1" : "0"), ("v", volumes ? "1" : "0")],
            timeout, found.DisplayName, ContainerResource.Container));
    }

    /// <summary>A removal, or that the engine still works on it once the time is up.</summary>
    private RemoveOutcome Delete(string path, IEnumerable<(string, string)>? query, double timeout, string subject, ContainerResource kind)
    {
        try
        {
            var answer = DockerClient.Request("DELETE", path, Pipe, query!, null!, timeout);
            Checked(answer, subject, kind);
            return RemoveOutcome.Removed;
        }
        catch (DockerClientError.TimedOut)
        {
            return RemoveOutcome.StillRemoving;
        }
        catch (Exception error) when (error is not ContainerActionError)
        {
            throw Failure(error);
        }
    }

    /// <summary>What removing a container with its image and its volumes did, and left.</summary>
    public sealed record EverythingRemoval(RemoveOutcome Outcome, ContainerRef Container)
    {
        public IEnumerable<string> VolumesRemoved { get; init; } = [];
        public IEnumerable<(string, IEnumerable<string>)> VolumesKept { get; init; } = [];
        public string? ImageRemoved { get; init; }
        public (string, IEnumerable<string>)? ImageKept { get; init; }
        public IEnumerable<string> VolumesRemoving { get; init; } = [];
        public string? ImageRemoving { get; init; }
        public IEnumerable<(string, ContainerActionError)> Failed { get; init; } = [];
        public IEnumerable<string> VolumesLeft { get; init; } = [];
        public string? ImageLeft { get; init; }
    }

    /// <summary>Removes a container, then its named volumes and its image, each only when nothing else uses it.</summary>
    public EverythingRemoval RemoveEverything(string container, bool force, double timeout)
    {
        ContainerDetails details = Inspect(container);
        // Anonymous volumes are left out because v=1 removes them with the container. Only named
        // volumes need the checks below.
        List<string> volumes = [.. (details.Mounts ?? []).Where(mount => mount.Type == "volume" && mount.Name is not null && !DockerText.IsAnonymousVolume(mount.Name))
            .Select(mount => mount.Name!)];
        string image = details.Image ?? "";
        (ContainerRef removed, RemoveOutcome outcome) = Remove(details.Id ?? container, force, true, timeout);
        // While the container is still being removed, its volumes and image stay in use, so they
        // are only reported as left.
        if (outcome == RemoveOutcome.StillRemoving)
            return new EverythingRemoval(outcome, removed) { VolumesLeft = volumes, ImageLeft = image.Length > 0 ? image : null };

        // The removed container is excluded in case the list still shows it.
        var others = Summaries(true).Where(summary => summary.Id != removed.Id).ToList();
        var result = new EverythingRemoval(outcome, removed);
        List<string> volumesRemoved = [], volumesRemoving = [];
        List<(string, IEnumerable<string>)> volumesKept = [];
        List<(string, ContainerActionError)> failed = [];
        // Each volume's failure is collected and the loop goes on, so one refusal doesn't leave
        // the rest.
        foreach (string volume in volumes)
        {
            var users = VolumeUsers(others, volume);
            if (users.Count > 0) { volumesKept.Add((volume, users)); continue; }
            try
            {
                if (RemoveVolume(volume, timeout) == RemoveOutcome.Removed) volumesRemoved.Add(volume);
                else volumesRemoving.Add(volume);
            }
            catch (ContainerActionError error) { failed.Add((volume, error)); }
        }
        // The image is removed by its ID without force, and only when no other container was made
        // from it.
        if (image.Length > 0 && details.ImageID is { Length: > 0 } imageId)
        {
            var users = others.Where(summary => summary.ImageID == imageId).Select(summary => summary.Name).ToList();
            if (users.Count > 0) result = result with { ImageKept = (image, users) };
            else
            {
                try
                {
                    ImageRemoval removal = RemoveImage(imageId, false, timeout);
                    result = removal.StillRemoving ? result with { ImageRemoving = image } : result with { ImageRemoved = image };
                }
                catch (ContainerActionError error) { failed.Add((image, error)); }
            }
        }
        return result with { VolumesRemoved = volumesRemoved, VolumesRemoving = volumesRemoving, VolumesKept = volumesKept, Failed = failed };
    }

    public ImageRemoval RemoveImage(string image, bool force, double timeout)
    {
        // The image is read first so its ID survives the removal of the name that found it.
        DockerImageDetails details = Image(image);
        DockerResponse answer;
        try
        {
            answer = DockerClient.Request("DELETE", "/images/" + Segment(image), Pipe, [("force", force ? "1" : "0")], null!, timeout);
        }
        catch (DockerClientError.TimedOut)
        {
            return new ImageRemoval { StillRemoving = true };
        }
        catch (Exception error) when (error is not ContainerActionError)
        {
            throw Failure(error);
        }
        var items = Decode<List<DockerImageDeleteItem>>(Checked(answer, image, ContainerResource.Image));
        var removal = new ImageRemoval
        {
            Untagged = [.. items.Select(item => item.Untagged).OfType<string>()],
            Deleted = [.. items.Select(item => item.Deleted).OfType<string>()],
        };
        // Deleted layers mean the image itself went.
        if (removal.Deleted.Count > 0 || details.Id is not { } id) return removal;
        // Only a name went: the image stays for its other names, or for the containers made from it.
        IReadOnlyList<string> remaining;
        try { remaining = DockerText.Tags(Image(id).RepoTags); }
        catch (ContainerActionError.NoSuchImage) { return removal; }
        return remaining.Count > 0 ? removal with { RemainingTags = remaining }
            : removal with { KeptFor = [.. Summaries(true).Where(summary => summary.ImageID == id).Select(summary => summary.Name)] };
    }

    public RemoveOutcome RemoveVolume(string volume, double timeout) =>
        Delete("/volumes/" + Segment(volume), null, timeout, volume, ContainerResource.Volume);

    /// <summary>Removes the networks DrataFen made that no container is on any more; the names it removed.</summary>
    public List<string>? RemoveUnusedNetworks(double timeout = 10)
    {
        // The filter names only the label's key, so it takes networks made by any DrataFen
        // process, not just this one's.
        var filters = DockerClient.Filters(new Dictionary<string, string[]> { ["label"] = [MadeByLabel] });
        var answer = Checked(Send("POST", "/networks/prune", [("filters", filters)], null, timeout), "networks", ContainerResource.Container);
        // When the answer has no list, the result is null rather than empty.
        return (JsonNode.Parse(answer.Body) as JsonObject)?["NetworksDeleted"] is JsonArray deleted
            ? [.. deleted.Select(Text).OfType<string>()] : null;
    }

    // ---- Docker Hub and other registries -------------------------------------------------------

    /// <summary>The images a search names, 30 a page; a link to another registry's image answers with that image.</summary>
    public DockerHubPage SearchImages(string query, int page)
    {
        try
        {
            // An empty query is never parsed as a link and goes to the Hub's search.
            ImageLink? link = query.Trim().Length == 0 ? null : ImageLink.Parse(query.Trim());
            // A bare name may be one the Hub says is listed on another registry. That registry's
            // image then answers instead.
            if (link is { Registry: null }) link = DockerHub.ListedElsewhere(link).GetAwaiter().GetResult() ?? link;
            if (link is { Registry: { } registry })
            {
                IReadOnlyList<string> architectures = link.Tag is { } tag
                    ? ContainerRegistry.Architectures(registry, link.Repository, tag).GetAwaiter().GetResult()
                    : ContainerRegistry.DefaultImage(registry, link.Repository).GetAwaiter().GetResult().Architectures;
                return new DockerHubPage([new DockerHubImage(link, architectures)], 1, null);
            }
            // Pages count from 1. For example, page 2 skips 30 results.
            return DockerHub.Search(query, (page - 1) * 30, 30).GetAwaiter().GetResult();
        }
        catch (DockerHubError error) { throw new ContainerActionError.Hub(error); }
        catch (RegistryError error) { throw new ContainerActionError.Registry(error); }
    }

    /// <summary>An image's tags, best first, with the one DrataFen's gallery creates without one.</summary>
    public (string Image, IReadOnlyList<DockerHubTag> Tags, string DefaultTag) ImageTags(string image, string filter)
    {
        try
        {
            ImageLink link = ImageLink.FromReference(image.Trim(), true) ?? ImageLink.Parse(image.Trim())
                ?? throw new ContainerActionError.BadArgument($"“{image}” isn't an image's name, such as postgres or bitnami/redis.");
            string target = link.Reference;
            string defaultTag = ContainerGallery.DefaultTag(target).GetAwaiter().GetResult();
            if (link.Registry is { } registry)
            {
                var names = ContainerRegistry.Tags(registry, link.Repository).GetAwaiter().GetResult()
                    .Where(tag => tag.Contains(filter.Trim(), StringComparison.OrdinalIgnoreCase));
                return (target, [.. ContainerRegistry.Ordered(names, defaultTag).Select(tag => new DockerHubTag(tag, null, false, false))], defaultTag);
            }
            (string space, string name) = DockerHub.Repository(target) ?? ("library", target);
            return (target, DockerHub.Tags(space, name, filter).GetAwaiter().GetResult(), defaultTag);
        }
        catch (DockerHubError error) { throw new ContainerActionError.Hub(error); }
        catch (RegistryError error) { throw new ContainerActionError.Registry(error); }
    }

    /// <summary>Tags in the order of their versions: numbers by their value, the rest by their characters.</summary>
    public static int StandardCompare(string a, string b)
    {
        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            if (char.IsAsciiDigit(a[i]) && char.IsAsciiDigit(b[j]))
            {
                int startA = i, startB = j;
                while (i < a.Length && char.IsAsciiDigit(a[i])) i++;
                while (j < b.Length && char.IsAsciiDigit(b[j])) j++;
                string numberA = a[startA..i].TrimStart('0'), numberB = b[startB..j].TrimStart('0');
                // Digit runs compare by value without parsing: leading zeros are gone, so the
                // longer run is the larger. For example, "1.10" sorts after "1.9". Runs of any
                // length work, and "07" equals "7".
                int order = numberA.Length != numberB.Length ? numberA.Length.CompareTo(numberB.Length) : string.CompareOrdinal(numberA, numberB);
                if (order != 0) return order;
            }
            else
            {
                if (a[i] != b[j]) return a[i].CompareTo(b[j]);
                i++;
                j++;
            }
        }
        // When one tag is a prefix of the other, the one with characters left sorts later. For
        // example, "1.2" comes before "1.2.1".
        return (a.Length - i).CompareTo(b.Length - j);
    }

    // ---- Logs ----------------------------------------------------------------------------------

    /// <summary>
    /// A container's last <paramref name="tail"/> lines, or those since an earlier answer's cursor, at most
    /// <paramref name="byteLimit"/> bytes of them; waits up to <paramref name="waitSeconds"/> for a line when none is new.
    /// </summary>
    public ContainerLogs Logs(string container, int tail, string? since, bool timestamps, bool plain, int byteLimit, int waitSeconds)
    {
        LogCursor? cursor = null;
        if (since is not null)
            cursor = LogCursor.Parse(since) ?? throw new ContainerActionError.BadArgument("since takes the next of an earlier answer, or nothing.");
        ContainerDetails details = Inspect(container);
        string id = details.Id ?? container;
        // Timestamps are always requested because the cursor and New need each line's time. They
        // are only shown when timestamps is set.
        var query = new List<(string, string)> { ("stdout", "1"), ("stderr", "1"), ("timestamps", "1"), ("tail", tail.ToString(CultureInfo.InvariantCulture)) };
        // The engine's since is seconds and nine-digit nanoseconds. For example, 12000000005 ns
        // gives "12.000000005". Lines at that exact time come back too, and New drops the ones
        // already given.
        if (cursor is { } from)
            query.Add(("since", (from.Nanoseconds / 1_000_000_000).ToString(CultureInfo.InvariantCulture) + "." +
                (from.Nanoseconds % 1_000_000_000).ToString("D9", CultureInfo.InvariantCulture)));
        string path = "/containers/" + Segment(id) + "/logs";
        var raw = LogLines(Checked(Send("GET", path, query, null, 30), details.Name ?? container, ContainerResource.Container));
        var lines = New(raw, cursor);
        // Only a running container can add lines, so a stopped one is never waited on.
        if (lines.Count == 0 && waitSeconds > 0 && details.State?.Running == true)
        {
            // Nothing new yet: follow the log until a line comes or the wait is over.
            var handle = new DockerStreamHandle();
            using var timer = new Timer(_ => handle.Cancel(), null, TimeSpan.FromSeconds(waitSeconds), Timeout.InfiniteTimeSpan);
            var received = new MemoryStream();
            DockerResponse? head = null;
            try
            {
                head = DockerClient.Stream("GET", path, Pipe, data =>
                {
                    received.Write(data);
                    // Returning false ends the follow as soon as a chunk brings a whole line. The
                    // timer's cancel ends it otherwise.
                    return !data.AsSpan().Contains((byte)'\n');
                }, [.. query, ("follow", "1")], null, handle, 30);
            }
            catch (OperationCanceledException) { }
            catch (Exception error) when (error is not ContainerActionError)
            {
                throw Failure(error);
            }
            // A followed answer repeats the tail and adds the new lines, so it replaces raw as a
            // whole. A failed follow keeps the first answer.
            if (head is { IsSuccess: true }) raw = LogLines(head with { Body = received.ToArray() });
            lines = New(raw, cursor);
            // The state is read again because the container may have stopped during the wait.
            details = Inspect(id);
        }

        // Lines were missed when the engine's window was full (as many lines as the tail asked
        // for) and even its oldest line is newer than the cursor: whatever fell between the cursor
        // and that window never reached this answer.
        bool missed = cursor is { } last && raw.Count >= tail && raw.Count > 0 && raw[0].Nanoseconds > last.Nanoseconds;
        // Without a cursor, a full tail window means older lines probably exist beyond it.
        bool truncated = cursor is null && raw.Count >= tail;
        var shown = new List<string>();
        int bytes = 0;
        // This walks from newest to oldest so that the byte limit keeps the newest lines. The
        // first line that doesn't fit ends the loop, so older, shorter lines are dropped too.
        for (int index = lines.Count - 1; index >= 0; index--)
        {
            string text = plain ? DockerText.StrippingANSI(lines[index].Text) : lines[index].Text;
            if (timestamps && lines[index].Stamp is { } stamp) text = stamp + " " + text;
            // The +1 counts the newline that joins the lines. For example, "hello" takes 6 bytes,
            // so a limit of 10 keeps one such line.
            int size = Encoding.UTF8.GetByteCount(text) + 1;
            if (bytes + size > byteLimit) { truncated = true; break; }
            bytes += size;
            shown.Insert(0, text);
        }
        string? next = since;
        if (lines.Count > 0)
        {
            // The next cursor holds the newest time and how many raw lines share it. For example,
            // with the cursor (t, 2) and three raw lines at t, two are skipped, one is shown, and
            // the next cursor is (t, 3).
            long newest = lines[^1].Nanoseconds;
            int given = raw.Count(line => line.Nanoseconds == newest);
            next = new LogCursor(newest, given).Text;
        }
        return new ContainerLogs(string.Join("\n", shown), truncated, missed, next, details.State?.Status, details.State?.ExitCode,
            details.State?.Running == true);
    }

    private readonly record struct LogLine(long Nanoseconds, string? Stamp, string Text);

    /// <summary>The lines of a log answer, each with its time.</summary>
    private static List<LogLine> LogLines(DockerResponse answer)
    {
        var decoder = new DockerLogDecoder(answer.ContentType);
        var text = new StringBuilder();
        // All pieces are joined before splitting, so a line cut across two frames comes out whole.
        foreach (DockerLogDecoder.Piece piece in decoder.Append(answer.Body)) text.Append(Encoding.UTF8.GetString(piece.Data));
        var lines = new List<LogLine>();
        foreach (string line in text.ToString().Split('\n'))
        {
            if (line.Length == 0) continue;
            (string? stamp, string rest) = DockerText.SplitTimestamp(line.TrimEnd('\r'));
            // A line without a readable stamp gets time 0. Any cursor then counts it as old, so it
            // only appears in an answer without since.
            long nanoseconds = stamp is null ? 0 : LogCursor.NanosecondsOf(stamp) ?? 0;
            lines.Add(new LogLine(nanoseconds, stamp, rest));
        }
        return lines;
    }

    /// <summary>The lines a cursor hasn't given yet: those after its time, and at its time those past the ones it counted.</summary>
    private static List<LogLine> New(List<LogLine> lines, LogCursor? cursor)
    {
        if (cursor is not { } from) return lines;
        int atCursor = 0;
        var kept = new List<LogLine>();
        foreach (LogLine line in lines)
        {
            if (line.Nanoseconds < from.Nanoseconds) continue;
            // At the cursor's own nanosecond, the first Given lines were already handed out and
            // are skipped. With no count, every line at that time is skipped. The counter only
            // moves when a count exists.
            if (line.Nanoseconds == from.Nanoseconds && (from.Given is not { } given || atCursor++ < given)) continue;
            kept.Add(line);
        }
        return kept;
    }

    // ---- Commands in a container ---------------------------------------------------------------

    public (Found Container, string Exec) CreateExec(string container, ExecSpec spec)
    {
        Found found = Container(container);
        var body = new JsonObject
        {
            ["AttachStdin"] = false,
            ["AttachStdout"] = true,
            ["AttachStderr"] = true,
            ["Tty"] = false,
            ["Cmd"] = new JsonArray([.. spec.Command.Select(word => (JsonNode)word)]),
            ["Env"] = new JsonArray([.. spec.Environment.Select(variable => (JsonNode)variable)]),
        };
        if (spec.WorkingDir is { } folder) body["WorkingDir"] = folder;
        if (spec.User is { } user) body["User"] = user;
        var answer = Send("POST", "/containers/" + Segment(found.Id ?? container) + "/exec", null, body, 30);
        // A conflict while creating a command means the container is not running.
        if (answer.Status == 409) throw new ContainerActionError.NotRunning(found.DisplayName);
        return (found, Decode<DockerIDResponse>(Checked(answer, found.DisplayName, ContainerResource.Container)).Id);
    }

    /// <summary>Has the engine stop a command after <paramref name="seconds"/>: TERM, then KILL <paramref name="grace"/> seconds later.</summary>
    public void LimitExec(string exec, double seconds, double grace) =>
        ExecCall(exec, "limit", [("seconds", seconds.ToString(CultureInfo.InvariantCulture)), ("grace", grace.ToString(CultureInfo.InvariantCulture))], 10);

    /// <summary>Sends a command a signal, which an engine older than this DrataFen can't.</summary>
    public void KillExec(string exec, string signal, double timeout) =>
        ExecCall(exec, "kill", [("signal", signal)], timeout);

    private void ExecCall(string exec, string action, IEnumerable<(string, string)> query, double timeout)
    {
        var answer = Send("POST", "/exec/" + Segment(exec) + "/" + action, query, null, timeout);
        if (answer.IsSuccess) return;
        // "page not found" means the engine doesn't have this endpoint at all. Any other 404 is
        // refused as it came.
        if (answer.Status is 404 or 405 && answer.Message.StartsWith("page not found", StringComparison.OrdinalIgnoreCase))
            throw new ContainerActionError.OutdatedEngine();
        // A conflict means the command is not running.
        if (answer.Status == 409) throw new ContainerActionError.NotRunning(exec);
        throw new ContainerActionError.Refused(answer.Status, answer.Message);
    }
}
