/*
 * Maps the JSON of a Docker container inspect result onto immutable records, with nested records
 * for state, config and network settings, and reuses the summary types for host config, mounts and
 * networks. Members marked JsonIgnore derive a display name and parsed dates on each access and
 * are left out of serialization. ConfigInfo, NetworkSettingsInfo and the outer record replace the
 * synthesized record equality, sending collection members through DockerEquality helpers. Each
 * custom hash combines only members that Equals also compares, so equal instances hash equally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DrataFen.Source.Containers;

internal sealed record DockerContainerDetails {
    [JsonPropertyName("Id")]
    public string? Id { get; init; }

    [JsonPropertyName("Name")]
    public string? Name { get; init; }

    [JsonPropertyName("Created")]
    public string? Created { get; init; }

    [JsonPropertyName("Image")]
    public string? Image { get; init; }

    [JsonPropertyName("State")]
    public StateInfo? State { get; init; }

    [JsonPropertyName("Config")]
    public ConfigInfo? Config { get; init; }

    [JsonPropertyName("HostConfig")]
    public DockerContainerSummary.HostConfigInfo? HostConfig { get; init; }

    [JsonPropertyName("Mounts")]
    public IReadOnlyList<DockerContainerSummary.Mount>? Mounts { get; init; }

    [JsonPropertyName("RestartCount")]
    public int? RestartCount { get; init; }

    [JsonPropertyName("NetworkSettings")]
    public NetworkSettingsInfo? NetworkSettings { get; init; }

    /// <summary>
    /// Wraps the single Name in a one-element array, or passes null when it is absent, so that
    /// DockerText.ContainerName can take the same list-shaped input it uses elsewhere, with Id as
    /// its second argument.
    /// </summary>
    [JsonIgnore]
    public string DisplayName => DockerText.ContainerName(Name is null ? null : new[] { Name }, Id);

    /// <summary>
    /// Null when Created is absent; otherwise the result is whatever DockerDate.Parse returns for
    /// the raw string.
    /// </summary>
    [JsonIgnore]
    public DateTime? CreatedDate => Created is null ? null : DockerDate.Parse(Created);

    public sealed record StateInfo {
        [JsonPropertyName("Status")]
        public string? Status { get; init; }

        [JsonPropertyName("Running")]
        public bool? Running { get; init; }

        [JsonPropertyName("Paused")]
        public bool? Paused { get; init; }

        [JsonPropertyName("Restarting")]
        public bool? Restarting { get; init; }

        [JsonPropertyName("ExitCode")]
        public int? ExitCode { get; init; }

        [JsonPropertyName("Error")]
        public string? Error { get; init; }

        [JsonPropertyName("StartedAt")]
        public string? StartedAt { get; init; }

        [JsonPropertyName("FinishedAt")]
        public string? FinishedAt { get; init; }

        [JsonPropertyName("Health")]
        public HealthInfo? Health { get; init; }

        [JsonIgnore]
        public DateTime? StartedDate => StartedAt is null ? null : DockerDate.Parse(StartedAt);

        [JsonIgnore]
        public DateTime? FinishedDate => FinishedAt is null ? null : DockerDate.Parse(FinishedAt);

        public sealed record HealthInfo {
            [JsonPropertyName("Status")]
            public string? Status { get; init; }
        }
    }

    public sealed record ConfigInfo {
        [JsonPropertyName("Hostname")]
        [JsonConverter(typeof(DockerJsonLenient<string>))]
        public string? Hostname { get; init; }

        /// <summary>
        /// Cmd and Entrypoint are read through DockerJsonStrings rather than the default list
        /// converter.
        /// </summary>
        [JsonPropertyName("Cmd")]
        [JsonConverter(typeof(DockerJsonStrings))]
        public IReadOnlyList<string>? Cmd { get; init; }

        [JsonPropertyName("Entrypoint")]
        [JsonConverter(typeof(DockerJsonStrings))]
        public IReadOnlyList<string>? Entrypoint { get; init; }

        [JsonPropertyName("Image")]
        public string? Image { get; init; }

        [JsonPropertyName("ExposedPorts")]
        public IReadOnlyDictionary<string, DockerEmpty>? ExposedPorts { get; init; }

        [JsonPropertyName("Env")]
        public IReadOnlyList<string>? Env { get; init; }

        [JsonPropertyName("Labels")]
        public IReadOnlyDictionary<string, string?>? Labels { get; init; }

        [JsonPropertyName("WorkingDir")]
        public string? WorkingDir { get; init; }

        [JsonPropertyName("Tty")]
        public bool? Tty { get; init; }

        [JsonPropertyName("User")]
        public string? User { get; init; }

        [JsonPropertyName("Volumes")]
        [JsonConverter(typeof(DockerJsonLenient<IReadOnlyDictionary<string, DockerEmpty>>))]
        public IReadOnlyDictionary<string, DockerEmpty>? Volumes { get; init; }

        /// <summary>
        /// Keys are sorted ordinally, so "8080/tcp" and "443/tcp" come out as "443/tcp", "8080/tcp"
        /// because '4' sorts before '8'. A missing map gives an empty list, and each access builds
        /// a new list.
        /// </summary>
        [JsonIgnore]
        public IReadOnlyList<string> ExposedPortNames =>
            ExposedPorts?.Keys.Order(StringComparer.Ordinal).ToList() ?? new List<string>();

        /// <summary>
        /// Declaring this Equals on a sealed record replaces the synthesized one, and the == and !=
        /// operators use it too. Scalars compare with ==, and every collection member goes through
        /// DockerEquality.
        /// </summary>
        public bool Equals(ConfigInfo? other) =>
            other is not null &&
            Hostname == other.Hostname &&
            DockerEquality.Same(Cmd, other.Cmd) &&
            DockerEquality.Same(Entrypoint, other.Entrypoint) &&
            Image == other.Image &&
            DockerEquality.Same(ExposedPorts, other.ExposedPorts) &&
            DockerEquality.Same(Env, other.Env) &&
            DockerEquality.Same(Labels, other.Labels) &&
            WorkingDir == other.WorkingDir &&
            Tty == other.Tty &&
            User == other.User &&
            DockerEquality.Same(Volumes, other.Volumes);

        /// <summary>
        /// Only the scalar members are hashed, so configs that differ only in their collections
        /// share a hash. Any member added here must also be compared in Equals.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(
            Hostname, Image, WorkingDir, Tty, User);
    }

    public sealed record NetworkSettingsInfo {
        [JsonPropertyName("Ports")]
        public IReadOnlyDictionary<string, IReadOnlyList<PortBinding>>? Ports { get; init; }

        [JsonPropertyName("Networks")]
        public IReadOnlyDictionary<string, DockerContainerSummary.Network>? Networks { get; init; }

        /// <summary>
        /// Ports values are lists, so Ports uses SameListValues, while Networks uses Same.
        /// </summary>
        public bool Equals(NetworkSettingsInfo? other) =>
            other is not null &&
            DockerEquality.SameListValues(Ports, other.Ports) &&
            DockerEquality.Same(Networks, other.Networks);

        /// <summary>
        /// Hashes only the two collection counts, or null for a missing collection, and never their
        /// contents.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(
            Ports?.Count, Networks?.Count);

        public sealed record PortBinding {
            /// <summary>
            /// The C# name HostIP maps to the JSON key "HostIp".
            /// </summary>
            [JsonPropertyName("HostIp")]
            public string? HostIP { get; init; }

            [JsonPropertyName("HostPort")]
            public string? HostPort { get; init; }
        }
    }

    /// <summary>
    /// The nested records are compared with ==, which calls their Equals, so the collection
    /// handling in ConfigInfo and NetworkSettingsInfo also applies here. The == operator also
    /// handles a null on either side.
    /// </summary>
    public bool Equals(DockerContainerDetails? other) =>
        other is not null &&
        Id == other.Id &&
        Name == other.Name &&
        Created == other.Created &&
        Image == other.Image &&
        State == other.State &&
        Config == other.Config &&
        HostConfig == other.HostConfig &&
        DockerEquality.Same(Mounts, other.Mounts) &&
        RestartCount == other.RestartCount &&
        NetworkSettings == other.NetworkSettings;

    /// <summary>
    /// Config, HostConfig, Mounts and NetworkSettings are left out of the hash, but they are still
    /// compared in Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(
        Id, Name, Created, Image, State, RestartCount);
}
