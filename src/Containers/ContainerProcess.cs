using System.Diagnostics;
using System.IO;
using DrataFen.Source.Service;

namespace DrataFen.Source.Containers;

/// <summary>
/// The container engine running, started again when it crashes - but not if it keeps crashing.
/// </summary>
sealed class ContainerProcess(ContainerPaths paths)
{
    // --- State ---------------------------------------------------------------

    Process? process;
    bool stopping;
    readonly List<DateTime> crashes = [];
    /// <summary>
    /// Captured on the thread that builds this, so exit handling runs on that thread.
    /// </summary>
    readonly SynchronizationContext? context = SynchronizationContext.Current;

    // --- Processes -----------------------------------------------------------

    public static string Executable => Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "DrataFen.exe");
    public Action<End>? OnEnd { get; set; }
    /// <summary>Called on the main thread whenever a new engine starts, including after a restart.</summary>
    public Action? OnStart { get; set; }

    /// <summary>The engine this runs, whether started or taken over from an earlier copy.</summary>
    public int? Pid
    {
        get
        {
            Process? started = process;
            // An exited process, or one that can no longer be queried, gives null.
            return started is null || HasExited(started) ? null : started.Id;
        }
    }

    public bool IsWaitingToRestart { get; private set; }

    /// <summary>Whether an engine runs, or is about to run again.</summary>
    public bool IsActive => Pid is not null || IsWaitingToRestart;

    public string Arguments => paths.IsDefault
        ? "--containers --service"
        : "--containers --service --root \"" + paths.Root + "\"";

    public void Start()
    {
        stopping = false;
        // Not in our job: it runs the VM, which holds the user's Docker containers and must never be ours to stop
        int pid = DetachedProcess.Start(Executable, Arguments, breakAway: paths.IsDefault);
        Follow(Process.GetProcessById(pid));
    }

    /// <summary>Follows an engine we did not start - the PC kept it running while we were updating - so this can stop it and not start another.</summary>
    public void Adopt(int pid)
    {
        // Following the same engine twice would attach a second exit handler.
        if (Pid == pid) return;
        try
        {
            stopping = false;
            Follow(Process.GetProcessById(pid));
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or
                System.ComponentModel.Win32Exception)
        { }
    }

    /// <summary>Whether an engine still holds this root's lock.</summary>
    public bool EngineHoldsFolder
    {
        get
        {
            if (!File.Exists(paths.Lock)) return false;
            try
            {
                using FileStream lockFile = new(paths.Lock, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                // Opening with no sharing works only when no engine has the lock; a sharing
                // failure means one still does.
                return false;
            }
            catch (IOException) { return true; }
            catch (UnauthorizedAccessException) { return false; }
        }
    }

    /// <summary>Stops the engine, which shuts the VM down and flushes its disks, and waits until nothing still holds the folder.</summary>
    public async Task Stop()
    {
        stopping = true;
        IsWaitingToRestart = false;
        // Nothing to set when no engine made the event.
        if (EventWaitHandle.TryOpenExisting(
                paths.StopEvent, out EventWaitHandle? stopEvent))
            using (stopEvent)
                stopEvent.Set();
        Process? target = process;
        if (target is null || HasExited(target))
        {
            // Taken over from an engine started earlier, so there is no Process object to wait on - ask it by pipe
            ContainerEngineStatus? status = await Task.Run(() =>
            {
                try { return ContainerEngineClient.Status(paths.PipeName); }
                catch (Exception ex) when (ex is ContainerError or DockerClientError or IOException
                    or System.Text.Json.JsonException)
                { return null; }
            });
            // Only a positive process ID is waited on.
            if (status is { Pid: > 0 })
                try { target = Process.GetProcessById(status.Pid); }
                catch (ArgumentException) { target = null; }
        }
        if (target is not null && !HasExited(target))
        {
            try
            {
                using CancellationTokenSource wait = new(TimeSpan.FromSeconds(45));
                await target.WaitForExitAsync(wait.Token);
            }
            // Could not stop the shutdown itself in time, so stop it now; closing every handle then stops the VM
            catch (OperationCanceledException)
            { try { target.Kill(); } catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { } }
        }
        // The engine's lock comes free a moment after it exits
        for (int waited = 0; waited < 50 && EngineHoldsFolder; waited++) await Task.Delay(100);
        process = null;
    }

    /// <summary>The same as Stop, but waits on the main thread - for a system change that cannot wait.</summary>
    public void StopNow()
    {
        stopping = true;
        IsWaitingToRestart = false;
        if (EventWaitHandle.TryOpenExisting(
                paths.StopEvent, out EventWaitHandle? stopEvent))
            using (stopEvent)
                stopEvent.Set();
        Process? target = process;
        if (target is null || HasExited(target)) return;
        // Blocks the calling thread for up to 45 seconds, and unlike Stop does not wait for the
        // lock to be free.
        if (target.WaitForExit(TimeSpan.FromSeconds(45))) return;
        try { target.Kill(); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { }
    }

    // --- Private methods -----------------------------------------------------

    /// <summary>Exited is whatever thread the engine ends on, and this posts to whichever thread created it.</summary>
    void Follow(Process followed)
    {
        process = followed;
        followed.EnableRaisingEvents = true;
        followed.Exited += (_, _) => Post(() => Exited(followed));
        // It can have exited before the handler was attached
        if (HasExited(followed)) Post(() => Exited(followed));
    }

    void Exited(Process ended)
    {
        // Stopping a taken-over engine is waiting on it, and a restart here would start one the user never asked for
        if (!ReferenceEquals(ended, process) || stopping) return;
        int code;
        try { code = ended.ExitCode; }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        { code = -1; }
        process = null;
        // It asked for a restart, so start a new engine at once
        if (code == DockerEngine.RestartCode)
        { Restart(after: TimeSpan.Zero); return; }
        if (code == 0) { OnEnd?.Invoke(End.Stopped); return; }

        // It crashed: start it again, but not forever - a build that always fails would otherwise spin
        DateTime now = DateTime.UtcNow;
        // Crashes older than two minutes are forgotten; a third crash within two minutes gives up
        // and reports Failing instead of restarting.
        crashes.RemoveAll(time => now - time > TimeSpan.FromMinutes(2));
        crashes.Add(now);
        if (crashes.Count >= 3)
        {
            crashes.Clear();
            OnEnd?.Invoke(End.Failing);
            return;
        }
        Restart(after: TimeSpan.FromSeconds(2));
    }

    /// <summary>
    /// Async void: any exception outside the caught ones would not be seen by a caller.
    /// </summary>
    async void Restart(TimeSpan after)
    {
        IsWaitingToRestart = true;
        OnEnd?.Invoke(End.Restarting);
        if (after > TimeSpan.Zero) await Task.Delay(after);
        // Stop clears the waiting flag, so a Stop during the delay cancels the restart.
        if (!IsWaitingToRestart || stopping) return;
        IsWaitingToRestart = false;
        try { Start(); OnStart?.Invoke(); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException or ArgumentException
            or InvalidOperationException)
        { OnEnd?.Invoke(End.Failing); }
    }

    void Post(Action action)
    {
        // With no context, the action runs on the thread that raised Exited.
        if (context is null) action();
        else context.Post(_ => action(), null);
    }

    static bool HasExited(Process followed)
    {
        try { return followed.HasExited; }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        { return true; }
    }

    public enum End { Stopped, Restarting, Failing }
}
