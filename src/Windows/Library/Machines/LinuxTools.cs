/*
 * Finds the Linux helper's files in the tools folder and turns them into what a Linux machine's
 * first start needs. Folder is the gate for everything else: it is non-null only when both
 * dratafen-tools.py and version.txt exist, and Version, GpuArchive and FirstStart each read it
 * again and return null without it. GpuArchive packs the optional gpu subfolder into an in-memory
 * gzipped tar, which FirstStart adds to its file list under GpuArchiveName.
 */
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;

namespace DrataFen.Source.Windows.Library.Machines;

internal static class LinuxTools
{
    /// <summary>
    /// The archive's file name on the Linux disk; FirstStart places it under
    /// /usr/lib/dratafen-tools.
    /// </summary>
    public const string GpuArchiveName = "dratafen-gpu.tar.gz";
    /// <summary>
    /// The GNOME Shell extension's directory on the Linux disk; FirstStart writes extension.js and
    /// metadata.json into it.
    /// </summary>
    private const string Extension = "/usr/share/gnome-shell/extensions/dratafen-tools@melsavel.com";

    /// <summary>
    /// Each read checks the disk again, so the members below take it once into a local rather than
    /// reading it repeatedly.
    /// </summary>
    public static string? Folder =>
        global::DrataFen.Source.Machines.WindowsDisk.Tools is { } tools &&
        File.Exists(Path.Combine(Path.Combine(tools, "Linux"), "dratafen-tools.py")) &&
        File.Exists(Path.Combine(Path.Combine(tools, "Linux"), "version.txt"))
                ? Path.Combine(tools, "Linux")
                : null;

    public static string? Version
    {
        get
        {
            var folder = Folder;
            if (folder is null) return null;
            try
            {
                // Trimmed, so a file holding "1.2\n" gives "1.2"; a file that is empty or only
                // whitespace counts as having no version.
                var text = File.ReadAllText(Path.Combine(folder, "version.txt")).Trim();
                return text.Length > 0 ? text : null;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }
    }

    public static byte[]? GpuArchive()
    {
        var folder = Folder;
        // Without a gpu subfolder there is no archive, and FirstStart adds nothing for it.
        if (folder is null || !Directory.Exists(Path.Combine(folder, "gpu"))) return null;
        var directory = Path.Combine(folder, "gpu");
        try
        {
            using var output = new MemoryStream();
            // Both streams leave their inner stream open, so closing this block finishes the tar's
            // end blocks and then the gzip footer while the MemoryStream stays readable for
            // ToArray.
            using (var gzip = new GZipStream(output, CompressionLevel.SmallestSize, true))
            using (var writer = new TarWriter(gzip, TarEntryFormat.Ustar, true))
            {
                // Ordinal sorting gives the same entry order on every run, whatever order the file
                // system enumerates in.
                foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories)
                             .Order(StringComparer.Ordinal))
                {
                    using var data = File.OpenRead(file);
                    // Entry names are relative to gpu with forward slashes, so gpu\a\b.sh becomes
                    // a/b.sh; every entry gets mode 0644 and the file's UTC write time.
                    writer.WriteEntry(new UstarTarEntry(TarEntryType.RegularFile,
                            Path.GetRelativePath(directory, file).Replace('\\', '/'))
                        {
                            DataStream = data,
                            Mode = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead |
                                   UnixFileMode.OtherRead,
                            ModificationTime = File.GetLastWriteTimeUtc(file)
                        });
                }
            }
            return output.ToArray();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    // What to add to a Linux machine's disk: the helper itself, its autostarts, its GNOME Shell extension and core,
    // and, where there are any, its GPU helpers carried as one archive; then the commands that switch the helper on
    // and keep the machine from sleeping.
    public static (List<(string Path, byte[] Content, string Mode)> Files, List<string[]> Commands)? FirstStart()
    {
        var folder = Folder;
        var version = Version;
        if (folder is null || version is null) return null;
        // Each tuple is the path on the Linux disk, its bytes and an octal mode string; only the
        // Python script is executable. The version is written both to version.txt and to
        // shell/current, and the same version names core.js's folder.
        var files = new List<(string, byte[], string)>
        {
            ("/usr/lib/dratafen-tools/dratafen-tools.py", Read("dratafen-tools.py"), "0755"),
            ("/usr/lib/dratafen-tools/version.txt", System.Text.Encoding.UTF8.GetBytes(version + "\n"), "0644"),
            ("/etc/systemd/system/dratafen-tools.service", Read("dratafen-tools.service"), "0644"),
            ("/etc/xdg/autostart/dratafen-tools-session.desktop", Read("dratafen-tools-session.desktop"), "0644"),
            ("/usr/lib/dratafen-tools/dratafen-tools.png", Read("dratafen-tools.png"), "0644"),
            ("/usr/share/applications/com.melsavel.dratafen.tools.installer.desktop",
                Read("dratafen-tools-installer.desktop"), "0644"),
            (Extension + "/extension.js", Read("dratafen-tools-shell-loader.js"), "0644"),
            (Extension + "/metadata.json", Read("dratafen-tools-shell.json"), "0644"),
            ($"/usr/lib/dratafen-tools/shell/{version}/core.js", Read("dratafen-tools-shell.js"), "0644"),
            ("/usr/lib/dratafen-tools/shell/current", System.Text.Encoding.UTF8.GetBytes(version + "\n"), "0644")
        };
        var gpu = GpuArchive();
        if (gpu is not null) files.Add(("/usr/lib/dratafen-tools/" + GpuArchiveName, gpu, "0644"));
        // The daemon-reload comes first so systemd reads the new unit file before enable --now
        // starts it. The last command masks every sleep, suspend and hibernate target.
        var commands = new List<string[]>
        {
            new[] { "systemctl", "daemon-reload" },
            new[] { "systemctl", "enable", "--now", "dratafen-tools.service" },
            new[]
            {
                "systemctl", "mask", "sleep.target", "suspend.target", "hibernate.target", "hybrid-sleep.target",
                "suspend-then-hibernate.target"
            }
        };
        return (files, commands);

        // Folder only vouches for the script and version.txt, so a missing file among the others
        // makes File.ReadAllBytes throw out of FirstStart.
        byte[] Read(string name) => File.ReadAllBytes(Path.Combine(folder, name));
    }
}
