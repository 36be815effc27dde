/*
 * Turns a model's tool call, named by string, into container-engine work done through
 * ContainerActions and ContainerJobs, and answers with a JsonObject that adds plain-language next
 * steps. Call is the entry point. It checks arguments with the nested Arguments class, which
 * throws ContainerToolFailure on any unknown key or bad value, and hands the call to a per-tool
 * handler. Any ContainerActionError thrown on the way is reworded by Words. Pulls, runs and execs
 * start as jobs, and Job, Pulled, Ran and Executed render their answers by kind and state.
 * CommandLine switches jobs to waiting without a limit and lengthens the start, stop, restart and
 * removal timeouts.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace DrataFen.Source.Containers;

/// <summary>DrataFen's container tools, run against a container engine: what in-process answers.</summary>
internal sealed partial class ContainerTools
{
    /// <summary>The most items one listing answers with, per kind.</summary>
    public const int ListLimit = 200;

    /// <summary>The platforms these tools can start a container of.</summary>
    public static readonly IReadOnlyList<string> Platforms = ["linux/amd64"];

    /// <summary>What these tools share with the engine: the connection, its paths, and the owner.</summary>
    public ContainerActions Actions { get; }

    /// <summary>The pulls and runs started through these tools: one instance, shared with in-process.</summary>
    public ContainerJobs Jobs { get; }

    /// <summary>Whether these tools answer a command line, whose calls don't wait a limited time for their jobs.</summary>
    public bool CommandLine { get; }

    /// <summary>
    /// The owner given to ContainerActions is MadeBy.Agent at the command line and MadeBy.Dratafen
    /// otherwise, and RunAnswer checks it when deciding whether to mark a new container as mine.
    /// When no jobs instance is passed, ContainerJobs.Shared is used.
    /// </summary>
    public ContainerTools(
        bool commandLine = false,
        string? pipe = null,
        ContainerPaths? paths = null,
        ContainerJobs? jobs = null,
        Func<bool>? isTurnedOn = null) =>
        (Actions, Jobs, CommandLine) =
        (new ContainerActions(pipe, paths, commandLine ? MadeBy.Agent : MadeBy.Dratafen, isTurnedOn),
            jobs ?? ContainerJobs.Shared,
            commandLine);

    /// <summary>A tool's answer, or the error to tell the model.</summary>
    /// <remarks>The errors carry plain words, named for what to do about them.</remarks>
    public Answer Call(string tool, JsonObject arguments)
    {
        // Only ContainerActionError is caught below, so a ContainerToolFailure thrown by argument
        // checks or handlers reaches the caller as it was thrown, while engine errors are reworded
        // first.
        try
        {
            // Only these four tools still answer while DrataFen's own engine is off; every other tool
            // throws EngineOff, so its answer names what to do. A new read-only tool must be added
            // here too, or it fails while the engine is off.
            if (tool is not ("dratafen_list_containers"
                or "dratafen_container_result" or "dratafen_search_images" or "dratafen_get_image_tags") && IsTurnedOff)
                throw new ContainerActionError.EngineOff();
            // Several tools are handled inline here and the rest by private handlers. Each one
            // builds its own Arguments with its own allowed keys, so a key allowed for one tool is
            // still rejected by another.
            switch (tool)
            {
                case "dratafen_list_containers":
                {
                    // Any key besides "all" makes the Arguments constructor throw before the
                    // engine is asked anything.
                    Arguments given = new(arguments, ["all"]);
                    // Leaving "all" out lists stopped containers too. Only an explicit false
                    // narrows the listing.
                    bool all = given.Boolean("all") ?? true;
                    return new Answer(ListContainers(all));
                }
                case "dratafen_get_container":
                {
                    // Both keys are checked up front, although environmentValues is only read
                    // after the inspection has succeeded.
                    Arguments given = new(arguments, ["container", "environmentValues"]);
                    // A missing container surfaces as ContainerActionError.NoSuchContainer, which
                    // the catch in Call turns into Words' "There's no container" text.
                    ContainerDetails details = Actions.Inspect(Container(given));
                    // Json puts a placeholder string under "environmentValues" and only the
                    // variable names under "environment". The branch below swaps in the real
                    // values.
                    JsonObject value = Json(details);
                    // Only an explicit true reveals the values. Both false and absent keep the
                    // placeholder.
                    if (given.Boolean("environmentValues") == true)
                    {
                        HashSet<string> imageVariables;
                        // The image's own NAME=value entries become a set for the fromImage test.
                        // If the image can't be read, for instance after it was removed, the set
                        // stays empty, so every variable reads as not from the image instead of
                        // the call failing.
                        try { imageVariables = [.. Actions.Image(details.ImageID).Config?.Env ?? []]; }
                        catch (ContainerActionError) { imageVariables = []; }
                        // Each container entry is one NAME=value string, and it is split into a
                        // small object while keeping the container's order.
                        value["variables"] = new JsonArray([.. details.Environment.Select(entry =>
                        {
                            // Splitting into at most two parts keeps any later '=' inside the
                            // value. For example, "URL=a=b" gives name "URL" and value "a=b", and
                            // an entry with no '=' gets an empty value.
                            string[] pair = entry.Split('=', 2);
                            return (JsonNode)new JsonObject
                            {
                                // fromImage compares the whole entry, so a variable the image
                                // defines but the run overrode with another value reads false.
                                ["name"] = pair[0],
                                ["value"] = pair.Length > 1 ? pair[1] : "",
                                ["fromImage"] = imageVariables.Contains(entry),
                            };
                        })]);
                        // The placeholder is dropped because the real values now sit under
                        // "variables".
                        value.Remove("environmentValues");
                    }
                    return new Answer(value);
                }
                // The search and tags tools are among the few that still answer while DrataFen's
                // own engine is off, because Call lets them through.
                case "dratafen_search_images": return Search(arguments);
                case "dratafen_get_image_tags": return Tags(arguments);
                case "dratafen_pull_image": return Pull(arguments);
                case "dratafen_run_container": return Run(arguments);
                case "dratafen_container_exec": return Exec(arguments);
                case "dratafen_container_result": return Result(arguments);
                case "dratafen_get_container_logs": return Logs(arguments);
                case "dratafen_start_container":
                {
                    // Container requires a name or ID of 1 to 255 characters. The start waits up
                    // to 300 seconds at the command line and 30 otherwise.
                    Arguments given = new(arguments, ["container"]);
                    (ContainerDetails details, StartOutcome outcome) =
                        Actions.Start(Container(given), CommandLine ? 300 : 30);
                    // The outcome becomes the two flags that Started checks in order: still
                    // starting first, then already running.
                    return new Answer(Started(details, outcome == StartOutcome.StillStarting,
                        outcome == StartOutcome.AlreadyRunning));
                }
                case "dratafen_stop_container":
                {
                    Arguments given = new(arguments, ["container", "timeout"]);
                    string container = Container(given);
                    // timeout is an integer from 0 to 10 and is passed as null when not given. The
                    // wait given to Stop after it is null at the command line and 30 otherwise.
                    int? timeout = given.Integer("timeout", 0, 10);
                    (ContainerDetails details, StopOutcome outcome) = Actions.Stop(container, timeout,
                        CommandLine ? null : 30);
                    JsonObject value = Power(details);
                    // Any outcome not named here adds nothing to what Power already reports.
                    switch (outcome)
                    {
                        case StopOutcome.NotRunning:
                            value["message"] = "It wasn't running.";
                            break;
                        case StopOutcome.StillStopping:
                            value["stopping"] = true;
                            value["message"] = "It's still stopping, and KILL ends it at last:" +
                                " dratafen_get_container says once it exited.";
                            break;
                    }
                    return new Answer(value);
                }
                case "dratafen_restart_container":
                {
                    Arguments given = new(arguments, ["container", "timeout"]);
                    string container = Container(given);
                    // At the command line, the restart's wait is the stop timeout (10 when not
                    // given) plus 35 plus 300. For example, timeout 4 gives 339 seconds, and no
                    // timeout gives 345. Elsewhere it is 30.
                    int? timeout = given.Integer("timeout", 0, 10);
                    (ContainerDetails details, RestartOutcome outcome) = Actions.Restart(container, timeout,
                        CommandLine ? (timeout ?? 10) + 35 + 300 : 30);
                    // Restart always passes false for alreadyRunning, so its answer says either
                    // that it is still starting, that it already ended, or nothing.
                    return new Answer(Started(details, outcome == RestartOutcome.StillRestarting, false));
                }
                case "dratafen_remove_container": return RemoveContainer(arguments);
                case "dratafen_remove_image": return RemoveImage(arguments);
                case "dratafen_remove_volume":
                {
                    Arguments given = new(arguments, ["volume"]);
                    // Volume names are checked as text of 1 to 255 characters, as container names
                    // are.
                    string volume = given.Required("volume", 255,
                        "the volume's name, from dratafen_list_containers");
                    // RemovalTimeout is 60 seconds at the command line and 30 otherwise, and the
                    // same value is used for containers and images.
                    RemoveOutcome outcome = Actions.RemoveVolume(volume, RemovalTimeout);
                    var value = new JsonObject
                    {
                        ["removed"] = outcome == RemoveOutcome.Removed,
                        ["name"] = volume,
                    };
                    // "removed" is false for StillRemoving, and StillRemoving adds a flag and a
                    // message saying the engine goes on removing it.
                    if (outcome == RemoveOutcome.StillRemoving) StillRemoving(value);
                    return new Answer(value);
                }
                // This failure is not a ContainerActionError, so it passes through the catch below
                // unchanged.
                default: throw new ContainerToolFailure($"There's no container tool “{tool}”: tools/list lists them.");
            }
        }
        catch (ContainerActionError error)
        {
            // The tool name is passed on because Words words some errors per tool, such as
            // NoSuchImage for dratafen_remove_image and a missing network for
            // dratafen_run_container.
            throw new ContainerToolFailure(Words(error, tool));
        }
    }

    /// <summary>Whether DrataFen's own engine is turned off: reads still answer then.</summary>
    private bool IsTurnedOff => Actions.IsLibraryEngine && !Actions.IsTurnedOn();

    /// <summary>The longest removing waits for: a minute at the command line, half of one otherwise.</summary>
    private double RemovalTimeout => CommandLine ? 60 : 30;

    /// <summary>
    /// This is shared by the volume, container and image removals whenever the engine has not
    /// finished within RemovalTimeout. It overwrites any message already set.
    /// </summary>
    private static void StillRemoving(JsonObject value)
    {
        value["removing"] = true;
        value["message"] = "The container engine is still removing it, and goes on:" +
            " dratafen_list_containers says once it's gone.";
    }

    private JsonObject ListContainers(bool all)
    {
        // The state is read fresh for every listing, so the answer reflects the engine at the time
        // of the call.
        ContainerEngineState reported = ContainerEngine.State(Actions.Pipe, Actions.Paths, Actions.IsTurnedOn);
        // DrataFen's own engine, when turned off, reads as off even if a stale state says otherwise.
        // This matches IsTurnedOff in Call.
        ContainerEngineState state = IsTurnedOff ? new ContainerEngineState.Off() : reported;
        // "engine" is always present. The four lists are added only when the engine is running, so
        // any other state answers with this one key.
        JsonObject value = new() { ["engine"] = Engine(state) };
        if (state is not ContainerEngineState.Running) return value;
        // all is passed through, so whether stopped containers are included depends on the "all"
        // argument.
        ContainerOverview overview = Actions.Overview(all);
        // Each kind is cut to ListLimit separately, so a long image list never shortens the
        // container list.
        value["containers"] = new JsonArray([.. overview.Containers.Take(ListLimit).Select(item => (JsonNode)Json(item))]);
        value["images"] = new JsonArray([.. overview.Images.Take(ListLimit).Select(item => (JsonNode)Json(item))]);
        value["volumes"] = new JsonArray([.. overview.Volumes.Take(ListLimit).Select(item => (JsonNode)Json(item))]);
        value["networks"] = new JsonArray([.. overview.Networks.Take(ListLimit).Select(item => (JsonNode)Json(item))]);
        // The flag is set if any one kind went over. For example, 250 images and 10 containers
        // give 200 images, all 10 containers, and truncated true.
        if (new[] { overview.Containers.Count, overview.Images.Count, overview.Volumes.Count,
                    overview.Networks.Count }.Any(count => count > ListLimit))
        {
            value["truncated"] = true;
            value["message"] = $"Only the newest {ListLimit} of each are here: " +
                "dratafen_get_container reads any container by its name.";
        }
        return value;
    }

    /// <summary>What the engine's state says, in words the model can act on.</summary>
    private JsonObject Engine(ContainerEngineState state)
    {
        // The engine's named pipe is given in docker's npipe URL form, whichever state follows.
        var value = new JsonObject { ["dockerHost"] = "npipe:////./pipe/" + DockerConnection.PipeName(Actions.Pipe) };
        switch (state)
        {
            // Only a running engine reports its VM, its running-container count and a pending
            // restart. The other states set just "state", plus a failure's message and time.
            case ContainerEngineState.Running(ContainerEngineStatus status):
                value["state"] = "running";
                // The VM value is lowercased from its enum name.
                value["linux"] = status.Vm.ToString().ToLowerInvariant();
                value["containersRunning"] = status.ContainersRunning;
                if (status.RestartPending) value["restartPending"] = true;
                break;
            case ContainerEngineState.Off: value["state"] = "off"; break;
            case ContainerEngineState.Downloading: value["state"] = "downloading"; break;
            case ContainerEngineState.Failed(ContainerEngineFailure failure):
                value["state"] = "failed";
                value["failure"] = new JsonObject { ["message"] = failure.Message, ["time"] = Date(failure.Time) };
                break;
            // Both states answer "notAnswering". Next still words them differently, since
            // NothingListening names the pipe.
            case ContainerEngineState.NotAnswering or ContainerEngineState.NothingListening:
                value["state"] = "notAnswering"; break;
            case ContainerEngineState.Unreachable: value["state"] = "unreachable"; break;
        }
        // Next returns null for Running, so "next" appears only when something is to be done.
        string? next = Next(state);
        if (next is not null) value["next"] = next;
        return value;
    }

    private Answer Pull(JsonObject raw)
    {
        // waitSeconds is checked against 0 to 30 (default 30). At the command line it is still
        // checked, but the wait is null.
        Arguments given = new(raw, ["image", "platform", "waitSeconds"]);
        string image = given.Required("image", 512,
            "the image's name, such as nginx, postgres:16 or ghcr.io/owner/name:tag");
        // Platforms holds only linux/amd64, so any other platform is rejected with the list of
        // choices.
        string? platform = given.Choice("platform", Platforms);
        double? wait = WaitSeconds(given, fallback: 30, lowest: 0, highest: 30);
        // StartPull registers the job in Jobs, and Jobs.Answer waits up to wait seconds for it.
        // Passing no offsets gives the output from the job's start.
        return Job(Jobs.Answer(
            ContainerActionsJobs.StartPull(Actions, image, platform, Jobs), wait, null));
    }

    private Answer Run(JsonObject raw)
    {
        // These are the only keys a run takes. Nested ports, folders and volumes objects are
        // checked against their own key lists below.
        Arguments given = new(raw, [
            "image", "name", "command", "args", "entrypoint", "env", "ports", "publishAll", "tty",
            "folders", "volumes", "workingDir", "user", "network", "platform", "pull", "restart", "labels",
            "remove", "wait", "waitSeconds"]);
        string image = given.Required("image", 512,
            "the image to run, such as nginx or postgres:16");
        // name is optional. When it is absent, the spec is marked GalleryNamed.
        string? name = given.Text("name", 255);
        bool publishAll = given.Boolean("publishAll") ?? false, tty = given.Boolean("tty") ?? false;
        // With required false, Command returns null when neither command nor args is given, so the
        // image's own command is used. entrypoint takes at most 64 strings.
        List<string>? command = Command(given, required: false), entrypoint = given.Strings("entrypoint", 64);
        // Settings the image can't start without get made-up values, added after the given variables.
        List<string> variables = Variables(given);
        // The settings are computed against the variables the caller gave and collected once,
        // because they are read several times below.
        IReadOnlyList<ContainerCreation.Variable> generated = [.. ContainerActions.GeneratedSettings(image, variables)];
        // Generated variables go after the given ones, which are already sorted by name, so the
        // final list is the given variables in order and then the generated ones.
        variables.AddRange(generated.Select(variable => variable.Name + "=" + variable.Value));
        // workingDir must start with '/'. user is free text of up to 255 characters.
        string? workingDir = given.Path("workingDir"), user = given.Text("user", 255);
        string? network = given.Text("network", 255);
        string? platform = given.Choice("platform", Platforms);
        string? restart = given.Choice("restart", ["no", "always", "unless-stopped", "on-failure"]);
        // Absent labels become an empty ordinal dictionary, so the spec always has a labels map.
        Dictionary<string, string> labels = given.Map("labels") ?? new(StringComparer.Ordinal);
        bool remove = given.Boolean("remove") ?? false;
        // A run that removes itself when it ends can't also restart. Only restart "no", or no
        // restart given, may go with remove true.
        if (remove && restart is not (null or "no"))
            throw new ContainerToolFailure($"remove and restart {restart} don't go together, as a container removed once it" +
                " ends can't start again: leave one of them out.");
        // Each port object may hold only containerPort, hostPort and protocol. containerPort is
        // required (1–65535), hostPort is optional, and protocol defaults to tcp. Errors name the
        // entry, such as ports[1].containerPort.
        var ports = new List<ContainerSpec.Port>();
        foreach (Arguments port in given.Objects("ports", ["containerPort", "hostPort", "protocol"]) ??
            []) ports.Add(new ContainerSpec.Port(
            port.Integer("containerPort", 1, 65535) ?? throw new ContainerToolFailure(
                $"{port.Name("containerPort")} is required: the port the container listens on."),
            port.Integer("hostPort", 1, 65535), port.Choice("protocol", ["tcp", "udp"]) ?? "tcp", null));
        // Each folder needs a path accepted by PcFolder. containerPath is optional but must be
        // absolute when given, and readOnly defaults to false.
        var folders = new List<ContainerSpec.Folder>();
        foreach (Arguments folder in given.Objects("folders", ["path", "containerPath", "readOnly"]) ?? [])
        {
            string path = folder.PcFolder("path") ?? throw new ContainerToolFailure(
                $"{folder.Name("path")} is required: a folder of this PC in your user folder," +
                " by its full path, such as C:\\Users\\Ann\\src.");
            folders.Add(new ContainerSpec.Folder(path, folder.Path("containerPath"),
                folder.Boolean("readOnly") ?? false));
        }
        // A volume entry needs both a name and an absolute containerPath, and is read-only only
        // when readOnly is true.
        var volumes = new List<ContainerSpec.Volume>();
        foreach (Arguments volume in given.Objects("volumes", ["name", "containerPath", "readOnly"]) ?? [])
        {
            string volumeName = volume.Required("name", 255, "the volume's name, made when it isn't there");
            string destination = volume.Path("containerPath") ?? throw new ContainerToolFailure(
                $"{volume.Name("containerPath")} is required: where the volume is in the container, an absolute path.");
            volumes.Add(new ContainerSpec.Volume(volumeName, destination, volume.Boolean("readOnly") ?? false));
        }
        // Leaving pull out, or giving "missing", both mean PullPolicy.Missing.
        PullPolicy pull = given.Choice("pull", ["missing", "always", "never"]) switch
        {
            "always" => PullPolicy.Always, "never" => PullPolicy.Never, _ => PullPolicy.Missing,
        };
        bool wait = given.Boolean("wait") ?? false;
        // Unlike pull, a run's waitSeconds must be at least 1. It defaults to 30 and becomes null
        // at the command line.
        double? timeout = WaitSeconds(given, fallback: 30, lowest: 1, highest: 30);
        // KeepsInputOpen follows tty. Restart is parsed only when given, so an absent restart
        // stays null rather than becoming "no".
        var spec = new ContainerSpec(image)
        {
            Name = name,
            GalleryNamed = name is null,
            AutoPorts = true,
            PublishAll = publishAll, Tty = tty, KeepsInputOpen = tty, Command = command, Entrypoint = entrypoint,
            Environment = variables, WorkingDir = workingDir, User = user,
            Network = network, MakesNetwork = true, Platform = platform,
            Restart = restart is null ? null : ContainerSpec.RestartPolicy.Parse(restart),
            Labels = labels, AutoRemove = remove,
            Ports = ports, Folders = folders, Volumes = volumes,
        };
        // Networks nothing uses any more are cleared first.
        try { Actions.RemoveUnusedNetworks(5); } catch (ContainerActionError) { }
        // A failed network cleanup above is swallowed, so it never stops the run. The run then
        // starts as a job and is answered after up to timeout seconds.
        Answer answer = Job(Jobs.Answer(
            ContainerActionsJobs.StartRun(Actions, spec, pull, wait, Jobs), timeout, null));
        // Made-up values go back in the answer under "generated", because the user has no other
        // record of them.
        if (generated.Count > 0)
        {
            var made = new JsonObject();
            foreach (ContainerCreation.Variable variable in generated) made[variable.Name] = variable.Value;
            answer.Value["generated"] = made;
            string notice = string.Join(", ", generated.Select(variable => variable.Name)) +
                $" made up, as {image} can't start without it: tell the user. dratafen_get_container with" +
                " environmentValues says it again.";
            // The notice about made-up values goes first, before whatever Ran's answer already
            // said, joined by one space.
            answer.Value["message"] = Message(answer.Value) is { } message ? notice + " " + message : notice;
        }
        return answer;
    }

    private Answer Search(JsonObject raw)
    {
        Arguments given = new(raw, ["query", "page"]);
        // query is checked as up to ListLimit (200) text elements. An absent query searches with
        // an empty string.
        string query = given.Text("query", ListLimit) ?? "";
        // page is from 1 to 34 and defaults to 1.
        int page = given.Integer("page", 1, 34) ?? 1;
        DockerHubPage results = Actions.SearchImages(query, page);
        var value = new JsonObject
        {
            ["query"] = query, ["page"] = page, ["total"] = results.Total,
            ["images"] = new JsonArray([.. results.Items.Select(image => (JsonNode)Json(image))]),
        };
        // nextPage is offered only when the results report a next page.
        if (results.Next is not null) value["nextPage"] = page + 1;
        // A query naming a registry or a tag is run as the first result, with that tag.
        ImageLink? link = ImageLink.Parse(query);
        // The first result is used only when the query parses as an image link.
        DockerHubImage? first = link is null ? null : results.Items.FirstOrDefault();
        // A plain word such as "postgres" has no registry and no tag, so it gets the general hint
        // instead.
        if (first is not null && (link!.Registry is not null || link.Tag is not null))
        {
            // A tag from a query that named no registry is dropped when the first result is from
            // another registry. Otherwise, for example, "redis:7" with a Docker Hub first result
            // keeps tag 7, and the result's reference is joined with it.
            string? tag = link.Registry is null && first.Registry is not null ? null : link.Tag;
            string reference = tag is null ? first.Reference : ContainerCreation.Image(first.Reference, tag);
            value["message"] = $"dratafen_run_container runs it as {reference}," +
                " and dratafen_get_image_tags lists its tags.";
        }
        else value["message"] =
            results.Items.Count == 0 ? $"Docker Hub has no image for “{query}”: try other words, or give an image's" +
                " link or full name, such as mcr.microsoft.com/mssql/server:2022-latest, for another registry's." :
            "dratafen_get_image_tags lists an image's tags, and dratafen_run_container runs one." +
                (results.Next is not null ? $" Page {page + 1} has more." : "");
        return new Answer(value);
    }

    private Answer Tags(JsonObject raw)
    {
        Arguments given = new(raw, ["image", "filter"]);
        // The image is required text of up to 512 characters.
        string image = given.Required("image", 512,
            "the image on Docker Hub, such as postgres or bitnami/redis");
        (string target, IReadOnlyList<DockerHubTag> tags, string defaultTag) =
            Actions.ImageTags(image, given.Text("filter", 128) ?? "");
        // Only Docker Hub's tags say whether they have an amd64 build.
        bool hub = ImageLink.FromReference(target, false)?.Registry is null;
        var tagsValue = new JsonArray();
        foreach (DockerHubTag tag in tags)
        {
            var entry = new JsonObject { ["name"] = tag.Name };
            // "amd64" is written only for Docker Hub tags, so for another registry it is left out
            // rather than shown as false.
            if (hub) entry["amd64"] = tag.Amd64;
            if (tag.Updated is { } updated) entry["updated"] = Date(updated);
            tagsValue.Add(entry);
        }
        // The message covers three cases: there are no tags (naming the filter if one was given),
        // the default tag is latest, or the gallery uses a different default tag that a tagless
        // run would not pick.
        return new Answer(new JsonObject
        {
            ["image"] = target, ["defaultTag"] = defaultTag, ["tags"] = tagsValue,
            ["message"] = tags.Any()
                ? (defaultTag == "latest"
                    ? $"dratafen_run_container runs {target}:<tag>, and {target}:latest without one, as DrataFen's gallery does."
                    : $"DrataFen's gallery creates {target}:{defaultTag}: give dratafen_run_container that image to run" +
                      $" the same, as without a tag it runs {target}:latest.")
                : $"No tags of {target} are listed{(given.Has("filter") ? " with that filter" : "")}.",
        });
    }

    private Answer Exec(JsonObject raw)
    {
        Arguments given = new(raw,
            ["container", "command", "args", "env", "workingDir", "user", "timeoutSeconds", "waitSeconds"]);
        string container = Container(given);
        // With required true, Command throws when command is missing, so the spec always starts
        // with a program. Variables are sorted by name, as for a run.
        var spec = new ExecSpec([.. Command(given, required: true) ?? []], Variables(given),
            given.Path("workingDir"), given.Text("user", 255));
        // timeoutSeconds bounds how long the command may run, from 1 second to an hour (default
        // 30). It is separate from how long this call waits.
        int timeout = given.Integer("timeoutSeconds", 1, 3600) ?? 30;
        // The call waits up to 10 seconds by default, and at most 30.
        double? wait = WaitSeconds(given, 10, 0, 30);
        return Job(Jobs.Answer(ContainerActionsJobs.StartExec(Actions, container, spec, timeout, Jobs), wait, null));
    }

    private Answer Result(JsonObject raw)
    {
        // At the command line every job finishes within its own call, so there is never a job left
        // to read.
        if (CommandLine)
            throw new ContainerToolFailure("dratafen tool's jobs end with its call, so none is left to read:" +
                " dratafen containers exec runs a command with its output as it comes, and" +
                " dratafen containers logs reads a container's.");
        Arguments given = new(raw, ["jobId", "waitSeconds", "stdoutOffset", "stderrOffset", "cancel"]);
        string jobId = given.Required("jobId", 64, "the jobId of an earlier answer");
        // The default wait of 0 returns the job's state at once.
        double? wait = WaitSeconds(given, fallback: 0, lowest: 0, highest: 30);
        (int stdout, int stderr)? offsets = given.Has("stdoutOffset") || given.Has("stderrOffset")
            ? (given.Integer("stdoutOffset", 0, 1 << 30) ?? 0, given.Integer("stderrOffset", 0, 1 << 30) ?? 0)
            : null;
        // cancel true goes to Jobs.Cancel, and any offsets given are then ignored.
        return given.Boolean("cancel") == true ? Job(Jobs.Cancel(jobId, wait)) : Job(Jobs.Answer(jobId, wait, offsets));
    }

    private Answer Logs(JsonObject raw)
    {
        Arguments given = new(raw, ["container", "tail", "since", "waitSeconds"]);
        string container = Container(given);
        // tail is from 1 to 10000 lines and defaults to ListLimit, which is 200.
        int tail = given.Integer("tail", 1, 10000) ?? ListLimit;
        // since is passed on as given text of up to 64 characters, without parsing it here.
        string? since = given.Text("since", 64);
        // Here waitSeconds is how long the logs are followed, from 0 to 30 seconds (default 0).
        // Unlike the job tools, it is not cleared at the command line.
        int followSeconds = given.Integer("waitSeconds", 0, 30) ?? 0;
        // 65536 bytes is the cap that the truncated message below calls 64 KiB.
        ContainerLogs answer = Actions.Logs(container, tail, since, false, true, 65536, followSeconds);
        var value = new JsonObject
        {
            ["text"] = answer.Text, ["truncated"] = answer.Truncated, ["next"] = answer.Next,
            ["state"] = answer.State, ["running"] = answer.Running,
        };
        if (answer.ExitCode is { } exit) value["exitCode"] = exit;
        // A gap between since and tail takes precedence over truncation, and the truncation
        // message depends on whether since was given.
        if (answer.Missed)
        {
            value["missed"] = true;
            value["message"] = "More than tail lines came since then, so some between weren't given:" +
                " ask with a larger tail (10000 at most).";
        }
        else if (answer.Truncated)
            value["message"] = since is null ? "Older lines aren't here: a larger tail gives more (10000 at most)."
                : "The answer's 64 KiB took only the last of these lines: ask again with a smaller tail," +
                  " or read them in a terminal.";
        return new Answer(value);
    }

    private Answer RemoveContainer(JsonObject raw)
    {
        Arguments given = new(raw, ["container", "force", "volumes", "everything"]);
        // force applies to both the single removal and the everything removal.
        bool force = given.Boolean("force") ?? false;
        JsonObject value;
        RemoveOutcome outcome;
        // With everything true, the volumes argument is ignored, because RemoveEverything decides
        // which volumes go.
        if (given.Boolean("everything") == true)
        {
            ContainerActions.EverythingRemoval removal = Actions.RemoveEverything(Container(given), force, RemovalTimeout);
            outcome = removal.Outcome;
            value = new JsonObject
            {
                ["removed"] = outcome == RemoveOutcome.Removed,
                ["id"] = DockerText.ShortID(removal.Container.Id),
                ["name"] = removal.Container.Name,
            };
            // Everything adds what happened to the container's volumes and image, and may set the
            // message.
            Everything(removal, value);
        }
        else
        {
            (ContainerRef container, outcome) = Actions.Remove(Container(given), force,
                given.Boolean("volumes") ?? false, RemovalTimeout);
            value = new JsonObject
            {
                ["removed"] = outcome == RemoveOutcome.Removed,
                ["id"] = DockerText.ShortID(container.Id),
                ["name"] = container.Name,
            };
        }
        // StillRemoving overwrites any message Everything wrote.
        if (outcome == RemoveOutcome.StillRemoving) StillRemoving(value);
        // Networks are cleaned up only once the container is really gone. Any failure is swallowed
        // so the removal's answer stands.
        if (outcome == RemoveOutcome.Removed)
        {
            try
            {
                List<string>? networks = Actions.RemoveUnusedNetworks(5);
                // networksRemoved appears only when the cleanup removed at least one network.
                if (networks is { Count: > 0 }) value["networksRemoved"] = Strings(networks);
            }
            catch (ContainerActionError) { }
        }
        return new Answer(value);
    }

    private Answer RemoveImage(JsonObject raw)
    {
        Arguments given = new(raw, ["image", "force"]);
        string image = given.Required("image", 512, "one of the image's names, or its ID, from dratafen_list_containers");
        // removal reports which names were untagged and which layers were deleted, both listed in
        // the answer even when empty.
        ImageRemoval removal = Actions.RemoveImage(image, given.Boolean("force") ?? false, RemovalTimeout);
        var value = new JsonObject
        {
            ["untagged"] = Strings(removal.Untagged),
            ["deleted"] = Strings(removal.Deleted),
        };
        // The checks run in order and only the first that applies adds a message: still removing,
        // other names remaining, then stopped containers keeping it.
        if (removal.StillRemoving) StillRemoving(value);
        else if (removal.RemainingTags.Count > 0)
        {
            value["remainingTags"] = Strings(removal.RemainingTags);
            value["message"] = $"Only “{image}” went: the image stays for its other names. Remove it by its ID to take them all.";
        }
        else if (removal.KeptFor.Count > 0)
        {
            value["keptFor"] = Strings(removal.KeptFor);
            value["message"] = $"Its names went, and the image stays for the stopped containers made from it ({Names(removal.KeptFor)}):" +
                " remove them with dratafen_remove_container, if you made them or the user asked, then the image by its ID.";
        }
        return new Answer(value);
    }

    /// <summary>One finished job's answer, or its error, as the tools word them.</summary>
    private Answer Job(ContainerJobAnswer answer)
    {
        // Only failed jobs that carry an error take this branch. A failed job without one goes on
        // to be rendered by kind.
        if (answer.State == ContainerJobState.Failed && answer.Error is { } error)
        {
            // A run whose container is gone already: it ended, and remove took it away.
            if (answer.Kind == ContainerJobKind.Run && error is ContainerActionError.NoSuchContainer &&
                answer.Container is { } made) return new Answer(new JsonObject
            {
                ["id"] = DockerText.ShortID(made.Id), ["name"] = made.Name,
                ["state"] = "removed",
                ["message"] = $"It ended already, and remove took it away, its logs with it:" +
                    " run it with wait true to get its output.",
            });
            // Any other job error is rethrown. When called from Call, a ContainerActionError is
            // then worded by Words.
            throw error;
        }
        // Any kind other than Pull and Run is rendered as an exec.
        switch (answer.Kind)
        {
            case ContainerJobKind.Pull: return new Answer(Pulled(answer));
            case ContainerJobKind.Run: return Ran(answer);
            default: return Executed(answer);
        }
    }

    /// <summary>A pull's answer: the steps downloaded and how much, the image it left behind, or that it goes on.</summary>
    private static JsonObject Pulled(ContainerJobAnswer answer)
    {
        // "done" is true for every state but Running, including TimedOut or Cancelled when no
        // error came with them.
        bool running = answer.State == ContainerJobState.Running;
        var value = new JsonObject { ["done"] = !running };
        if (answer.Pull is { } pull)
        {
            value["layers"] = Layers(pull);
            if (pull.Status is { } status) value["status"] = status;
            // Byte counts are shown only while the pull runs and a total is known.
            if (running && pull.TotalBytes is { } total)
            {
                value["totalBytes"] = total;
                value["downloadedBytes"] = pull.DownloadedBytes;
            }
        }
        if (answer.Pulled is { } image)
            value["image"] = new JsonObject
            {
                ["id"] = DockerText.ShortID(image.Id), ["tags"] = Strings(image.Tags),
                ["sizeBytes"] = image.Size, ["platform"] = image.Platform, ["upToDate"] = image.UpToDate,
            };
        if (running)
        {
            value["jobId"] = answer.JobId;
            // When the job gives no poll hint, 500 ms is suggested.
            value["pollAfterMs"] = answer.PollAfterMs ?? 500;
            value["message"] = "Still pulling: dratafen_container_result with jobId waits for it, 30 seconds a call at most." +
                " The pull goes on either way, and dratafen_list_containers lists the image once it's here.";
        }
        return value;
    }

    /// <summary>The steps of a pull, each with its latest status, for an answer.</summary>
    private static JsonArray Layers(ContainerPullSteps pull) =>
        new([.. pull.Layers.Select(JsonNode (layer) => new JsonObject { ["id"] = layer.Id, ["status"] = layer.Status })]);

    private Answer Ran(ContainerJobAnswer answer)
    {
        // RunAnswer builds the body, and a made network then prepends its own notice.
        Answer value = RunAnswer(answer);
        // The network it asked for wasn't there, so it was made: the answer says so.
        if (answer.MadeNetwork is { } network)
        {
            value.Value["networkMade"] = network;
            string notice = $"Made the network “{network}”, as it wasn't there: containers on it reach each" +
                " other by name. To join a network the user made instead, dratafen_list_containers lists them.";
            // The network notice goes before RunAnswer's message, joined by one space.
            value.Value["message"] = Message(value.Value) is { } message ? notice + " " + message : notice;
        }
        return value;
    }

    /// <summary>A run's answer: the container, or what's left once remove took it away.</summary>
    private Answer RunAnswer(ContainerJobAnswer answer)
    {
        var value = new JsonObject();
        if (answer.Container is { } made)
        {
            value["id"] = DockerText.ShortID(made.Id);
            value["name"] = made.Name;
            // "mine" is set only when these tools act as DrataFen, not as the command line.
            if (Actions.MadeBy == MadeBy.Dratafen) value["mine"] = true;
        }
        if (answer.Warnings.Count > 0) value["warnings"] = Strings(answer.Warnings);
        // A running job answers with its phase and a jobId to poll, and returns early without
        // container state.
        if (answer.State == ContainerJobState.Running)
        {
            value["jobId"] = answer.JobId;
            value["pollAfterMs"] = answer.PollAfterMs ?? 500;
            // A job that has not yet reported a phase is shown as Creating.
            ContainerJobPhase phase = answer.Phase ?? ContainerJobPhase.Creating;
            value["phase"] = ContainerJobNames.RawValue(phase);
            string says;
            switch (phase)
            {
                case ContainerJobPhase.Pulling:
                    // While pulling, "layers" is always an array, empty before any step is known.
                    value["layers"] = answer.Pull is { } steps ? Layers(steps) : new JsonArray();
                    if (answer.Pull is { } readings && readings.TotalBytes is { } total)
                    {
                        value["totalBytes"] = total;
                        value["downloadedBytes"] = readings.DownloadedBytes;
                    }
                    says = "Pulling its image.";
                    break;
                case ContainerJobPhase.Creating: says = "Creating the container."; break;
                case ContainerJobPhase.Starting:
                    says = "Starting it: Linux starts with the first container, and an image unpacks the first" +
                        " time it runs.";
                    break;
                // Any phase not named above means the container runs, so its output so far is
                // included.
                default: Output(answer, value); says = "It runs: here's its output so far."; break;
            }
            value["message"] = says + " dratafen_container_result with jobId waits for it, 30 seconds a call at most," +
                " and it goes on either way.";
            return new Answer(value);
        }
        // No started details means the run was awaited to its end, for example with wait true. Its
        // output, "removed" and exit code are reported instead.
        if (answer.Started is not { } details)
        {
            Output(answer, value);
            value["removed"] = answer.Removed;
            if (answer.ExitCode is { } exit) value["exitCode"] = exit;
            else value["message"] =
                "It ended without an exit code, as when it's removed some other way: dratafen_list_containers says how it is.";
            // The answer is an error unless the exit code is exactly 0, so a missing exit code
            // also counts as an error.
            return new Answer(value, IsError: answer.ExitCode is not 0);
        }
        // Every value is cloned because a System.Text.Json node can belong to only one parent, and
        // Power's nodes already belong to its object.
        foreach ((string key, JsonNode? item) in Power(details)) value[key] = item?.DeepClone();
        value["image"] = details.Image;
        // A null StartOutcome compares as the enum's default value.
        if (answer.StartOutcome.GetValueOrDefault() == StartOutcome.StillStarting)
        {
            value["starting"] = true;
            value["message"] = "Linux is starting, or the image is unpacking the first time:" +
                " dratafen_get_container says once it runs.";
        }
        else if (details.State.Running)
            value["message"] = "It runs. dratafen_get_container_logs reads its output, dratafen_container_exec runs a" +
                " command in it, and dratafen_stop_container stops it." +
                (details.AutoRemove ? " It's removed once it ends, its logs with it." : "");
        else value["message"] = "It ended already" + ExitClause(details) +
            ": dratafen_get_container_logs reads what it printed.";
        return new Answer(value);
    }

    /// <summary>A command's answer: its output and how it ended, or that it goes on.</summary>
    private Answer Executed(ContainerJobAnswer answer)
    {
        // jobId and state are always present, even once the command has ended.
        var value = new JsonObject { ["jobId"] = answer.JobId, ["state"] = ContainerJobNames.RawValue(answer.State) };
        if (answer.Container is { } container) value["container"] = container.Name;
        // Output is added in every state, so partial stdout comes back while the command still
        // runs.
        Output(answer, value);
        if (answer.ExitCode is { } exit) value["exitCode"] = exit;
        var says = new List<string>();
        if (answer.State == ContainerJobState.Running)
        {
            value["pollAfterMs"] = answer.PollAfterMs ?? 500;
            // A null Ending means no stop was requested, so the command is simply still running.
            says.Add(answer.Ending is null
                ? "It still runs: dratafen_container_result with jobId waits for it, and reads its output as it comes."
                : "It's being stopped, as asked: TERM, then KILL 5 seconds later.");
        }
        switch (answer.StartFailure)
        {
            case ExecStartFailure.NotExecutable:
                says.Add("The command can't run: it isn't a program, or it isn't executable."); break;
            case ExecStartFailure.NotFound:
                says.Add("The command isn't in the container, or not on its PATH: give its full path, or a command it has."); break;
        }
        if (answer.State == ContainerJobState.TimedOut)
            says.Add("It ran past timeoutSeconds, so it was stopped: TERM, then KILL 5 seconds later." +
                " Give a larger timeoutSeconds (3600 at most) for a longer command.");
        if (answer.State == ContainerJobState.Cancelled)
            says.Add("It was cancelled: TERM, then KILL 5 seconds later.");
        // The stop error is worded as dratafen_container_exec's, after a sentence saying the
        // command may still run.
        if (answer.StopFailure is { } stop)
            says.Add("It may still run, as the signal didn't reach it. " +
                Words(stop, "dratafen_container_exec"));
        // All the applicable sentences are joined by spaces into one message, and "message" is
        // left out when there are none.
        if (says.Count > 0) value["message"] = string.Join(" ", says);
        // Timed-out and cancelled commands are errors, as is an exited command whose exit code
        // isn't exactly 0, including a missing one. A running command is not.
        return new Answer(value, IsError: answer.State is ContainerJobState.TimedOut or ContainerJobState.Cancelled ||
            (answer.State == ContainerJobState.Exited && answer.ExitCode is not 0));
    }

    /// <summary>
    /// All five keys are always written together, so the offsets returned match the text and
    /// truncation of this same answer.
    /// </summary>
    private static void Output(ContainerJobAnswer answer, JsonObject value)
    {
        value["stdout"] = answer.Stdout;
        value["stderr"] = answer.Stderr;
        value["stdoutOffset"] = answer.StdoutOffset;
        value["stderrOffset"] = answer.StderrOffset;
        value["truncated"] = answer.Truncated;
    }

    /// <summary>
    /// still takes precedence over alreadyRunning. A container that started and is running gets no
    /// message.
    /// </summary>
    private static JsonObject Started(ContainerDetails details, bool still, bool alreadyRunning)
    {
        JsonObject value = Power(details);
        if (still)
        {
            value["starting"] = true;
            value["message"] = "Linux is starting, or the image is unpacking the first time:" +
                " dratafen_get_container says once it runs.";
        }
        else if (alreadyRunning) value["message"] = "It was running already.";
        else if (!details.State.Running)
            value["message"] = "It ended already" + ExitClause(details) + ": dratafen_get_container_logs reads what it printed.";
        return value;
    }

    /// <summary>A dead container's exit code for a message, or none.</summary>
    private static string ExitClause(ContainerDetails details) =>
        details.State.ExitCode is { } code ? ", with exit code " + code.ToString(CultureInfo.InvariantCulture) : "";

    /// <summary>An answer's message, or <c>null</c> when it has none.</summary>
    private static string? Message(JsonObject value) =>
        value["message"] is JsonValue text && text.TryGetValue(out string? message) ? message : null;

    /// <summary>
    /// Every tool that takes a container reads it here, so the 255-character limit and the error
    /// text are the same across tools.
    /// </summary>
    private static string Container(Arguments given) =>
        given.Required("container", 255, "the container's name, or its ID from dratafen_list_containers");

    /// <summary>A command and its arguments, from <c>command</c> and <c>args</c>, or <c>null</c> to trust the image's.</summary>
    private static List<string>? Command(Arguments given, bool required)
    {
        // args takes at most 4096 strings, each under 128 KiB of UTF-8 with no NUL.
        List<string>? args = given.Strings("args", 4096);
        string? program = given.Text("command", 4096);
        // With no command, args alone is rejected, because arguments without a program are
        // meaningless.
        if (program is null)
        {
            if (required) throw new ContainerToolFailure("command is required: the program to run, its arguments in args.");
            if (args is not null) throw new ContainerToolFailure(
                "args go with command: give the program in command, its arguments in args.");
            return null;
        }
        // The result is the program followed by the args in order. For example, "ls" with ["-l",
        // "/tmp"] gives ["ls", "-l", "/tmp"].
        string leading = program;
        List<string> tail = args ?? [];
        var list = new List<string>(1 + tail.Count);
        // SetCount sets the list's Count to its full length first, because AsSpan covers only
        // Count elements and a list created with a capacity starts at Count 0.
        CollectionsMarshal.SetCount(list, 1 + tail.Count);
        Span<string> arguments = CollectionsMarshal.AsSpan(list);
        int offset = 0;
        arguments[offset] = leading; offset++;
        Span<string> copying = CollectionsMarshal.AsSpan(tail);
        // The args are copied into the slots after the program, and absent args copy nothing.
        copying.CopyTo(arguments.Slice(offset, copying.Length)); offset += copying.Length;
        return list;
    }

    /// <summary>The variables given as <c>env</c>, as <c>NAME=value</c> in a fixed order for the request to read alike.</summary>
    private static List<string> Variables(Arguments given) =>
        [.. (given.Map("env") ?? new Dictionary<string, string>()).OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => pair.Key + "=" + pair.Value)];

    private double? WaitSeconds(Arguments given, int fallback, int lowest, int highest)
    {
        // The value is range-checked even at the command line, so for example waitSeconds 45
        // against a highest of 30 still throws there before being discarded.
        int seconds = given.Integer("waitSeconds", lowest, highest) ?? fallback;
        return CommandLine ? null : seconds;
    }

    /// <summary>What to do once the engine is on but not answering, or <c>null</c> once it is.</summary>
    public static string? Next(ContainerEngineState state) => state switch
    {
        ContainerEngineState.Running => null,
        ContainerEngineState.Off => "Containers is off: the user turns it on in DrataFen's Settings (its title bar's" +
            $" gear) › Containers. Ask them to, then try again. When the user asked for containers," +
            $" dratafen_update_containers_settings with enabled true turns it on for them (the first time," +
            $" DrataFen downloads the Linux kernel containers run on, about {ContainerEngine.DownloadSize}).",
        ContainerEngineState.Downloading =>
            $"DrataFen is getting the Linux kernel containers run on, the first time (about {ContainerEngine.DownloadSize}):" +
            " ask again in a minute. If it's still getting it after a few minutes, DrataFen's Settings ›" +
            " Containers says how far it is, or why it stopped (DrataFen has to be open for the download):" +
            " ask the user to look.",
        ContainerEngineState.Failed(ContainerEngineFailure failure) =>
            $"Containers is on, but its engine didn't start ({Clause(failure.Message)}, at {Date(failure.Time)}): the user clicks" +
            " Try Again in DrataFen's Settings › Containers, so ask them to. If they just did, ask again in" +
            " a few seconds. When the user asked for containers, dratafen_update_containers_settings with" +
            " enabled true tries again, and dratafen_get_containers_settings says why.",
        ContainerEngineState.NotAnswering =>
            "Containers is on, and its engine is starting or isn't answering: ask again in a few seconds." +
            " If it still doesn't answer, DrataFen's Settings › Containers says why: ask the user to look.",
        ContainerEngineState.Unreachable(string detail) =>
            $"DrataFen's container engine doesn't answer as it should ({Clause(detail)}): ask the user" +
            " to turn Containers off and on in DrataFen's Settings › Containers.",
        ContainerEngineState.NothingListening(string pipe) =>
            $"Nothing answers on {pipe}: give the container engine's pipe, or leave it out for DrataFen's.",
        _ => null,
    };

    /// <summary>Whether a failure says a container was stopped while it was starting.</summary>
    public static bool StoppedWhileStarting(string message) =>
        message.Contains("was stopped while it started", StringComparison.Ordinal);

    /// <summary>What an action's error means, in words a model can act on.</summary>
    public string Words(ContainerActionError error, string tool) => error switch
    {
        ContainerActionError.EngineOff => Next(new ContainerEngineState.Off()) ?? "",
        ContainerActionError.EngineNotReady notReady =>
            Next(notReady.State) ?? "DrataFen's container engine isn't answering: ask again in a few seconds.",
        ContainerActionError.NoSuchContainer { Name: var name } => $"There's no container “{name}”:" +
            " dratafen_list_containers lists them, with their names and IDs.",
        ContainerActionError.NoSuchImage { Name: var name } => tool == "dratafen_remove_image"
            ? $"There's no image “{name}” on this PC: dratafen_list_containers lists the images."
            : $"There's no image “{name}” on this PC: dratafen_pull_image pulls it, and dratafen_run_container" +
                " does with pull missing (its default).",
        ContainerActionError.NoSuchVolume { Name: var name } => $"There's no volume “{name}”:" +
            " dratafen_list_containers lists them.",
        ContainerActionError.NotRunning { Name: var name } => $"“{name}” isn't running: dratafen_start_container starts it.",
        ContainerActionError.Running { Name: var name } => $"“{name}” is running: dratafen_stop_container stops it, or" +
            " force true removes it at once.",
        ContainerActionError.NameInUse { Name: var name } => $"Another container is named “{name}”: give yours another name," +
            " or remove that one with dratafen_remove_container, if you made it or the user asked.",
        ContainerActionError.InUse { Kind: ContainerResource.Image } inUse =>
            inUse.Running ? $"Running containers use “{inUse.Name}” ({Names(inUse.Users)}), so it stays, forced or not: stop and remove" +
                " them first (dratafen_stop_container, dratafen_remove_container), if you made them or the user asked."
            : $"Stopped containers were made from “{inUse.Name}” ({Names(inUse.Users)}): remove them first with" +
                " dratafen_remove_container, if you made them or the user asked. force true takes only its names," +
                " and the image stays for them.",
        ContainerActionError.InUse inUse => $"Containers mount “{inUse.Name}” ({Names(inUse.Users)}), stopped" +
            " ones too: remove them first with dratafen_remove_container, if you made them or the user asked.",
        ContainerActionError.StartFailed failed when StoppedWhileStarting(failed.EngineMessage) =>
            $"“{failed.Name}” didn't start: a stop came as it started, so it's as it was, created or stopped." +
                " dratafen_start_container starts it again.",
        ContainerActionError.StartFailed failed =>
            $"“{failed.Name}” didn't start: {Clause(failed.EngineMessage)}." +
            (failed.EngineMessage.Contains("port is already allocated", StringComparison.Ordinal) ||
             failed.EngineMessage.Contains("address already in use", StringComparison.Ordinal)
                ? " Another program or container uses that port on this PC: give another hostPort, or leave it" +
                  " out for any free one." : "") +
            (MissingNetwork(404, failed.EngineMessage) is { } gone ? " " + NetworkGone(gone) :
                (failed.Removed ? " It's removed, as remove asked." : " It's exited: dratafen_remove_container removes it.")),
        ContainerActionError.PullFailed pull =>
            (PullProblems.From(pull.EngineMessage) switch
            {
                PullProblem.NotFound => $"“{pull.Name}” isn't in its registry ({Clause(pull.EngineMessage)}):" +
                    " check its name and tag, such as nginx:alpine.",
                PullProblem.Denied => $"The registry refused “{pull.Name}” ({Clause(pull.EngineMessage)}): its name may be wrong," +
                    " or it's private. These tools pull public images: for a private one, the user runs docker login" +
                    " and docker pull, then you run it.",
                PullProblem.RateLimited => "The registry's limit for pulls was reached (" + Clause(pull.EngineMessage) +
                    "): try again later, or the user signs in with docker login and pulls it.",
                PullProblem.NoPlatform => $"“{pull.Name}” has no Linux build for this PC, linux/amd64 ({Clause(pull.EngineMessage)}):" +
                    " DrataFen runs amd64 images only, with no emulation for others. Try another tag or image.",
                PullProblem.Unreachable => "The registry can't be reached (" + Clause(pull.EngineMessage) +
                    "): check this PC's network, then try again.",
                _ => $"“{pull.Name}” couldn't be pulled: {Clause(pull.EngineMessage)}. Try again, or another tag.",
            }),
        ContainerActionError.OutdatedEngine => "The container engine is an older DrataFen's, which can't stop a" +
            " command: it restarts on this DrataFen's once no container runs. Meanwhile dratafen_stop_container stops" +
            " the container, and the command with it.",
        ContainerActionError.UnknownJob { Id: var id } => $"There's no job “{id}” here: jobs are kept 10 minutes after they" +
            " end or were last read, the latest 16, and end with this server. dratafen_list_containers and" +
            " dratafen_get_container_logs say how a container is now.",
        ContainerActionError.TooManyJobs { Count: var count } => $"{count} container jobs run already: wait for one with" +
            " dratafen_container_result, or cancel an exec's, then try again. A run with wait true ends when its" +
            " container does: dratafen_stop_container stops one you made.",
        ContainerActionError.NotCancellable => "The run's container is starting or runs, which cancel" +
            " can't stop: dratafen_stop_container stops it, dratafen_remove_container removes it.",
        ContainerActionError.BadArgument { Text: var text } => text,
        ContainerActionError.Refused refused when MissingNetwork(refused.Status, refused.EngineMessage) is { } gone =>
            tool == "dratafen_run_container" ? $"There's no network “{gone}” now: run it again, which makes it."
                : NetworkGone(gone),
        ContainerActionError.Refused refused =>
            (refused.Status != 400 ? "The container engine said no: " : "The container engine refused it: ") +
            (refused.EngineMessage.Length == 0 ? $"it answered {refused.Status}" : Clause(refused.EngineMessage)) +
            (refused.Status != 400 ? ". dratafen_list_containers says how things are."
                : ". Change what you asked for, then try again."),
        ContainerActionError.TimedOut => "The container engine didn't answer in time: try again in a few seconds." +
            " dratafen_list_containers says how it is.",
        ContainerActionError.Io { Text: var text } => Clause(text) + ": dratafen_list_containers says how the container engine is.",
        ContainerActionError.Hub { Error: DockerHubError.Unreachable } =>
            "Docker Hub can't be reached: check this PC's connection, then try again." +
                " dratafen_run_container still runs an image you name, such as postgres:16, from its registry.",
        ContainerActionError.Hub { Error: DockerHubError.RateLimited limited } =>
            "Docker Hub takes 180 calls a minute from this PC: try again " +
                (limited.RetryAfter is { } wait ? $"in {wait} seconds." : "in a minute."),
        ContainerActionError.Hub { Error: DockerHubError.Other other } =>
            $"Docker Hub answered {other.Status}: try again in a moment. dratafen_run_container still runs an image you name.",
        ContainerActionError.Registry { Error: RegistryError.NotFound notFound } =>
            $"{notFound.Registry} has no image “{notFound.Image}”: check its name and tag, as its publisher's page gives them.",
        ContainerActionError.Registry { Error: RegistryError.Denied denied } =>
            $"{denied.Registry} wants an account for “{denied.Image}”, or doesn't have it: check its name. These tools pull" +
                $" public images: for a private one, the user runs docker login and docker pull, then you run it.",
        ContainerActionError.Registry { Error: RegistryError.Unreachable unreachable } =>
            $"{unreachable.Registry} can't be reached: check this PC's network, then try again.",
        ContainerActionError.Registry { Error: RegistryError.Other other } =>
            $"{other.Registry} answered {other.Status}: try again in a moment.",
        ContainerActionError.Registry { Error: RegistryError.NotRegistry notRegistry } =>
            $"{notRegistry.Registry} isn't a registry of container images: that's a web page. Give the image's own name," +
                " as its docker pull command has it, such as mcr.microsoft.com/mssql/server:2022-latest.",
        ContainerActionError.Registry { Error: RegistryError.NotLinux notLinux } =>
            $"“{notLinux.Image}” on {notLinux.Registry} is built for Windows only: DrataFen's containers run Linux." +
                " Look for a Linux image of it.",
        _ => error.Message,
    };

    /// <summary>The network a response says is gone, or <c>null</c> when it isn't one of that.</summary>
    public static string? MissingNetwork(int status, string message) =>
        ContainerActions.MissingNetwork(status, message);

    /// <summary>What a missing network of a container means, in words.</summary>
    public static string NetworkGone(string network) => $"Its network “{network}” is gone, as docker network" +
        " prune removes networks no running container is on: dratafen_start_container makes it again for a" +
        " container you made. For the user's, ask them.";

    /// <summary>Names of containers, as one noun phrase.</summary>
    public static string Names(IEnumerable<string> names)
    {
        // The names are materialized once so they can be counted and then indexed by Listed.
        var array = names.ToList();
        // An empty list reads as "a container" so the sentence still makes sense. Otherwise, for
        // example, ["a", "b", "c"] gives "a, b, and c".
        return array.Count == 0 ? "a container" : Listed(array, "and");
    }

    /// <summary>Items in words, the way sentences list them.</summary>
    private static string Listed(IReadOnlyList<string> items, string conjunction) => items.Count switch
    {
        0 => "",
        1 => items[0],
        2 => $"{items[0]} {conjunction} {items[1]}",
        _ => $"{string.Join(", ", items.Take(items.Count - 1))}, {conjunction} {items[^1]}",
    };

    /// <summary>A message as a clause: without its final period, as it's put into another sentence.</summary>
    public static string Clause(string text)
    {
        // Surrounding whitespace goes first, so a trailing space doesn't hide the period.
        text = text.Trim();
        // Only one final period is dropped. For example, "Port busy." gives "Port busy", and
        // "Wait..." gives "Wait..".
        return text.EndsWith('.') ? text[..^1] : text;
    }

    /// <summary>An ISO-8601 UTC timestamp, for a human.</summary>
    public static string Date(DateTime date) =>
        (date.Kind == DateTimeKind.Local ? date.ToUniversalTime() : date)
            .ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>Strings as a JSON array.</summary>
    public static JsonArray Strings(IEnumerable<string> items) => [.. items.Select(item => (JsonNode)item)];

    /// <summary>Key/value pairs as a JSON object.</summary>
    private static JsonObject Pairs(IEnumerable<KeyValuePair<string, string>> pairs)
    {
        // Keys are copied in the order given, and a repeated key keeps its last value.
        var value = new JsonObject();
        foreach ((string key, string item) in pairs) value[key] = item;
        return value;
    }

    /// <summary>One published port as a JSON value.</summary>
    public static JsonObject Json(DockerPorts.PortLink link)
    {
        // hostPort, containerPort and protocol are always present.
        var value = new JsonObject
        {
            ["hostPort"] = link.PublicPort,
            ["containerPort"] = link.PrivatePort,
            ["protocol"] = link.Type,
        };
        // host is shown only when it isn't "localhost".
        if (link.Host != "localhost") value["host"] = link.Host;
        // The URL is written as its original string, and only when one exists.
        if (link.Url is { } url) value["url"] = url.OriginalString;
        return value;
    }

    /// <summary>Published ports as a JSON array.</summary>
    private static JsonArray Ports(IEnumerable<DockerPorts.PortLink> links) => [.. links.Select(link => (JsonNode)Json(link))];

    /// <summary>Bind mounts and named volumes' mounts, split into an answer's value's <c>folders</c> and <c>volumes</c>.</summary>
    /// <remarks>A bind mount is a folder of the PC, named by its full path.</remarks>
    public static void Mounts(IEnumerable<DockerContainerSummary.Mount> mounts, JsonObject value)
    {
        // The mounts are collected once because they are filtered twice.
        var all = mounts.ToList();
        // Bind mounts become folders. readOnly is true only when Rw is false, so an unknown Rw
        // reads as writable.
        List<JsonNode?> folders = all.Where(mount => mount.Type == "bind").Select(JsonNode? (mount) => new JsonObject
        {
            ["path"] = mount.Source ?? "", ["containerPath"] = mount.Destination ?? "",
            ["readOnly"] = mount.Rw == false,
        }).ToList();
        // Named volumes become volumes. Mount types other than bind and volume appear in neither
        // list.
        List<JsonNode?> volumes = all.Where(mount => mount.Type == "volume").Select(JsonNode? (mount) => new JsonObject
        {
            ["name"] = mount.Name ?? "", ["containerPath"] = mount.Destination ?? "",
            ["readOnly"] = mount.Rw == false,
        }).ToList();
        // Each key is written only when it has entries, so the answer has no empty arrays.
        if (folders.Count > 0) value["folders"] = new JsonArray([.. folders]);
        if (volumes.Count > 0) value["volumes"] = new JsonArray([.. volumes]);
    }

    /// <summary>A container as a listing gives it.</summary>
    public static JsonObject Json(ContainerItem item)
    {
        // The listing gives the short ID, unlike the full ID that inspection gives.
        var value = new JsonObject
        {
            ["id"] = DockerText.ShortID(item.Id),
            ["name"] = item.Name,
            ["image"] = item.Image,
            ["state"] = item.State,
            ["status"] = item.Status,
            ["command"] = item.Command,
            ["ports"] = Ports(item.Ports),
        };
        // Creation time, networks, compose project, maker and mine are added only when known or
        // true.
        if (item.Created is { } created) value["created"] = Date(created);
        Mounts(item.Mounts, value);
        if (item.Networks.Count > 0) value["networks"] = Strings(item.Networks);
        if (item.ComposeProject is { } project) value["composeProject"] = project;
        if (item.MadeBy is { } maker) value["madeBy"] = maker;
        if (item.IsMine) value["mine"] = true;
        return value;
    }

    /// <summary>A network as the listings answer it: its driver, and the containers using it.</summary>
    public static JsonObject Json(NetworkItem network)
    {
        // usedBy is always an array, empty when no container uses the network.
        var value = new JsonObject
        {
            ["name"] = network.Name,
            ["driver"] = network.Driver,
            ["usedBy"] = Strings(network.Users),
        };
        // madeBy appears only when known, and mine only when true.
        if (network.MadeBy is { } maker) value["madeBy"] = maker;
        if (network.IsMine) value["mine"] = true;
        return value;
    }

    /// <summary>An image as a listing gives it.</summary>
    public static JsonObject Json(ImageItem image)
    {
        // The image's tags and users are always arrays, possibly empty.
        var value = new JsonObject
        {
            ["id"] = DockerText.ShortID(image.Id),
            ["tags"] = Strings(image.Tags),
            ["sizeBytes"] = image.Size,
            ["usedBy"] = Strings(image.Users),
        };
        // Creation time is added only when known.
        if (image.Created is { } created) value["created"] = Date(created);
        return value;
    }

    /// <summary>A volume as a listing gives it.</summary>
    public static JsonObject Json(VolumeItem volume) => new()
    {
        ["name"] = volume.Name,
        ["anonymous"] = volume.IsAnonymous,
        ["usedBy"] = Strings(volume.Users),
    };

    /// <summary>A Docker Hub image as a search gives it.</summary>
    /// <remarks>An image of another registry gives only its name.</remarks>
    public static JsonObject Json(DockerHubImage image)
    {
        // Any badge besides the three known ones is reported as "none".
        string badge = image.Badge switch
        {
            DockerHubImage.BadgeInfo.Official => "official",
            DockerHubImage.BadgeInfo.VerifiedPublisher => "verifiedPublisher",
            DockerHubImage.BadgeInfo.OpenSource => "openSource",
            _ => "none",
        };
        // An image from another registry gets only its reference here. Docker Hub images also
        // carry description, badge, stars and pulls.
        var value = image.Registry is not null ? new JsonObject
        {
            ["image"] = image.Reference,
        } : new JsonObject
        {
            ["image"] = image.Reference,
            ["description"] = image.Description,
            ["badge"] = badge,
            ["stars"] = image.Stars,
            ["pulls"] = image.Pulls,
        };
        // URL, registry and architectures are added only when present, for either kind.
        if (image.PageUrl is { } url) value["url"] = url.OriginalString;
        if (image.Registry is { } registry) value["registry"] = registry;
        if (image.Architectures is { } architectures) value["architectures"] = Strings(architectures);
        // The settings of DrataFen's gallery entry, so the user can be asked for exactly these before creating.
        var known = ContainerGallery.Known(image);
        // Images without a gallery entry get no "known" object.
        if (known is not null)
        {
            // The gallery's ports are always listed, even when empty.
            var entry = new JsonObject
            {
                ["ports"] = new JsonArray([.. known.Ports.Select(JsonNode (int port) => port)]),
            };
            if (known.DefaultTag is { } tag) entry["defaultTag"] = tag;
            // Each setting gives its name, whether it is required, and whether it is a password or
            // a plain value. The values themselves are never given.
            if (known.Settings.Any()) entry["settings"] = new JsonArray([.. known.Settings.Select(JsonNode (ContainerGallery.Setting setting) => new JsonObject
            {
                ["name"] = setting.Name,
                ["kind"] = setting.Kind is ContainerGallery.Setting.KindInfo.Password ? "password" : "value",
                ["required"] = setting.Required,
            })]);
            // "known" holds the ports, the default tag when there is one, and the settings when
            // there are any.
            value["known"] = entry;
        }
        return value;
    }

    /// <summary>What an everything removal did and didn't do, as its answer and its message.</summary>
    public void Everything(ContainerActions.EverythingRemoval removal, JsonObject value)
    {
        // Removed volumes are listed only when the container itself is gone.
        if (removal.Outcome == RemoveOutcome.Removed)
            value["volumesRemoved"] = Strings(removal.VolumesRemoved);
        // Each kept volume is given with the containers still using it.
        if (removal.VolumesKept.Any())
            value["volumesKept"] = new JsonArray([.. removal.VolumesKept.Select(JsonNode (volume) =>
                new JsonObject { ["name"] = volume.Item1, ["usedBy"] = Strings(volume.Item2) })]);
        if (removal.ImageRemoved is { } image) value["imageRemoved"] = image;
        if (removal.ImageKept is { } imageKept) value["imageKept"] = new JsonObject
        {
            ["name"] = imageKept.Item1, ["usedBy"] = Strings(imageKept.Item2),
        };
        // Volumes and the image the engine is still removing are listed apart from those removed
        // or kept.
        if (removal.VolumesRemoving.Any()) value["volumesRemoving"] = Strings(removal.VolumesRemoving);
        if (removal.ImageRemoving is { } removing) value["imageRemoving"] = removing;
        // Each failure is worded by Words as if it came from dratafen_remove_container.
        if (removal.Failed.Any())
            value["failed"] = new JsonArray([.. removal.Failed.Select(JsonNode (failed) => new JsonObject
            {
                ["name"] = failed.Item1, ["message"] = Words(failed.Item2, "dratafen_remove_container"),
            })]);
        // left collects the later steps the message suggests, in order: the image first, then the
        // volumes.
        var left = new List<string>();
        if (removal.VolumesLeft.Any()) value["volumesLeft"] = Strings(removal.VolumesLeft);
        if (removal.ImageLeft is { } leftImage)
        {
            value["imageLeft"] = leftImage;
            // A left image is both reported and named in the message.
            left.Add($"dratafen_remove_image removes {leftImage}");
        }
        // Left volumes are named together, separated by commas.
        if (removal.VolumesLeft.Any()) left.Add($"dratafen_remove_volume removes {string.Join(", ", removal.VolumesLeft)}");
        // For example, image "nginx" and volumes "a" and "b" left give "… dratafen_remove_image
        // removes nginx, and dratafen_remove_volume removes a, b, only when no other container
        // uses them."
        if (left.Count > 0) value["message"] =
            $"Its image and volumes stay while the engine removes it: once dratafen_list_containers doesn't list it, {string.Join(", and ", left)}" +
                ", only when no other container uses them.";
    }

    /// <summary>What inspecting a container answers.</summary>
    public static JsonObject Json(ContainerDetails details)
    {
        // Exit code, error, start and finish times, and health are added to the state only when
        // present.
        var state = new JsonObject { ["status"] = details.State.Status, ["running"] = details.State.Running };
        if (details.State.ExitCode is { } exit) state["exitCode"] = exit;
        if (details.State.Error is { } error) state["error"] = error;
        if (details.State.StartedAt is { } started) state["startedAt"] = Date(started);
        if (details.State.FinishedAt is { } finished) state["finishedAt"] = Date(finished);
        if (details.State.Health is { } health) state["health"] = health;
        // Inspection gives the full container ID, but the image ID is shortened. Environment names
        // are listed while their values stay behind a placeholder that Call replaces only when
        // asked.
        var value = new JsonObject
        {
            ["id"] = details.Id,
            ["name"] = details.Name,
            ["image"] = details.Image,
            ["imageId"] = DockerText.ShortID(details.ImageID),
            ["state"] = state,
            ["command"] = Strings(details.Command),
            ["entrypoint"] = Strings(details.Entrypoint),
            ["workingDir"] = details.WorkingDir,
            ["user"] = details.User,
            ["environment"] = Strings(details.EnvironmentNames),
            ["environmentValues"] = "Not shown: they can be secrets.",
            ["ports"] = Ports(details.Ports),
            ["exposedPorts"] = Strings(details.ExposedPorts),
            ["networks"] = Pairs(details.Networks),
            ["restartCount"] = details.RestartCount,
            ["restartPolicy"] = details.RestartPolicy,
            ["remove"] = details.AutoRemove,
            ["tty"] = details.Tty,
            ["labels"] = Pairs(details.Labels),
        };
        // Creation time, mounts, maker and mine are added after the fixed keys, each only when
        // present.
        if (details.Created is { } created) value["created"] = Date(created);
        Mounts(details.Mounts, value);
        if (details.MadeBy is { } maker) value["madeBy"] = maker;
        if (details.IsMine) value["mine"] = true;
        return value;
    }

    /// <summary>What a container start's or a stop's answer having worked says, in short: its settled state.</summary>
    public static JsonObject Power(ContainerDetails details)
    {
        // Start, stop, restart and run answers all use this short form: a short ID, name, state
        // and ports.
        var value = new JsonObject
        {
            ["id"] = DockerText.ShortID(details.Id),
            ["name"] = details.Name,
            ["state"] = details.State.Status,
            ["ports"] = Ports(details.Ports),
        };
        // exitCode appears only when the engine reports one.
        if (details.State.ExitCode is { } exit) value["exitCode"] = exit;
        if (details.IsMine) value["mine"] = true;
        return value;
    }

    /// <summary>One tool's arguments: strict, typed, and answering bad ones, out of an object.</summary>
    private sealed partial class Arguments
    {
        /// <summary>
        /// prefix is prepended to every key named in an error. It is empty at top level and
        /// "ports[0]." and the like for nested objects.
        /// </summary>
        private readonly string prefix;

        /// <summary>The arguments, as given.</summary>
        public JsonObject Values { get; }

        /// <summary>
        /// Every key is checked in the constructor, so a handler never reads from arguments that
        /// contain an unexpected key.
        /// </summary>
        public Arguments(JsonObject values, IReadOnlyCollection<string> allowed, string prefix = "")
        {
            // Unexpected keys are sorted ordinally, so the error text doesn't depend on the JSON
            // order.
            List<string> unexpected = [.. values.Select(pair => pair.Key).Where(key => !allowed.Contains(key))
                .Order(StringComparer.Ordinal)];
            // For example, {"host": 80} inside ports[0] fails with "Unexpected argument
            // ports[0].host."
            if (unexpected.Count > 0)
                throw new ContainerToolFailure("Unexpected argument " +
                    string.Join(", ", unexpected.Select(key => prefix + key)) + ". See this tool's input schema.");
            // Values keeps the given object as it is, and the typed readers below look into it on
            // each call.
            Values = values;
            this.prefix = prefix;
        }

        /// <summary>Whether an argument was given.</summary>
        public bool Has(string key) => Values.ContainsKey(key);

        /// <summary>An argument's name, as the call wrote it, to say whose an error is about.</summary>
        public string Name(string key) => prefix + key;

        /// <summary>An argument's text, or an error, if it's missing or isn't text.</summary>
        public string? Text(string key, int limit = 4096)
        {
            // An absent key returns null. A key that is present but holds JSON null or a
            // non-string throws instead.
            if (!Values.TryGetPropertyValue(key, out JsonNode? node)) return null;
            // Length counts text elements rather than UTF-16 units, so an emoji made of several
            // code points counts once. Empty text and text containing NUL are rejected.
            if (String(node) is { } text && new StringInfo(text).LengthInTextElements is >= 1 and var length &&
                length <= limit && !text.Contains('\0'))
                return text;
            // The same error covers a wrong type, a wrong length and an embedded NUL.
            throw new ContainerToolFailure($"{Name(key)} must be text of 1 to {limit} characters, without NUL.");
        }

        /// <summary>An argument that must be given as text.</summary>
        public string Required(string key, int limit, string what) =>
            (Has(key) ? Text(key, limit) : null) ??
            throw new ContainerToolFailure($"{Name(key)} is required: {what}.");

        /// <summary>A path inside the container, which must be absolute.</summary>
        public string? Path(string key)
        {
            // Only the leading '/' is checked, so "~/x" and "app" are rejected while any absolute
            // path is passed on.
            string? value = Text(key);
            return value is null ? null : value.StartsWith('/') ? value :
                throw new ContainerToolFailure($"{Name(key)} must be an absolute path in the container, starting with" +
                    " “/”: “~” and relative paths aren't taken.");
        }

        /// <summary>An argument's whole number, or an error.</summary>
        public int? Integer(string key, int lowest, int highest)
        {
            // Absent gives null, so each caller supplies its own default with ??.
            if (!Values.TryGetPropertyValue(key, out JsonNode? node)) return null;
            // The number's JSON text is parsed as a double, so 5.0 passes while 5.5, the string
            // "5", NaN and out-of-range values fail. The range is checked before the cast, so the
            // cast can't overflow.
            if (node is JsonValue value && value.GetValueKind() == JsonValueKind.Number &&
                double.TryParse(value.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double number) &&
                double.IsFinite(number) && Math.Round(number) == number && number >= lowest && number <= highest)
                return (int)number;
            // The error names the inclusive range, such as "timeout must be an integer in 0…10."
            throw new ContainerToolFailure($"{Name(key)} must be an integer in {lowest}…{highest}.");
        }

        /// <summary>An argument's true or false, or an error.</summary>
        public bool? Boolean(string key)
        {
            // Absent gives null, so callers pick their own default.
            if (!Values.TryGetPropertyValue(key, out JsonNode? node)) return null;
            // Only JSON true and false are accepted, so the string "true" or the number 1 throws.
            if (node is JsonValue value && value.GetValueKind() is JsonValueKind.True or JsonValueKind.False)
                return value.GetValueKind() == JsonValueKind.True;
            throw new ContainerToolFailure($"{Name(key)} must be true or false.");
        }

        /// <summary>An argument's choice among words, or an error.</summary>
        public string? Choice(string key, IReadOnlyList<string> options)
        {
            if (!Values.TryGetPropertyValue(key, out JsonNode? node)) return null;
            // Matching is exact and case-sensitive, so "TCP" is rejected where "tcp" is allowed.
            if (String(node) is { } text && options.Contains(text)) return text;
            // For example, the restart options give "must be no, always, unless-stopped, or
            // on-failure."
            throw new ContainerToolFailure($"{Name(key)} must be {ContainerTools.Listed(options, "or")}.");
        }

        /// <summary>An argument as a list of texts, or an error.</summary>
        public List<string>? Strings(string key, int limit)
        {
            // Absent gives null, which Command uses to tell "no args" apart from an empty list.
            if (!Values.TryGetPropertyValue(key, out JsonNode? node)) return null;
            var items = new List<string>();
            // Anything that isn't an array, or has more than limit entries, fails as a whole.
            if (node is JsonArray array && array.Count <= limit)
                foreach (JsonNode? entry in array)
                {
                    // Each entry must be a string of at most 131071 UTF-8 bytes with no NUL. The
                    // first bad entry fails the whole list.
                    if (String(entry) is not { } text || Encoding.UTF8.GetByteCount(text) > 131071 ||
                        text.Contains('\0'))
                    { items = null!; break; }
                    items.Add(text);
                }
            else items = null!;
            // The error gives the count limit from the caller and the per-entry limit as 128 KiB.
            return items ?? throw new ContainerToolFailure($"{Name(key)} must be a list of at most {limit} texts,"
                + " each of up to 128 KiB without NUL.");
        }

        /// <summary>An argument as names and text, or an error: a variable's value may be empty.</summary>
        public Dictionary<string, string>? Map(string key)
        {
            // Absent gives null, and callers replace it with an empty dictionary.
            if (!Values.TryGetPropertyValue(key, out JsonNode? node)) return null;
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            // At most 64 pairs are taken, and anything other than a JSON object fails with the
            // same message.
            if (node is JsonObject pairs && pairs.Count <= 64)
                foreach ((string name, JsonNode? entry) in pairs)
                {
                    // Names are measured in UTF-8 bytes, not characters, so a name of 100
                    // three-byte characters is 300 bytes and fails.
                    int nameBytes = Encoding.UTF8.GetByteCount(name);
                    // A name may not contain '=', which would split NAME=value wrongly. Values
                    // must be strings of at most 32768 bytes with no NUL, and may be empty.
                    if (nameBytes is < 1 or > 255 || name.Contains('=') || name.Contains('\0') ||
                        String(entry) is not { } value || Encoding.UTF8.GetByteCount(value) > 32768 ||
                        value.Contains('\0'))
                        throw new ContainerToolFailure($"{Name(key)} takes at most 64 names of 1 to 255" +
                            " bytes without “=” or NUL, each with text of up to 32,768 bytes without NUL.");
                    result[name] = value;
                }
            else throw new ContainerToolFailure($"{Name(key)} takes at most 64 names of 1 to 255" +
                " bytes without “=” or NUL, each with text of up to 32,768 bytes without NUL.");
            // The dictionary is ordinal, so "Path" and "PATH" stay two variables.
            return result;
        }

        /// <summary>An argument as a list of objects of given names, or an error.</summary>
        public List<Arguments>? Objects(string key, IReadOnlyCollection<string> allowed, int limit = 64)
        {
            // Absent gives null. Callers treat that as an empty list with ?? [].
            if (!Values.TryGetPropertyValue(key, out JsonNode? node)) return null;
            // More than limit entries (64 by default), or a non-array, fails before any entry is
            // read.
            if (node is not JsonArray array || array.Count > limit) throw new ContainerToolFailure(
                $"{Name(key)} must be a list of at most {limit} objects.");
            var items = new List<Arguments>();
            for (int index = 0; index < array.Count; index++)
            {
                // Errors give the index, such as "volumes[2] must be an object."
                if (array[index] is not JsonObject entry)
                    throw new ContainerToolFailure($"{Name(key)}[{index}] must be an object.");
                // Each entry becomes its own Arguments with a prefix such as "ports[0].", so its
                // unknown keys and bad values are reported by their full path.
                items.Add(new Arguments(entry, allowed, $"{Name(key)}[{index}]."));
            }
            return items;
        }

        /// <summary>Reads text out of a node.</summary>
        private static string? String(JsonNode? node) =>
            node is JsonValue value && value.GetValueKind() == JsonValueKind.String && value.TryGetValue(out string? text)
                ? text : null;
    }

    /// <summary>An answer to a call, with whether the call itself failed.</summary>
    public sealed record Answer(JsonObject Value, bool IsError = false);
}
