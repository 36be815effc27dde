using System.Text.Json;
using System.Text.Json.Nodes;
using DrataFen.Source.Machines;
using DrataFen.Source.Windows.Library.Machines;

namespace DrataFen.Source.Agents;

internal static partial class AgentTools
{
    private static List<string> Listing(Machine machine, JsonObject tree, string? query, int limit, bool shell)
    {
        // A missing or short "screen" array counts as 0, which skips the size update below.
        int treeWidth = (int?) (tree["screen"] as JsonArray)?[0] ?? 0, pcHeight = (int?) (tree["screen"] as JsonArray)?[1] ?? 0;
        Guid id = machine.Settings.Id;
        (int Width, int Height, int TreeWidth, int TreeHeight) screen;
        lock (Screens)
        {
            bool known = Screens.TryGetValue(id, out screen);
            // The stored size changes only when the tree reports a real size that differs from the
            // stored one. A tree with no "screen" gives 0 and leaves the stored entry as it was.
            if (treeWidth > 0 && pcHeight > 0 && (!known || screen.TreeWidth != treeWidth || screen.TreeHeight != pcHeight))
            {
                // The screenshot width never exceeds the tree width. A machine's first screen gets
                // 1280, and later changes keep the earlier width, but no less than 320. For
                // example, a 2560×1440 tree seen first gives a 1280×720 screenshot, and the height
                // follows the tree's aspect ratio.
                int width = Math.Min(treeWidth, known ? Math.Max(screen.Width, 320) : 1280);
                screen = (width, (int) Math.Round(pcHeight * (double) width / treeWidth), treeWidth, pcHeight);
                Screens[id] = screen;
            }
        }
        // Screenshot pixels per guest pixel, for example 1280 / 2560 = 0.5. If no tree width is
        // known yet, the scale is 1.
        double scale = screen.TreeWidth > 0 ? (double) screen.Width / screen.TreeWidth : 1;
        string? wanted = query?.ToLowerInvariant();
        int listed = 0, left = 0;
        var text = new List<string>();
        text.Add($"Screen {screen.Width}×{screen.Height} (screenshot pixels). Tree read in {(int?) tree["ms"] ?? 0} ms." + (query == null ? "" : $" Only elements that say “{query}”."));
        if (tree["prompt"] is JsonObject prompt)
        {
            string kind = (string?) prompt["kind"] ?? "";
            bool secure = kind == "uac" || kind == "secure";
            var line = "⚠ " + PromptTitle(prompt);
            string title = (string?) prompt["title"] ?? "";
            if (title.Length > 0) line += $" “{Clip(title, 80)}”";
            string what = (string?) prompt["text"] ?? "";
            if (what.Length > 0) line += $" — {Clip(what, 300)}";
            text.Add(line + ". " + PromptAdvice(prompt, secure));
            // With readable nodes, the prompt's subtree is listed as secure. Lock and sign-in
            // screens get no extra note when they have none.
            if (prompt["nodes"] is JsonArray nodes && nodes.Count > 0) text.AddRange(Subtree(nodes, secure));
            else if (kind != "lock" && kind != "sign-in") text.Add("  (" + ((string?) prompt["note"] is { } note ? Sentence(note) : "Its elements aren't readable.")
                + " Screenshots from inside the VM don't show Windows' secure desktop: Escape answers No, or ask the user to answer it in the VM's window.)");
        }
        var notes = tree["notes"] is JsonArray n ? n.Select(item => (string) item ?? "").Where(item => item.Length > 0).Select(Sentence).ToList() : [];
        // The screenshot hint is added only when there are notes to go with it.
        if (notes.Count > 0) notes.Add("What the tree lacks, dratafen_screenshot shows.");
        text.AddRange(notes);
        var windows = tree["windows"] is JsonArray ws ? ws.OfType<JsonObject>().ToList() : [];
        text.Add(windows.Count == 0 ? "No windows." : "Windows, front to back:");
        foreach (var window in windows)
        {
            string wid = (string?) window["id"] ?? "";
            string appName = (string?) window["app"] ?? "", title = (string?) window["title"] ?? "";
            string line = $"▪ [{wid}] {(appName.Length > 0 ? appName : (string?) window["kind"] ?? "window")}";
            if (title.Length > 0 && title != appName) line += $" — “{Clip(title, 80)}”";
            if (BoxOf(window["rect"]) is { } rect) line += $" {Box(rect)}";
            var flags = (((bool?) window["focused"]) ?? false ? new List<string> { "focused" } : [])
                .Concat((window["flags"] as JsonArray)?.Select(flag => (string) flag ?? "") ?? [])
                .Where(flag => flag.Length > 0).ToList();
            if (flags.Count > 0) line += " " + string.Join(", ", flags);
            text.Add(line);
            var nodes = window["nodes"] as JsonArray;
            // Only one note is shown, in this order of precedence: the window's own note, then "no
            // elements", then "cut short".
            string? trouble = (string?) window["note"] != null ? $"{(string?) window["note"]}: dratafen_screenshot shows it" : nodes != null && nodes.Count == 0
                ? "no elements read: its app tells UI Automation nothing here. dratafen_screenshot shows it"
                : ((bool?) window["cut"]) == true ? $"cut short: there's more in it. dratafen_tree with window \"{wid}\" and text finds the rest; dratafen_screenshot shows it" : null;
            if (trouble != null) text.Add($"  ({trouble})");
            if (nodes != null) text.AddRange(Subtree(nodes, false));
        }
        if (shell && tree["shell"] is JsonArray taskbar)
        {
            var lines = Subtree(taskbar, false);
            // When a query finds nothing in the taskbar, its heading is left out. With no query,
            // the heading appears even if the taskbar is empty.
            if (lines.Count > 0 || query == null)
            {
                text.Add((((string?) tree["shellName"]) ?? "Windows' taskbar") + ":");
                text.AddRange(lines);
                if (((bool?) tree["shellCut"]) == true) text.Add("  (cut short: there's more. dratafen_tree with text finds the rest; dratafen_screenshot shows it)");
            }
        }
        if (left > 0) text.Add($"… and {left} more elements past the limit ({limit}): ask dratafen_tree for one window (window), for text, or a higher limit (1000 at most).");
        if (query != null && listed == 0) text.Add($"No element says “{query}”: dratafen_screenshot shows the screen, with what the tree can't read (pictures, canvases, apps that tell UI Automation nothing).");
        return text;

        // The elements as lines, each indented under its parent, with its role, name, value, states, box and the reference
        // dratafen_act aims at; with a query, only the ones that say it. Past the limit they're only counted.
        List<string> Subtree(JsonArray nodes, bool secure)
        {
            var found = new List<string>();
            Walk(nodes, 1);
            return found;

            void Walk(JsonArray level, int depth)
            {
                foreach (var node in level.OfType<JsonObject>())
                {
                    string role = (string?) node["role"] ?? "", name = (string?) node["name"] ?? "", said = (string?) node["text"] ?? "", value = (string?) node["value"] ?? "";
                    bool says = wanted == null || new[] { name, said, value }.Any(part => part.ToLowerInvariant().Contains(wanted));
                    if (says && listed >= limit) left++;
                    else if (says)
                    {
                        listed++;
                        var box = BoxOf(node["rect"]);
                        // Only an element with a box can be aimed at, so only it gets a reference.
                        string line = new string(' ', depth * 2) + (box == null ? "" : Reference(id, role, name.Length > 0 ? name : said, box, screen.TreeWidth, secure) + " ") + (role.Length > 0 ? role : "element");
                        if (name.Length > 0) line += $" “{Clip(name, 80)}”";
                        if (said.Length > 0 && said != name) line += $" “{Clip(said, 300)}”";
                        if (value.Length > 0 && value != name) line += $" = “{Clip(value, 120)}”";
                        var states = (node["states"] as JsonArray)?.Select(state => (string?) state ?? "").Where(state => state.Length > 0).ToList() ?? [];
                        if (states.Count > 0) line += " " + string.Join(", ", states);
                        if (box != null) line += " " + Box(box);
                        found.Add(line);
                    }
                    if (node["children"] is JsonArray children) Walk(children, depth + 1);
                }
            }
        }

        // A box in the screenshot's pixels, which dratafen_act's coordinates are in: left,top width×height.
        string Box(double[] box) => $"[{(int) Math.Round(box[0] * scale)},{(int) Math.Round(box[1] * scale)} {(int) Math.Round(box[2] * scale)}×{(int) Math.Round(box[3] * scale)}]";
    }

