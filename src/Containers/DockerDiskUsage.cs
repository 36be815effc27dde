using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DrataFen.Source.Containers;

/// Docker-API disk accounting: the logic behind the engine disk report and its
/// usage cache.
internal static class DockerDiskUsage
{
    /// Object classes for a disk-usage report: which of the four a request needs.
    internal record struct Kinds(bool Images, bool Containers, bool Volumes, bool BuildCache)
    {
        /// <summary>
        /// The parameterless form selects all four kinds, so `default`-free construction means a
        /// full report.
        /// </summary>
        public Kinds() : this(true, true, true, true) { }

        /// Everything: what a full `/system/df` report (and its cache) covers.
        public static Kinds All => new();

        /// Only the given measurable classes, never images.
        public static Kinds Only(bool containers = false, bool volumes = false, bool buildCache = false) =>
            new(Images: false, Containers: containers, Volumes: volumes, BuildCache: buildCache);

        /// A cached report of these kinds can answer a request for `other`.
        public readonly bool Covers(Kinds other) =>
            (Containers || !other.Containers) && (Volumes || !other.Volumes) && (BuildCache || !other.BuildCache);
    }

    /// The object classes named in a `/system/df?type=` request; no filter (or an
    /// API older than 1.42) means all of them.
    public static Kinds KindsFor(IEnumerable<string> types, string apiVersion)
    {
        // A null filter, or a client older than 1.42, asks for every kind. A present but empty
        // filter selects none.
        if (types == null || IsBefore(apiVersion, "1.42")) return new Kinds();
        var kinds = new Kinds(Images: false, Containers: false, Volumes: false, BuildCache: false);
        foreach (var type in types)
        {
            switch (type)
            {
                case "image": kinds.Images = true; break;
                case "container": kinds.Containers = true; break;
                case "volume": kinds.Volumes = true; break;
                case "build-cache": kinds.BuildCache = true; break;
                // An unrecognised type fails the whole request with status 400.
                default: throw new ContainerError("unknown object type: " + type, 400);
            }
        }
        return kinds;
    }

