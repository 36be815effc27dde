/*
 * Serves the two agent tools that read and change DrataFen's Containers settings, and builds the
 * JSON-schema pieces that container tool definitions use for their arguments.
 * CallContainerSettings routes by tool name. The read tool runs ContainersEntry on the thread
 * pool. The update tool applies memory and processors, then docker setup, then the on/off switch,
 * in that order, and answers with a fresh ContainersEntry plus the list of keys it changed.
 * ContainersEntry merges the turned-on flag, the switch's phase, a live engine status and the
 * engine's failure file into one state. It then adds what to do next. The helpers below it only
 * build schema objects, with length, value and count limits.
 */
using System.Text.Json.Nodes;
using DrataFen.Source.Containers;
using DrataFen.Source.Machines;

namespace DrataFen.Source.Agents;

internal static partial class AgentTools
{
    /// <summary>
    /// Yields the read tool, which takes no properties, and then the update tool, whose properties
    /// are all optional.
    /// </summary>
    private static IEnumerable<JsonObject> ContainerSettingsDefinitions()
    {
        yield return Tool(
            "dratafen_get_containers_settings",
            "How Containers is, as DrataFen's Settings › Containers shows it: enabled (its switch), state (off, downloading, "
            + "unpacking, starting, running, stopping or failed), download {receivedBytes, totalBytes, bytesPerSecond, "
            + "waitsForNetwork} while DrataFen gets the Linux kernel containers run on (the first time), unpacked (0 to 1) "
            + "after it, failure and next (what to do), kernel {version, built}, memoryGB and cpus Linux gets "
            + "(memoryRangeGB, cpuRange, and pending while a change waits for Linux's next start), containersRunning, "
            + "memoryUseBytes (the engine and its Linux on this PC), diskBytes and folder (what Containers takes on this "
            + "PC's disk), dockerHost (the engine's pipe), log, dratafenService (current, outdated or missing: containers' VM "
            + "needs this DrataFen's DrataFen Service), and the docker command's setup: dockerContext (notSetUp, outdated, inUse "
            + "or otherContext), currentContext and dockerInstalled.",
            new JsonObject());
        yield return Tool(
            "dratafen_update_containers_settings",
            $"Change Containers as DrataFen's Settings › Containers does, only when the user asked: give only what changes. "
            + $"enabled true turns it on (the first time, DrataFen downloads the Linux kernel containers run on, about "
            + $"{DownloadSize}: it answers at once, and dratafen_get_containers_settings says how far it is), and tries again when it "
            + $"failed, as Try Again does. enabled false turns it off. While containers run, that stops them, so it needs "
            + $"stopRunning true, as the switch asks first. memoryGB and cpus apply at Linux's next start (it starts with the "
            + $"first container, and stops 2 minutes after the last). docker sets up the docker command for DrataFen's "
            + $"containers: setUp (the context and the builder, and docker switches to them unless it uses another engine "
            + $"now), use (and docker switches to them), or remove (docker goes back to the context it used before). Answers "
            + $"as dratafen_get_containers_settings, with changed.",
            new JsonObject
            {
                ["enabled"] = Flag("Containers on or off, as the switch."),
                ["stopRunning"] = Flag("With enabled false: stop the containers that run, which the user agreed to."),
                ["memoryGB"] = Number("The memory Linux gets, in GB, within dratafen_get_containers_settings' memoryRangeGB."),
                ["cpus"] = Number("The processors Linux gets, within dratafen_get_containers_settings' cpuRange."),
                ["docker"] = new JsonObject
                {
                    ["type"] = "string",
                    ["enum"] = new JsonArray("setUp", "use", "remove"),
                    ["description"] = "The docker command's setup, as Settings' buttons.",
                },
            });
    }

    /// <summary>
    /// Counts decimal megabytes (1,000,000 bytes), and Math.Round rounds halves to even. A VmBytes
    /// of 148,600,000 gives 148.6, shown as "149 MB". Anything under 500,000 bytes rounds to 0,
    /// which Math.Max raises to "1 MB".
    /// </summary>
    private static string DownloadSize =>
        $"{Math.Max(1, (int)Math.Round(ContainerFiles.VmBytes / 1_000_000d))} MB";

    /// <summary>
    /// A name that neither tool matches gives null rather than an error. The read path goes through
    /// Task.Run because ContainersEntry does blocking pipe and disk work.
    /// </summary>
    private static async Task<JsonArray?> CallContainerSettings(
        string name, JsonObject? arguments) => name switch
    {
        "dratafen_get_containers_settings" => Json(await Task.Run(ContainersEntry)),
        "dratafen_update_containers_settings" => Json(await UpdateContainers(arguments)),
        _ => null,
    };

