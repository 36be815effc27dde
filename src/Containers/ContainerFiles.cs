using System.IO;
using System.IO.Compression;
using System.Net.Http;
using DrataFen.Source.Windows.Library.Machines;

namespace DrataFen.Source.Containers;

/// <summary>
/// The Linux for containers: the files package-vm-pc.sh built into vm.zip, fetched with <see cref="WindowsMedia.Get"/> as a hashed
/// download into <see cref="ContainerPaths.VmVersions"/>, then unpacked beside the zip as `<see cref="ContainerPaths.VmVersions"/>/1/`
/// with the zip deleted.
/// </summary>
static class ContainerFiles
{
    /// <summary>What the zip must hold; an archive from anything else is refused rather than unpacked.</summary>
    static readonly HashSet<string> Names = new(["vmlinuz", "root.vhd"]);

    /// <summary>
    /// The exact build package-vm-pc.sh printed. An empty hash marks it unset.
    /// </summary>
    public const string VmSha256 = "d1b9239a0c8bbac0c43ef45b0f8df218a07b9bbbe3527743de307d1c5695766f";
    public const long VmBytes = 52993998;

    /// <summary>Where a version of the build is downloaded from; the version number is the build's own, not the app's.</summary>
    public static Uri Remote(int version) => new($"https://files.downloads.example/containers/pc/x86_64/{version}/vm.zip");

    /// <summary>
    /// Checks version 1 only, whatever version Install was given.
    /// </summary>
    public static bool IsInstalled(ContainerPaths paths) => ContainerPaths.HasVmFiles(paths.VmFolder(1));

    public static async Task Install(HttpClient http, ContainerPaths paths, Action<long, long, double> progress, Action<string> status, CancellationToken cancel, Action<double>? unpacking = null, int version = 1, string sha256 = VmSha256, long bytes = VmBytes)
    {
        string ready = paths.VmFolder(version);
        // Already installed versions return before the hash check, so an unset hash only stops
        // fresh installs.
        if (ContainerPaths.HasVmFiles(ready)) return;
        if (sha256.Length == 0) throw new InvalidOperationException(
            "This DrataFen pins no Linux for containers (ContainerFiles.VmSha256): paste what package-vm-pc.sh printed.");

        Directory.CreateDirectory(paths.VmVersions);
        string zip = Path.Combine(paths.VmVersions, version + ".zip");
        await WindowsMedia.Get(http, new("vm.zip", Remote(version), "", bytes, "", sha256), zip, progress, status, cancel);

        // The build's two files out of the archive, into a partial folder first.
        string partial = ready + ".partial";
        // A partial folder left by an earlier failed run is cleared, so old files never mix with
        // this unpack.
        if (Directory.Exists(partial)) Directory.Delete(partial, true);
        Directory.CreateDirectory(partial);
        await Task.Run(() =>
        {
            using ZipArchive archive = ZipFile.OpenRead(zip);
            // Count and membership checked together, so a duplicate or extra entry is refused even
            // when both expected names appear, and the names can never reach outside the partial
            // folder.
            if (archive.Entries.Count != Names.Count || !archive.Entries.All(entry => Names.Contains(entry.FullName)))
                throw new InvalidDataException("The Linux for containers download holds other files than vmlinuz and root.vhd.");
            // At least 1, so an archive of empty files reports progress without dividing by zero.
            long total = Math.Max(1, archive.Entries.Sum(entry => entry.Length));
            long done = 0;
            unpacking?.Invoke(0);
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                using Stream from = entry.Open();
                using FileStream into = File.Create(Path.Combine(partial, entry.FullName));
                byte[] buffer = new byte[1 << 20];
                int read;
                // Cancellation is checked per 1 MiB buffer, so a large disk image stops promptly.
                while ((read = from.Read(buffer)) > 0) { cancel.ThrowIfCancellationRequested(); into.Write(buffer, 0, read); done += read; unpacking?.Invoke((double)done / total); }
            }
        }, cancel);
        // The version folder appears whole or not at all, so a cancelled or failed unpack never
        // leaves a folder that passes the file check.
        if (Directory.Exists(ready)) Directory.Delete(ready, true);
        Directory.Move(partial, ready);                 // `1` appears whole or not at all: a half-unpacked folder never carries the files
        // Deleted only after the move, so a failure before it leaves the zip behind.
        File.Delete(zip);
    }

    /// <summary>Drops every older version folder and zip, and anything else left beside the installed version's folder. Nothing unless
    /// version is installed; missing or in-use entries skipped.</summary>
    public static void RemoveOldVersions(ContainerPaths paths, int version = 1)
    {
        if (!ContainerPaths.HasVmFiles(paths.VmFolder(version)) || !Directory.Exists(paths.VmVersions)) return;
        foreach (string entry in Directory.EnumerateFileSystemEntries(paths.VmVersions))
        {
            string name = Path.GetFileName(entry);
            // Keeps the installed folder, every newer version and every name not starting with a
            // number; drops lower versions and leftovers of this one, such as "1.zip" or
            // "1.partial" beside "1".
            if (!int.TryParse(name.Split('.')[0], out int entryVersion) || entryVersion > version || entryVersion == version && name == version.ToString()) continue;
            try { if (Directory.Exists(entry)) Directory.Delete(entry, true); else File.Delete(entry); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