    /// True if `apiVersion` is strictly older than `version` (component-wise ints).
    public static bool IsBefore(string apiVersion, string version)
    {
        // A client sending no version is treated as current, never as older.
        if (apiVersion == null) return false; // no version info: assume current
        // Non-numeric components read as 0, and missing trailing components compare as 0. For
        // example, "1.42" is not before "1.42.0", and "1.41" is before "1.42".
        int[] Parts(string text) => [.. text.Split('.', StringSplitOptions.RemoveEmptyEntries)
            .Select(part => int.TryParse(part, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0)];
        var have = Parts(apiVersion);
        var need = Parts(version);
        for (var i = 0; i < Math.Max(have.Length, need.Length); i++)
        {
            var a = i < have.Length ? have[i] : 0;
            var b = i < need.Length ? need[i] : 0;
            if (a != b) return a < b;
        }
        return false;
    }

    /// The one shell snippet measuring an engine disk report. Prints `du -sk`
    /// lines for container writable layers, `#volume <name> <bytes>` per volume
    /// (each hard-linked file counted once), then for the build cache either the
    /// `buildctl du` JSON records when `own buildkitd` holds, a `#buildkit <kib>`
    /// line, or `#nobuildkit`; it ends with `#done`.
    public static string MeasureCommand(Kinds kinds, bool buildKitSize, string ownProcess, string address)
    {
        // If /data is missing the script exits before printing `#done`, so the result parses as
        // incomplete and cached sets are merged rather than replaced.
        var command = "cd /data 2>/dev/null || exit 0; ";
        if (kinds.Containers)
            command += "du -sk containers/*/upper 2>/dev/null; ";
        if (kinds.Volumes)
            command += "for d in volumes/*/_data; do [ -d \"$d\" ] || continue; n=${d#volumes/}; " +
                "printf '#volume %s ' \"${n%/_data}\"; " +
                "find \"$d\" ! -type d -exec stat -c '%h %i %s' {} + 2>/dev/null " +
                "| awk '$1 > 1 && seen[$2]++ { next } { s += $3 } END { printf \"%.0f\\n\", s }'; done; ";
        if (kinds.BuildCache)
        {
            // Wraps the address in single quotes for the shell, rewriting each embedded quote as
            // `'\''`. A null address becomes `''`.
            var quotedAddress = "'" + (address ?? "").Replace("'", "'\\''") + "'";
            // `ownProcess` is inserted verbatim and must end so that `if own buildkitd` follows as
            // a new command. In this interpolated string `{{{{json .}}}}` emits `{{json .}}`.
            command += "if [ -d buildkit ]; then " + ownProcess +
                $"if own buildkitd; then buildctl --addr {quotedAddress} du --format '{{{{json .}}}}' 2>/dev/null; " +
                (buildKitSize ? "else du -sk buildkit 2>/dev/null | cut -f1 | sed 's/^/#buildkit /'; " : "") + "fi; " +
                "else echo '#nobuildkit'; fi; ";
        }
        return command + "echo '#done'";
    }

    /// Everything one report needs from a measurement: sizes keyed by container
    /// short id (the `upper` dirname) and volume name, plus the engine's BuildKit
    /// records. `Complete` means the marker arrived - the reported sets were
    /// exactly what's on disk right now.
    internal sealed record Measured
    {
        public Measured(Kinds kinds) => Kinds = kinds;

        public Kinds Kinds { get; }
        public Dictionary<string, long> Containers { get; set; } = new();
        public Dictionary<string, long> Volumes { get; set; } = new();
        public List<System.Text.Json.Nodes.JsonObject>? BuildCache { get; set; } = null;
        public long? BuildKitBytes { get; set; } = null;
        public bool NoBuildKit { get; set; } = false;
        public bool Complete { get; set; } = false;
    }

    /// Parse a measurement; counters only exist for the classes requested.
    public static Measured Parse(string measured, Kinds kinds)
    {
        var parsed = new Measured(kinds);
        foreach (var line in measured.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var text = line.Trim();
            if (text == "#done")
                parsed.Complete = true;
            else if (text == "#nobuildkit")
                parsed.NoBuildKit = true;
            else if (text.StartsWith("#buildkit ", StringComparison.Ordinal))
                parsed.BuildKitBytes = long.TryParse(text.AsSpan(10),
                    System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var kib) ? kib * 1024 : null;
            else if (text.StartsWith("#volume ", StringComparison.Ordinal))
            {
                // A volume line must split into exactly three fields. An empty `find` result still
                // prints 0, but a name containing a space yields more fields and is dropped.
                var fields = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length == 3 && long.TryParse(fields[2], System.Globalization.NumberStyles.AllowLeadingSign,
                        System.Globalization.CultureInfo.InvariantCulture, out var bytes))
                    parsed.Volumes[fields[1]] = bytes;
            }
            else if (text.StartsWith('[') || text == "null")
                parsed.BuildCache = CacheRecords(text);
            else
            {
                // A `du -sk` line is "<kib>\t<path>". For example, "12\tcontainers/abc/upper"
                // records 12288 bytes under id "abc". Paths of any other shape are ignored.
                var parts = text.Split('\t', 2, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 2 && long.TryParse(parts[0], System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out var kib))
                {
                    var fields = parts[1].Split('/', StringSplitOptions.RemoveEmptyEntries);
                    if (fields != null && fields.Length == 3 && fields[0] == "containers")
                    {
                        var id = fields[1];
                        if (fields[2] == "upper") parsed.Containers[id] = kib * 1024;
                    }
                }
            }
        }
        return parsed;
    }

