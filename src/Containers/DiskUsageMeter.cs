using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;

// Docker's disk usage can only be measured while the VM runs. The last figures are kept
// in a file, so that they can still be shown while the VM is stopped.

namespace DrataFen.Source.Containers;

/// <summary>Measures Docker's disk usage inside the VM and keeps the last figures in a file.</summary>
sealed class DiskUsageMeter
{
    readonly string file, dataDisk;
    readonly Func<(bool Running, int Boot, DateTime Began)> vm;
    readonly Func<string, TimeSpan, string> run;
    readonly Func<DockerDiskUsage.Kinds, bool, string> command;
    readonly object condition = new();
    bool measuring;
    /// <summary>What the last measurement asked for and got, partial included, so that a caller
    /// which wants less neither waits on nor repeats one that has, and one that wants more does.</summary>
    (DockerDiskUsage.Kinds Kinds, DockerDiskUsage.Measured Measured)? attempt;
    int buildChanges;    // counts build changes, so a measurement knows whether one happened while it ran
    bool idleTooSlow;
    int? stoppedBoot;

    // What was measured of this VM, if anything was.
    IdleRun idle;

    DockerDiskUsage.Cache cache = new();

    public DiskUsageMeter(string file, string dataDisk,
        Func<(bool Running, int Boot, DateTime Began)> vm,
        Func<string, TimeSpan, string> run,
        Func<DockerDiskUsage.Kinds, bool, string> command)
    {
        this.file = file; this.dataDisk = dataDisk; this.vm = vm; this.run = run; this.command = command;
        // A missing, unreadable or non-object file leaves the empty cache.
        try { if (File.Exists(file) && Json.Parse(File.ReadAllBytes(file)) is JsonObject json) cache = new(json); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>The last answer: nothing if the disk does not exist, measured by the VM if it is
    /// running, the cache otherwise.</summary>
    public DockerDiskUsage.Sizes Sizes(DockerDiskUsage.Kinds kinds)
    {
        // With the data disk gone any kept figures describe nothing, so a non-empty cache is reset
        // and saved once.
        if (!File.Exists(dataDisk)) { lock (condition) if (cache.Containers.Count > 0 || cache.Volumes.Count > 0
                || cache.BuildCacheKnown || cache.BuildKitBytes is not null) { cache = new(); Save(); } return new(); }
        var running = vm().Running;
        if (running)
        {
            var m = Measure(kinds, false);
            if (m is { Complete: true }) lock (condition) { var (build, size) = cache.IdleBuildCache; return new()
            {
                Containers = new(m.Containers), Volumes = new(m.Volumes), Exact = true,
                // The VM's own cache, or what is still on disk if it could not be listed;
                // served records are copies.
                BuildCache = m.BuildCache?.Select(record => (JsonObject)record.DeepClone()).ToList() ?? build,
                BuildCacheBytes = m.BuildCache is null ? size : null
            }; }
        }
        // The running state is read again, so figures from a VM that stopped during the
        // measurement can still count as exact.
        var now = vm().Running; lock (condition) { var (build, size) = cache.IdleBuildCache; return new()
        {
            Containers = new(cache.Containers), Volumes = new(cache.Volumes),
            // Exact only while the disk really is the one these numbers describe.
            Exact = !now && cache.ExactFor is not null && cache.ExactFor == Stamp(dataDisk),
            BuildCache = build, BuildCacheBytes = size
        }; }
    }

    /// <summary>Whether there may be build cache on the disk. With nothing known, yes.</summary>
    public bool MayHaveBuildCache(bool all)
    {
        if (!File.Exists(dataDisk)) return false;
        // Shared records never count; unless all is asked, frontend and internal records do not
        // either.
        lock (condition) return !cache.BuildCacheKnown || cache.BuildCacheStale || cache.BuildKitBytes is not null
            || cache.BuildCache.Any(record => DockerDiskUsage.Bool(record["Shared"]) != true && (all || DockerDiskUsage.Text(record["Type"]) is not ("frontend" or "internal")));
    }

    /// <summary>Start measuring the VM that is stopping, at most once, if its records would
    /// otherwise be lost; report whether a stop arriving while that runs can wait for it.</summary>
    public bool HoldsIdleStop()
    {
        var (running, boot, began) = vm();
        if (!running) return false;
        IdleRun mine;
        lock (condition)
        {
            // An entry for this boot, begun no earlier than this VM, means a measurement was
            // already started for this run; no second one is queued.
            if (idle?.Boot == boot && idle.Began >= began)
            {
                if (!idle.Running) return false;
                // A stop may wait only while the run is younger than the allowance, 25 seconds by
                // default; past that the flag stops further idle runs until a quick complete one
                // clears it.
                if (DateTime.UtcNow - idle.Began < IdleHoldLimit) return true;
                // A measurement that will not finish while the guest waits for one is no measurement.
                idleTooSlow = true;
                return false;
            }
            // One that didn't fit the allowance takes a stop as it comes.
            if (idleTooSlow) return false;
            mine = new(boot, DateTime.UtcNow) { Running = true };
            idle = mine;
        }
        ThreadPool.QueueUserWorkItem(_ =>
        {
            var m = Measure(DockerDiskUsage.Kinds.All, fresh: true);
            bool owned;
            lock (condition)
                if (owned = idle == mine) { mine.Running = false; mine.Complete = m?.Complete ?? false; }
            if (owned) IdleMeasured?.Invoke();
        });
        return true;
    }

    public Action IdleMeasured { get; set; }
    public TimeSpan IdleHoldLimit { get; set; } = TimeSpan.FromSeconds(25);

    /// <summary>Measure within <paramref name="timeout"/> and keep the result in <c>idle</c>,
    /// to be claimed by <see cref="VmStopped"/> when the stop comes. Returns the VM's boot count,
    /// or null when it wasn't running.</summary>
    public int? MeasureBeforeQuit(bool last, TimeSpan timeout)
    {
        var (running, boot, began) = vm();
        if (!running) return null;
        var started = DateTime.UtcNow;
        var m = Measure(DockerDiskUsage.Kinds.All, fresh: true, timeout: timeout,
            deadline: started + timeout);
        // Last holds only when the VM did not begin after this measurement started, so a restart
        // in between makes the figures count as taken before its use.
        var unused = vm().Began <= started;
        lock (condition)
            idle = new(boot, started) { Running = false, Complete = m?.Complete ?? false, Last = last & unused };
        return boot;
    }

    /// <summary>Wait until the VM that was boot <paramref name="boot"/> has been reported stopped,
    /// up to <paramref name="timeout"/>.</summary>
    public void WaitForStop(int boot, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        // Monitor.Wait releases the lock until VmStopped pulses, and the loop checks the boot
        // again after each wake.
        lock (condition) while (stoppedBoot is not { } b || b != boot)
        {
            var left = deadline - DateTime.UtcNow;
            if (left <= TimeSpan.Zero || !Monitor.Wait(condition, left)) break;
        }
    }

    /// <summary>A build changed the build cache: what is known of it is stale.</summary>
    public void BuildChanged()
    {
        lock (condition)
        {
            ++buildChanges;
            if (cache.BuildCacheStale) return;
            cache.BuildCacheStale = true;
            Save();
        }
    }

    /// <summary>A VM that ran has gone; its figures stay in the file, and count as exact for the
    /// disk only if a complete measurement was taken after the VM was last used.
    /// <paramref name="containersRan"/> tells that containers ran since then.</summary>
    public void VmStopped(int boot, DateTime lastUse, bool containersRan = false)
    {
        lock (condition)
        {
            var done = idle;
            // Exact needs a complete run of this same boot with no containers since, and either
            // taken as the last before quit or begun after the last use.
            var exact = done is not null && done.Boot == boot && done.Complete
                && !containersRan && (done.Last || done.Began >= lastUse);
            idle = null;
            // Clearing the attempt also stops a waiting caller from being handed a result of the
            // VM that has just stopped.
            attempt = default; // the result of work the VM has torn down is never the answer now
            cache.ExactFor = exact ? Stamp(dataDisk) : null;
            Save();
            stoppedBoot = boot;
            Monitor.PulseAll(condition);
        }
    }

    /// <summary>A volume the caller deleted by name is gone from the figures.</summary>
    public void Forget(string name)
    {
        lock (condition)
        {
            // An in-flight listing was issued before the delete; its result must not bring the volume back.
            if (measuring) removedWhileMeasuring.Add(name);
            if (!cache.Volumes.ContainsKey(name) && attempt?.Measured?.Volumes.ContainsKey(name) != true) return;
            cache.Volumes.Remove(name);
            attempt = default;
            Save();
        }
    }

    readonly HashSet<string> removedWhileMeasuring = new();

    /// <summary>Run the daemon's own report, within <paramref name="timeout"/>, at most one
    /// at a time; merge what it answered for into the cache and the file. Null if it could
    /// not be run; partial otherwise (see <see cref="DockerDiskUsage.Parse"/>).</summary>
    DockerDiskUsage.Measured Measure(
        DockerDiskUsage.Kinds kinds, bool fresh, TimeSpan? timeout = null, DateTime? deadline = null)
    {
        var wait = timeout ?? TimeSpan.FromSeconds(60);
        bool cold;
        int at;
        lock (condition)
        {
            bool joined = false;
            while (measuring)
            {
                joined = true;
                if (deadline is not { } d) { Monitor.Wait(condition); continue; }
                var left = d - DateTime.UtcNow;
                // A deadline that passes while another measurement runs gives null rather than a
                // result this call did not take.
                if (left <= TimeSpan.Zero || !Monitor.Wait(condition, left)) return null;
            }
            // Having waited for another measurement, its result will do if it covered these kinds.
            if (joined && !fresh && attempt is var (tried, got) && tried.Covers(kinds)) return got;
            measuring = true;
            // The command is told the build cache is cold when nothing is known of it or a build
            // made it stale.
            cold = !cache.BuildCacheKnown || cache.BuildCacheStale;
            at = buildChanges;
        }
        var started = DateTime.UtcNow;
        // With a deadline the command gets the time left, at least 100 ms and at most the timeout;
        // with 5 s left and a 60 s timeout it gets 5 s.
        var limit = deadline is { } until
            ? TimeSpan.FromTicks(Math.Min(wait.Ticks, Math.Max(TimeSpan.FromMilliseconds(100).Ticks, (until - started).Ticks)))
            : wait;
        var result = (DockerDiskUsage.Measured)null;
        try { if (run(command(kinds, cold), limit) is { } json) result = DockerDiskUsage.Parse(json, kinds); }
        finally { lock (condition)
        {
            measuring = false;
            // A volume removed while this listing ran must not come back from it.
            if (result is not null) foreach (var name in removedWhileMeasuring) result.Volumes.Remove(name);
            removedWhileMeasuring.Clear();
            attempt = (kinds, result);
            if (result is not null)
            {
                // Whether a build changed while the command ran is passed on, so build cache read
                // before that change is not taken as current.
                cache.Merge(result, buildChanges != at);
                Save();
                // A complete measurement within the allowance re-arms measuring on an idle stop.
                if (result.Complete && DateTime.UtcNow - started < IdleHoldLimit) idleTooSlow = false;
            }
            Monitor.PulseAll(condition);
        } }
        return result;
    }

    void Save()
    {
        // Writing a temporary file and moving it over the old one keeps a whole file in place if
        // the write fails; failures are ignored and the cache stays in memory.
        try { File.WriteAllBytes(file + ".tmp", Json.Data(cache.Json)); File.Move(file + ".tmp", file, true); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    public static string Stamp(string path)
    {
        try { var info = new FileInfo(path); return info.Exists ? info.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture) : null; }
        catch (IOException) { return null; } catch (UnauthorizedAccessException) { return null; }
    }

    sealed class IdleRun(int boot, DateTime began)
    {
        public int Boot { get; } = boot;
        public DateTime Began { get; } = began;
        public bool Running { get; set; }
        public bool Complete { get; set; }
        /// <summary>Began after the VM's last use, so nothing ran since.</summary>
        public bool Last { get; set; }
    }
}
