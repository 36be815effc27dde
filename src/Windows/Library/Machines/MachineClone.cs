/*
 * Clones a VM in two steps. Prepare checks the source and builds a Plan (new id, name, folder and
 * settings) without writing anything. Make checks again that the VM is off, claims the new folder
 * and copies the disk and the Copied files into it. It then carries the account across and saves
 * the settings last. A failure inside Make releases the claim and removes the new account entry
 * and the folder. ShutDown lets a caller stop the VM beforehand, and NameFor picks a free default
 * name.
 */
using System.IO;
using DrataFen.Source.Machines;
using DrataFen.Source.Windows.Machine;

namespace DrataFen.Source.Windows.Library.Machines;

// A clone is a VM's files copied into a new VM: a disk of its own, its own id and MAC address, and its account
// carried over in the credential store.
internal static class MachineClone
{
    /// <summary>
    /// Source and Original describe the VM being cloned; Folder and Settings describe the clone,
    /// and Folder doesn't exist yet.
    /// </summary>
    internal sealed record Plan(string Source, HyperVMachineSettings Original,
        string Folder, HyperVMachineSettings Settings);

    // What a clone carries beyond the disk: the VM's guest state and its Linux description.
    private static readonly string[] Copied = { "Machine.vmgs", "Linux.json" };

    public static Plan Prepare(string folder, string name, IEnumerable<string> names)
    {
        var original = HyperVMachineSettings.Load(folder);
        var linux = LinuxMachine.Load(folder);
        if (linux is { Stage: LinuxStage.Installing })
            throw new IOException(string.Format(Locale.Localized("CloneInstalling"), original.Name, linux.Name));
        // Make checks this again, since the VM can be started between Prepare and Make.
        if (IsRunning(original.Id) || MachineService.IsSuspended(folder))
            throw new IOException(string.Format(Locale.Localized("CloneShutDownFirst"), original.Name));
        // A null or blank name falls back to NameFor's default.
        name = name?.Trim();
        if (string.IsNullOrEmpty(name)) name = NameFor(original.Name, names);
        if (name.Length > 128 || name.Any(char.IsControl))
            throw new IOException(Locale.Localized("CloneBadName"));
        // Everything else, including the disk's file name, is copied from the original; the MAC
        // address and the media list are cleared.
        var settings = original with { Id = Guid.NewGuid(), Name = name, MacAddress = null, Media = [] };
        // Trimming the separator first makes "D:\VMs\Web\" give "D:\VMs" rather than "D:\VMs\Web",
        // so the clone is made beside its source.
        var location = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(folder));
        return new Plan(folder, original, MachineFolders.NewFolder(location, name), settings);
    }

    public static void Make(Plan plan, Action<double> progress, Action<string> log, CancellationToken cancel)
    {
        if (IsRunning(plan.Original.Id) || MachineService.IsSuspended(plan.Source))
            throw new IOException(string.Format(Locale.Localized("CloneShutDownFirst"), plan.Original.Name));
        DiskCompaction.Wait(plan.Source, plan.Original.Disk);
        // A folder that appeared after Prepare is never reused.
        if (Directory.Exists(plan.Folder) || File.Exists(plan.Folder))
            throw new IOException($"{plan.Folder} is there already.");
        Directory.CreateDirectory(plan.Folder);
        FileStream claim;
        // Claim's CreateNew fails while another process holds the lock file, which is reported
        // here as that.
        try { claim = MachineFolders.Claim(plan.Folder); }
        catch (IOException) { throw new IOException($"{plan.Folder} is being made by another of DrataFen's processes."); }

        try
        {
            // New.json goes first, so the folder is listed as being made while the disk is copied;
            // Machine.json is saved only at the end.
            MachineFolders.WriteNew(plan.Folder, plan.Settings);
            log($"Cloning “{plan.Original.Name}” ({plan.Original.Id}) from {plan.Source}.");
            var started = DateTime.UtcNow;
            DiskCopy.Copy(Path.Combine(plan.Source, plan.Original.Disk),
                Path.Combine(plan.Folder, plan.Settings.Disk), progress, cancel);
            log($"Copied its disk in {(DateTime.UtcNow - started).TotalSeconds:F0} s: " +
                $"{WindowsMedia.Bytes(new FileInfo(Path.Combine(plan.Folder, plan.Settings.Disk)).Length)}.");
            foreach (var file in Copied)
                if (File.Exists(Path.Combine(plan.Source, file)))
                    File.Copy(Path.Combine(plan.Source, file), Path.Combine(plan.Folder, file));
            // A cancel here, after the file copies, still goes through the cleanup below.
            cancel.ThrowIfCancellationRequested();
            if (MachineAccount.Load(plan.Original.Id) is var (user, password))
                MachineAccount.Save(plan.Settings.Id, user, password);
            plan.Settings.Save(plan.Folder);
            MachineOptions.ForClone(plan.Folder);
        }
        catch
        {
            claim.Dispose();
            MachineAccount.Delete(plan.Settings.Id);
            try { Directory.Delete(plan.Folder, recursive: true); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            { log("The clone's folder stayed: " + exception.Message); }
            throw;
        }
        claim.Dispose();

        // Once the clone exists, failures here are only logged.
        try
        {
            File.Delete(Path.Combine(plan.Folder, MachineFolders.NewFile));
            File.AppendAllLines(Path.Combine(plan.Folder, "Engine.log"),
                [$"{DateTime.Now:HH:mm:ss} Cloned from “{plan.Original.Name}” ({plan.Original.Id}), {plan.Source}."]);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { log("After the clone: " + exception.Message); }
    }

    // Shuts a VM down for its clone, resuming a suspended one first; false when it's still running after three
    // minutes.
    public static bool ShutDown(string folder, Guid id, Action<string> log)
    {
        if (!IsRunning(id))
        {
            if (!MachineService.IsSuspended(folder)) return true;
            log("Resuming it, to shut it down for its clone.");
            MachineService.Start(folder, log);
        }
        MachineService.ShutDown(id);
        log("Shutting it down, to clone it.");
        // Polls once a second, 180 times: about three minutes.
        for (var second = 0; second < 180; second++)
        {
            if (!IsRunning(id)) return true;
            Thread.Sleep(1000);
        }
        log("It didn't shut down within 3 minutes.");
        return false;
    }

    public static string NameFor(string name, IEnumerable<string> names)
    {
        var taken = names.ToHashSet(StringComparer.CurrentCultureIgnoreCase);
        var first = string.Format(Locale.Localized("CloneName"), name);
        // The numbered form starts at 2 and counts up until a name isn't taken, with names
        // compared ignoring case in the current culture.
        for (var number = 2; taken.Contains(first);) first = string.Format(Locale.Localized("CloneNameNumbered"), name, number++);
        return first;
    }

    // Whether the service has this VM running; false when the service can't be asked.
    private static bool IsRunning(Guid id)
    {
        try { return MachineService.List().Any(running => running.Id == id); }
        catch (MachineServiceException) { return false; }
    }
}