    /// <summary>
    /// dratafen_update_containers_settings: what Settings › Containers' switch, number boxes and docker
    /// buttons do, for only what's given; answers as dratafen_get_containers_settings, with changed.
    /// </summary>
    private static async Task<JsonObject> UpdateContainers(JsonObject? arguments)
    {
        // A call without arguments changes nothing and still answers with the current status and
        // an empty changed list.
        arguments ??= new JsonObject();
        var paths = ContainerPaths.Current;
        var changed = new JsonArray();
        var memory = (int?)arguments["memoryGB"];
        var cpus = (int?)arguments["cpus"];
        // Settings are loaded and saved only when at least one of the two numbers is given. Both
        // edits go into one Save.
        if (memory is not null || cpus is not null)
        {
            // Clamped to what the engine can be given, as the boxes save them.
            var memoryRange = ContainerService.MemoryRange;
            var cpuRange = ContainerService.CpuRange;
            var settings = ContainerSettings.Load(paths);
            // The tool speaks GB but the settings store MB. With a hypothetical range of 2 to 16,
            // memoryGB 64 clamps to 16 and saves 16384. The key goes into changed even when
            // clamping made it equal to the old value.
            if (memory is { } gigabytes) { settings = settings with { MemoryMB = Math.Clamp(gigabytes, memoryRange.low, memoryRange.high) * 1024 }; changed.Add("memoryGB"); }
            if (cpus is { } count) { settings = settings with { Cpus = Math.Clamp(count, cpuRange.low, cpuRange.high) }; changed.Add("cpus"); }
            settings.Save(paths);
        }
        if ((string?)arguments["docker"] is { } docker)
        {
            // This runs after the numbers are saved, so a docker failure here still leaves the new
            // memory and processors saved.
            var setup = DockerSetup.For(paths);
            try
            {
                switch (docker)
                {
                    // Set Up switches docker to DrataFen's context unless it uses another engine now.
                    case "setUp": setup.SetUp(setup.Status().OtherEngine is null); break;
                    case "use": setup.SetUp(true); break;
                    case "remove": setup.Remove(); break;
                    // Only this exception and the two Problem kinds reach the agent as
                    // AgentException; any other exception propagates unchanged, and "docker" is
                    // added to changed only when no exception is thrown.
                    default: throw new AgentException($"docker is setUp, use or remove, not “{docker}”.");
                }
            }
            catch (Exception error) when (error is DockerSetup.Problem or DotFile.Problem) { throw new AgentException(error.Message); }
            changed.Add("docker");
        }
        // The switch goes last, so a refusal here comes after memory, processors and docker have
        // already been applied.
        if ((bool?)arguments["enabled"] is { } on)
        {
            // Turning off stops the containers that run: the switch asks first, and so does this.
            if (!on && paths.IsTurnedOn && (bool?)arguments["stopRunning"] != true
                && EngineStatus(paths)?.ContainersRunning is { } running and > 0)
                throw new AgentException($"{(running == 1 ? "A container is" : $"{running} containers are")} running, and turning Containers off stops them: "
                    + "only when the user agreed, dratafen_update_containers_settings with enabled false and stopRunning true does. Their images, containers and volumes stay for next time.");
            // On again is Try Again when it failed; off when it's off already changes nothing.
            if (on || paths.IsTurnedOn)
            {
                // Reached for every enabled true, including a retry after failure, and for enabled
                // false only while Containers is on. A redundant off adds nothing to changed.
                await ContainerSwitch.Set(on);
                changed.Add("enabled");
            }
        }
        var result = await Task.Run(ContainersEntry);
        result["changed"] = changed;
        return result;
    }

    /// <summary>The engine's status right now.</summary>
    private static ContainerEngineStatus? EngineStatus(ContainerPaths paths)
    {
        // Any of these four error kinds counts as "engine not reachable" and yields null. Other
        // exceptions still propagate to the caller.
        try { return ContainerEngineClient.Status(paths.PipeName, 2); }
        catch (Exception error) when (error is ContainerError or DockerClientError or IOException or System.Text.Json.JsonException)
        { return null; }
    }

