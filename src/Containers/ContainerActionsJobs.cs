using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
namespace DrataFen.Source.Containers;
/// <summary>
/// High-level container actions that run as background jobs.
/// </summary>
static class ContainerActionsJobs
{
    /// <summary>
    /// Pulls an image in the background.
    /// </summary>
    /// <remarks>The reference must take 1–512 bytes in UTF-8.</remarks>
    /// <param name="reference">The image reference, such as nginx or postgres:16. Surrounding whitespace doesn't count.</param>
    /// <param name="platform">An OS/architecture pair, such as linux/arm64 or linux/amd64/v8.</param>
    /// <param name="jobs">The job ledger that tracks the pull. Null uses the shared one.</param>
    /// <exception cref="ContainerActionError.BadArgument">The reference falls outside the required length.</exception>
    public static string StartPull(this ContainerActions actions, string reference, string? platform = null, ContainerJobs? jobs = null)
    {
        // Trimming comes first so a reference of only spaces counts as empty, and the byte limit
        // applies to the UTF-8 form, so a reference with multibyte characters reaches the limit in
        // fewer characters than 512.
        reference = reference.Trim();
        if (reference.Length == 0 || System.Text.Encoding.UTF8.GetByteCount(reference) > 512)
        {
            throw new ContainerActionError.BadArgument("Name the image with 1 to 512 characters, such as nginx or postgres:16.");
        }

        // The reference is checked before the job starts, so a bad reference throws to the caller
        // and no job is recorded.
        return (jobs ?? ContainerJobs.Shared).Start(
            ContainerJobKind.Pull,
            actions,
            context =>
            {
                context.SetPulling();
                var handle = new DockerStreamHandle();
                // The job watches the handle so that cancelling the job can stop the pull stream.
                context.Watch(handle);
                var pulled = actions.Pull(reference, platform, handle, context.SetPull);
                return new ContainerJobs.Outcome.Pulled(pulled);
            });
    }

    /// <summary>Creates a job that runs a container until it finishes or lets it continue in the background.</summary>
    /// <param name="spec">The container settings, including the image, the command, the name, and the engine limits.</param>
    /// <param name="policy">When to pull the image, such as only when it is missing.</param>
    /// <param name="attached">Whether to attach output and wait for the container to exit.</param>
    /// <param name="jobs">The job ledger that tracks the run. Null uses the shared one.</param>
    public static string StartRun(this ContainerActions actions, ContainerSpec spec, PullPolicy policy = PullPolicy.Missing, bool attached = false, ContainerJobs? jobs = null)
    {
        // This builds the create body only to fail early on a bad spec, before any job exists; its
        // result is discarded.
        ContainerActions.CreateBody(spec, actions.MadeBy);
        return (jobs ?? ContainerJobs.Shared).Start(
            ContainerJobKind.Run,
            actions,
            context =>
            {
                context.SetPhase(ContainerJobPhase.Creating);
                var handle = new DockerStreamHandle();
                context.Watch(handle);
                var created = actions.Create(spec, policy, handle, context.SetPull);
                context.SetContainer(new ContainerRef(created.Id, created.Name), created.Warnings, created.MadeNetwork);

                // Entering Starting can fail when the job was cancelled during create, so the
                // container is never started.
                if (!context.Enter(ContainerJobPhase.Starting))
                {
                    throw new OperationCanceledException();
                }
                if (!attached)
                {
                    // The detached path starts the container and returns its inspected state
                    // without waiting for it to exit.
                    var outcome = actions.StartByID(created.Id, created.Name);
                    return new ContainerJobs.Outcome.Started(actions.Inspect(created.Id), outcome);
                }
                return new ContainerJobs.Outcome.Exited(RunAttached(actions, created, spec.AutoRemove, spec.Tty, context));
            });
    }

