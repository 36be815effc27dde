using System.Text.Json;
using System.Text.Json.Nodes;
using DrataFen.Source.Remote;
using DrataFen.Source.Service;
using DrataFen.Source.Windows.Library.Machines;

namespace DrataFen.Source.Agents;

/// <summary>Drives the user's VMs for an MCP client, as the users themselves do in the Homepage, so every action the app offers, it offers. Relative screenshot coordinates persist per VM for as long as this MCP server runs.</summary>
internal static partial class AgentTools
{
    /// <summary>Where the Library keeps machines, the Base OS files, and what's being made.</summary>
    private static JsonObject Library()
    {
        var locations = new JsonArray();

        foreach (var location in MachineFolders.Locations())
        {
            long? freeBytes = null;
            // DriveInfo may throw for network, unmapped or inaccessible roots; freeGB is then null
            // rather than failing the whole listing.
            try { freeBytes = new DriveInfo(Path.GetPathRoot(location)!).AvailableFreeSpace; }
            catch (Exception error) when (error is IOException or ArgumentException or UnauthorizedAccessException) { }

            locations.Add(new JsonObject
            {
                ["path"] = location,
                ["dratafenOwn"] = string.Equals(location, FilePaths.Machines, StringComparison.OrdinalIgnoreCase),
                ["available"] = Directory.Exists(location),
                ["freeGB"] = freeBytes / (1024 * 1024 * 1024)
            });
        }

        var images = new JsonArray();

        foreach (var image in BaseImage.All())
        {
            long size = 0;
            // An image whose file can't be read is still listed, with 0 bytes.
            try { size = new FileInfo(image.File).Length; }
            catch (IOException) { }

            images.Add(new JsonObject
            {
                ["id"] = Path.GetFileName(image.Folder),
                ["name"] = image.Name,
                ["guest"] = image.IsLinux ? "linux" : "windows",
                ["language"] = image.Language.Length > 0 ? image.Language : null,
                ["bytes"] = size,
                ["added"] = image.CreatedAt.ToString("o")
            });
        }

        return new JsonObject
        {
            ["locations"] = locations,
            ["baseOS"] = images,
            ["making"] = new JsonArray([.. Making().Select(made => (JsonNode)made)]),
            ["defaults"] = new JsonObject
            {
                ["agentControl"] = AppDefaults.AgentControl,
                ["gpu"] = AppDefaults.Gpu
            }
        };
    }

    /// <summary>Moves a shut-down Library VM to another folder, shutting it down first with shutDown.</summary>
    private static async Task<JsonObject> MoveMachine(Machine machine, JsonObject arguments)
    {
        var location = (string?)arguments["location"] ?? throw new AgentException("Say where it goes: location.");

        if (!Path.IsPathFullyQualified(location))
            throw new AgentException("location is a folder's absolute path on this PC.");

        var name = machine.Settings.Name;

        if (machine.State != "stopped")
        {
            if ((bool?)arguments["shutDown"] is not true)
                throw new AgentException($"“{name}” is {machine.State}: a VM moves while it's shut down. Shut it down first, or pass shutDown: true.");

            var stopping = new List<string>();

            // ShutDown is a blocking call, so it runs off the caller's thread; a false result means it
            // didn't shut down in time.
            if (!await Task.Run(() => MachineClone.ShutDown(machine.Folder, machine.Settings.Id, stopping.Add)))
                throw new AgentException($"“{name}” didn't shut down within 3 minutes: its system may be asking to save work (dratafen_screenshot).");
        }

        var plan = MachineMove.Prepare(machine.Folder, location);
        var lines = new List<string>();

        // On one disk, or when asked to wait, the call returns once the move is finished. Otherwise the files are copied in the background, so the call returns at once.
        if (plan.SameDisk || (bool?)arguments["wait"] is true)
        {
            await Move();

            return new JsonObject
            {
                ["id"] = plan.Settings.Id.ToString(),
                ["name"] = name,
                ["path"] = plan.Folder,
                ["state"] = "stopped"
            };
        }

        // Fire and forget: the continuation reads task.Exception so a failed background move isn't
        // left as an unobserved fault; the move's outcome then shows only through dratafen_list_vms.
        _ = Move().ContinueWith(task => task.Exception, TaskScheduler.Default);

        return new JsonObject
        {
            ["id"] = plan.Settings.Id.ToString(),
            ["name"] = name,
            ["path"] = plan.Folder,
            ["state"] = "moving",
            ["bytes"] = plan.Bytes,
            ["note"] = "Its files are copied to the other disk: dratafen_list_vms shows it making there, with how far, until it's there; then the original goes. Keep this MCP server running meanwhile."
        };

        Task Move() => Task.Run(() => MachineMove.Move(plan, _ => { }, lines.Add, CancellationToken.None));
    }

