/*
 * Builds JSON in the shape of Docker's container inspect output for port bindings and network
 * settings, checks a container against list filters, and supplies small parsing and conversion
 * helpers over System.Text.Json nodes. Mutable fields guarded by Condition are copied into locals
 * under that lock before any output is built or compared. The JSON readers are lenient: a node of
 * the wrong shape gives null or an empty result rather than an exception, so callers can treat
 * malformed input as absent. The copy helpers deep-clone nodes, because a JsonNode can belong to
 * only one parent.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DrataFen.Source.Containers;

internal sealed partial class DockerContainer {
    /// <summary>
    /// An empty Ip stands for every address, so one binding expands to both the IPv4 and the IPv6
    /// wildcard.
    /// </summary>
    public readonly record struct HostPort(string Ip, int Port) {
        public string[] HostIps => Ip.Length > 0 ? [Ip] : ["0.0.0.0", "::"];

        public IEnumerable<JsonObject> Entries {
            get {
                // The invariant culture keeps the digits free of local formatting, and the port is
                // emitted as a string in every entry.
                string port = Port.ToString(CultureInfo.InvariantCulture);
                return HostIps.Select(ip => new JsonObject {
                    ["HostIp"] = ip,
                    ["HostPort"] = port
                });
            }
        }

        public JsonArray Json => JsonArrayOf(Entries);
    }

    public sealed partial record LegacyLink(string Alias, DockerContainer Target, IPv4 Address);

    /// <summary>
    /// Endpoints and Run are read together under Condition, and the JSON is then built outside the
    /// lock. The top-level address fields copy the endpoint on the network named "bridge". Without
    /// one, they fall back to empty strings and zero.
    /// </summary>
    private JsonObject NetworkSettingsJson() {
        List<Endpoint> endpoints;
        string? sandbox;
        lock (Condition) {
            endpoints = Endpoints;
            sandbox = Run;
        }

        Endpoint? bridge = endpoints.FirstOrDefault(endpoint => endpoint.NetworkName == "bridge");
        return new JsonObject {
            ["Bridge"] = "",
            ["SandboxID"] = sandbox ?? "",
            ["SandboxKey"] = sandbox == null ? "" : "/run/netns/" + sandbox,
            ["Ports"] = PortsJson(),
            ["HairpinMode"] = false,
            ["LinkLocalIPv6Address"] = "",
            ["LinkLocalIPv6PrefixLen"] = 0,
            ["SecondaryIPAddresses"] = null,
            ["SecondaryIPv6Addresses"] = null,
            ["EndpointID"] = bridge?.Id ?? "",
            ["Gateway"] = bridge?.Gateway.ToString() ?? "",
            ["GlobalIPv6Address"] = "",
            ["GlobalIPv6PrefixLen"] = 0,
            ["IPAddress"] = bridge?.Address.ToString() ?? "",
            ["IPPrefixLen"] = bridge != null ? bridge.Subnet.Prefix : 0,
            ["IPv6Gateway"] = "",
            ["MacAddress"] = bridge?.Mac ?? "",
            ["Networks"] = NetworksJson()
        };
    }

    /// <summary>
    /// Filter keys are combined with AND, and the values within one key with OR. Keys that are
    /// absent impose nothing, and the label filter is checked last, receiving null when no "label"
    /// key is given.
    /// </summary>
    public bool Matches(Dictionary<string, List<string>> filters) {
        // This is an ordinal prefix test, so "abc" matches any Id that starts with "abc".
        if (filters.TryGetValue("id", out List<string>? ids) &&
            !ids.Any(prefix => Id.StartsWith(prefix, StringComparison.Ordinal)))
            return false;
        // A leading slash is dropped, and the rest is an unanchored regex, so "web" matches a Name
        // such as "my-web-1".
        if (filters.TryGetValue("name", out List<string>? names) &&
            !names.Any(pattern => NameMatches(pattern.StartsWith('/') ? pattern.Substring(1) : pattern)))
            return false;

        State current;
        int code;
        // State and exit code are read under the same lock, so the status and exited tests see one
        // consistent snapshot.
        lock (Condition) {
            current = state;
            code = exitCode;
        }

        if (filters.TryGetValue("status", out List<string>? statuses) &&
            !statuses.Contains(DockerContainerStateNames.RawValue(current)))
            return false;
        // Any container that is not Exited fails this filter whatever codes are listed; for
        // example, exited=0 rejects a running container.
        if (filters.TryGetValue("exited", out List<string>? exitCodes) &&
            (current != State.Exited || !exitCodes.Contains(code.ToString(CultureInfo.InvariantCulture))))
            return false;
        // An ancestor matches if it resolves to the same image id, or if it equals the stored
        // image reference exactly.
        if (filters.TryGetValue("ancestor", out List<string>? ancestors) &&
            !ancestors.Any(ancestor => Engine.Images.Lookup(ancestor)?.Id == ImageID || ancestor == Image))
            return false;
        if (filters.TryGetValue("network", out List<string>? networks) && !networks.Any(IsMember))
            return false;
        if (filters.TryGetValue("volume", out List<string>? volumes)) {
            List<DockerContainer.Mount> all = Mounts(true);
            // A volume value matches either a mount's name or its target path.
            if (!volumes.Any(volume => all.Any(mount => mount.Name == volume || mount.Target == volume)))
                return false;
        }

        if (filters.TryGetValue("health", out List<string>? healths)) {
            string status = Health.Status;
            // An empty health status is compared as "none".
            if (!healths.Contains(status.Length == 0 ? "none" : status))
                return false;
        }

        return DockerLabels.Match(MergedLabels(), filters.GetValueOrDefault("label"));
    }

    /// <summary>
    /// An invalid pattern, or a match taking longer than one second, counts as no match instead of
    /// throwing.
    /// </summary>
    private bool NameMatches(string pattern) {
        try {
            return Regex.IsMatch(Name, pattern, RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
        } catch (Exception e) when (e is ArgumentException or RegexMatchTimeoutException) {
            return false;
        }
    }

    /// <summary>
    /// The match is exact and case-sensitive, and any other text gives null.
    /// </summary>
    public static State? ParseState(string text) {
        return text switch {
            "created" => State.Created,
            "running" => State.Running,
            "paused" => State.Paused,
            "restarting" => State.Restarting,
            "removing" => State.Removing,
            "exited" => State.Exited,
            "dead" => State.Dead,
            _ => null
        };
    }

    private static string Short(string id) {
        return id.Length <= 12 ? id : id.Substring(0, 12);
    }

    private static string Quote(string text) {
        return ContainerAgent.Quote(text);
    }

    /// <summary>
    /// Only non-empty segments are counted, so "/a//b/" gives 2 and "/" gives 0.
    /// </summary>
    private static int Depth(string target) {
        return target.Split('/', StringSplitOptions.RemoveEmptyEntries).Length;
    }

    private static long UnixSeconds(DateTime time) {
        // Math.Floor rounds times before the epoch downward, so half a second before it gives -1.
        // The subtraction ignores DateTimeKind, which means the time is taken as UTC.
        return (long)Math.Floor((time - DateTime.UnixEpoch).TotalSeconds);
    }

    /// <summary>
    /// Only Local values are converted. Utc and Unspecified values, and null, are returned
    /// unchanged.
    /// </summary>
    private static DateTime? Utc(DateTime? time) {
        if (time is DateTime value && value.Kind == DateTimeKind.Local)
            return value.ToUniversalTime();
        return time;
    }

    /// <summary>
    /// Every exception except OutOfMemoryException is swallowed.
    /// </summary>
    private static void Quietly(Action action) {
        try {
            action();
        } catch (Exception e) when (e is not OutOfMemoryException) {
        }
    }

    private static string? NonEmpty(string? text) {
        return string.IsNullOrEmpty(text) ? null : text;
    }

    /// <summary>
    /// Only an optional leading sign is allowed, so "+5" gives 5, while " 5", "1,000" and
    /// out-of-range values give null.
    /// </summary>
    private static int? ParseInt(string text) {
        if (!int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int value))
            return null;
        return value;
    }

    /// <summary>
    /// Only JSON strings are accepted. A number or boolean gives null rather than its text.
    /// </summary>
    private static string? Text(JsonNode? node) {
        if (node is not JsonValue value || !value.TryGetValue(out string? text))
            return null;
        return text;
    }

    /// <summary>
    /// Only a JSON boolean true counts. The string "true" and a missing node both give false.
    /// </summary>
    private static bool Flag(JsonNode? node) {
        return node is JsonValue value && value.TryGetValue(out bool flag) && flag;
    }

    /// <summary>
    /// Each numeric type the value might hold is tried in turn. A double is accepted only if it is
    /// finite and whole, and 9.2e18 sits below long.MaxValue (about 9.22e18), so the cast cannot
    /// overflow. For example, 3.0 gives 3 and 3.5 gives null.
    /// </summary>
    private static long? Integer(JsonNode? node) {
        if (node is not JsonValue value)
            return null;
        if (value.TryGetValue(out long longValue))
            return longValue;
        if (value.TryGetValue(out int intValue))
            return intValue;
        if (value.TryGetValue(out ulong ulongValue) && ulongValue <= long.MaxValue)
            return (long)ulongValue;
        if (value.TryGetValue(out uint uintValue))
            return uintValue;
        if (value.TryGetValue(out short shortValue))
            return shortValue;
        if (value.TryGetValue(out double doubleValue) && double.IsFinite(doubleValue) &&
            doubleValue == Math.Floor(doubleValue) && Math.Abs(doubleValue) < 9.2e18)
            return (long)doubleValue;
        if (value.TryGetValue(out decimal decimalValue) && decimalValue == decimal.Floor(decimalValue) &&
            decimalValue >= long.MinValue && decimalValue <= long.MaxValue)
            return (long)decimalValue;
        return null;
    }

    /// <summary>
    /// This is all or nothing: one non-string item makes the whole result null, while an empty
    /// array gives an empty list.
    /// </summary>
    private static List<string>? Texts(JsonNode? node) {
        if (node is not JsonArray array)
            return null;
        List<string> texts = new(array.Count);
        foreach (JsonNode? item in array) {
            string? text = Text(item);
            if (text == null)
                return null;
            texts.Add(text);
        }

        return texts;
    }

    /// <summary>
    /// As with Texts, one non-string value makes the whole map null.
    /// </summary>
    private static Dictionary<string, string>? TextMap(JsonNode? node) {
        if (node is not JsonObject obj)
            return null;
        Dictionary<string, string> map = new();
        foreach ((string key, JsonNode? value) in obj) {
            string? text = Text(value);
            if (text == null)
                return null;
            map[key] = text;
        }

        return map;
    }

    private static List<JsonObject>? Objects(JsonNode? node) {
        if (node is not JsonArray array)
            return null;
        List<JsonObject> objects = new(array.Count);
        foreach (JsonNode? item in array) {
            if (item is not JsonObject obj)
                return null;
            objects.Add(obj);
        }

        return objects;
    }

    /// <summary>
    /// A node that is not an array gives an empty sequence, so callers can loop over it without a
    /// null check.
    /// </summary>
    private static IEnumerable<JsonNode?> Items(JsonNode? node) {
        IEnumerable<JsonNode?>? items = node as JsonArray;
        return items ?? Enumerable.Empty<JsonNode?>();
    }

    private static List<string> Keys(JsonNode? node) {
        if (node is not JsonObject obj)
            return new List<string>();
        return obj.Select(entry => entry.Key).ToList();
    }

    /// <summary>
    /// Strings are returned without quotes, other nodes as JSON text, and null as "".
    /// </summary>
    private static string Describe(JsonNode? node) {
        return Text(node) ?? node?.ToJsonString() ?? "";
    }

    /// <summary>
    /// Keys from second overwrite those from first, and nodes that are not objects are skipped. The
    /// values are cloned, so the result shares no nodes with either input.
    /// </summary>
    private static JsonObject Merged(JsonNode? first, JsonNode? second) {
        JsonObject merged = new();
        foreach (JsonObject? source in new[] { first as JsonObject, second as JsonObject }) {
            if (source == null)
                continue;
            foreach ((string key, JsonNode? value) in source)
                merged[key] = value?.DeepClone();
        }

        return merged;
    }

    /// <summary>
    /// The removal works on a deep copy, so body itself is left unchanged.
    /// </summary>
    private static JsonObject Without(JsonObject body, params string[] keys) {
        JsonObject copy = (JsonObject)body.DeepClone();
        foreach (string key in keys)
            copy.Remove(key);
        return copy;
    }

    private static JsonObject ObjectCopy(JsonNode? node) {
        if (node is not JsonObject obj)
            return new JsonObject();
        return (JsonObject)obj.DeepClone();
    }

    /// <summary>
    /// Recursively enumerates every object and array beneath node and returns node itself, changing
    /// no values.
    /// </summary>
    private static T Settled<T>(T node) where T : JsonNode {
        if (node is JsonObject obj) {
            foreach (KeyValuePair<string, JsonNode?> entry in obj) {
                if (entry.Value != null)
                    Settled(entry.Value);
            }
        } else if (node is JsonArray array) {
            foreach (JsonNode? item in array) {
                if (item != null)
                    Settled(item);
            }
        }

        return node;
    }

    /// <summary>
    /// JsonArray.Add throws for a node that already has a parent, so items must be detached nodes.
    /// </summary>
    private static JsonArray JsonArrayOf(IEnumerable<JsonNode> items) {
        JsonArray array = new();
        foreach (JsonNode item in items)
            array.Add(item);
        return array;
    }

    private static JsonArray JsonArrayOf(IEnumerable<string> items) {
        return JsonArrayOf(items.Select<string, JsonNode>(item => JsonValue.Create(item)!));
    }

    private static JsonArray JsonArrayOf(IEnumerable<int> items) {
        return JsonArrayOf(items.Select<int, JsonNode>(item => JsonValue.Create(item)));
    }

    private static JsonObject JsonMap(Dictionary<string, string> map) {
        JsonObject obj = new();
        foreach ((string key, string value) in map)
            obj[key] = value;
        return obj;
    }

    /// <summary>
    /// This splits a bind spec into source, target and an optional mode. A drive-letter prefix lets
    /// a Windows source contain one colon: "C:\data:/app:ro" gives "C:\data", "/app" and "ro", and
    /// "/src:/dst" gives no third group.
    /// </summary>
    private static readonly Regex BindPattern = new(
        "^([A-Za-z]:[\\\\/][^:]*|[^:]+):([^:]+)(?::([^:]+))?$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// These are the capabilities Docker grants by default, and every name here also appears in
    /// AllCapabilities.
    /// </summary>
    public static readonly IReadOnlyList<string> DockerCapabilities = [
        "CAP_CHOWN", "CAP_DAC_OVERRIDE", "CAP_FSETID", "CAP_FOWNER", "CAP_MKNOD",
        "CAP_NET_RAW", "CAP_SETGID", "CAP_SETUID", "CAP_SETFCAP",
        "CAP_SETPCAP", "CAP_NET_BIND_SERVICE", "CAP_SYS_CHROOT", "CAP_KILL",
        "CAP_AUDIT_WRITE"
    ];

    public static readonly IReadOnlyList<string> AllCapabilities = [
        "CAP_AUDIT_CONTROL", "CAP_AUDIT_READ", "CAP_AUDIT_WRITE",
        "CAP_BLOCK_SUSPEND", "CAP_BPF", "CAP_CHECKPOINT_RESTORE", "CAP_CHOWN",
        "CAP_DAC_OVERRIDE", "CAP_DAC_READ_SEARCH", "CAP_FOWNER", "CAP_FSETID",
        "CAP_IPC_LOCK", "CAP_IPC_OWNER", "CAP_KILL", "CAP_LEASE",
        "CAP_LINUX_IMMUTABLE", "CAP_MAC_ADMIN", "CAP_MAC_OVERRIDE",
        "CAP_MKNOD", "CAP_NET_ADMIN", "CAP_NET_BIND_SERVICE",
        "CAP_NET_BROADCAST", "CAP_NET_RAW", "CAP_PERFMON", "CAP_SETFCAP",
        "CAP_SETGID", "CAP_SETPCAP", "CAP_SETUID", "CAP_SYS_ADMIN",
        "CAP_SYS_BOOT", "CAP_SYS_CHROOT", "CAP_SYS_MODULE", "CAP_SYS_NICE",
        "CAP_SYS_PACCT", "CAP_SYS_PTRACE", "CAP_SYS_RAWIO",
        "CAP_SYS_RESOURCE", "CAP_SYS_TIME", "CAP_SYS_TTY_CONFIG",
        "CAP_SYSLOG", "CAP_WAKE_ALARM"
    ];

    /// <summary>
    /// "default" is an alias for "bridge". Any other key is resolved to a network name under the
    /// engine lock, and the key is kept as given when no network is found.
    /// </summary>
    private static string CanonicalNetworkName(string key, DockerEngine engine) {
        if (key == "default")
            return "bridge";
        lock (engine.Lock)
            return engine.FindNetwork(key)?.Name ?? key;
    }

    /// <summary>
    /// The first mount for a target wins, and later ones with the same target are dropped.
    /// </summary>
    private static void AddMountOnce(DockerContainer.Mount mount, HashSet<string> targets, List<DockerContainer.Mount> mounts) {
        if (targets.Add(mount.Target))
            mounts.Add(mount);
    }

    internal static string VolumeDataPath(string name) {
        return "/data/volumes/" + name + "/_data";
    }

    /// <summary>
    /// A single string is wrapped in a one-item list, so "ls" and ["ls"] read alike. Any other
    /// shape gives null.
    /// </summary>
    private List<string>? ConfigTexts(string key) {
        List<string>? values = Texts(config[key]);
        if (values != null)
            return values;
        string? text = Text(config[key]);
        return text == null ? null : new List<string> { text };
    }

    /// <summary>
    /// A null mode changes nothing. "host" removes the entry of that type, and
    /// "container:&lt;id&gt;" points it at the other container's init process. When the container
    /// is unknown or has no init pid, the list is left as it was.
    /// </summary>
    private void JoinNamespace(string type, string? mode, ref List<JsonObject> namespaces) {
        if (mode == null)
            return;
        if (mode == "host") {
            namespaces.RemoveAll(entry => Text(entry["type"]) == type);
            return;
        }

        if (mode.StartsWith("container:", StringComparison.Ordinal) == false)
            return;
        // Substring(10) skips the length of "container:".
        DockerContainer? other = Engine.FindContainer(mode.Substring(10));
        int? initPid = other?.InitProcess();
        if (initPid == null)
            return;
        // A new list is built, which is why namespaces is passed by ref. If no entry of this type
        // exists, nothing is added.
        namespaces = namespaces.Select(entry => Text(entry["type"]) != type ? entry : new JsonObject {
            ["type"] = type,
            ["path"] = "/proc/" + initPid + "/ns/" + type
        }).ToList();
    }

    private void ForceStop() {
        Stop(0, "KILL");
    }

    /// <summary>
    /// "80/tcp" gives (80, false), "53/udp" gives (53, true) and bare "80" gives (80, false). Other
    /// protocols and non-numeric ports give null. Empty segments are dropped, parts after the
    /// second are ignored, and the port range is not checked, so "-5" gives (-5, false).
    /// </summary>
    internal static (int, bool)? ParsePortSpec(string port) {
        string[] parts = port.Split('/', StringSplitOptions.RemoveEmptyEntries);
        bool udp = parts.Length > 1 && parts[1] == "udp";
        if (parts.Length != 0 && ParseInt(parts[0]) is int value &&
            (parts.Length < 2 || parts[1] == "tcp" || udp))
            return (value, udp);
        return null;
    }
}