    /// Parse `buildctl --format '{{json .}}'` records into the same `Type`/`Size`
    /// shape Docker's legacy `du` speaks. `null` output means no records; anything
    /// but an array of objects yields null.
    public static List<System.Text.Json.Nodes.JsonObject>? CacheRecords(string text)
    {
        text = text.Trim();
        // Literal `null` means an empty list of records, which differs from the null this returns
        // for malformed output.
        if (text == "null") return [];
        if (Json.Parse(text) is not System.Text.Json.Nodes.JsonArray array ||
            array.Any(item => item is not System.Text.Json.Nodes.JsonObject)) return null;
        // Missing or mistyped fields get neutral defaults so every record has the full Docker
        // shape. The timestamps stay absent when absent.
        return [.. array.Select(item => (System.Text.Json.Nodes.JsonObject)item).Select(record => new System.Text.Json.Nodes.JsonObject
        {
            ["ID"] = Text(record["id"]) ?? "",
            ["Parents"] = StringsOrEmpty(record["parents"]),
            ["Type"] = Text(record["recordType"]) ?? "",
            ["Description"] = Text(record["description"]) ?? "",
            ["InUse"] = Bool(record["inUse"]) ?? false,
            ["Shared"] = Bool(record["shared"]) ?? false,
            ["Size"] = Number(record["size"]) ?? 0L,
            ["CreatedAt"] = record["createdAt"]?.DeepClone(),
            ["LastUsedAt"] = record["lastUsedAt"]?.DeepClone(),
            ["UsageCount"] = Number(record["usageCount"]) ?? 0L,
        })];
    }

    /// Per image, the bytes of its layers shared with another image; plus the size
    /// of all layers counted once, and of those layers no image in `used` keeps.
    public static (Dictionary<string, long> Sizes, long LayersSize, long ReclaimableLayersSize) SharedSizes<TLayers>(
        IReadOnlyDictionary<string, TLayers> layers, IEnumerable<string> used, Func<string, long> size)
        where TLayers : IEnumerable<string>
    {
        // Counts how many images reference each layer digest. `Distinct` keeps an image that lists
        // a layer twice from counting as two users.
        var users = new Dictionary<string, int>();
        foreach (var owned in layers.Values)
            foreach (var digest in owned.Distinct())
                users[digest] = users.GetValueOrDefault(digest) + 1;
        var sizes = new Dictionary<string, long>();
        // `size` is called once per distinct digest.
        foreach (var digest in users.Keys) sizes[digest] = size(digest);
        // An image's shared size sums only layers that some other image also has. For example,
        // with A = {x, y} and B = {y, z}, A and B each get size(y).
        var result = layers.ToDictionary(kvp => kvp.Key,
            kvp => kvp.Value.Distinct().Where(digest => users.GetValueOrDefault(digest) > 1)
                .Sum(sizes.GetValueOrDefault));
        var wanted = new HashSet<string>(); foreach (var digest in used ?? []) wanted.Add(digest);
        var kept = new HashSet<string>();
        // Layers kept by any image in `used` are not reclaimable. Ids in `used` that are not keys
        // of `layers` are ignored, and a null `used` keeps nothing.
        foreach (var digest in layers.Where(kvp => wanted.Contains(kvp.Key)).SelectMany(kvp => kvp.Value.Distinct()))
            kept.Add(digest);
        return (result, sizes.Values.Sum(), sizes.Where(kvp => !kept.Contains(kvp.Key)).Sum(value => value.Value));
    }