    /// <summary>Saves the flags only when given; others keep what DrataFen had.</summary>
    private static JsonObject UpdateDefaults(JsonObject arguments)
    {
        AppDefaults.Save((bool?)arguments["agentControl"], (bool?)arguments["gpu"]);
        return new JsonObject
        {
            ["agentControl"] = AppDefaults.AgentControl,
            ["gpu"] = AppDefaults.Gpu
        };
    }

    /// <summary>Adds a place where DrataFen keeps machines, creating it if it doesn't exist.</summary>
    private static JsonObject AddLocation(string path)
    {
        if (!Path.IsPathFullyQualified(path))
            throw new AgentException("path is a folder's absolute path.");

        if (MachineFolders.LocationProblem(path) is { } problem)
            throw new AgentException(problem);

        Directory.CreateDirectory(path);
        // Stored without a trailing separator so that the same folder, given with or without one,
        // compares equal in RemoveLocation.
        MachineFolders.AddLocation(Path.TrimEndingDirectorySeparator(path));
        return Library();
    }

    /// <summary>Takes a location away: its VMs stay on the disk, unlisted, and come back when it's added again.</summary>
    private static JsonObject RemoveLocation(string path)
    {
        var location = MachineFolders.Locations()
            .FirstOrDefault(kept => string.Equals(Path.TrimEndingDirectorySeparator(kept), Path.TrimEndingDirectorySeparator(path), StringComparison.OrdinalIgnoreCase))
            ?? throw new AgentException($"{path} isn't one of DrataFen's locations: dratafen_get_library lists them.");

        // DrataFen's own Machines folder can never be removed, matched case-insensitively as Windows
        // paths are.
        if (string.Equals(location, FilePaths.Machines, StringComparison.OrdinalIgnoreCase))
            throw new AgentException("DrataFen's own folder stays.");

        // Only VMs directly inside the location count: a VM's folder's parent must be the location
        // itself.
        if (Machines().FirstOrDefault(machine => machine.IsRunning && string.Equals(Path.GetDirectoryName(machine.Folder), location, StringComparison.OrdinalIgnoreCase)) is { } running)
            throw new AgentException($"“{running.Settings.Name}” in it runs: shut it down first.");

        MachineFolders.RemoveLocation(location);
        SignInStart.Update();
        return Library();
    }

    /// <summary>Deletes a Base OS file into the Recycle Bin, asking on the user's screen first: it's what makes new VMs.</summary>
    private static JsonObject DeleteBaseOS(string id)
    {
        var image = BaseImage.All().FirstOrDefault(kept => string.Equals(Path.GetFileName(kept.Folder), id, StringComparison.OrdinalIgnoreCase))
            ?? throw new AgentException($"No Base OS file is “{id}”: dratafen_get_library lists them.");

        // Checked before recycling, since a VM being made may still be reading a Base OS file.
        if (Making().Any(made => (string?)made["state"] == "making"))
            throw new AgentException("A VM is being made: delete Base OS files once it's made.");

        // Recycle shows its confirmation on the user's screen with no owner window; false means
        // the user declined.
        if (!MachineFolders.Recycle(image.Folder, IntPtr.Zero))
            throw new AgentException($"{image.Name} stayed: the user said no on this PC's screen.");

        return Library();
    }

    /// <summary>Sends keystroke lines to the Service's guest connection, which the user consents to in the Homepage.</summary>
    private static async Task Input(Machine machine, IEnumerable<string> lines)
    {
        RequireControl(machine, "its mouse and keyboard can't be used");

        if (!machine.IsRunning)
            throw new AgentException("That VM isn't running: dratafen_start_vm starts it.");

        await Deliver(machine, [.. lines]);
    }

    /// <summary>Moves the pointer to a spot in the screen last shown: x and y are fractions of its width and height.</summary>
    private static async Task<JsonObject> MouseMove(Machine machine, double x, double y)
    {
        if (x < 0 || x > 1 || y < 0 || y > 1)
            throw new AgentException("x and y are fractions of the screen, 0 to 1.");

        // Without a screen shown yet, the screen is measured first.
        bool known;
        (int Width, int Height, int ScreenWidth, int ScreenHeight) screen;

        lock (Screens)
            known = Screens.TryGetValue(machine.Settings.Id, out screen);

        // The first screenshot of a VM records its size in Screens; the screen is then read back
        // under the lock, since the tool's later calls may run concurrently.
        if (!known)
        {
            await TakeScreenshot(machine, 1280);

            lock (Screens)
                screen = Screens[machine.Settings.Id];
        }

        // Scaled to the last pixel index, not the width, so x = 1 lands on the screen's edge: 0.5
        // on a 1280-wide screen gives round(0.5 × 1279) = 640. Max(0, …) keeps a zero-sized screen
        // at 0 rather than -1.
        var px = (int)Math.Round(x * Math.Max(0, screen.ScreenWidth - 1));
        var py = (int)Math.Round(y * Math.Max(0, screen.ScreenHeight - 1));
        await Input(machine, [$"move {px} {py}"]);
        return new JsonObject { ["moved"] = new JsonArray(px, py), ["screen"] = new JsonArray(screen.ScreenWidth, screen.ScreenHeight) };
    }