    /// <summary>Settings › Containers, as the object dratafen_get_containers_settings returns.</summary>
    private static JsonObject ContainersEntry()
    {
        var paths = ContainerPaths.Current;
        var enabled = paths.IsTurnedOn;
        var info = ContainerSwitch.State(paths);
        var engine = EngineStatus(paths);
        string state;
        string? failure = null, failureText = null;
        // The checks run in priority order. Off reports "stopping" only while the switch is
        // stopping. A reachable engine means running. A switch phase other than off or running
        // (downloading, starting…) is reported as is. Next comes a failure file, and then whether
        // VM files exist. For example, if Containers is on, the engine is unreachable, the phase
        // is "running", there is no failure file and the VM files are present, the state is
        // "notRunning".
        if (!enabled)
            state = info?.Phase == "stopping" ? "stopping" : "off";
        else if (engine is not null)
            state = "running";
        else if (info is { Phase: not ("off" or "running") })
            state = info.Phase;
        else if (ReadFailure(paths) is { } failed)
        {
            state = "failed";
            // Uses the failure code's JSON form, with its surrounding quotes trimmed.
            failure = System.Text.Json.JsonSerializer.Serialize(failed.Code).Trim('"');
            failureText = "The container engine didn't start: " + failed.Message;
        }
        else state = ContainerPaths.HasVmFiles(paths.Vm) ? "notRunning" : "off";
        // When the switch carries its own failure, it replaces the file's failure. A "failed"
        // phase without one leaves failure and failureText null, so both fields are left out.
        if (state == "failed" && info is { Failure: { } infoFailure })
        {
            failure = infoFailure;
            failureText = info.Message;
        }
        var settings = ContainerSettings.Load(paths);
        var memoryRange = ContainerService.MemoryRange;
        var cpuRange = ContainerService.CpuRange;
        var result = new JsonObject
        {
            ["enabled"] = enabled,
            ["state"] = state,
            ["memoryGB"] = Math.Clamp(settings.MemoryMB / 1024, memoryRange.low, memoryRange.high),
            ["memoryRangeGB"] = new JsonArray(memoryRange.low, memoryRange.high),
            ["cpus"] = Math.Clamp(settings.Cpus, cpuRange.low, cpuRange.high),
            ["cpuRange"] = new JsonArray(cpuRange.low, cpuRange.high),
            ["dockerHost"] = paths.DockerHost,
            ["folder"] = paths.Root,
            ["log"] = paths.Log,
            ["dratafenService"] = MachineService.IsCurrent
                ? "current" : MachineService.IsInstalled ? "outdated" : "missing",
        };
        // Running count, VM state, memory use and pending appear only when the engine answered.
        if (engine is not null)
        {
            result["containersRunning"] = engine.ContainersRunning;
            result["linux"] = System.Text.Json.JsonSerializer.Serialize(engine.Vm).Trim('"');
            if (engine.Footprint is { } footprint) result["memoryUseBytes"] = footprint;
            var pending = new JsonArray();
            // Pending compares the running VM's MB with the saved MB. For example, a saved 8192
            // against a VM reporting 4096 adds memoryGB. Nothing is pending unless the VM state is
            // Running and it reports the value.
            if (engine is { Vm: ContainerEngineStatus.VmState.Running, MemoryMB: { } vmMemory } && vmMemory != settings.MemoryMB)
                pending.Add("memoryGB");
            if (engine is { Vm: ContainerEngineStatus.VmState.Running, Cpus: { } vmCpus } && vmCpus != settings.Cpus)
                pending.Add("cpus");
            if (pending.Count > 0)
            {
                result["pending"] = "Linux runs with its earlier memory or processors until "
                    + "its next start: it starts with the first container, and stops 2 minutes after the last.";
                result["pendingSettings"] = pending;
            }
        }
        // Bytes per second is truncated to a whole number.
        if (info?.Phase == "downloading")
            result["download"] = new JsonObject
            {
                ["receivedBytes"] = info.Received,
                ["totalBytes"] = info.Total,
                ["bytesPerSecond"] = (long)info.BytesPerSecond,
                ["waitsForNetwork"] = info.WaitsForNetwork,
            };
        // Unpacked progress keeps two decimals: 0.4567 becomes 0.46.
        if (info?.Phase == "unpacking") result["unpacked"] = Math.Round(info.Unpacked, 2);
        if (failure is not null)
        {
            result["failure"] = failure;
            result["failureText"] = failureText;
        }
        var docker = DockerSetup.For(paths);
        DockerSetup.StatusInfo? dockerInfo = null;
        // If the docker status fails with one of these errors, dockerContext, currentContext and
        // dockerInstalled are all left out, and askDocker stays empty.
        try { dockerInfo = docker.Status(); }
        catch (Exception error) when (error is DockerSetup.Problem or DotFile.Problem or IOException or UnauthorizedAccessException) { }
        if (dockerInfo is not null)
        {
            // Any state besides the three named ones is reported as otherContext.
            result["dockerContext"] = dockerInfo.State switch
            {
                DockerSetup.StatusInfo.StateInfo.NotSetUp => "notSetUp",
                DockerSetup.StatusInfo.StateInfo.Outdated => "outdated",
                DockerSetup.StatusInfo.StateInfo.InUse => "inUse",
                _ => "otherContext",
            };
            result["currentContext"] = dockerInfo.CurrentContext;
            result["dockerInstalled"] = dockerInfo.Docker != null;
        }
        // The kernel entry appears only when Read finds one, and built only when its date is
        // known.
        var kernel = ContainerKernel.Read(paths.Kernel);
        if (kernel is not null)
        {
            var kernelInfo = new JsonObject { ["version"] = kernel.Version };
            if (kernel.Built is { } built) kernelInfo["built"] = built.ToString("yyyy-MM-dd");
            result["kernel"] = kernelInfo;
        }
        try
        {
            // Sums every file under the root, recursively, skipping inaccessible entries. A
            // missing root throws DirectoryNotFoundException, an IOException, so diskBytes is left
            // out. An empty folder totals 0 and is also left out.
            var disk = new DirectoryInfo(paths.Root).EnumerateFiles("*",
                new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })
                .Sum(file => file.Length);
            if (disk > 0) result["diskBytes"] = disk;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        // The docker hint appears only when docker's state is known and isn't InUse. It is used
        // only in the default arm of next.
        var askDocker = dockerInfo?.State is null or DockerSetup.StatusInfo.StateInfo.InUse
            ? "" : " For the docker command (Compose, docker build), docker doesn't use DrataFen's context yet: "
            + "dratafen_update_containers_settings with docker setUp sets it up, or the user clicks Set Up in DrataFen's Settings › Containers.";
        // The service notice is added to the off, failed and default arms of next.
        var noService = MachineService.IsCurrent ? "" : " Containers' VM needs this DrataFen's DrataFen Service, which isn't "
            + (MachineService.IsInstalled ? "up to date" : "installed")
            + ": the user turns Containers on in DrataFen's Settings › Containers, which asks Windows for that (an administrator's approval).";
        // Arms match top to bottom, so the downloading arm that waits for a network must come
        // before the general downloading-or-unpacking arm. "running", and any phase not named
        // here, falls to the default arm.
        result["next"] = state switch
        {
            "off" => "Containers is off: when the user asks for containers, dratafen_update_containers_settings with "
                + "enabled true turns it on, as DrataFen's Settings › Containers does (the first time, DrataFen downloads "
                + "the Linux kernel containers run on, about " + DownloadSize + "). It runs Linux containers for the "
                + "container tools and the docker command." + noService,
            "downloading" when info?.WaitsForNetwork == true => "DrataFen waits for a network to download the Linux "
                + "kernel containers run on (about " + DownloadSize + "): the engine starts once it's here.",
            "downloading" or "unpacking" => "DrataFen is getting the Linux kernel containers run on, the first time "
                + "(about " + DownloadSize + "): the engine starts once it's here.",
            "starting" => "The engine is starting: ask again in a few seconds.",
            "stopping" => "The engine is stopping, as Containers was turned off.",
            "notRunning" => "Containers is on, but its engine isn't running (DrataFen isn't open, and the engine ended): "
                + "dratafen_update_containers_settings with enabled true starts it again.",
            "failed" => failureText + " dratafen_update_containers_settings with enabled true tries again, "
                + "as Try Again in DrataFen's Settings › Containers does." + noService,
            _ => "dratafen_run_container runs a container, and dratafen_list_containers lists them." + askDocker + noService,
        };
        return result;
    }

