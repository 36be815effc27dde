namespace DrataFen.Source.Agents;

using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using DrataFen.Source.Machines;
using DrataFen.Source.Service;

internal static partial class AgentTools
{
    static async Task<(string Image, int Width, int Height, int ScreenWidth, int ScreenHeight)> TakeScreenshot(
        Machine machine, int maxWidth)
    {
        RequireControl(machine, "its screen can't be seen");
        if (!machine.IsRunning)
        {
            throw new AgentException("That VM isn't running: dratafen_start_vm starts it.");
        }

        var answer = await AskWindow(machine, new JsonObject
        {
            ["op"] = "screenshot",
            ["maxWidth"] = Math.Clamp(maxWidth, 320, 3840),
        }, open: true, timeout: TimeSpan.FromSeconds(40));

        if (answer["error"]?.GetValue<string>() is string error)
        {
            throw new AgentException(error);
        }

        var shot = (Image: answer["jpeg"]?.GetValue<string>()
                        ?? throw new AgentException("DrataFen Tools sent no picture."),
            Width: (int?)answer["width"] ?? 0,
            Height: (int?)answer["height"] ?? 0,
            ScreenWidth: (int?)answer["screenWidth"] ?? 0,
            ScreenHeight: (int?)answer["screenHeight"] ?? 0);

        lock (Screens)
        {
            Screens[machine.Settings.Id] = (shot.Width, shot.Height, shot.ScreenWidth, shot.ScreenHeight);
        }

        return shot;
    }

