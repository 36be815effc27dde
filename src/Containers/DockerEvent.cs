using System.Text.Json.Nodes;

namespace DrataFen.Source.Containers;

/// One published container event in the vocabulary of Docker's own Events API — the
/// shape `docker events --format '{{json .}}'` emits, so a CLI filter consumer reads the
/// same bytes a Docker daemon would send. Immutable: subscribers share instances.
internal sealed record DockerEvent(
    string Type,
    string Action,
    string Id,
    Dictionary<string, string> Attributes)
{
    /// <summary>
    /// Copies the caller's dictionary so a later change to it cannot alter an event that
    /// subscribers already share.
    /// </summary>
    public Dictionary<string, string> Attributes { get; init; } = new(Attributes);

    public DateTime Time { get; } = DateTime.UtcNow;

    /// The record Docker publishes: scope "local", nanosecond time, and the
    /// legacy container-status fields on container events.
    public JsonObject Json {
        get {
            // A tick is 100 ns, so ticks times 100 gives nanoseconds since the epoch; for example
            // 1.5 s past the epoch is 15,000,000 ticks, which is 1,500,000,000 ns with "time" 1.
            var nano = (Time - DateTime.UnixEpoch).Ticks * 100;
            var record = new JsonObject {
                ["Type"] = Type,
                ["Action"] = Action,
                ["Actor"] = new JsonObject { ["ID"] = Id, ["Attributes"] = ImageJson.Object(Attributes) },
                ["scope"] = "local",
                ["time"] = nano / 1_000_000_000,
                ["timeNano"] = nano,
            };
            // Only container events carry the legacy flat fields: status mirrors the action, and
            // from is the image attribute, or empty when the attribute is absent.
            if (Type == "container") {
                record["status"] = Action;
                record["id"] = Id;
                record["from"] = Attributes.GetValueOrDefault("image") ?? "";
            }
            return record;
        }
    }

    /// `docker system events` server-side match semantics, including the legacy `event`
    /// key and action name prefixes.
    public bool Matches(Dictionary<string, List<string>> filters) {
        if (filters.TryGetValue("type", out var types) && !types.Contains(Type)) { return false; }
        // When both keys are present, the legacy "event" key wins and "action" is ignored.
        var actions = filters.GetValueOrDefault("event") ?? filters.GetValueOrDefault("action");
        // An action such as "exec_start: sh" matches the filter "exec_start" through the colon
        // prefix, but "exec" does not match "execute".
        if (actions != null && !actions.Any(each => Action == each || Action.StartsWith(each + ":", StringComparison.Ordinal))) { return false; }
        if (filters.TryGetValue("container", out var containers)) {
            // Events that are not container events pass a container filter only when they name a
            // container in their attributes.
            if (Type != "container" && !Attributes.ContainsKey("container")) { return false; }
            var containerID = Type == "container" ? Id : Attributes.GetValueOrDefault("container") ?? "";
            // A filter value matches either an ID prefix or the exact name attribute.
            if (!containers.Any(each => containerID.StartsWith(each, StringComparison.Ordinal) || Attributes.GetValueOrDefault("name") == each)) { return false; }
        }
        if (filters.TryGetValue("image", out var images) && !images.Any(each => Attributes.GetValueOrDefault("image") == each || Id == each)) { return false; }
        if (filters.TryGetValue("network", out var networks) && (Type != "network" || !networks.Any(each => Id.StartsWith(each, StringComparison.Ordinal) || Attributes.GetValueOrDefault("name") == each))) { return false; }
        if (filters.TryGetValue("volume", out var volumes) && (Type != "volume" || !volumes.Contains(Id))) { return false; }
        foreach (var filter in filters.GetValueOrDefault("label") ?? []) {
            var (key, value) = DockerLabels.Split(filter);
            // The filter "KEY" only requires the attribute to exist; "KEY=VALUE" also requires an
            // equal value.
            if (!Attributes.TryGetValue(key, out var labelValue) || value != null && labelValue != value) { return false; }
        }
        return true;
    }
}
