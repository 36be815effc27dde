using System.Text.Json.Serialization;

namespace DrataFen.Source.Containers;

/// <summary>
/// Why the engine process couldn't start serving, written to engine-status.json by the engine and
/// read by the app.
/// </summary>
internal sealed record ContainerEngineFailure
{
    [JsonPropertyName("code")]
    public FailureCode Code { get; init; }

    [JsonPropertyName("message")]
    public string Message { get; init; } = "";

    [JsonPropertyName("time")]
    public DateTime Time { get; init; }

    /// <summary>
    /// Written as the lowercase names below instead of numbers.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter<FailureCode>))]
    public enum FailureCode
    {
        /// <summary>Another process already serves the pipe name.</summary>
        [JsonStringEnumMemberName("pipeNameInUse")]
        PipeNameInUse,
        /// <summary>The pipe name is held but all its instances are busy.</summary>
        [JsonStringEnumMemberName("pipeBusy")]
        PipeBusy,
        /// <summary>The pipe couldn't be had for another reason.</summary>
        [JsonStringEnumMemberName("pipe")]
        Pipe,
    }
}