    private static async Task<string?> UnreachablePrompt(Machine machine) // Anything Windows is asking that input from inside the VM can't answer.
    {
        if (machine.IsLinux) return null; // X11 has no prompt that keys going through the VM's window don't reach.
        // A prompt check is reused for 1.5 s, so bursts of actions don't each pay for a tree round
        // trip.
        lock (PromptChecks) if (PromptChecks.TryGetValue(machine.Settings.Id, out var known) && DateTime.UtcNow - known.At < TimeSpan.FromMilliseconds(1500)) return known.Kind;
        var kind = await PromptKind(machine);
        lock (PromptChecks) PromptChecks[machine.Settings.Id] = (DateTime.UtcNow, kind);
        return kind;
    }

    private static void Forget(Machine machine) { lock (PromptChecks) PromptChecks.Remove(machine.Settings.Id); }

    private static async Task<string?> PromptKind(Machine machine)
    {
        JsonObject reply;
        // Asks only for window "0" with limit 1 and no shell, because only the prompt's kind is
        // read. Any failure counts as no prompt, so input still goes ahead.
        try { reply = await AskWindow(machine, new() { ["op"] = "tree", ["options"] = new JsonObject { ["window"] = "0", ["limit"] = 1, ["shell"] = false } }, false, TimeSpan.FromSeconds(15)); }
        catch (Exception caught) when (caught is AgentException or IOException or TimeoutException or OperationCanceledException or JsonException) { return null; }
        var kind = (string?) reply["tree"]?["prompt"]?["kind"];
        // Kinds other than these four are ones that in-guest input can reach, so they return null.
        return kind is "uac" or "secure" or "lock" or "sign-in" ? kind : null;
    }

