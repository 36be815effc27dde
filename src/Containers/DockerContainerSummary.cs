using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace DrataFen.Source.Containers;

/// <summary>
/// Mirrors Docker's <c>ContainerSummary</c> schema as returned by
/// <c>GET /containers/json</c>.
/// </summary>
internal sealed record DockerContainerSummary
{
    /// <summary>
    /// Declared non-null but has no default, so it stays null if the response leaves it out, and
    /// Name and equality then see null.
    /// </summary>
    [JsonPropertyName("Id")]
    public string Id { get; init; } = null!;

    /// <summary>
    /// The same non-null declaration applies here, and Name passes this list straight to
    /// DockerText.ContainerName.
    /// </summary>
    [JsonPropertyName("Names")]
    public IReadOnlyList<string> Names { get; init; } = null!;

    [JsonPropertyName("Image")]
    public string Image { get; init; } = null!;

    [JsonPropertyName("ImageID")]
    public string ImageID { get; init; } = null!;

    [JsonPropertyName("Command")]
    public string? Command { get; init; }

    /// <summary>
    /// Unix epoch seconds. CreatedDate converts it, and equality compares the raw number.
    /// </summary>
    [JsonPropertyName("Created")]
    public long? Created { get; init; }

    [JsonPropertyName("State")]
    public string? State { get; init; }

    [JsonPropertyName("Labels")]
    public IReadOnlyDictionary<string, string>? Labels { get; init; }

    /// <summary>
    /// Compared by content in the parent's Equals, so a freshly parsed list with the same entries
    /// does not count as a change.
    /// </summary>
    [JsonPropertyName("Ports")]
    public IReadOnlyList<Port>? Ports { get; init; }

    [JsonPropertyName("Mounts")]
    public IReadOnlyList<Mount>? Mounts { get; init; }

    [JsonPropertyName("HostConfig")]
    public HostConfigInfo? HostConfig { get; init; }

    [JsonPropertyName("NetworkSettings")]
    public NetworkSettingsInfo? NetworkSettings { get; init; }

    /// <summary>
    /// Compared in Equals and included in the hash, so a change in this text alone marks the entry
    /// as changed.
    /// </summary>
    [JsonPropertyName("Status")]
    public string? Status { get; init; }

    /// <summary>
    /// Friendly name derived from <see cref="Names"/> and <see cref="Id"/>.
    /// </summary>
    [JsonIgnore]
    public string Name => DockerText.ContainerName(Names, Id);

    /// <summary>
    /// The Compose project label, or <see langword="null"/> when absent or empty.
    /// </summary>
    [JsonIgnore]
    public string? ComposeProject =>
        Labels?.GetValueOrDefault("com.docker.compose.project") is { Length: > 0 } v ? v : null;

    /// <summary><see cref="Created"/> (Unix epoch seconds) as a <see cref="System.DateTime"/>.</summary>
    [JsonIgnore]
    public System.DateTime? CreatedDate => DockerDate.Unix(Created);

    /// <summary>
    /// <see cref="NetworkSettings"/>'s network names sorted ordinally.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<string> NetworkNames =>
        NetworkSettings?.Networks?.Keys.Order(System.StringComparer.Ordinal).ToList()
        ?? new List<string>();

    /// <summary>
    /// Structural equality configured field-wise so dictionary/list members are
    /// compared by content, not reference.
    /// </summary>
    public bool Equals(DockerContainerSummary? other)
        => other is not null
           && Id == other.Id
           && DockerEquality.Same(Names, other.Names)
           && Image == other.Image
           && ImageID == other.ImageID
           && Command == other.Command
           && Created == other.Created
           && State == other.State
           && DockerEquality.Same(Labels, other.Labels)
           && DockerEquality.Same(Ports, other.Ports)
           && DockerEquality.Same(Mounts, other.Mounts)
           && HostConfig == other.HostConfig
           && NetworkSettings == other.NetworkSettings
           && Status == other.Status;

    /// <summary>
    /// Hashes only scalar fields that Equals also compares, so records that are equal by content
    /// always hash alike; the list and dictionary members are left out because their default hashes
    /// are by reference.
    /// </summary>
    public override int GetHashCode() => System.HashCode.Combine(Id, Created, State, Status);

