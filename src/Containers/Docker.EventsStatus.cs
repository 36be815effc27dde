/*
 * Models the JSON objects of a docker event stream. ActorInfo replaces record equality so that two
 * actors with the same Id compare their Attributes dictionaries through DockerEquality.Same, not
 * by reference. Its hash combines only the Id and the attribute count.
 */
namespace DrataFen.Source.Containers {
    //
    // DOCKER EVENT AND PS-STATUS MODELS
    //

    // One line of "system events --format {{json .}}".
    internal sealed record DockerEventMessage {
        [System.Text.Json.Serialization.JsonPropertyName("Type")] public string? Type { get; init; }
        [System.Text.Json.Serialization.JsonPropertyName("Action")] public string? Action { get; init; }
        [System.Text.Json.Serialization.JsonPropertyName("Actor")] public ActorInfo? Actor { get; init; }
        /// <summary>
        /// These two keys are lowercase in the JSON, unlike the capitalised keys above.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("time")] public long? Time { get; init; }
        [System.Text.Json.Serialization.JsonPropertyName("timeNano")] public long? TimeNano { get; init; }

        public sealed record ActorInfo {
            [System.Text.Json.Serialization.JsonPropertyName("ID")] public string? Id { get; init; }
            [System.Text.Json.Serialization.JsonPropertyName("Attributes")] public System.Collections.Generic.IReadOnlyDictionary<string, string>? Attributes { get; init; }

            /// <summary>
            /// Synthesised record equality would compare the dictionary by reference, so equal
            /// events parsed separately would never match.
            /// </summary>
            public bool Equals(ActorInfo? other) =>
                other is not null && Id == other.Id && DockerEquality.Same<string>(Attributes, other.Attributes);

            public override int GetHashCode() => System.HashCode.Combine(Id, Attributes?.Count);
        }
    }
}