    static bool IsKey(string line) => line.StartsWith("key ", StringComparison.Ordinal) || line.StartsWith("text ", StringComparison.Ordinal)
        || line.StartsWith("keydown ", StringComparison.Ordinal) || line.StartsWith("keyup ", StringComparison.Ordinal);

    internal static async Task Deliver(Machine machine, IReadOnlyList<string> lines)
    {
        // An empty batch returns before any prompt check or message to the VM.
        if (lines.Count == 0) return;
        var prompt = await UnreachablePrompt(machine);
        if (prompt is not null)
        {
            if (prompt is "lock" or "sign-in") throw new AgentException("Windows is at its lock screen, which input from inside the VM doesn't reach: dratafen_sign_in signs in with the password DrataFen keeps. Nothing was done.");
            // While UAC asks, only key, text and wait lines can go through the VM's window.
            // Anything else rejects the whole batch before any line runs.
            if (lines.Any(line => !IsKey(line) && !line.StartsWith("wait ", StringComparison.Ordinal))) throw new AgentException("User Account Control asks. " + SecureKeys + " Nothing was done.");
            // Held keys can't be split into down and up through the window, so they are refused
            // too.
            if (lines.Any(line => line.StartsWith("keydown ", StringComparison.Ordinal) || line.StartsWith("keyup ", StringComparison.Ordinal))) throw new AgentException("User Account Control asks, and held keys don't go through the VM's window: press them (dratafen_key with action press, or dratafen_act key). Nothing was done.");
            var answer = await AskWindow(machine, new JsonObject { ["op"] = "keys", ["lines"] = new JsonArray(lines.Select(line => (JsonNode?) line).ToArray()) }, true, TimeSpan.FromSeconds(30));
            // Keys may have answered the prompt, so the next call checks again instead of trusting
            // the cache.
            Forget(machine); // The prompt has been there.
            if ((string?) answer["error"] is { } error) throw new AgentException(error);
            return;
        }
        // Moves, waits and scrolls don't change what Windows is asking, so they leave the cached
        // check in place.
        if (lines.Any(line => !line.StartsWith("move ", StringComparison.Ordinal) && !line.StartsWith("wait ", StringComparison.Ordinal) && !line.StartsWith("scroll ", StringComparison.Ordinal))) Forget(machine); // What was asking was acted on; what the agent sees next is checked afresh.
        string? failure = (string?) (await AskWindow(machine, new JsonObject { ["op"] = "input", ["lines"] = new JsonArray(lines.Select(line => (JsonNode?) line).ToArray()) }, true, TimeSpan.FromSeconds(30)))["error"];
        if (failure != null) throw new AgentException(failure.Contains("secure desktop", StringComparison.Ordinal) ? failure + " dratafen_tree shows what asks: keys go through the VM's window there." : failure);
    }