    /// <summary>DrataFen's engine message about its start, if any.</summary>
    private static ContainerEngineFailure? ReadFailure(ContainerPaths paths)
    {
        // A missing or unreadable file, or invalid JSON, gives null, so no failure is reported. A
        // file holding JSON null also gives null.
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<ContainerEngineFailure>(
                File.ReadAllBytes(paths.EngineFailure));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { return null; }
    }

    /// <summary>
    /// Unless overridden, the destructive and open-world hints are the opposite of readOnly. A
    /// read-only tool gets false and false, and any other tool gets true and true.
    /// </summary>
    private static JsonObject ContainerTool(string name, string description, JsonObject properties, string[] required,
        bool readOnly = false, bool? destructive = null, bool? openWorld = null)
    {
        var tool = Tool(name, description, properties, required);
        tool["annotations"] = new JsonObject
        {
            ["readOnlyHint"] = readOnly,
            ["destructiveHint"] = destructive ?? !readOnly,
            ["openWorldHint"] = openWorld ?? !readOnly,
        };
        return tool;
    }

    /// <summary>
    /// Strings get minLength and maxLength, while every other type gets minimum and maximum. An
    /// empty description is omitted rather than written out as "".
    /// </summary>
    private static JsonObject Bounded(string type, string description, int? minimum = null, int? maximum = null, JsonNode? fallback = null)
    {
        var result = new JsonObject { ["type"] = type };
        if (type == "string")
        {
            if (minimum is { } shortest) result["minLength"] = shortest;
            if (maximum is { } longest) result["maxLength"] = longest;
        }
        else
        {
            if (minimum is { } smallest) result["minimum"] = smallest;
            if (maximum is { } largest) result["maximum"] = largest;
        }
        if (fallback is not null) result["default"] = fallback;
        if (description.Length > 0) result["description"] = description;
        return result;
    }

