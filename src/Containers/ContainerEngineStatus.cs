/*
 * Holds an immutable snapshot of the container engine's status, which System.Text.Json serializes
 * under fixed camel-case keys. The nullable fields are left out of the output when unknown, and
 * the VM state is written as a lowercase string.
 */
using System.Text.Json.Serialization;

namespace DrataFen.Source.Containers;

/// The engine process's status snapshot as reported to clients.
internal sealed record ContainerEngineStatus
{
    [JsonPropertyName("build")]
    public string Build { get; init; } = "";

    [JsonPropertyName("executable")]
    public string Executable { get; init; } = "";

    [JsonPropertyName("pid")]
    public int Pid { get; init; }

    [JsonPropertyName("vm")]
    public VmState Vm { get; init; }

    [JsonPropertyName("vmFiles")]
    public int VmFiles { get; init; }

    // Null means unknown, distinct from 0.
    [JsonPropertyName("memoryMB")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? MemoryMB { get; init; }

    /// <summary>
    /// As with MemoryMB, a null value leaves the "cpus" key out entirely instead of writing null.
    /// </summary>
    [JsonPropertyName("cpus")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Cpus { get; init; }

    [JsonPropertyName("containersRunning")]
    public int ContainersRunning { get; init; }

    [JsonPropertyName("footprint")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? Footprint { get; init; }

    [JsonPropertyName("restartPending")]
    public bool RestartPending { get; init; }

    /// <summary>
    /// The string converter and the member-name attributes make Stopped serialize as "stopped"
    /// rather than as the number 0.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter<VmState>))]
    public enum VmState
    {
        [JsonStringEnumMemberName("stopped")]
        Stopped,
        [JsonStringEnumMemberName("starting")]
        Starting,
        [JsonStringEnumMemberName("running")]
        Running,
        [JsonStringEnumMemberName("stopping")]
        Stopping,
    }
}