    /// The `docker system df` response for an engine disk report. APIs before
    /// 1.52 get the plain per-kind lists; newer ones get per-kind usage summaries
    /// (with the plain lists only when not verbose). Kinds passed as null are
    /// omitted, never reported as zero.
    public static System.Text.Json.Nodes.JsonObject Response(IEnumerable<System.Text.Json.Nodes.JsonObject>? images,
        long layersSize, long? imagesReclaimable, IEnumerable<System.Text.Json.Nodes.JsonObject>? containers,
        IEnumerable<System.Text.Json.Nodes.JsonObject>? volumes,
        IEnumerable<System.Text.Json.Nodes.JsonObject>? buildCache, long? buildCacheBytes, string apiVersion, bool verbose)
    {
        var imageItems = images?.ToList();
        var containerItems = containers?.ToList();
        var volumeItems = volumes?.ToList();
        var buildCacheItems = buildCache?.ToList();
        // Before 1.52, only the plain lists are returned. From 1.52, summaries are added, and the
        // plain lists are left out when verbose because the summaries then carry `Items`.
        var legacy = IsBefore(apiVersion, "1.52");
        var response = new System.Text.Json.Nodes.JsonObject();
        if (legacy || !verbose)
        {
            if (imageItems != null)
            {
                response["LayersSize"] = layersSize;
                response["Images"] = Array(imageItems);
            }
            if (containerItems != null) response["Containers"] = Array(containerItems);
            if (volumeItems != null) response["Volumes"] = Array(volumeItems);
            if (buildCacheItems != null) response["BuildCache"] = Array(buildCacheItems);
        }
        if (legacy) return response;
        if (imageItems != null)
        {
            var uniqueSize = 0L;
            // With no reclaimable figure given, an image counts as reclaimable when no container
            // uses it, contributing Size minus SharedSize. Images with a missing or negative size
            // contribute nothing.
            foreach (var item in imageItems.Where(item => Number(item["Containers"]) == 0L))
            {
                var total = Number(item["Size"]); var shared = Number(item["SharedSize"]);
                if (total is >= 0 and var totalBytes && shared is >= 0 and var sharedBytes)
                    uniqueSize += totalBytes - sharedBytes;
            }
            response["ImageUsage"] = Summary(imageItems,
                imageItems.Count(item => Number(item["Containers"]) > 0L), layersSize,
                imagesReclaimable ?? uniqueSize, verbose);
        }
        if (containerItems != null)
        {
            var activeItems = containerItems
                .Where(container => Text(container["State"]) is "running" or "paused" or "restarting").ToList();
            var size = containerItems.Sum(container => Number(container["SizeRw"]) ?? 0L);
            var reclaimable = size - activeItems.Sum(container => Number(container["SizeRw"]) ?? 0L);
            response["ContainerUsage"] = Summary(containerItems, activeItems.Count, size, reclaimable, verbose);
        }
        if (volumeItems != null)
        {
            // UsageValue returns -1 for missing or non-numeric data, so unknown sizes drop out of
            // both sums.
            var total = volumeItems.Select(volume => UsageValue(volume, "Size")).Where(size => size >= 0).Sum();
            var reclaimable = volumeItems
                .Where(volume => UsageValue(volume, "RefCount") == 0 && UsageValue(volume, "Size") >= 0)
                .Sum(volume => UsageValue(volume, "Size"));
            response["VolumeUsage"] = Summary(volumeItems, volumeItems.Count(volume => UsageValue(volume, "RefCount") > 0),
                total, reclaimable, verbose);
        }
        // With no records but a probed byte count above zero, the whole count is reported as
        // reclaimable, with no items.
        if (buildCacheItems != null && buildCacheItems.Count == 0 && buildCacheBytes is > 0 and var precise)
            response["BuildCacheUsage"] = Summary([], 0, precise, precise, verbose);
        else if (buildCacheItems != null)
        {
            var total = buildCacheItems.Sum(record => Number(record["Size"]) ?? 0L);
            // A record is reclaimable only when it is neither in use nor shared.
            var reclaimable = buildCacheItems.Where(record =>
                !(Bool(record["InUse"]) ?? false) && !(Bool(record["Shared"]) ?? false))
                .Sum(record => Number(record["Size"]) ?? 0L);
            response["BuildCacheUsage"] = Summary(buildCacheItems,
                buildCacheItems.Count(record => Bool(record["InUse"]) ?? false), total, reclaimable, verbose);
        }
        return response;
    }

    private static System.Text.Json.Nodes.JsonObject Summary(List<System.Text.Json.Nodes.JsonObject> items,
        int active, long size, long reclaimable, bool verbose)
    {
        var value = new System.Text.Json.Nodes.JsonObject
        {
            ["TotalCount"] = items.Count,
            ["ActiveCount"] = active,
            ["TotalSize"] = size,
            ["Reclaimable"] = reclaimable,
        };
        if (verbose) value["Items"] = Array(items);
        return value;
    }

