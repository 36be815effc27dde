/*
 * Models the container's lifecycle as nested record cases, some carrying progress or failure data,
 * and gives each case a lowercase text label through Name.
 */
namespace DrataFen.Source.Containers;

/// <summary>
/// The lifecycle state of the container on this machine.
/// </summary>
internal abstract record ContainerPhase {
    /// <summary>
    /// The match is on runtime type, so Failed, or any other subtype not listed, falls to the
    /// discard arm and reads "failed".
    /// </summary>
    public string Name => this switch {
        Off => "off",
        Downloading => "downloading",
        Unpacking => "unpacking",
        Starting => "starting",
        Running => "running",
        Stopping => "stopping",
        _ => "failed",
    };

    public sealed record Off : ContainerPhase;

    public sealed record Downloading(long Received, long Total, double Speed) : ContainerPhase;

    public sealed record Unpacking(double Fraction) : ContainerPhase;

    public sealed record Starting : ContainerPhase;

    public sealed record Running : ContainerPhase;

    public sealed record Stopping : ContainerPhase;

    /// <summary>
    /// The only case that holds the cause of an error.
    /// </summary>
    public sealed record Failed(ContainerFailure Failure) : ContainerPhase;
}