    static async Task<JsonArray> Act(Machine machine, JsonObject arguments)
    {
        RequireControl(machine, "its mouse and keyboard can't be used");
        if (!machine.IsRunning)
        {
            throw new AgentException("That VM isn't running: dratafen_start_vm starts it.");
        }

        var actions = arguments["actions"] as JsonArray ?? [];

        var observe = (string?)arguments["observe"];
        if (observe is not (null or "tree" or "screenshot" or "none"))
        {
            throw new AgentException("observe is tree, screenshot or none.");
        }

        string? treeUnavailable = null;
        // The tree's availability is asked only when observe is tree or left out: an explicit tree
        // fails before anything is done, while a left-out observe quietly drops to none so the
        // actions still run.
        if ((observe is null or "tree") && (treeUnavailable = await TreeUnavailable(machine)) is not null)
        {
            if (observe is "tree")
            {
                throw new AgentException("observe \"tree\" can't be used here: " + Sentence(treeUnavailable)
                    + " Nothing was done: call dratafen_act again with observe \"screenshot\" or \"none\".");
            }

            observe = "none";
        }

        observe ??= "tree";

        (int Width, int Height, int ScreenWidth, int ScreenHeight) screen;
        bool known;
        lock (Screens)
        {
            known = Screens.TryGetValue(machine.Settings.Id, out screen);
        }

        // Without a screen size from an earlier screenshot, coordinates can't be scaled, so one is
        // taken first just to record the sizes it stores.
        if (!known)
        {
            await TakeScreenshot(machine, 1280);
            lock (Screens)
            {
                screen = Screens[machine.Settings.Id];
            }
        }

        // A position in the screenshot's image, or the middle of an element dratafen_tree referred to,
        // scaled to the screen's pixels and kept on the screen.
        string Point(JsonObject action)
        {
            double x, y;
            if ((string?)action["target"] is { } target)
            {
                var aimed = Aim(machine, target, screen.Width);
                (x, y) = (aimed.X, aimed.Y);
            }
            else if (action["coordinate"] is JsonArray { Count: 2 } coordinate
                && (double?)coordinate[0] is double left && (double?)coordinate[1] is double top)
            {
                (x, y) = (left, top);
            }
            else
            {
                throw new AgentException("The action “" + (string?)action["action"]
                    + "” needs a coordinate or a target.");
            }

            // The last screenshot's image size maps to the guest's pixels: x 640 in a 1280-wide
            // image of a 1920-wide screen lands on 960. A zero image size leaves the number as it
            // is, since the pixels aren't known.
            var screenX = screen.Width > 0 ? x * screen.ScreenWidth / screen.Width : x;
            var screenY = screen.Height > 0 ? y * screen.ScreenHeight / screen.Height : y;
            // Rounded, then kept between 0 and the last pixel, so a point at or past the image's
            // edge still lands on the screen; Math.Max keeps the range from inverting when the
            // screen size is zero.
            return (int)Math.Clamp(Math.Round(screenX), 0, Math.Max(0, screen.ScreenWidth - 1)) + " "
                + (int)Math.Clamp(Math.Round(screenY), 0, Math.Max(0, screen.ScreenHeight - 1));
        }

        var commands = new List<string>();

        // Done when the screenshot comes after them all, so the image shows the outcome.
        var screenshotAfter = false;
        // Every action is turned into commands before any is sent: a bad or unknown action throws
        // here, and then none of the list is done.
        foreach (var action in actions.OfType<JsonObject>())
        {
            switch ((string?)action["action"] ?? "")
            {
                case "left_click":
                    commands.Add("click " + Point(action) + " left 1");
                    break;
                case "right_click":
                    commands.Add("click " + Point(action) + " right 1");
                    break;
                case "middle_click":
                    commands.Add("click " + Point(action) + " middle 1");
                    break;
                case "double_click":
                    commands.Add("click " + Point(action) + " left 2");
                    break;
                case "mouse_move":
                    commands.Add("move " + Point(action));
                    break;
                case "left_mouse_down":
                    if (action["coordinate"] is not null || action["target"] is not null)
                    {
                        commands.Add("move " + Point(action));
                    }

                    commands.Add("down left");
                    break;
                case "left_mouse_up":
                    if (action["coordinate"] is not null || action["target"] is not null)
                    {
                        commands.Add("move " + Point(action));
                    }

                    commands.Add("up left");
                    break;
                case "scroll":
                    if (action["coordinate"] is not null || action["target"] is not null)
                    {
                        commands.Add("move " + Point(action));
                    }

                    // Scroll clicks run 1 to 100, 3 when none is given; any direction but up, left
                    // or right scrolls down.
                    var clicks = Math.Clamp((int?)action["scroll_amount"] ?? 3, 1, 100);
                    commands.Add((string?)action["scroll_direction"] switch
                    {
                        "up" => $"scroll 0 {clicks}",
                        "left" => $"scroll {-clicks} 0",
                        "right" => $"scroll {clicks} 0",
                        _ => $"scroll 0 {-clicks}",
                    });
                    break;
                case "type":
                    commands.Add("text " + (string?)action["text"]);
                    break;
                case "key":
                    // Each space-separated key is its own command, pressed in order; an empty text
                    // adds none.
                    foreach (var key in ((string?)action["text"] ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    {
                        commands.Add("key " + key);
                    }

                    break;
                case "wait":
                    // Seconds become milliseconds, kept between 0 and 5000: a duration of 2.5
                    // waits 2500, and none given waits 1000.
                    commands.Add("wait " + (int)Math.Clamp(
                        ((double?)action["duration"] ?? 1) * 1000, 0, 5000));
                    break;
                case "screenshot":
                    screenshotAfter = true;
                    break;
                default:
                    throw new AgentException("DrataFen doesn't know the action “" + (string?)action["action"] + "”.");
            }
        }

        await Deliver(machine, commands);

        // The tools' keystrokes don't pace themselves, and an app (Notepad's Save dialog, as one)
        // reads them as text it was meant to miss when it isn't ready for them.
        var answer = new JsonArray
        {
            new JsonObject
            {
                ["type"] = "text",
                ["text"] = "Did " + actions.Count + " action(s).",
            },
        };
        // The pause comes only when something will be read back, so the screen has settled before
        // it's read.
        if (screenshotAfter || observe is not "none")
        {
            await Task.Delay(300);
        }

        // What's on the screen, read from the apps before the pictures, which are the costly part.
        // A read that fails says so beside them, and the pictures still come.
        if (observe is "tree")
        {
            try
            {
                var tree = await ReadTree(machine, "focused", 200, shell: true);
                answer[0]["text"] = "Did " + actions.Count + " action(s).\n"
                    + string.Join('\n', Listing(machine, tree, query: null, 200, shell: true));
            }
            catch (AgentException unread)
            {
                answer[0]["text"] = "Did " + actions.Count + " action(s). The screen's tree didn't come: "
                    + unread.Message;
            }
        }

        if (screenshotAfter || observe is "screenshot")
        {
            // The screenshot is asked at the width of the image the coordinates were scaled by,
            // keeping later coordinates in the same image.
            foreach (var content in await Screenshot(machine, screen.Width))
            {
                answer.Add(content.DeepClone());
            }
        }

        return answer;
    }

    /// <summary>
    /// An operation on the Windows VM's desktop, asked of the DrataFen window showing it over its pipe.
    /// When open is set, the window is opened if it isn't, and a pause in DrataFen Tools' connection is
    /// waited out until the time runs out.
    /// </summary>
    static async Task<JsonObject> AskWindow(Machine machine, JsonObject request, bool open, TimeSpan timeout)
    {
        // One deadline covers the whole call, across reconnects and retries, rather than
        // restarting with each attempt.
        var deadline = DateTime.UtcNow + timeout;
        var asked = false;
        while (true)
        {
            using var pipe = new NamedPipeClientStream(".", GuestTools.PipeFor(machine.Settings.Id),
                PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                // Connecting waits a second; with open set, a refused connection retries until the
                // deadline, opening the window on the first miss only.
                await pipe.ConnectAsync(1000);
            }
            catch (TimeoutException)
            {
                if (!open || DateTime.UtcNow > deadline)
                {
                    throw new AgentException("The VM's window isn't open in DrataFen, which keeps DrataFen Tools'"
                        + " connection: dratafen_show_vm opens it.");
                }

                if (!asked)
                {
                    asked = true;
                    await OpenWindow(machine);
                }

                await Task.Delay(1000);
                continue;
            }

            await new StreamWriter(pipe, new UTF8Encoding(false), 4096, leaveOpen: true) { AutoFlush = true }
                .WriteLineAsync(request.ToJsonString());

            // Reading may take what's left of the deadline plus five seconds, so an operation that
            // takes almost the whole timeout can still answer.
            using var reading = new CancellationTokenSource(
                (deadline - DateTime.UtcNow) + TimeSpan.FromSeconds(5));
            var answer = JsonNode.Parse(await new StreamReader(pipe, Encoding.UTF8).ReadLineAsync(reading.Token)
                        ?? throw new IOException("The VM's window closed."))
                as JsonObject ?? throw new IOException("The VM's window answered something else.");

            // The window was meant to be open: waiting out a pause in DrataFen Tools' connection
            // beats the refusal, until the time runs out.
            var refused = answer["error"]?.GetValue<string>();
            // This matches the refusal's wording as the window sends it: changing that text stops
            // the waiting out.
            if (refused is not null && refused.Contains("aren't connected", StringComparison.Ordinal)
                && open && DateTime.UtcNow < deadline)
            {
                await Task.Delay(2000);
                continue;
            }

            // Only a request without an op throws its error here, and only when no exit code came
            // with it; others return the error for their callers to word.
            if ((string?)request["op"] is null
                && answer["error"]?.GetValue<string>() is { } error && answer["exitCode"] is null)
            {
                throw new AgentException(error);
            }

            return answer;
        }
    }

    /// <summary>Asks the running DrataFen to open the machine's window, starting DrataFen first when none answers.</summary>
    static async Task OpenWindow(Machine machine)
    {
        var order = "open " + machine.Settings.Id;

        try
        {
            // A running DrataFen takes the order; a timeout means none answered.
            await SingleInstanceApplication.Send(order, 1000);
            return;
        }
        catch (TimeoutException)
        {
            // No DrataFen answered: one starts below.
        }

        // The same executable is started again and the order retried each second for thirty
        // seconds, until it answers.
        var started = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!)
        {
            UseShellExecute = true,
        });
        started?.Dispose();

        for (var tries = 0; tries < 30; tries++)
        {
            await Task.Delay(1000);
            try
            {
                await SingleInstanceApplication.Send(order, 1000);
                return;
            }
            catch (TimeoutException)
            {
                // Not up yet.
            }
        }

        throw new AgentException("DrataFen didn't start, to open the VM's window.");
    }

