namespace DrataFen.Source.Windows.Settings
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Text.Encodings.Web;
    using System.Text.Json;
    using System.Text.Json.Nodes;

    /// <summary>
    /// One coding agent DrataFen can put into normal mode: where it keeps its MCP settings, what that file looks
    /// like, and how to read whether DrataFen's server line is already added. Different agents store these very
    /// differently, so what merging keeps is everything else in the file, and what undoing keeps is a copy of
    /// the file as it was.
    /// </summary>
    internal sealed record CodingAgent(string Id, string Title, string File, string Key, AgentStyle Style, bool Toml = false)
    {
        /// <summary>The name DrataFen adds itself under, the same in every agent.</summary>
        public const string ServerName = "dratafen";

        /// <summary>A home folder to use instead of the user's profile; null uses the profile.</summary>
        private static readonly string? TestHome = null;

        private static string Home => TestHome ?? System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);

        private static string AppData =>
            TestHome is { } home ? Path.Combine(home, "AppData", "Roaming") : System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);

        /// <summary>Every agent DrataFen can set itself up in.</summary>
        public static IReadOnlyList<CodingAgent> All { get; } = new CodingAgent[]
        {
            new("claude", "Claude Code", Path.Combine(Home, ".claude.json"), "mcpServers", AgentStyle.Stdio),
            new("codex", "Codex", Path.Combine(System.Environment.GetEnvironmentVariable("CODEX_HOME") is { Length: > 0 } codexHome ? codexHome : Path.Combine(Home, ".codex"), "config.toml"), "mcp_servers", AgentStyle.Plain, Toml: true),
            new("grok", "Grok Build", Path.Combine(Home, ".grok", "config.toml"), "mcp_servers", AgentStyle.Plain, Toml: true),
            new("antigravity", "Antigravity", Path.Combine(Home, ".gemini", "config", "mcp_config.json"), "mcpServers", AgentStyle.Plain),
            new("cursor", "Cursor", Path.Combine(Home, ".cursor", "mcp.json"), "mcpServers", AgentStyle.Plain),
            new("vscode", "VS Code (GitHub Copilot)", Path.Combine(AppData, "Code", "User", "mcp.json"), "servers", AgentStyle.Stdio),
            new("cline", "Cline", Path.Combine(Home, ".cline", "data", "settings", "cline_mcp_settings.json"), "mcpServers", AgentStyle.Plain),
            new("kilo", "Kilo Code", Path.Combine(Home, ".config", "kilo", "kilo.json"), "mcp", AgentStyle.CommandArray),
            new("opencode", "OpenCode", Path.Combine(Home, ".config", "opencode", "opencode.json"), "mcp", AgentStyle.CommandArray),
            new("devin", "Devin Desktop", Path.Combine(Home, ".config", "devin", "mcp_config.json"), "mcpServers", AgentStyle.Plain),
            new("kiro", "Kiro", Path.Combine(Home, ".kiro", "settings", "mcp.json"), "mcpServers", AgentStyle.Plain),
            new("copilot", "GitHub Copilot CLI", Path.Combine(System.Environment.GetEnvironmentVariable("COPILOT_HOME") is { Length: > 0 } copilotHome ? copilotHome : Path.Combine(Home, ".copilot"), "mcp-config.json"), "mcpServers", AgentStyle.Local),
            new("droid", "Factory Droid", Path.Combine(Home, ".factory", "mcp.json"), "mcpServers", AgentStyle.Stdio),
            new("augment", "Augment Code", Path.Combine(Home, ".augment", "settings.json"), "mcpServers", AgentStyle.Stdio),
        };

        /// <summary>The command an agent runs to start DrataFen's server: the shim beside the app.</summary>
        public static string Command => Path.Combine(System.AppContext.BaseDirectory, "cli", "dratafen.exe");

        /// <summary>Whether an agent is here on this computer: the file is there, or at least the folder it
        /// would be written to.</summary>
        public bool Installed => System.IO.File.Exists(this.File) || Directory.Exists(Path.GetDirectoryName(this.File));

        /// <summary>Whether DrataFen's server line is in an agent's settings file and pointing at DrataFen, or is
        /// there but points somewhere else, so the choices can say which.</summary>
        public AgentSetup Setup()
        {
            try
            {
                if (!System.IO.File.Exists(this.File))
                {
                    return AgentSetup.Missing;
                }

                var text = System.IO.File.ReadAllText(this.File);
                if (this.Toml)
                {
                    // Missing means there is no header line for DrataFen's table.
                    if (this.TomlTable(text) is not { } table)
                    {
                        return AgentSetup.Missing;
                    }

                    // This only checks that the table mentions the command as a quoted TOML
                    // string, with the same escaping SetUp writes. Any other value under the
                    // header counts as pointing elsewhere.
                    return table.Contains(TomlString(Command)) ? AgentSetup.Current : AgentSetup.Outdated;
                }

                // A missing key, a missing entry, or an entry that is not an object all count as
                // not set up.
                if (Read(text)?[this.Key]?[ServerName] is not JsonObject entry)
                {
                    return AgentSetup.Missing;
                }

                // Some agents keep the command and its arguments in one array; there the command is its
                // first element.
                var command = entry["command"] is JsonArray array ? array.FirstOrDefault()?.GetValue<string>() : entry["command"]?.GetValue<string>();
                // Paths on Windows compare without regard to case, so a command differing only in
                // case still counts as set.
                return string.Equals(command, Command, System.StringComparison.OrdinalIgnoreCase) ? AgentSetup.Current : AgentSetup.Outdated;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
            {
                // A file that cannot be read is offered like the rest: setting it up will write it again.
                return AgentSetup.Missing;
            }
        }

        /// <summary>Puts DrataFen's server into the settings file, keeping every other server there.</summary>
        public void SetUp()
        {
            // The agent's folder is created if it is missing, so an agent counted as Installed
            // only because of its folder can still be set up.
            Directory.CreateDirectory(Path.GetDirectoryName(this.File)!);
            var text = System.IO.File.Exists(this.File) ? System.IO.File.ReadAllText(this.File) : string.Empty;
            if (this.Toml)
            {
                // A table the agent wrote itself spans several lines, and reading one is not how anything
                // here writes it back, so the table written before is removed and the current one put in.
                var lines = this.WithoutTomlTable(text).TrimEnd();
                var table = $"[{this.Key}.{ServerName}]\ncommand = {TomlString(Command)}\nargs = [\"mcp\"]\n";
                // An empty file, or one holding only DrataFen's own table, gets just the table with
                // no blank lines in front.
                this.Write(lines.Length == 0 ? table : lines + "\n\n" + table);
                return;
            }

            // An empty or whitespace-only file, or one whose top level is not an object, starts
            // over as an empty object. A file that is not valid JSON throws a JsonException here
            // instead, and nothing is written.
            var root = text.Trim().Length == 0 ? new JsonObject() : Read(text) ?? new JsonObject();
            // A key that is missing, or that holds something other than an object, is replaced.
            // Other servers only survive when the key already holds an object.
            if (root[this.Key] is not JsonObject servers)
            {
                servers = [];
                root[this.Key] = servers;
            }

            // Any earlier DrataFen entry is replaced whole, so fields left from an older style do not
            // stay behind.
            servers[ServerName] = this.Style switch
            {
                AgentStyle.Stdio => new JsonObject { ["type"] = "stdio", ["command"] = Command, ["args"] = new JsonArray("mcp") },
                AgentStyle.Local => new JsonObject { ["type"] = "local", ["command"] = Command, ["args"] = new JsonArray("mcp"), ["tools"] = new JsonArray("*") },
                AgentStyle.CommandArray => new JsonObject { ["type"] = "local", ["command"] = new JsonArray(Command, "mcp"), ["enabled"] = true },
                _ => new JsonObject { ["command"] = Command, ["args"] = new JsonArray("mcp") },
            };
            // Comments and trailing commas that Read skipped are not written back.
            this.Write(root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }

        /// <summary>Takes DrataFen's server out of the settings file, keeping every other server. A file that
        /// is not there is left alone.</summary>
        public void Remove()
        {
            if (!System.IO.File.Exists(this.File))
            {
                return;
            }

            var text = System.IO.File.ReadAllText(this.File);
            if (this.Toml)
            {
                // Only DrataFen's own table comes out.
                this.Write(this.WithoutTomlTable(text).TrimEnd() + "\n");
                return;
            }

            // Nothing is written when the file has no DrataFen entry, so the file and its backup stay
            // untouched.
            if (Read(text) is { } root && root[this.Key] is JsonObject servers && servers.Remove(ServerName))
            {
                this.Write(root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            }
        }

        /// <summary>What the file holds as a JSON object, or null when it is not one.</summary>
        private static JsonObject? Read(string text) =>
            JsonNode.Parse(text, documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }) as JsonObject;

        /// <summary>
        /// Puts the file in its place without the reader ever finding half of it there, and backs up what
        /// was there before DrataFen first wrote the file.
        /// </summary>
        private void Write(string text)
        {
            var backup = this.File + ".dratafen-backup";
            if (System.IO.File.Exists(this.File) && !System.IO.File.Exists(backup))
            {
                System.IO.File.Copy(this.File, backup);
            }

            var pending = this.File + ".dratafen-new";
            // Written in full beside the file first, so a failure part way leaves the old file
            // whole. Line endings become "\n" and no byte order mark is written.
            System.IO.File.WriteAllText(pending, text.ReplaceLineEndings("\n"), new UTF8Encoding(false));
            // The copy of the first file ever overwritten stays the backup: later writes never
            // replace it, so undoing can always reach the file as it was before DrataFen touched it.
            System.IO.File.Move(pending, this.File, true);
        }

        /// <summary>The line the server's own table starts at: <c>[mcp_servers.dratafen]</c>.</summary>
        private string TableHeader => $"[{this.Key}.{ServerName}]";

        /// <summary>Everything the file says about this server in the agent's own way: its table, up to
        /// the line where the file begins another table.</summary>
        private string? TomlTable(string text)
        {
            var lines = text.ReplaceLineEndings("\n").Split('\n');
            var start = Array.FindIndex(lines, line => line.Trim() == this.TableHeader);
            if (start < 0)
            {
                return null;
            }

            // The table ends at the next line starting with "[", which can be another table header
            // or an array-of-tables header. With none, it runs to the end of the file.
            var end = Array.FindIndex(lines, start + 1, line => line.TrimStart().StartsWith('['));
            return string.Join('\n', lines[start..(end < 0 ? lines.Length : end)]);
        }

        /// <summary>The file with DrataFen's server's table taken out, the rest untouched.</summary>
        private string WithoutTomlTable(string text)
        {
            var lines = text.ReplaceLineEndings("\n").Split('\n').ToList();
            var start = lines.FindIndex(line => line.Trim() == this.TableHeader);
            if (start < 0)
            {
                // The text comes back with "\n" line endings even when nothing is removed, so the
                // file always ends up with one kind of line ending.
                return text.ReplaceLineEndings("\n");
            }

            var end = lines.FindIndex(start + 1, line => line.TrimStart().StartsWith('['));
            // Only the lines from the header up to the next table are removed. Comments or blank
            // lines just above the next header go with it.
            lines.RemoveRange(start, (end < 0 ? lines.Count : end) - start);
            return string.Join('\n', lines);
        }

        /// <summary>A value in the agent's own string form: backslashes and quotes are the two characters
        /// Windows paths could put wrongly, and nothing else needs escaping.</summary>
        private static string TomlString(string value) =>
            "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }
}