    /// <summary>
    /// One entry of <c>Ports[]</c> from <c>GET /containers/json</c>.
    /// </summary>
    public sealed record Port
    {
        [JsonPropertyName("IP")]
        public string? Ip { get; init; }

        /// <summary>Port inside the container.</summary>
        [JsonPropertyName("PrivatePort")]
        public int? PrivatePort { get; init; }

        /// <summary>Port exposed on the host; <see langword="null"/> when the port isn't published.</summary>
        [JsonPropertyName("PublicPort")]
        public int? PublicPort { get; init; }

        /// <summary><c>tcp</c>/<c>udp</c>/<c>sctp</c>.</summary>
        [JsonPropertyName("Type")]
        public string? Type { get; init; }
    }

    /// <summary>One entry of <c>Mounts[]</c> from <c>GET /containers/json</c>.</summary>
    public sealed record Mount
    {
        /// <summary><c>volume</c>/<c>bind</c>/<c>tmpfs</c>/<c>npipe</c>.</summary>
        [JsonPropertyName("Type")]
        public string? Type { get; init; }

        /// <summary>Volume name, for <c>volume</c> mounts.</summary>
        [JsonPropertyName("Name")]
        public string? Name { get; init; }

        /// <summary>Source path on the host, for <c>bind</c> mounts.</summary>
        [JsonPropertyName("Source")]
        public string? Source { get; init; }

        /// <summary>Mount path inside the container.</summary>
        [JsonPropertyName("Destination")]
        public string? Destination { get; init; }

        /// <summary><see langword="true"/> when the mount is read-write.</summary>
        [JsonPropertyName("RW")]
        public bool? Rw { get; init; }
    }

    /// <summary>
    /// Compared as a value by the parent, and RestartPolicyInfo compares by value too, so nested
    /// changes count as a change without extra code.
    /// </summary>
    public sealed record HostConfigInfo
    {
        /// <summary>Network mode, e.g. <c>host</c>/<c>none</c>/<c>container:{name}</c>.</summary>
        [JsonPropertyName("NetworkMode")]
        public string? NetworkMode { get; init; }

        [JsonPropertyName("RestartPolicy")]
        public RestartPolicyInfo? RestartPolicy { get; init; }

        [JsonPropertyName("AutoRemove")]
        public bool? AutoRemove { get; init; }

        public sealed record RestartPolicyInfo
        {
            /// <summary><c>always</c>/<c>unless-stopped</c>/<c>on-failure</c>/<c>no</c>.</summary>
            [JsonPropertyName("Name")]
            public string? Name { get; init; }

            /// <summary>
            /// Nullable, so an absent count stays distinguishable from an explicit zero.
            /// </summary>
            [JsonPropertyName("MaximumRetryCount")]
            public int? MaximumRetryCount { get; init; }
        }
    }

    /// <summary>
    /// Takes part in the parent's equality through ==, which calls the Equals override below, so
    /// network content changes count as a list change.
    /// </summary>
    public sealed record NetworkSettingsInfo
    {
        /// <summary>
        /// Keyed by network name. These keys are what NetworkNames sorts ordinally.
        /// </summary>
        [JsonPropertyName("Networks")]
        public IReadOnlyDictionary<string, Network>? Networks { get; init; }

        /// <summary>
        /// Replaces the record's generated equality, which would compare the Networks dictionary by
        /// reference and report a change on every fresh parse.
        /// </summary>
        public bool Equals(NetworkSettingsInfo? other)
            => other is not null && DockerEquality.Same(Networks, other.Networks);

        /// <summary>
        /// Uses only the network count, which stays the same for dictionaries that Same treats as
        /// equal, so hashing stays consistent with the content-based Equals above.
        /// </summary>
        public override int GetHashCode() => Networks?.Count ?? 0;
    }

    /// <summary>One value of <c>NetworkSettings.Networks</c> (an <c>EndpointSettings</c>).</summary>
    public sealed record Network
    {
        [JsonPropertyName("NetworkID")]
        public string? NetworkID { get; init; }

        [JsonPropertyName("IPAddress")]
        public string? IpAddress { get; init; }

        [JsonPropertyName("Gateway")]
        public string? Gateway { get; init; }

        [JsonPropertyName("MacAddress")]
        public string? MacAddress { get; init; }
    }
}