    /// <summary>Puts lines in the machine's log, unless it is missing or can't be written.</summary>
    static void Log(Machine machine, IEnumerable<string> lines)
    {
        try
        {
            // Each line is stamped with the local time of day only.
            File.AppendAllLines(Path.Combine(machine.Folder, "Engine.log"),
                lines.Select(line => $"{DateTime.Now:HH:mm:ss} {line}"));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A log isn't worth a server's trouble.
        }
    }

    /// <summary>dratafen_tree.</summary>
    static JsonObject TreeDefinition() => Tool("dratafen_tree",
        "Read a Windows VM's screen as text, from the apps themselves: quicker and more exact than a screenshot."
            + " Its windows front to back (app, title, box), the focused one's elements (or every window's, or"
            + " one's) with role, name, value, states and box, and the taskbar's, each with a reference like e12"
            + " that dratafen_act aims at as target. An OS prompt that takes the input until it's answered (User"
            + " Account Control, a sign-in or password prompt, the lock screen) comes first, with what to do"
            + " there. Needs DrataFen Tools 0.76 in the VM: dratafen_status says screenTree. Positions are the pixels"
            + " of dratafen_screenshot's image. Read again after the screen changes: references keep to elements"
            + " that stay where they were. It has only what apps tell UI Automation, not what canvases, games,"
            + " video or pictures show: take a screenshot when it misses what you need, its answer says so, or"
            + " acting on it didn't get the result you expected.",
        new JsonObject
        {
            ["vm"] = Vm,
            ["window"] = Text("\"focused\" (by default), \"all\" (every window's elements), or a window's id"
                + " from the list."),
            ["text"] = Text("Only the elements whose name, text or value has it."),
            ["shell"] = Flag("Also the taskbar's elements (true by default)."),
            ["limit"] = Number("Elements listed at most: 1 to 1000, 300 by default."),
        },
        new[] { "vm" });

