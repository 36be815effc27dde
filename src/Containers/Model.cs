/*
 * Defines the records and enums passed between the container layer and its callers, plus the
 * mapping between each enum and the engine's lowercase text. RawValue turns an enum into that text
 * and throws for undefined values, while the From methods parse text back and return null for
 * anything unknown. PullProgress is the one mutable type: Add folds each progress message into
 * layer statuses, per-layer byte counts and an overall status. Its hand-written copy, equality and
 * hash keep record behaviour sound over its private collections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace DrataFen.Source.Containers;

/// <summary>Who created something that is being reported back to the UI.</summary>
public enum MadeBy
{
    Agent,

    Dratafen,
}

public enum ContainerResource
{
    Container,
    Image,
    Volume,
}

public enum PullPolicy
{
    Missing,
    Always,
    Never,
}

/// <summary>The engine's spelling of each value, and the way back from it.</summary>
internal static class ContainerRawValues
{
    /// <summary>
    /// An integer cast to MadeBy outside the declared members throws here instead of producing
    /// text.
    /// </summary>
    public static string RawValue(this MadeBy value) => value switch
    {
        MadeBy.Agent => "agent",
        MadeBy.Dratafen => "dratafen",
        _ => throw new ArgumentOutOfRangeException(nameof(value)),
    };

    public static string RawValue(this ContainerResource value) => value switch
    {
        ContainerResource.Container => "container",
        ContainerResource.Image => "image",
        ContainerResource.Volume => "volume",
        _ => throw new ArgumentOutOfRangeException(nameof(value)),
    };

    public static string RawValue(this PullPolicy value) => value switch
    {
        PullPolicy.Missing => "missing",
        PullPolicy.Always => "always",
        PullPolicy.Never => "never",
        _ => throw new ArgumentOutOfRangeException(nameof(value)),
    };

    public static string RawValue(this ContainerSpec.RestartPolicy.NameInfo value) => value switch
    {
        ContainerSpec.RestartPolicy.NameInfo.No => "no",
        ContainerSpec.RestartPolicy.NameInfo.Always => "always",
        ContainerSpec.RestartPolicy.NameInfo.UnlessStopped => "unless-stopped",
        ContainerSpec.RestartPolicy.NameInfo.OnFailure => "on-failure",
        _ => throw new ArgumentOutOfRangeException(nameof(value)),
    };

    /// <summary>
    /// Matching is exact and case-sensitive: "Always" or " always" give null, so callers must
    /// handle null rather than assume a default.
    /// </summary>
    public static PullPolicy? PullPolicyFrom(string text) => text switch
    {
        "missing" => PullPolicy.Missing,
        "always" => PullPolicy.Always,
        "never" => PullPolicy.Never,
        _ => null,
    };

    public static ContainerSpec.RestartPolicy.NameInfo? RestartPolicyNameFrom(string text) => text switch
    {
        "no" => ContainerSpec.RestartPolicy.NameInfo.No,
        "always" => ContainerSpec.RestartPolicy.NameInfo.Always,
        "unless-stopped" => ContainerSpec.RestartPolicy.NameInfo.UnlessStopped,
        "on-failure" => ContainerSpec.RestartPolicy.NameInfo.OnFailure,
        _ => null,
    };
}

internal sealed record CreatedContainer(
    string Id,
    string Name,
    IReadOnlyList<string> Warnings,
    bool Pulled,
    string MadeNetwork);

/// <summary>What a removal left behind, the way docker describes its own result.</summary>
internal sealed record ImageRemoval
{
    public IReadOnlyList<string> Untagged { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> Deleted { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> RemainingTags { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> KeptFor { get; init; } = Array.Empty<string>();

    public bool StillRemoving { get; init; }
}

/// <summary>Pull progress messages folded into one snapshot.</summary>
internal sealed record PullProgress
{
    /// <summary>
    /// Layers keep the order in which their ids first appeared; a later message for the same id
    /// replaces that entry in place.
    /// </summary>
    private List<Layer> layers = new();
    /// <summary>
    /// Maps a layer id to the latest Current value reported while it was downloading, not to a
    /// running total.
    /// </summary>
    private Dictionary<string, long> received = new();

    public IReadOnlyList<Layer> Layers => layers;
    public string Status { get; private set; }
    public DockerProgressMessage Latest { get; private set; }
    public long? TotalBytes { get; private set; }
    /// <summary>
    /// Sums the last count reported for each layer: layer a at 500 then 800 and layer b at 300 give
    /// 1100, not 1600.
    /// </summary>
    public long DownloadedBytes => received.Values.Sum();

    public PullProgress()
    {
    }

    private PullProgress(PullProgress original)
    {
        // A record with a writable, growing collection of its own needs its copy to be
        // decided here -- with neither, "with" would alias the two instances' lists.
        layers = original.layers.ToList();
        // The dictionary copy constructor puts the entries into a new dictionary, so Add on the
        // copy leaves the original's counts alone.
        received = new(original.received);
        Status = original.Status;
        Latest = original.Latest;
        TotalBytes = original.TotalBytes;
    }

    public sealed record Layer(string Id, string Status);

    /// <summary>Adds one progress message.</summary>
    public void Add(DockerProgressMessage message)
    {
        // The total is read before the empty-status check, so a message carrying only aux data
        // still updates TotalBytes.
        if (message.Aux?.DownloadBytes is { } total) TotalBytes = total;

        var status = message.Status;
        if (string.IsNullOrEmpty(status))
            return;

        // Only Downloading messages with both an id and a current value update byte counts; other
        // statuses leave the last count in place.
        if (status == "Downloading" && message.Id is { } downloadId
            && message.ProgressDetail?.Current is { } current)
            received[downloadId] = current;

        Latest = message;

        var id = message.Id;
        // A "Pulling from " message sets Status even when it has an id, as does every message
        // without an id.
        if (!string.IsNullOrEmpty(id) && !status.StartsWith("Pulling from ", StringComparison.Ordinal))
        {
            var index = layers.FindIndex(layer => layer.Id == id);
            if (index >= 0)
                layers[index] = layers[index] with { Status = status };
            else
                layers.Add(new Layer(id, status));
        }
        else
        {
            Status = status;
        }
    }

    /// <summary>
    /// Layers are compared in order, so the same layers reached in a different sequence make two
    /// snapshots unequal.
    /// </summary>
    public bool Equals(PullProgress? other) =>
        other is not null
        && layers.SequenceEqual(other.layers)
        && DockerEquality.Same(received, other.received)
        && Status == other.Status
        && Latest == other.Latest
        && TotalBytes == other.TotalBytes;

    /// <summary>
    /// Hashes only fields Equals also compares, so equal snapshots always hash alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(layers.Count, Status, TotalBytes);
}

/// <summary>What the caller gets back from a pull.</summary>
internal sealed record PulledImage(
    string Id,
    IReadOnlyList<string> Tags,
    long Size,
    string Platform,
    bool UpToDate);

/// <summary>What docker exec needs: a command, its environment, where, and who.</summary>
internal sealed record ExecSpec
{
    public ExecSpec(
        IReadOnlyList<string> command,
        IReadOnlyList<string>? environment = null,
        string? workingDir = null,
        string? user = null)
    {
        Command = command;
        // A null environment becomes an empty list, so code built through this constructor can
        // enumerate Environment without a null check.
        Environment = environment ?? Array.Empty<string>();
        WorkingDir = workingDir;
        User = user;
    }

    public IReadOnlyList<string> Command { get; init; }

    public IReadOnlyList<string> Environment { get; init; }

    public string? WorkingDir { get; init; }

    public string? User { get; init; }
}