    /// <summary>Attaches to a container before it starts, starts it, then waits for it to exit.</summary>
    static int? RunAttached(ContainerActions actions, CreatedContainer created, bool autoRemove, bool tty, ContainerJobContext context)
    {
        var segment = ContainerActions.Segment(created.Id);
        ContainerExitWait? exitWait = null;
        // With auto-remove, the engine may delete the container as soon as it exits, so the
        // removal wait must be registered before start or its exit code could be lost.
        if (autoRemove)
        {
            var wait = new ContainerExitWait(created.Id, "removed", actions);
            context.Watch(wait.Handle);
            if (!wait.WaitForHead(15))
            {
                // The wait is cancelled before throwing so its stream doesn't outlive the failed
                // job.
                wait.Cancel();
                throw wait.Failure ?? new ContainerActionError.TimedOut();
            }
            exitWait = wait;
        }

        var query = new List<(string Key, string Value)>
        {
            ("stream", "1"),
            ("stdout", "1"),
            ("stderr", "1"),
        };
        // Attaching before start keeps the first output from being missed; frames are decoded only
        // without a TTY, because a TTY stream carries raw bytes.
        var reader = new ContainerOutputReader(
            "POST", "/containers/" + segment + "/attach", created.Name, actions,
            (stream, data) => context.Output(data, stream == DockerLogDecoder.Stream.Stderr),
            query, null, !tty);
        context.Watch(reader.Handle);
        // Start must not run until the engine has answered the attach, otherwise early output can
        // be lost.
        if (!reader.WaitForHead(30))
        {
            reader.Cancel();
            exitWait?.Cancel();
            throw reader.Failure ?? new ContainerActionError.TimedOut();
        }

        context.SetPhase(ContainerJobPhase.Starting);
        StartOutcome? outcome;
        try
        {
            outcome = actions.StartByID(created.Id, created.Name);
        }
        catch (Exception error)
        {
            // After a failed start, the reader gets five seconds to drain any output the engine
            // already sent, then is cut off.
            if (!reader.Join(5))
            {
                reader.Cancel();
            }
            exitWait?.Cancel();
            if (error is ContainerActionError.StartFailed startFailed)
            {
                context.SetRemoved(startFailed.Removed);
            }
            throw;
        }

        context.SetPhase(ContainerJobPhase.Running);
        // Without auto-remove, a not-running wait supplies the exit code; it is skipped when the
        // engine reports the container still starting.
        if (exitWait is null && outcome != StartOutcome.StillStarting)
        {
            var wait = new ContainerExitWait(created.Id, "not-running", actions);
            context.Watch(wait.Handle);
            exitWait = wait;
        }
        // This waits with no timeout; the attach stream ends when the container's output closes.
        reader.Join();
        var exit = exitWait?.Result(30);
        exitWait?.Cancel();

        // A recorded exit from the removed wait means the engine removed the container.
        var removed = autoRemove && exit is not null;
        if (exit is null)
        {
            try
            {
                // When no exit code came from the wait, inspecting is the fallback; a missing
                // container under auto-remove means it was already removed, and other engine
                // errors leave the exit code null.
                exit = actions.Inspect(created.Id).State.ExitCode;
            }
            catch (ContainerActionError.NoSuchContainer)
            {
                removed = autoRemove;
            }
            catch (ContainerActionError)
            {
            }
        }
        if (autoRemove)
        {
            context.SetRemoved(removed);
        }
        return exit;
    }

    /// <summary>Creates a job that runs a command in a running container.</summary>
    /// <param name="container">The container that should run the command. Use its ID or name.</param>
    /// <param name="spec">The command, environment values, working directory, user, and terminal setting.</param>
    /// <param name="timeout">An optional time limit for the command, in seconds.</param>
    /// <param name="jobs">The job ledger that tracks the command. Null uses the shared one.</param>
    public static string StartExec(this ContainerActions actions, string container, ExecSpec spec, double? timeout = null, ContainerJobs? jobs = null)
    {
        jobs ??= ContainerJobs.Shared;
        // Room is checked and the exec is created before the job starts, so a full ledger or a bad
        // container throws to the caller.
        jobs.CheckRoom();
        var (found, exec) = actions.CreateExec(container, spec);
        var name = found.DisplayName;
        // The grace is read now and captured for the job's closure.
        var grace = jobs.Grace;
        return jobs.Start(
            ContainerJobKind.Exec,
            actions,
            context =>
            {
                context.SetPhase(ContainerJobPhase.Running);
                var path = "/exec/" + ContainerActions.Segment(exec);
                var reader = new ContainerOutputReader(
                    "POST", path + "/start", name, actions,
                    (stream, data) => context.Output(data, stream == DockerLogDecoder.Stream.Stderr),
                    null, new JsonObject { ["Detach"] = false, ["Tty"] = false });
                context.Watch(reader.Handle);
                if (timeout is { } limit)
                {
                    // The time limit starts only once the engine has begun the exec; one extra
                    // second is added on top of the limit.
                    if (reader.WaitForHead(30))
                    {
                        actions.LimitExec(exec, limit + 1, grace);
                    }
                }
                reader.Join();
                if (reader.Failure is { } error)
                {
                    throw error;
                }
                // Plain text instead of frames means the engine replied with a message, not
                // command output.
                if (reader.EngineText is { } text)
                {
                    throw text.Contains("is not running", StringComparison.Ordinal)
                        ? new ContainerActionError.NotRunning(name)
                        : new ContainerActionError.Refused(500, text);
                }
                DockerExecDetails details;
                try
                {
                    details = actions.Call("GET", path + "/json", null).Check(false).Decode<DockerExecDetails>();
                }
                catch (DockerAPIError api)
                {
                    throw new ContainerActionError.Refused(api.Status, api.EngineMessage);
                }
                // A missing exit code after the stream ended means either cancellation or a
                // command that never finished or never started.
                if (details.ExitCode is not { } code)
                {
                    if (reader.Handle.IsCancelled)
                    {
                        throw new OperationCanceledException();
                    }
                    throw new ContainerActionError.Refused(500, details.Running == true
                        ? "The command still runs, but its output stopped."
                        : "The command couldn't start.");
                }
                var (shownData, shownWhole) = reader.Shown;
                // The first 2048 bytes of output, and whether that is all of it, let a start
                // failure be told from normal output.
                context.SetStartFailure(ExecStartFailures.From(code, shownData, shownWhole));
                return new ContainerJobs.Outcome.Exited(code);
            },
            new ContainerRef(found.Id ?? container, name),
            exec,
            timeout);
    }
}