    /// <summary>The reference for an element by its role, its label and where it sits, made one only when there isn't already one for that.</summary>
    static string Reference(Guid machine, string role, string label, double[] box, double screenWidth, bool secure)
    {
        lock (References)
        {
            var (elements, next) = References.GetValueOrDefault(machine,
                (Elements: new Dictionary<int, Element>(), NextReference: 1));

            // The same control a few pixels further over (a list changing under a pointer as it
            // scrolls, say) keeps the reference it had.
            foreach (var (existing, element) in elements)
            {
                if (element.Role == role && element.Label == label
                    && Math.Abs(MidX(element.Box) - MidX(box)) < 8
                    && Math.Abs(MidY(element.Box) - MidY(box)) < 8)
                {
                    // The box, width and secure flag follow the latest reading, so aiming at the
                    // old reference hits where the control is now.
                    element.Box = box;
                    element.ScreenWidth = screenWidth;
                    element.Secure = secure;
                    return $"e{existing}";
                }
            }

            elements[next] = new Element(role, label, box, screenWidth, secure);

            // An Agent server runs as long as its Agent does, through many screens: only the
            // oldest references go.
            if (elements.Count > 4000)
            {
                foreach (var key in elements.Keys.Order().Take(1000).ToList())
                {
                    elements.Remove(key);
                }
            }

            // The next number advances only when a new element is made, so numbers are never given
            // twice for one machine.
            References[machine] = (elements, next + 1);
            return $"e{next}";
        }
    }

    static double MidX(double[] box) => box[0] + box[2] / 2;
    static double MidY(double[] box) => box[1] + box[3] / 2;