    /// <summary>
    /// Limits a name or ID to between 1 and 255 characters.
    /// </summary>
    private static JsonObject ContainerArgument() => Bounded("string",
        "The container: its name, or its ID from dratafen_list_containers (12 characters or more).",
        1, 255);

    /// <summary>The argument that names an image. The description may steer the caller ("to start", "to remove").</summary>
    private static JsonObject ImageArgument(string description =
        "The image, as docker names it: nginx, nginx:alpine, postgres:16, ghcr.io/owner/name:tag, or one with @sha256:….")
        => Bounded("string", description, 1, 512);

    /// <summary>
    /// linux/amd64 is the only value allowed.
    /// </summary>
    private static JsonObject PlatformArgument() => new()
    {
        ["type"] = "string",
        ["enum"] = new JsonArray("linux/amd64"),
        ["description"] = "The image's build for this PC, linux/amd64, which is what runs here: there's no emulation "
            + "for others, such as linux/arm64. Default: that one.",
    };

    private static JsonObject ContainerText(string description) => Bounded("string", description, 1, 255);

    private static JsonObject ContainerPath(string description) => Bounded("string", description, 1, 4096);

    /// <summary>
    /// A map of up to 64 keys, each holding a string of at most 32768 characters.
    /// </summary>
    private static JsonObject NamesArgument(string description) => new()
    {
        ["type"] = "object",
        ["additionalProperties"] = new JsonObject { ["type"] = "string", ["maxLength"] = 32768 },
        ["maxProperties"] = 64,
        ["description"] = description,
    };

    private static JsonObject CommandArgument(string description = "The program alone, a name on the container's PATH or a full path: its arguments go in args.") => Bounded(
        "string", description, 1, 4096);

    private static JsonObject ArgsArgument() => new()
    {
        ["type"] = "array",
        ["items"] = new JsonObject { ["type"] = "string" },
        ["maxItems"] = 4096,
        ["description"] = "Arguments, passed as they are.",
    };

    /// <summary>
    /// Every wait is capped at 30; the caller sets the lower bound and the default.
    /// </summary>
    private static JsonObject WaitArgument(int minimum, int fallback, string description)
        => Bounded("integer", description, minimum, 30, fallback);

    /// <summary>
    /// From 0 to 10 seconds, with 10 as the default.
    /// </summary>
    private static JsonObject StopTimeout() => Bounded("integer",
        "Seconds it has to end after its stop signal, before KILL.", 0, 10, 10);

    /// <summary>
    /// A boolean that defaults to false.
    /// </summary>
    private static JsonObject Switch(string description) => new()
    {
        ["type"] = "boolean",
        ["default"] = false,
        ["description"] = description,
    };

    /// <summary>
    /// Up to 64 objects, each allowing only the given properties and requiring the named ones.
    /// </summary>
    private static JsonObject ListOf(JsonObject item, string[] required, string description) => new()
    {
        ["type"] = "array",
        ["maxItems"] = 64,
        ["items"] = new JsonObject
        {
            ["type"] = "object",
            ["additionalProperties"] = false,
            ["required"] = new JsonArray(required.Select(name => (JsonNode)name).ToArray()),
            ["properties"] = item,
        },
        ["description"] = description,
    };

    /// <summary>
    /// Begins the sentence with the given verb, as in "Stop only containers you made…".
    /// </summary>
    private static string Mine(string verb) => verb + " only containers you made (mine true) "
        + "or the user asked for: the user's own, and other agents', are in the same engine.";
}