    /// Deep copies of the records as a JSON array.
    internal static System.Text.Json.Nodes.JsonArray Array(IEnumerable<System.Text.Json.Nodes.JsonObject> items) =>
        new(items.Select(item => (System.Text.Json.Nodes.JsonNode)item.DeepClone()).ToArray());

    /// An engine JSON number as a 64-bit count: integer tokens exactly, other
    /// numbers by their clamped and truncated double value; null for anything else.
    internal static long? Number(System.Text.Json.Nodes.JsonNode? value)
    {
        if (value is not System.Text.Json.Nodes.JsonValue numeric ||
            numeric.GetValueKind() != System.Text.Json.JsonValueKind.Number) return null;
        // Integer tokens are taken exactly. Fractional or exponent forms fall through to the
        // double path below. For example, 1.5e3 gives 1500 and 2.9 gives 2. Values past the long
        // range clamp to its ends.
        if (numeric.TryGetValue<long>(out var wide)) return wide;
        if (numeric.TryGetValue<int>(out var narrow)) return narrow;
        var text = numeric.ToJsonString();
        if (long.TryParse(text, System.Globalization.NumberStyles.AllowLeadingSign,
            System.Globalization.CultureInfo.InvariantCulture, out wide)) return wide;
        return double.TryParse(text, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var approximate) && double.IsFinite(approximate)
            ? (long)Math.Clamp(approximate, long.MinValue, long.MaxValue) : null;
    }

    internal static bool? Bool(System.Text.Json.Nodes.JsonNode? value) => value?.GetValueKind() switch
    {
        System.Text.Json.JsonValueKind.True => true,
        System.Text.Json.JsonValueKind.False => false,
        _ => null,
    };

    internal static string? Text(System.Text.Json.Nodes.JsonNode? value) =>
        value is System.Text.Json.Nodes.JsonValue text && text.GetValueKind() == System.Text.Json.JsonValueKind.String
            ? text.GetValue<string>() : null;

    private static System.Text.Json.Nodes.JsonArray StringsOrEmpty(System.Text.Json.Nodes.JsonNode? value) =>
        value is not System.Text.Json.Nodes.JsonArray array || array.Any(item => Text(item) == null)
            ? [] : new System.Text.Json.Nodes.JsonArray([.. array.Select(item => item!.DeepClone())]);

    /// <summary>
    /// -1 marks "no usage data", which callers filter with `&gt;= 0` or `== 0`.
    /// </summary>
    internal static long UsageValue(System.Text.Json.Nodes.JsonObject volume, string key) =>
        Number((volume["UsageData"] as System.Text.Json.Nodes.JsonObject)?[key]) ?? -1;

    /// What engine disk measurements yielded so far: sizes keyed by container id /
    /// volume name and the build-cache records, with their freshness. `Json` is
    /// the cache's wire form.
    internal sealed record Cache
    {
        public Dictionary<string, long> Containers { get; set; } = new();
        public Dictionary<string, long> Volumes { get; set; } = new();
        public List<JsonObject> BuildCache { get; set; } = new();
        public bool BuildCacheKnown { get; set; }
        public bool BuildCacheStale { get; set; }
        public long? BuildKitBytes { get; set; }
        public string? ExactFor { get; set; }

        public Cache() { }

        public Cache(JsonObject json)
        {
            Containers = DecodeSizes(json["Containers"]);
            Volumes = DecodeSizes(json["Volumes"]);
            BuildCache = json["BuildCache"] is JsonArray cacheArray && cacheArray.All(item => item is JsonObject)
                ? [.. cacheArray.Select(item => (JsonObject)item!.DeepClone())] : [];
            BuildCacheKnown = Bool(json["BuildCacheKnown"]) ?? false;
            BuildCacheStale = Bool(json["BuildCacheStale"]) ?? false;
            BuildKitBytes = Number(json["BuildKitBytes"]);
            ExactFor = Text(json["ExactFor"]);
        }