    /// <summary>The image point an element's reference aims at, its box's middle scaled into the image's, with whether the element is on an OS prompt's desktop.</summary>
    static (int X, int Y, bool Secure, string Name) Aim(Machine machine, string reference, int screenWidth)
    {
        Element? element = null;
        // A reference is "e" followed by a number; anything else, or a number not held for this
        // machine, is refused.
        if (reference.Length > 1 && reference[0] == 'e'
            && int.TryParse(reference[1..], out var number))
        {
            lock (References)
            {
                if (References.TryGetValue(machine.Settings.Id, out var held))
                {
                    held.Item1.TryGetValue(number, out element);
                }
            }
        }

        if (element is null)
        {
            throw new AgentException(reference + " isn't a reference this server gave for “"
                + machine.Settings.Name + "”: dratafen_tree lists the screen's elements with references.");
        }

        // An element's box is in the pixels of the screen width it was read at: aiming into a
        // 1280-wide image at a box read at 1920 scales by two thirds, so a middle at 900 aims at
        // 600. An unknown width of zero leaves the box unscaled.
        var scale = element.ScreenWidth > 0 ? screenWidth / element.ScreenWidth : 1;
        return (
            (int)Math.Round(MidX(element.Box) * scale),
            (int)Math.Round(MidY(element.Box) * scale),
            element.Secure,
            element.Label.Length > 0 ? element.Label : element.Role);
    }

    /// <summary>What makes a Windows VM's screen not readable as its apps tell it, or null when it is (screenshots cover the rest, though).</summary>
    static string? TreeReason(Machine machine, JsonObject tools)
    {
        if (machine.IsLinux)
        {
            return "DrataFen for Windows reads Windows VMs' screens as trees, not Ubuntu's.";
        }

        if ((bool?)tools["connected"] != true)
        {
            return "DrataFen Tools in Windows aren't connected: they connect once someone signs in"
                + " (dratafen_sign_in signs in), while the VM's window is open in DrataFen.";
        }

        // Tools that connected but don't list screen-tree are too old for it; the version they
        // report goes in the reason, or "older ones" when none came.
        return tools["features"] is not JsonArray features
            || !features.Any(feature => (string?)feature is "screen-tree")
            ? "dratafen_tree needs DrataFen Tools 0.76 in Windows, and the VM has "
                + ((string?)tools["version"] ?? "older ones") + ": DrataFen updates them as they"
                + " connect (dratafen_reinstall_tools puts them in again now)."
            : null;
    }

    /// <summary>Why dratafen_tree can't read the machine's screen right now, or null when it can: the reason goes in errors and asides, where a caller can read it.</summary>
    static async Task<string?> TreeUnavailable(Machine machine)
    {
        if (!machine.IsRunning)
        {
            return "That VM isn't running: dratafen_start_vm starts it.";
        }

        // A Linux machine isn't asked for its tools' status: the reason comes from the OS alone.
        return machine.IsLinux
            ? TreeReason(machine, new JsonObject())
            : TreeReason(machine, await ToolsStatus(machine, true));
    }

    /// <summary>One reason ended with a full point, so another's isn't stacked on it as a comma.</summary>
    static string Sentence(string text) => text.Length > 0 && ".!?".Contains(text[^1])
        ? text
        : text + ".";

    /// <summary>The guest's own reading of its screen as a tree, asked of its window.</summary>
    static async Task<JsonObject> ReadTree(Machine machine, string window, int limit, bool shell)
    {
        var answer = await AskWindow(machine, new JsonObject
        {
            ["op"] = "tree",
            ["options"] = new JsonObject
            {
                ["window"] = window,
                ["limit"] = limit,
                ["shell"] = shell,
            },
        }, open: true, timeout: TimeSpan.FromSeconds(25));

        if (answer["error"]?.GetValue<string>() is { } error)
        {
            throw new AgentException(Sentence(error) + " See the screen with dratafen_screenshot now; "
                + "dratafen_tree may work again in a moment.");
        }

        if (answer["tree"] is not JsonObject tree)
        {
            throw new AgentException("DrataFen Tools' tree of the screen didn't read. See the screen with dratafen_screenshot.");
        }

        // The tree itself can carry an error after the window answered without one.
        if (tree["error"]?.GetValue<string>() is { } gone)
        {
            throw new AgentException("DrataFen Tools couldn't read the screen's tree: " + Sentence(gone) + " See the"
                + " screen with dratafen_screenshot now; dratafen_tree may work again in a moment.");
        }

        return tree;
    }