    /// <summary>Presses or releases a mouse button at the pointer's last moved-to spot.</summary>
    private static async Task<JsonObject> MouseButton(Machine machine, string button, string action)
    {
        if (button is not ("left" or "right" or "middle"))
            throw new AgentException("button is left, right or middle.");

        IEnumerable<string> lines = action switch
        {
            "click" => ["down " + button, "up " + button],
            "down" => ["down " + button],
            "up" => ["up " + button],
            _ => throw new AgentException("action is click, down or up.")
        };

        await Input(machine, lines);
        return new JsonObject { ["done"] = button + " " + action };
    }

    /// <summary>Turns the wheel away from you (dy up) or towards you (dy down), in clicks.</summary>
    private static async Task<JsonObject> Scroll(Machine machine, int dx, int dy)
    {
        // Clamped to ±100 clicks each way; the reply reports the clamped values, not the ones
        // asked for.
        dx = Math.Clamp(dx, -100, 100);
        dy = Math.Clamp(dy, -100, 100);

        // A scroll of zero on both axes sends nothing, so it needs neither a running VM nor
        // control and never fails on them.
        if (dx != 0 || dy != 0)
            await Input(machine, [$"scroll {dx} {-dy}"]);

        return new JsonObject { ["scrolled"] = new JsonArray(dx, dy) };
    }

    /// <summary>Presses a combination of keys at once ([ctrl, c]), or holds some down or lets them go.</summary>
    private static async Task<JsonObject> Key(Machine machine, JsonArray keys, string action)
    {
        var names = keys.Select(key => ((string?)key ?? "").Trim()).Where(key => key.Length > 0).ToList();

        // Names are joined with '+' for a press, so a name holding '+' or a space would split or
        // break the line it's sent as. Blank and null entries are dropped before this check.
        if (names.Count == 0 || names.Any(key => key.Contains(' ') || key.Contains('+')))
            throw new AgentException("keys are key names, one each: [ctrl, c].");

        // Keys go down in the order given and come up in reverse, so [ctrl, shift, t] releases t,
        // then shift, then ctrl, as a person's hands would.
        IEnumerable<string> lines = action switch
        {
            "press" => ["key " + string.Join('+', names)],
            "down" => names.Select(key => "keydown " + key),
            "up" => names.AsEnumerable().Reverse().Select(key => "keyup " + key),
            _ => throw new AgentException("action is press, down or up.")
        };

        await Input(machine, lines);
        return new JsonObject { ["done"] = action + " " + string.Join('+', names) };
    }

    /// <summary>Asks the user's DrataFen to do what's asked: opens one if none answers.</summary>
    private static async Task SendToDrataFen(string message)
    {
        // Hands the request to a running DrataFen. Only a timeout means none answered; other errors
        // pass up to the caller.
        try { await SingleInstanceApplication.Send(message, 1000); return; }
        catch (TimeoutException) { }

        // Starts this same executable as a new DrataFen, then retries once a second for about 30
        // seconds while it comes up.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true });

        for (var tries = 0; tries < 30; tries++)
        {
            await Task.Delay(1000);

            try { await SingleInstanceApplication.Send(message, 1000); return; }
            catch (TimeoutException) { }
        }

        throw new AgentException("DrataFen didn't start.");
    }

    private static JsonObject Tool(string name, string description, JsonObject properties, params string[] required)
    {
        // additionalProperties false makes clients reject arguments the tool doesn't name.
        var schema = new JsonObject { ["type"] = "object", ["properties"] = properties, ["additionalProperties"] = false };

        // The required list is left out when empty, rather than written as an empty array.
        if (required.Length > 0)
            schema["required"] = new JsonArray([.. required.Select(item => (JsonNode)item)]);

        return new JsonObject { ["name"] = name, ["description"] = description, ["inputSchema"] = schema };
    }

    /// <summary>A tool that takes no arguments.</summary>
    private static JsonObject Tool(string name, string description) => Tool(name, description, new JsonObject());

    private static JsonObject Text(string description) => new() { ["type"] = "string", ["description"] = description };
    private static JsonObject Number(string description) => new() { ["type"] = "integer", ["description"] = description };
    private static JsonObject Flag(string description) => new() { ["type"] = "boolean", ["description"] = description };

    private static JsonObject Vm => Text("The VM, or a computer of DrataFen's Remote section: its id from dratafen_list_vms, a VM's folder, or its name when only one has it.");

    public static JsonArray Definitions()
    {
        var definitions = VMDefinitions();

        // VM tools come first; the other groups follow in this fixed order.
        foreach (var definition in LibraryDefinitions().Concat(FileDefinitions()).Concat(ContainerDefinitions()).Concat(ContainerSettingsDefinitions()))
            definitions.Add(definition);

        return definitions;
    }
}