        /// The JSON form of the cache, as the JSON constructor reads it back.
        public JsonObject Json
        {
            get
            {
                static JsonObject SizesOf(Dictionary<string, long> sizes) =>
                    new(sizes.Select(pair => KeyValuePair.Create<string, JsonNode?>(pair.Key, pair.Value)));
                var json = new JsonObject
                {
                    ["Containers"] = SizesOf(Containers),
                    ["Volumes"] = SizesOf(Volumes),
                    ["BuildCache"] = Array(BuildCache), // fresh copy
                    ["BuildCacheKnown"] = BuildCacheKnown,
                    ["BuildCacheStale"] = BuildCacheStale,
                };
                if (BuildKitBytes is { } bytes) json["BuildKitBytes"] = bytes;
                if (ExactFor != null) json["ExactFor"] = ExactFor;
                return json;
            }
        }

        /// Merge a fresh measurement over the cached sizes. On a complete report
        /// the measured object set is the truth (disappeared objects have no
        /// counterpart left); a partial one only overwrites what it measured.
        public void Merge(Measured measured, bool buildsSince = false)
        {
            static Dictionary<string, long> Merged(Dictionary<string, long> kept, Dictionary<string, long> found, bool complete)
            {
                // On a complete report the found sizes replace the kept ones outright, so removed
                // objects vanish. Otherwise found entries overwrite matching keys only.
                var merged = new Dictionary<string, long>(complete ? found : kept);
                if (!complete)
                    foreach (var (key, value) in found) merged[key] = value;
                return merged;
            }
            if (measured.Kinds.Containers) Containers = Merged(Containers, measured.Containers, measured.Complete);
            if (measured.Kinds.Volumes) Volumes = Merged(Volumes, measured.Volumes, measured.Complete);
            // Payload absence is not a BuildCache observation. BuildKitBytes is a separate probe.
            if (measured.NoBuildKit || measured.BuildCache != null)
            {
                BuildCache = measured.BuildCache == null ? [] : [.. measured.BuildCache.Select(record => (JsonObject)record.DeepClone())];
                BuildCacheKnown = true;
                BuildKitBytes = null;
                // When builds ran since the measurement began, the fresh records may already be
                // outdated, so the stale flag stays set.
                if (!buildsSince) BuildCacheStale = false;
            }
            else if (measured.BuildKitBytes is { } bytes && (!BuildCacheKnown || BuildCacheStale))
                BuildKitBytes = bytes;
            // Any merge drops the exactness marker, whether or not it was complete.
            ExactFor = null;
        }

        /// The build cache as idle records. While the records are unknown or stale
        /// and a byte count was probed, no records and that count instead.
        public (List<JsonObject> Items, long? Size) IdleBuildCache
        {
            get
            {
                if ((!BuildCacheKnown || BuildCacheStale) && BuildKitBytes is { } bytes) return ([], bytes);
                // Copies are marked not in use, so cached records count as reclaimable. The stored
                // records are left untouched.
                return ([.. BuildCache.Select(record => { var idle = (JsonObject)record.DeepClone(); idle["InUse"] = false; return idle; })], null);
            }
        }

        internal static Dictionary<string, long> DecodeSizes(JsonNode? node)
        {
            var sizes = new Dictionary<string, long>();
            if (node is not JsonObject json) return sizes;
            foreach (var (key, value) in json)
                if (Number(value) is { } size) sizes[key] = size;
            return sizes;
        }
    }

    /// Sizes to report per container and volume. When `Exact`, an object missing
    /// from the sizes is known to take 0 bytes; otherwise its size is unknown.
    internal sealed record Sizes
    {
        public Dictionary<string, long> Containers { get; init; } = new();
        public Dictionary<string, long> Volumes { get; init; } = new();
        public bool Exact { get; init; } = true;
        public List<JsonObject> BuildCache { get; init; } = new();
        public long? BuildCacheBytes { get; init; }

        public long? Container(string id)
        {
            if (Containers.TryGetValue(id, out var size)) return size;
            // When exact, an absent id means nothing was found on disk, so it takes 0 bytes.
            return Exact ? 0 : null;
        }

        public long? Volume(string name)
        {
            if (Volumes.TryGetValue(name, out var size)) return size;
            return Exact ? 0 : null;
        }
    }
}
