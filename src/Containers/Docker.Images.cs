/*
 * Holds the records that System.Text.Json fills from docker image listing and "image inspect"
 * output. Properties marked JsonIgnore are derived on read from the parsed fields through the
 * DockerText and DockerDate helpers, and are never serialised. Each record overrides Equals so
 * that list and dictionary members are compared through DockerEquality.Same instead of by
 * reference. Each hash code combines only scalar fields, so it never walks a collection.
 */
using System.Linq;

namespace DrataFen.Source.Containers {
    //
    // DOCKER IMAGE INSPECT MODELS
    //

    internal sealed record DockerImageSummary {
        [System.Text.Json.Serialization.JsonPropertyName("Id")] public string? Id { get; init; }
        [System.Text.Json.Serialization.JsonPropertyName("RepoTags")] public System.Collections.Generic.IReadOnlyList<string>? RepoTags { get; init; }
        [System.Text.Json.Serialization.JsonPropertyName("RepoDigests")] public System.Collections.Generic.IReadOnlyList<string>? RepoDigests { get; init; }
        /// <summary>
        /// Numeric here and handed to DockerDate.Unix, whereas the inspect record below keeps
        /// Created as a string.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("Created")] public long? Created { get; init; }
        [System.Text.Json.Serialization.JsonPropertyName("Size")] public long? Size { get; init; }
        [System.Text.Json.Serialization.JsonPropertyName("Labels")] public System.Collections.Generic.IReadOnlyDictionary<string, string>? Labels { get; init; }

        [System.Text.Json.Serialization.JsonIgnore] public string Name => DockerText.ImageName(RepoTags, Id);
        [System.Text.Json.Serialization.JsonIgnore] public string Title => DockerText.ImageTitle(RepoTags, Id);
        [System.Text.Json.Serialization.JsonIgnore] public System.DateTime? CreatedDate => DockerDate.Unix(Created);

        public bool Equals(DockerImageSummary? other) =>
            other is not null && Id == other.Id && DockerEquality.Same<string>(RepoTags, other.RepoTags) && DockerEquality.Same<string>(RepoDigests, other.RepoDigests)
            && Created == other.Created && Size == other.Size && DockerEquality.Same<string>(Labels, other.Labels);

        /// <summary>
        /// The collections are left out of the hash. Records that are equal under Equals still
        /// share Id, Created and Size, so their hashes agree.
        /// </summary>
        public override int GetHashCode() => System.HashCode.Combine(Id, Created, Size);
    }

    // "image inspect" output.
    internal sealed record DockerImageDetails {
        [System.Text.Json.Serialization.JsonPropertyName("Id")] public string? Id { get; init; }
        [System.Text.Json.Serialization.JsonPropertyName("RepoTags")] public System.Collections.Generic.IReadOnlyList<string>? RepoTags { get; init; }
        [System.Text.Json.Serialization.JsonPropertyName("Created")] public string? Created { get; init; } // Date string
        [System.Text.Json.Serialization.JsonPropertyName("Architecture")] public string? Architecture { get; init; }
        [System.Text.Json.Serialization.JsonPropertyName("Os")] public string? Os { get; init; }
        [System.Text.Json.Serialization.JsonPropertyName("Variant")] public string? Variant { get; init; }
        [System.Text.Json.Serialization.JsonPropertyName("Size")] public long? Size { get; init; }
        /// <summary>
        /// Read through the DockerJsonLenient converter and typed as the container config record.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("Config"), System.Text.Json.Serialization.JsonConverter(typeof(DockerJsonLenient<DockerContainerDetails.ConfigInfo>))] public DockerContainerDetails.ConfigInfo? Config { get; init; }

        [System.Text.Json.Serialization.JsonIgnore] public System.DateTime? CreatedDate => Created is null ? null : DockerDate.Parse(Created);
        /// <summary>
        /// Skips null or empty parts: Os "linux", Architecture "arm64", Variant "v8" gives
        /// "linux/arm64/v8", and a null Variant gives "linux/arm64".
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore] public string Platform => string.Join("/", new[] { Os, Architecture, Variant }.Where(part => !string.IsNullOrEmpty(part)));

        public bool Equals(DockerImageDetails? other) =>
            other is not null && Id == other.Id && DockerEquality.Same<string>(RepoTags, other.RepoTags) && Created == other.Created
            && Architecture == other.Architecture && Os == other.Os && Variant == other.Variant && Size == other.Size && Config == other.Config;

        /// <summary>
        /// RepoTags and Config are compared in Equals but left out of the hash, which is allowed
        /// because equal records still hash alike.
        /// </summary>
        public override int GetHashCode() => System.HashCode.Combine(Id, Created, Architecture, Os, Variant, Size);
    }
}