    internal static JsonObject Offer(string id, string name, BaseImage? kept, string download, bool gpu) => new()
    {
        ["id"] = id, ["name"] = kept?.Name ?? name, ["source"] = kept == null ? "download" : "baseOS",
        ["download"] = kept == null ? download : null, ["account"] = "made", ["gpu"] = gpu ? "choice" : "off",
    };

    internal sealed record Machine(string Folder, HyperVMachineSettings Settings, MachineService.Started? Running)
    {
        public bool IsRunning => Running != null;
        /// <summary>
        /// A running machine reports its own state in lower case. A stopped one is "suspended" or
        /// "stopped", depending on its folder.
        /// </summary>
        public string State => Running?.State?.ToLowerInvariant() ?? (MachineService.IsSuspended(Folder) ? "suspended" : "stopped");
        /// <summary>
        /// A Linux machine is marked only by this file in its folder.
        /// </summary>
        public bool IsLinux => File.Exists(Path.Combine(Folder, "Linux.json"));
    }

    private sealed class Element(string role, string label, double[] box, double screenWidth, bool secure)
    {
        public string Role { get; } = role;
        public string Label { get; } = label;
        public double[] Box { get; set; } = box;
        public double ScreenWidth { get; set; } = screenWidth;
        public bool Secure { get; set; } = secure;
    }

    static string AimedAt(AgentTools.Machine machine, JsonObject action, (int Width, int Height, int TreeWidth, int TreeHeight) screen)
    {
        if (action["target"] is JsonValue target && target.TryGetValue<string>(out var reference))
        {
            var (x, y, secure, label) = Aim(machine, reference.Trim(), screen.TreeWidth);
            // An element inside the UAC prompt may only be hovered. A missing action name is
            // treated as a hover as well.
            if (secure && ((string?) action["action"] is not ("mouse_move" or null))) throw new AgentException($"{reference} (“{label}”) is in User Account Control's prompt. " + SecureKeys + " Nothing was done.");
            return $"{x} {y}";
        }
        // Only a two-number array counts as a point. Any other array, or a non-string value, ends
        // up at the final throw.
        if (action["target"] is JsonArray point && point.Count == 2) return Pixels(point, ref screen);
        if (action["target"] == null)
        {
            if (action["coordinate"] is not JsonArray coordinate || coordinate.Count != 2) throw new AgentException((string?) action["action"] + " needs coordinate [x, y], or target: a reference from dratafen_tree such as \"e12\".");
            return Pixels(coordinate, ref screen);
        }
        throw new AgentException("target is a reference from dratafen_tree, such as \"e12\", or [x, y]: DrataFen for Windows doesn't aim at text on the screen.");
    }
    static string Pixels(JsonArray point, ref (int Width, int Height, int TreeWidth, int TreeHeight) screen)
    {
        // Maps screenshot pixels back to guest pixels. With a 2560-wide tree and a 1280-wide
        // screenshot, x 640 becomes 1280. Math.Max(1, …) keeps a zero-sized screenshot from
        // dividing by zero.
        double x = (double) point[0]! * screen.TreeWidth / Math.Max(1, screen.Width), y = (double) point[1]! * screen.TreeHeight / Math.Max(1, screen.Height);
        return $"{(int) Math.Round(x)} {(int) Math.Round(y)}";
    }
}
