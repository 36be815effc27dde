using System.Collections.Generic;
using System.Linq;

namespace DrataFen.Source.Containers;

internal static class ContainerJobNames
{
    /// <summary>
    /// Any kind other than Pull and Run maps to "exec", including values outside the enum.
    /// </summary>
    public static string RawValue(this ContainerJobKind kind) => kind switch
    {
        ContainerJobKind.Pull => "pull",
        ContainerJobKind.Run => "run",
        _ => "exec",
    };

    /// <summary>
    /// Any state not matched above maps to "cancelled", so a new state added to the enum would read
    /// as cancelled until it gets its own case.
    /// </summary>
    public static string RawValue(this ContainerJobState state) => state switch
    {
        ContainerJobState.Running => "running",
        ContainerJobState.Exited => "exited",
        ContainerJobState.Failed => "failed",
        ContainerJobState.TimedOut => "timedOut",
        _ => "cancelled",
    };

    /// <summary>
    /// Any phase not matched above maps to "running".
    /// </summary>
    public static string RawValue(this ContainerJobPhase phase) => phase switch
    {
        ContainerJobPhase.Pulling => "pulling",
        ContainerJobPhase.Creating => "creating",
        ContainerJobPhase.Starting => "starting",
        _ => "running",
    };
}

/// <summary>
/// Layer-by-layer pull ledger.
/// </summary>
internal sealed record ContainerPullSteps(IReadOnlyList<ContainerPullSteps.Layer> Layers, string? Status, long? TotalBytes, long DownloadedBytes)
{
    /// <summary>
    /// This holds before any progress arrives: no layers, no status, total unknown and zero bytes
    /// downloaded.
    /// </summary>
    public static ContainerPullSteps None { get; } = new([], null, null, 0);

    /// <summary>
    /// The layers are copied into a new list, so each step keeps the layer ids and statuses it had
    /// at that point.
    /// </summary>
    public static ContainerPullSteps Of(PullProgress progress) =>
        new([.. progress.Layers.Select(layer => new Layer(layer.Id, layer.Status))], progress.Status, progress.TotalBytes, progress.DownloadedBytes);

    public sealed record Layer(string Id, string Status);
}

/// <summary>
/// Everything known when a container job's answer is produced — when and how it stands, the pull and spawn fields it carried, and its buffered
/// output (the tail, how many leading bytes it cut off). Nullable/empty fields read `null`/"" when a kind or a stage doesn't bear on them.
/// </summary>
internal sealed record ContainerJobAnswer(string JobId, ContainerJobKind Kind, ContainerJobState State)
{
    public ContainerJobPhase? Phase { get; init; }

    public ContainerJobState? Ending { get; init; }

    public ContainerRef? Container { get; init; }

    public int? ExitCode { get; init; }

    public ContainerActionError? Error { get; init; }

    public string Stdout { get; init; } = "";

    public string Stderr { get; init; } = "";

    public int StdoutOffset { get; init; }

    public int StderrOffset { get; init; }

    public bool Truncated { get; init; }

    public ContainerPullSteps? Pull { get; init; }

    public PulledImage? Pulled { get; init; }

    public ContainerDetails? Started { get; init; }

    public StartOutcome? StartOutcome { get; init; }

    public IReadOnlyList<string> Warnings { get; init; } = [];

    public string? MadeNetwork { get; init; }

    public bool Removed { get; init; }

    public ExecStartFailure? StartFailure { get; init; }

    public ContainerActionError? StopFailure { get; init; }

    public int? PollAfterMs { get; init; }
}

/// <summary>
/// Each setter goes through the job list's Update, so every change to the job is made in one place.
/// </summary>
internal sealed class ContainerJobContext(ContainerJobs jobs, ContainerJobs.Job job)
{
    /// <summary>
    /// Marks the job as having moved into another phase.
    /// </summary>
    public void SetPhase(ContainerJobPhase phase) => jobs.Update(job, current => current.Phase = phase);

    /// <summary>
    /// This returns whatever the job list's Enter reports for moving into the phase.
    /// </summary>
    public bool Enter(ContainerJobPhase phase) => jobs.Enter(job, phase);

    public void SetPulling() => SetPull(ContainerPullSteps.None);

    public void SetPull(PullProgress progress) => SetPull(ContainerPullSteps.Of(progress));

    /// <summary>
    /// Every pull update forces the phase back to Pulling, so a progress report arriving after
    /// Creating or Starting would move the job back to Pulling.
    /// </summary>
    private void SetPull(ContainerPullSteps steps) => jobs.Update(job, current =>
    {
        current.Phase = ContainerJobPhase.Pulling;
        current.Pull = steps;
    });

    /// <summary>
    /// `madeNetwork` is the job's own working network, created by a network-family `run`/`create` — `null` for anything else, which worked on a
    /// network it was handed (or none).
    /// </summary>
    public void SetContainer(ContainerRef container, IEnumerable<string> warnings, string? madeNetwork = null)
    {
        // The warnings are copied into a list before the update, so a lazy or reused sequence from
        // the caller is enumerated once, here, and not inside the job update.
        IReadOnlyList<string> kept = [.. warnings];
        jobs.Update(job, current =>
        {
            current.Container = container;
            current.Warnings = kept;
            current.MadeNetwork = madeNetwork;
        });
    }

    public void SetRemoved(bool removed) => jobs.Update(job, current => current.Removed = removed);

    /// <summary>
    /// The reason a run or create was refused between container creation and start — kept separate from (and possibly beside) the container ref,
    /// like `madeNetwork`.
    /// </summary>
    public void SetStartFailure(ExecStartFailure? failure) => jobs.Update(job, current => current.StartFailure = failure);

    /// <summary>
    /// Stdout and stderr chunks go into the same spool, tagged by isError, in the order they
    /// arrive.
    /// </summary>
    public void Output(byte[] data, bool isError) => jobs.Update(job, current => current.Spool.Append(data, isError));

    /// <summary>
    /// Buffers the rest of an attached run's output and waits for its exit, noting the outcome on the job.
    /// </summary>
    public void Watch(DockerStreamHandle handle) => jobs.Watch(job, handle);
}
