/*
 * Plans and carries out moving a VM's folder to another location, renaming it in place on the same
 * drive or copying it file by file across drives. Prepare checks that the VM is off and that the
 * target is valid, is not the current parent and is not inside the VM, then picks the new folder
 * and, across drives, checks free space, and returns a Plan. Move checks again, waits on disk
 * compaction, renames or copies, then Follow points snapshot parents and media paths at the new
 * folder. Across drives, Machine.json reaches the new folder only after every other file is
 * copied.
 */
using System.IO;
using DrataFen.Source.Machines;
using DrataFen.Source.Service;

namespace DrataFen.Source.Windows.Library.Machines;

/// <summary>What moving a VM would do, and what it couldn't.</summary>
internal static class MachineMove
{
   /// <summary>What Machine.json is renamed to while a copy across drives is being finished.</summary>
   private const string MovedFile = "Machine.json.moved";

   /// <summary>Works out whether the VM can be moved and to what, without moving it.</summary>
   public static Plan Prepare(string folder, string location)
   {
      var settings = HyperVMachineSettings.Load(folder);
      if (IsRunning(settings.Id) || MachineService.IsSuspended(folder))
         throw new IOException(string.Format(Locale.Localized("MoveShutDownFirst"), settings.Name));
      var problem = MachineFolders.LocationProblem(location);
      if (problem != null) throw new IOException(problem);
      // Full paths without a trailing separator make the comparisons below match, so "D:\VMs\" and
      // "D:\VMs" count as the same.
      var source = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
      location = Path.TrimEndingDirectorySeparator(Path.GetFullPath(location));
      // A location that is already the folder's parent would move it nowhere.
      if (string.Equals(Path.GetDirectoryName(source), location, StringComparison.OrdinalIgnoreCase))
         throw new IOException(string.Format(Locale.Localized("MoveSameLocation"), settings.Name));
      // Adding a separator to both sides stops a bare prefix from matching: source "D:\VMs\A"
      // catches "D:\VMs\A" and "D:\VMs\A\x" but not "D:\VMs\AB".
      if ((location + Path.DirectorySeparatorChar).StartsWith(source + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
         throw new IOException(Locale.Localized("MoveIntoItself"));
      Directory.CreateDirectory(location);
      var destination = MachineFolders.NewFolder(location, Path.GetFileName(source));
      // With the same root, Move can rename the folder; otherwise it must copy.
      var sameDisk = string.Equals(Path.GetPathRoot(source), Path.GetPathRoot(destination), StringComparison.OrdinalIgnoreCase);
      long bytes = 0;
      if (!sameDisk)
      {
         // Files skips Making.lock, so this total covers the same files that Copy reads.
         bytes = Files(source).Sum(file => new FileInfo(file).Length);
         var free = new DriveInfo(Path.GetPathRoot(destination)!).AvailableFreeSpace;
         // 1L << 30 is 1 GiB kept spare, so 40 GiB of files needs at least 41 GiB free.
         if (free < bytes + (1L << 30))
            throw new IOException(string.Format(Locale.Localized("MoveNoRoom"),
               settings.Name, WindowsMedia.Bytes(bytes), WindowsMedia.Bytes(free)));
      }
      return new(source, settings, destination, sameDisk, bytes);
   }

   /// <summary>Moves the VM and gives the folder it's at now.</summary>
   public static string Move(Plan plan, Action<double> progress, Action<string> log, CancellationToken cancel)
   {
      // The VM may have been started, or the folder taken, since Prepare ran.
      if (IsRunning(plan.Settings.Id) || MachineService.IsSuspended(plan.Source))
         throw new IOException(string.Format(Locale.Localized("MoveShutDownFirst"), plan.Settings.Name));
      if (Directory.Exists(plan.Folder) || File.Exists(plan.Folder))
         throw new IOException(plan.Folder + " is there already.");
      DiskCompaction.Wait(plan.Source, plan.Settings.Disk);
      var location = Path.GetDirectoryName(plan.Folder);
      // The default machines folder is not added as an extra location.
      if (!string.Equals(location, FilePaths.Machines, StringComparison.OrdinalIgnoreCase))
         MachineFolders.AddLocation(location);
      if (plan.SameDisk)
      {
         // An IOException here is rethrown with the VM's name and the original message.
         try { Directory.Move(plan.Source, plan.Folder); }
         catch (IOException ex) { throw new IOException(string.Format(Locale.Localized("MoveInUse"), plan.Settings.Name, ex.Message), ex); }
         log($"Moved “{plan.Settings.Name}” from {plan.Source} to {plan.Folder}.");
      }
      else Copy(plan, progress, log, cancel);
      // Both paths end here, and Follow reads the settings from the new folder.
      Follow(plan, log);
      return plan.Folder;
   }

   /// <summary>
   /// Across drives, copies it file by file, then sets the original's Machine.json aside as
   /// Machine.json.moved, copies it into the new folder, and deletes the old folder.
   /// </summary>
   private static void Copy(Plan plan, Action<double> progress, Action<string> log, CancellationToken cancel)
   {
      Directory.CreateDirectory(plan.Folder);
      FileStream claim;
      // The claim is held for the whole copy; failing to get it means another process holds the
      // folder.
      try { claim = MachineFolders.Claim(plan.Folder); }
      catch (IOException) { throw new IOException(plan.Folder + " is being made by another of DrataFen's processes."); }
      var status = Path.Combine(plan.Source, "Machine.json");
      var moved = Path.Combine(plan.Source, MovedFile);
      // Once Machine.json is in the new folder, a later failure must not delete that folder.
      var written = false;
      try
      {
         MachineFolders.WriteNew(plan.Folder, plan.Settings);
         log($"Moving “{plan.Settings.Name}” ({plan.Settings.Id}) from {plan.Source} to {plan.Folder}: {WindowsMedia.Bytes(plan.Bytes)}.");
         var started = DateTime.UtcNow;
         long done = 0;
         // Starting at -1 makes the first chunk always report progress.
         var shown = -1;
         // An 8 MiB buffer; the streams get a buffer size of 1 so they add no buffering of their
         // own.
         var buffer = new byte[8 << 20];
         foreach (var file in Files(plan.Source))
         {
            var name = Path.GetRelativePath(plan.Source, file);
            if (name.Equals("Machine.json", StringComparison.OrdinalIgnoreCase)) continue;   // written at the end
            var copy = Path.Combine(plan.Folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            using (var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.SequentialScan))
            using (var output = new FileStream(copy, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.SequentialScan))
            {
               // Setting the length first allocates the whole file before writing.
               output.SetLength(input.Length);
               for (int read; (read = input.Read(buffer)) > 0;)
               {
                  cancel.ThrowIfCancellationRequested();
                  output.Write(buffer, 0, read);
                  done += read;
                  // Progress is counted in thousandths and reported only when that changes: 3 GB
                  // of 12 GB gives 250, reported as 0.25; with nothing to copy it reports 1000.
                  var now = plan.Bytes == 0 ? 1000 : (int)(done * 1000 / plan.Bytes);
                  if (now != shown) { shown = now; progress(now / 1000.0); }
               }
            }
            File.SetLastWriteTimeUtc(copy, File.GetLastWriteTimeUtc(file));
            // Only the ReadOnly, Hidden and Archive attributes carry over.
            File.SetAttributes(copy, File.GetAttributes(file) & (FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.Archive));
         }
         cancel.ThrowIfCancellationRequested();
         // The last check before the settings file changes place.
         if (IsRunning(plan.Settings.Id)) throw new IOException(string.Format(Locale.Localized("MoveShutDownFirst"), plan.Settings.Name));
         // The original is renamed aside so the old folder no longer holds a Machine.json; if the
         // copy fails, it is renamed back and the old VM stays as it was.
         File.Move(status, moved);
         try { File.Copy(moved, Path.Combine(plan.Folder, "Machine.json")); }
         catch { File.Move(moved, status); throw; }
         written = true;
         log($"Copied it in {(DateTime.UtcNow - started).TotalSeconds:F0} s.");
      }
      catch
      {
         // On any failure the claim is released and, unless Machine.json already reached the new
         // folder, the partial copy is deleted before the exception goes on.
         claim.Dispose();
         if (!written)
            try { Directory.Delete(plan.Folder, true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { log("The move's folder stayed: " + ex.Message); }
         throw;
      }
      claim.Dispose();
      MachineFolders.WriteStatus(plan.Folder, null, false);
      try { File.Delete(Path.Combine(plan.Folder, "New.json")); }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { log("After the move: " + ex.Message); }
      try
      {
         // Read-only flags are cleared because a recursive delete fails on read-only files.
         foreach (var file in Directory.EnumerateFiles(plan.Source, "*", SearchOption.AllDirectories))
            if (File.GetAttributes(file).HasFlag(FileAttributes.ReadOnly))
               File.SetAttributes(file, File.GetAttributes(file) & ~FileAttributes.ReadOnly);
         // By now the new folder is whole, so failing to delete the old one is only logged.
         Directory.Delete(plan.Source, true);
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
      { log("The old folder stayed (" + ex.Message + "): " + plan.Source); }
   }

   /// <summary>Points the disks' parents and the media paths at the new folder.</summary>
   private static void Follow(Plan plan, Action<string> log)
   {
      var settings = HyperVMachineSettings.Load(plan.Folder);
      var snapshots = Path.Combine(plan.Folder, "Snapshots");
      // The main disk plus every .vhdx in Snapshots, keeping only files that exist.
      foreach (var disk in new[] { Path.Combine(plan.Folder, settings.Disk) }
         .Concat(Directory.Exists(snapshots) ? Directory.GetFiles(snapshots, "*.vhdx") : [])
         .Where(File.Exists))
      {
         var parent = VirtualDisk.StoredParent(disk);
         if (parent == null) continue;
         // The parent is looked for by name in the new Snapshots folder:
         // "D:\VMs\A\Snapshots\s1.vhdx" moved to "E:\VMs\A" becomes "E:\VMs\A\Snapshots\s1.vhdx".
         var file = Path.Combine(snapshots, Path.GetFileName(parent));
         if (string.Equals(parent, file, StringComparison.OrdinalIgnoreCase)) continue;
         if (!File.Exists(file))
            throw new IOException(Path.GetFileName(disk) + " builds on " + parent + ", which isn't in the VM's snapshots.");
         VirtualDisk.SetParent(disk, file);
         log(Path.GetFileName(disk) + " builds on " + file + " now.");
      }
      // Media inside the old folder are re-rooted, so "D:\VMs\A\iso\x.iso" becomes
      // "E:\VMs\A\iso\x.iso"; paths outside it stay as they are.
      var media = settings.Media
         .Select(path => path.StartsWith(plan.Source + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            ? Path.Combine(plan.Folder, path[(plan.Source.Length + 1)..]) : path)
         .ToList();
      // Settings are saved only when some media path changed.
      if (!media.SequenceEqual(settings.Media))
         (settings with { Media = media }).Save(plan.Folder);
      try
      {
         // A failure to write this log line is ignored, since the move is already done.
         File.AppendAllLines(Path.Combine(plan.Folder, "Engine.log"),
            [$"{DateTime.Now:HH:mm:ss} Moved here from {plan.Source}."]);
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
   }

   /// <summary>
   /// Making.lock is left out of both the size total and the copy.
   /// </summary>
   private static IEnumerable<string> Files(string folder) =>
      Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
         .Where(file => !Path.GetFileName(file).Equals("Making.lock", StringComparison.OrdinalIgnoreCase));

   /// <summary>
   /// When the service can't be reached, the VM counts as not running.
   /// </summary>
   private static bool IsRunning(Guid id)
   {
      try { return MachineService.List().Any(running => running.Id == id); }
      catch (MachineServiceException) { return false; }
   }

   /// <summary>Where it is, what it is, where it's going, whether it stays on the same disk, and how much there is to copy.</summary>
   internal sealed record Plan(string Source, HyperVMachineSettings Settings, string Folder, bool SameDisk, long Bytes);
}