    static async Task<JsonArray> Tree(Machine machine, JsonObject arguments)
    {
        RequireControl(machine, "its screen can't be read");
        if (await TreeUnavailable(machine) is { } unavailable)
        {
            throw new AgentException(Sentence(unavailable) + " See the screen with dratafen_screenshot instead.");
        }

        var window = ((string?)arguments["window"])?.Trim();
        window = window is { Length: > 0 } ? window : "focused";
        // A window id is up to 32 hex digits; anything else but focused or all is refused before
        // the guest is asked.
        if (window.Length > 32
            || (window != "focused" && window != "all" && !window.All(Uri.IsHexDigit)))
        {
            throw new AgentException("window is \"focused\", \"all\","
                + " or a window's id from the list, such as \"1a2b3c\".");
        }

        var search = ((string?)arguments["text"])?.Trim();
        var query = search is { Length: > 0 } ? search : null;
        // The limit runs 1 to 1000, 300 when none is given.
        var limit = Math.Clamp((int?)arguments["limit"] ?? 300, 1, 1000);
        var shell = (bool?)arguments["shell"] ?? true;

        var tree = await ReadTree(machine, window, limit, shell);

        return [
            new JsonObject
            {
                ["type"] = "text",
                ["text"] = string.Join('\n', Listing(machine, tree, query, limit, shell)),
            },
        ];
    }

    /// <summary>Text cut to the guest's narrow screen: at most limit characters, with the cut marked "…".</summary>
    static string Clip(string text, int limit = 80) =>
        text.Length > limit ? text[..(limit - 1)] + "…" : text;

    /// <summary>A box's four numbers, left, top, width and height, given as an array of them.</summary>
    static double[]? BoxOf(JsonNode? node)
    {
        // Boxes with a zero or negative width or height count as none.
        if (node is JsonArray { Count: 4 } array
            // A value that isn't a number, null among them, leaves there being no usable box.
            && array.Select(value => (double?)value).ToArray() is [double left, double top, double width,
                double height] && width > 0 && height > 0)
        {
            return [left, top, width, height];
        }

        return null;
    }

    /// <summary>The kind of OS prompt a secure desktop shows, told so an agent knows why its input isn't reaching the apps.</summary>
    static string PromptTitle(JsonObject prompt)
    {
        var app = (string?)prompt["app"];
        // The app's name is added only when it has one.
        var info = app is { Length: > 0 } ? " (" + app + ")" : "";
        return (string?)prompt["kind"] switch
        {
            "uac" => "User Account Control asks to let an app make changes as administrator" + info,
            "credentials" => "Windows asks for an account's name and password" + info,
            "sign-in" => "Windows' sign-in screen shows",
            "lock" => "The screen is locked",
            "secure" => "Windows' secure desktop shows" + info,
            _ => "An OS prompt shows" + info,
        };
    }

    /// <summary>What an agent can and can't do about an OS prompt at the keyboard.</summary>
    static string PromptAdvice(JsonObject prompt, bool secure)
    {
        switch ((string?)prompt["kind"])
        {
            case "uac" or "secure":
                return "It takes every click and key until it's answered, and the windows listed below wait "
                    + "behind it. " + (secure
                        ? SecureKeys
                        : "Answer it with its buttons (dratafen_act clicks them), or press Escape for No.")
                    + " When it asks for the account's password, dratafen_type_password types the one DrataFen keeps"
                    + " once its password field has the keyboard focus: you never see it, and needn't ask the"
                    + " user for it.";
            case "credentials":
                return "It takes the keyboard until it's answered. When it asks for the account's password,"
                    + " dratafen_type_password types the one DrataFen keeps once its password field has the keyboard"
                    + " focus: you never see it, and needn't ask the user for it. Its Cancel button refuses.";
            case "sign-in" or "lock":
                return "No window takes input until someone signs in, and input from inside the VM doesn't reach"
                    + " it: dratafen_sign_in signs in with the password DrataFen keeps, which you never see.";
            default:
                return "It may take the input until it's answered: answer it with its buttons (dratafen_act"
                    + " clicks them).";
        }
    }
}
