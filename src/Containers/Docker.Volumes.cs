/*
 * Holds the records for docker volume listing output: one row per volume, and a list object
 * carrying Volumes and Warnings. Derived properties feed the raw Name and CreatedAt strings into
 * the DockerText and DockerDate helpers. Both records replace record equality so that their
 * collections are compared through DockerEquality.Same.
 */
namespace DrataFen.Source.Containers {
    //
    // DOCKER VOLUME INSPECT MODELS
    //

    // "volume ls --format {{json .}}" row.
    internal sealed record DockerVolumeSummary {
        [System.Text.Json.Serialization.JsonPropertyName("Name")] public string? Name { get; init; }
        [System.Text.Json.Serialization.JsonPropertyName("Driver")] public string? Driver { get; init; }
        [System.Text.Json.Serialization.JsonPropertyName("CreatedAt")] public string? CreatedAt { get; init; }
        [System.Text.Json.Serialization.JsonPropertyName("Labels")] public System.Collections.Generic.IReadOnlyDictionary<string, string>? Labels { get; init; }
        [System.Text.Json.Serialization.JsonPropertyName("Mountpoint")] public string? Mountpoint { get; init; }
        [System.Text.Json.Serialization.JsonPropertyName("Scope")] public string? Scope { get; init; }

        /// <summary>
        /// A null Name becomes an empty string, so the helpers here and on the next line are never
        /// handed null.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore] public string ShortName => DockerText.VolumeName(Name ?? "");
        [System.Text.Json.Serialization.JsonIgnore] public bool IsAnonymous => DockerText.IsAnonymousVolume(Name ?? "");
        [System.Text.Json.Serialization.JsonIgnore] public System.DateTime? CreatedDate => CreatedAt is null ? null : DockerDate.Parse(CreatedAt);

        public bool Equals(DockerVolumeSummary? other) =>
            other is not null && Name == other.Name && Driver == other.Driver && CreatedAt == other.CreatedAt
            && DockerEquality.Same<string>(Labels, other.Labels) && Mountpoint == other.Mountpoint && Scope == other.Scope;

        /// <summary>
        /// Labels take part in Equals but not in the hash, so equal rows still get equal hashes.
        /// </summary>
        public override int GetHashCode() => System.HashCode.Combine(Name, Driver, CreatedAt, Mountpoint, Scope);
    }

    internal sealed record DockerVolumeList {
        [System.Text.Json.Serialization.JsonPropertyName("Volumes")] public System.Collections.Generic.IReadOnlyList<DockerVolumeSummary>? Volumes { get; init; }
        [System.Text.Json.Serialization.JsonPropertyName("Warnings")] public System.Collections.Generic.IReadOnlyList<string>? Warnings { get; init; }

        /// <summary>
        /// Both lists go through DockerEquality.Same, since default record equality would compare
        /// the list references.
        /// </summary>
        public bool Equals(DockerVolumeList? other) =>
            other is not null && DockerEquality.Same<DockerVolumeSummary>(Volumes, other.Volumes) && DockerEquality.Same<string>(Warnings, other.Warnings);

        /// <summary>
        /// Only the counts are hashed, so lists that are equal under Equals hash alike without
        /// walking every element.
        /// </summary>
        public override int GetHashCode() => System.HashCode.Combine(Volumes?.Count, Warnings?.Count);
    }
}
