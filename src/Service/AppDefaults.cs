using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DrataFen.Source.Service {
    /// <summary>
    /// The choices DrataFen keeps between runs that belong to no one machine, in one JSON file
    /// under the app's folder. The setters throw IOException or UnauthorizedAccessException when
    /// the file can't be written.
    /// </summary>
    internal static class AppDefaults {
        private static string File => Path.Combine(FilePaths.AppData, "Defaults.json");

        /// <summary>Keeps two writers in this process from losing each other's change.</summary>
        private static readonly Lock Gate = new();

        /// <summary>Whether a new machine allows agent control; on until turned off, as MachineOptions reads a machine.</summary>
        public static bool AgentControl => Read()["AgentControl"] is JsonValue value && value.TryGetValue(out bool on) ? on : true;

        /// <summary>Whether a new machine gets the GPU; off until turned on.</summary>
        public static bool Gpu => Flag("Gpu");

        /// <summary>Saves the defaults a new machine is made with; a null one keeps what was saved.</summary>
        public static void Save(bool? agentControl, bool? gpu) => Change(json => {
            if (agentControl is {} agents) json["AgentControl"] = agents;
            if (gpu is {} on) json["Gpu"] = on;
        });

        /// <summary>A switch, off when it was never set.</summary>
        public static bool Flag(string key) => Read()[key] is JsonValue value && value.TryGetValue(out bool on) && on;

        public static void SetFlag(string key, bool on) => Change(json => json[key] = on);

        /// <summary>A list of text, empty when it was never set.</summary>
        public static List<string> Strings(string key) => Read()[key] is JsonArray list
            ? list.OfType<JsonValue>().Select(item => item.TryGetValue(out string? text) ? text : null).OfType<string>().ToList()
            : [];

        public static void SetStrings(string key, IEnumerable<string> values) =>
            Change(json => json[key] = new JsonArray(values.Select(value => (JsonNode?)value).ToArray()));

        /// <summary>A number, null when it was never set.</summary>
        public static double? Number(string key) => Read()[key] is JsonValue value && value.TryGetValue(out double number) ? number : null;

        public static void SetNumber(string key, double value) => Change(json => json[key] = value);

        /// <summary>The file as it stands; a missing or broken file reads as no choices made.</summary>
        private static JsonObject Read() {
            try { return JsonNode.Parse(System.IO.File.ReadAllText(File)) as JsonObject ?? new(); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { return new(); }
        }

        /// <summary>Reads, changes and writes the file whole, through a side file, so a failed write leaves the old one.</summary>
        private static void Change(Action<JsonObject> change) {
            lock (Gate) {
                var json = Read();
                change(json);
                Directory.CreateDirectory(FilePaths.AppData);
                var side = File + ".tmp";
                System.IO.File.WriteAllText(side, json.ToJsonString());
                System.IO.File.Move(side, File, overwrite: true);
            }
        }
    }
}
