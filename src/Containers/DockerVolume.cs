/*
 * Models a local volume, either created new with the current time or restored from a stored
 * record; Record writes back the same keys that FromRecord reads. Check validates a volume name
 * and throws a ContainerError with status 400 for a bad one. Matches applies list filters, using
 * whether the volume is in use for the dangling filter, and Json builds the inspect object, adding
 * usage data only when it is given.
 */
using System.Text.Json.Nodes;

namespace DrataFen.Source.Containers;

/// <summary>
/// One local volume: a directory under <c>/data/volumes/&lt;name&gt;/_data</c>.
/// </summary>
internal sealed class DockerVolume
{
    public string Name { get; }
    public Dictionary<string, string> Labels { get; }
    public DateTime Created { get; }
    public bool Anonymous { get; }

    public DockerVolume(string name, IReadOnlyDictionary<string, string>? labels, bool anonymous)
    {
        Name = name;
        // Copies the labels into a new dictionary, so later changes by the caller do not reach the
        // volume.
        this.Labels = labels is null ? [] : new(labels);
        this.Created = DateTime.UtcNow;
        this.Anonymous = anonymous;
    }

    private DockerVolume(string name, Dictionary<string, string> labels, DateTime created, bool anonymous)
    {
        Name = name;
        Labels = labels;
        Created = created;
        Anonymous = anonymous;
    }

    /// <summary>
    /// Returns null when Name is not a string; Anonymous is true only when the record stores true.
    /// </summary>
    public static DockerVolume? FromRecord(JsonObject record)
    {
        if (ImageJson.String(record["Name"]) is not { } name)
        {
            return null;
        }
        return new DockerVolume(name, ImageJson.StringMap(record["Labels"]) ?? [],
                          DockerTime.Parse(ImageJson.String(record["CreatedAt"]) ?? "") ?? DateTime.UtcNow,
                          ImageJson.Bool(record["Anonymous"]) == true);
    }

    public string Mountpoint => $"/data/volumes/{Name}/_data";

    /// <summary>
    /// "my.vol-1" passes; "a" fails for being shorter than two characters, and "_data" fails
    /// because the first character is not a letter or digit.
    /// </summary>
    public static void Check(string name)
    {
        if (name.Length < 2 || !char.IsAsciiLetterOrDigit(name[0])
            || !name.Skip(1).All(each => char.IsAsciiLetterOrDigit(each) || each is '-' or '.' or '_'))
        {
            throw new ContainerError(
                $"create {name}: \"{name}\" includes invalid characters for a local volume name, only \"[a-zA-Z0-9][a-zA-Z0-9_.-]\" are allowed. If you intended to pass a host directory, use absolute path", 400);
        }
    }

    public JsonObject Record => new()
    {
        ["Name"] = Name, ["Labels"] = ImageJson.Object(Labels), ["CreatedAt"] = DockerTime.String(Created),
        ["Anonymous"] = Anonymous,
    };

    public bool Matches(Dictionary<string, List<string>> filters, bool inUse)
    {
        if (filters.TryGetValue("name", out List<string>? names) && !names.Any(each => Name.Contains(each, StringComparison.Ordinal)))
        {
            return false;
        }
        // Parses as (dangling is "true" or "1") == inUse, using only the first value. With "true",
        // volumes in use are rejected; with "false", unused ones are.
        if (filters.GetValueOrDefault("dangling")?.FirstOrDefault() is { } dangling
            && dangling is "true" or "1" == inUse)
        {
            return false;
        }
        // Volumes are always local, so a driver filter matches only when it lists "local".
        if (filters.TryGetValue("driver", out List<string>? drivers) && !drivers.Contains("local"))
        {
            return false;
        }
        return DockerLabels.Match(Labels, filters.GetValueOrDefault("label"));
    }

    /// <summary>
    /// UsageData appears only when usage is passed, and Options is always null.
    /// </summary>
    public JsonObject Json((long Size, int RefCount)? usage = null)
    {
        JsonObject value = new()
        {
            ["Name"] = Name, ["Driver"] = "local", ["Mountpoint"] = Mountpoint, ["Labels"] = ImageJson.Object(Labels),
            ["Scope"] = "local", ["CreatedAt"] = DockerTime.String(Created), ["Options"] = null,
        };
        if (usage is { } found)
        {
            value["UsageData"] = new JsonObject { ["Size"] = found.Size, ["RefCount"] = found.RefCount };
        }
        return value;
    }
}
