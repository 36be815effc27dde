namespace DrataFen.Source.Windows.Library.Machines;

using System.Text.Json;
using System.Text.Json.Serialization;
using Source.Machines;

/// <summary>
/// A VM's snapshots, kept in a list of their own: each is a copy of the disk as it was, plus — where the VM was
/// suspended — the guest's memory, and taking, going back to and deleting them.
/// </summary>
internal static class MachineSnapshots {
    /// <summary>Changes are made one at a time.</summary>
    private static readonly SemaphoreSlim Changing = new(1, 1);

    /// <summary>
    /// Nulls are left out, so a Parent or Current of nothing doesn't appear in the list file at
    /// all.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    /// <summary>The state file, in the <c>Snapshots</c> subfolder (whose other files are the snapshots' own).</summary>
    private const string ListFile = "Snapshots.json";

    /// <summary>The snapshots that aren't deleted, oldest first, and the one the VM carries on from, if any.</summary>
    public static (IReadOnlyList<MachineSnapshot> All, Guid? Current) List(string folder) {
        var state = Read(folder);
        var shown = new List<MachineSnapshot>();
        shown.AddRange(state.Snapshots.Where(snapshot => !snapshot.Deleted).OrderBy(snapshot => snapshot.Created));
        return (shown.AsReadOnly(), state.Current);
    }

    /// <summary>The size of the snapshot's disk, or <c>0</c> where it can't be read.</summary>
    public static long Size(string folder, Guid id) {
        try { return new FileInfo(DiskOf(folder, id)).Length; } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return 0; }
    }

    /// <summary>Takes a snapshot of a VM that isn't running: its disk is frozen as it stands (with its saved memory when
    /// it's suspended), and the VM carries on through a differencing disk of its own on top of it.</summary>
    public static async Task<MachineSnapshot> Take(string folder, string name, Action<string> log) {
        name = Named(name);
        return await Change(folder, state => {
            var settings = HyperVMachineSettings.Load(folder);
            var disk = Path.Combine(folder, settings.Disk);
            var id = Guid.NewGuid();
            var frozen = DiskOf(folder, id);
            Directory.CreateDirectory(Path.GetDirectoryName(frozen)!);

            var suspended = MachineService.IsSuspended(folder);
            // The move must come before the copies and the new disk: the differencing disk is
            // created at the VM's own path, which has to be free.
            File.Move(disk, frozen); // the VM's own disk frozen as it stands; the new one is created on top of it below
            try {
                CopyIfThere(Path.Combine(folder, "Machine.vmgs"), FileOf(folder, id, ".vmgs"));
                if (suspended) File.Copy(Path.Combine(folder, "Saved.vmrs"), FileOf(folder, id, ".vmrs"));
                VirtualDisk.CreateDifferencing(disk, frozen);
            } catch {
                if (File.Exists(disk)) File.Delete(disk); // the difference it left, if that's where it got to
                // Only reached after the move succeeded, so the frozen disk is there to put back.
                File.Move(frozen, disk); // none of which was anything but a copy, so putting it back changes nothing
                DeleteIfThere(FileOf(folder, id, ".vmgs"));
                DeleteIfThere(FileOf(folder, id, ".vmrs"));
                throw;
            }
            // Read-only so nothing writes into a disk that later differencing disks depend on.
            File.SetAttributes(frozen, File.GetAttributes(frozen) | FileAttributes.ReadOnly);

            // The new snapshot hangs off whichever one the VM carried on from, and the VM now
            // carries on from it.
            var snapshot = new MachineSnapshot { Id = id, Name = name, Created = DateTime.Now, Parent = state.Current, Suspended = suspended };
            state.Snapshots.Add(snapshot);
            state.Current = id;
            log($"Took snapshot “{name}”{(suspended ? ", with the VM suspended" : "")}.");
            return snapshot;
        });
    }

    /// <summary>Takes a snapshot of a VM that's running: it's suspended, the snapshot's taken with its saved memory,
    /// and it's started again from where it was.</summary>
    public static async Task<MachineSnapshot> TakeRunning(string folder, Guid id, string name, Action<string> log) {
        log("Suspending it for a snapshot.");
        await Task.Run(() => {
            MachineService.Suspend(id, folder, log);
            // About ten seconds: a hundred checks of a hundred milliseconds; after that Take goes
            // ahead and refuses if it still runs.
            var down = 0; // waits up to about ten seconds for it to be gone from the running ones
            while (down++ < 100 && MachineService.List().Any(running => running.Id == id)) Thread.Sleep(100);
        });

        try {
            return await Take(folder, name, log);
        } finally {
            // Runs whether Take succeeded or threw, so the VM is never left suspended by a failed
            // snapshot.
            log("Going on from where it was."); // even if the snapshot failed, it resumes from its saved state
            await Task.Run(() => MachineService.Start(folder, log));
        }
    }

    /// <summary>Goes back to a snapshot: a fresh differencing disk on its disk becomes the VM's own (the snapshot's never
    /// touched), the memory's put back if there was any, and the deleted snapshots no longer needed are dropped.</summary>
    public static Task Revert(string folder, Guid id, Action<string> log) {
        return Change(folder, state => {
            var snapshot = Find(state, id);
            var settings = HyperVMachineSettings.Load(folder);
            var disk = Path.Combine(folder, settings.Disk);

            var fresh = disk + ".new"; // built beside it and moved over it
            // A left-over file would make the new differencing disk fail to be created.
            DeleteIfThere(fresh); // left by a revert that was interrupted
            VirtualDisk.CreateDifferencing(fresh, DiskOf(folder, id));
            // Overwriting last means an interrupted revert leaves the VM's old disk in place.
            File.Move(fresh, disk, true); // and the changes made since are gone from it
            CopyIfThere(FileOf(folder, id, ".vmgs"), Path.Combine(folder, "Machine.vmgs"));
            // Done before the snapshot's memory is copied in, so a suspended snapshot's state
            // isn't discarded after it's put back.
            MachineService.DiscardSavedState(folder); // its own saved state is from after the snapshot
            if (snapshot.Suspended) File.Copy(FileOf(folder, id, ".vmrs"), Path.Combine(folder, "Saved.vmrs"));

            state.Current = id; // ahead of collecting, so a disk it was using isn't taken from it
            Collect(folder, state, log);
            log($"Reverted to snapshot “{snapshot.Name}”.");
            return true;
        });
    }

    /// <summary>Deletes a snapshot: its saved memory goes at once. When it's the one the VM carries on from and nothing
    /// was taken on it, the VM's disk is merged into it and takes its place; otherwise it's only marked deleted, and its
    /// disk goes once nothing needs it.</summary>
    public static Task Delete(string folder, Guid id, Action<string> log) {
        return Change(folder, state => {
            var snapshot = Find(state, id);
            DeleteIfThere(FileOf(folder, id, ".vmgs"));
            DeleteIfThere(FileOf(folder, id, ".vmrs"));

            // Only a snapshot that nothing was taken on can be folded away at once.
            if (state.Snapshots.Count(other => other.Parent == id) == 0) {
                if (state.Current == id) {
                    var settings = HyperVMachineSettings.Load(folder);
                    var disk = Path.Combine(folder, settings.Disk); // the disk that's since it, folded into this snapshot's own below

                    var frozen = DiskOf(folder, id);
                    // The merge rewrites the parent disk, so the read-only mark from Take has to
                    // come off first.
                    File.SetAttributes(frozen, File.GetAttributes(frozen) & ~FileAttributes.ReadOnly); // the merge writes into its parent

                    log($"Merging the VM's disk into snapshot “{snapshot.Name}”'s…");
                    VirtualDisk.MergeIntoParent(disk);
                    // The merged parent replaces the differencing disk and the VM's disk name
                    // stays the same; Current goes back to the snapshot's own parent.
                    File.Move(frozen, disk, true); // now the VM's disk
                    state.Current = snapshot.Parent;
                    state.Snapshots.Remove(snapshot);
                } else {
                    // Not the current one, but a differencing disk of it may still be needed only
                    // by other deleted ones; Collect decides.
                    state.Snapshots[state.Snapshots.IndexOf(snapshot)] = snapshot with { Deleted = true, Suspended = false };
                }
            } else {
                // Still needed by what was taken after it, so only disappears from the lists
                state.Snapshots[state.Snapshots.IndexOf(snapshot)] = snapshot with { Deleted = true, Suspended = false };
            }
            Collect(folder, state, log);
            log($"Deleted snapshot “{snapshot.Name}”.");
            return true;
        });
    }

    public static Task Rename(string folder, Guid id, string name) {
        return Change(folder, state => {
            var snapshot = Find(state, id);
            state.Snapshots[state.Snapshots.IndexOf(snapshot)] = snapshot with { Name = Named(name) };
            return true;
        });
    }

    /// <summary>Takes away the deleted snapshots that neither the VM nor any other snapshot is carried on from, with
    /// their disks.</summary>
    private static void Collect(string folder, State state, Action<string> log) {
        // Loops until none are left, since removing one can leave its deleted parent with nothing
        // on it.
        while (state.Snapshots.FirstOrDefault(snapshot => snapshot.Deleted && state.Current != snapshot.Id && !state.Snapshots.Any(other => other.Parent == snapshot.Id)) is { } stale) {
            var disk = DiskOf(folder, stale.Id);
            try {
                if (File.Exists(disk)) {
                    File.SetAttributes(disk, File.GetAttributes(disk) & ~FileAttributes.ReadOnly);
                    File.Delete(disk);
                }
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
                log($"A deleted snapshot's disk stayed: {ex.Message}");
            }
            // Dropped from the list even if its disk couldn't be deleted, so the loop always ends.
            state.Snapshots.Remove(stale);
        }
    }

    /// <summary>
    /// Every change runs one at a time, refuses while the VM runs and writes the list back
    /// afterwards, even when the change throws, so files already moved stay recorded.
    /// </summary>
    private static async Task<T> Change<T>(string folder, Func<State, T> change) {
        await Changing.WaitAsync();
        try {
            return await Task.Run(() => {
                var settings = HyperVMachineSettings.Load(folder);
                // A running VM's disk can't be changed under it.
                if (MachineService.List().Any(running => running.Id == settings.Id)) throw new IOException(Locale.Localized("SnapshotWhileRunning"));
                // The disk can't be taken, merged or replaced while it's being compacted.
                DiskCompaction.Wait(folder, settings.Disk); // waits for a compaction of the disk to finish

                var state = Read(folder);
                try { return change(state); } finally { Write(folder, state); }
            });
        } finally {
            Changing.Release();
        }
    }

    /// <summary>
    /// Deleted snapshots count as missing, so they can't be renamed, reverted to or deleted twice.
    /// </summary>
    private static MachineSnapshot Find(State state, Guid id) => state.Snapshots.FirstOrDefault(snapshot => snapshot.Id == id && !snapshot.Deleted) ?? throw new IOException(Locale.Localized("SnapshotMissing"));

    /// <summary>The name's trimmed, defaulted to when it was taken where there is none, and cut to 128 characters.</summary>
    private static string Named(string name) {
        name = name.Trim();
        return name.Length == 0
            ? DateTime.Now.ToString("g")
            : name.Length > 128 ? name[..128] : name;
    }

    private static string DiskOf(string folder, Guid id) => FileOf(folder, id, ".vhdx");
    private static string FileOf(string folder, Guid id, string extension) => Path.Combine(folder, "Snapshots", id + extension);

    private static State Read(string folder) {
        // A list file that reads as null, or is absent with its folder, is taken as no snapshots
        // yet; a malformed one throws.
        try { return JsonSerializer.Deserialize<State>(File.ReadAllText(Path.Combine(folder, "Snapshots", ListFile)), Json) ?? new(); }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { return new(); }
    }

    private static void Write(string folder, State state) {
        var file = Path.Combine(folder, "Snapshots", ListFile);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(state, Json));
        // Written beside it and moved over it, so the list is never left half-written.
        File.Move(file + ".tmp", file, true);
    }

    /// <summary>Adds what a change did to the VM's Engine.log; a log that can't be written loses them, the change stands.</summary>
    public static async Task SaveCommands(string folder, List<string> lines) {
        if (lines.Count == 0) return;
        try { await File.AppendAllLinesAsync(Path.Combine(folder, "Engine.log"), lines); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static void CopyIfThere(string from, string to) { if (File.Exists(from)) File.Copy(from, to, true); }

    private static void DeleteIfThere(string path) { if (File.Exists(path)) File.Delete(path); }

    private sealed class State {
        /// <summary>What the VM's being carried on from now.</summary>
        public Guid? Current { get; set; }

        public List<MachineSnapshot> Snapshots { get; set; } = [];
    }
}
