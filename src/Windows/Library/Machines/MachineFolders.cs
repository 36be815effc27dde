using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using DrataFen.Source.Machines;
using DrataFen.Source.Service;

namespace DrataFen.Source.Windows.Library.Machines;

// The folders VMs' files live in: the program's own, and any others the user has added. A new VM is made in a
// folder of its own under one of them.
internal static class MachineFolders
{
    public const string NewFile = "New.json";
    private const string StatusFile = "Making.txt";
    private const string ClaimFile = "Making.lock";

    /// <summary>
    /// Function code and flags passed to SHFileOperation.
    /// </summary>
    private const uint Delete = 3;
    private const ushort Silent = 0x0004;
    private const ushort NoConfirmation = 0x0010;
    private const ushort AllowUndo = 0x0040;
    private const ushort WantNukeWarning = 0x4000;

    private static string LocationsFile => Path.Combine(FilePaths.AppData, "Locations.json");

    /// The program's folder first, then the others in the order they were added.
    public static IReadOnlyList<string> Locations()
    {
        // The program's own folder is always first and can't be removed; the file only holds the
        // others.
        var locations = new List<string> { FilePaths.Machines };
        try
        {
            // Relative paths, non-strings and duplicates ignoring case are dropped; an unreadable
            // or missing file leaves only the program's folder.
            if (JsonNode.Parse(File.ReadAllText(LocationsFile)) is JsonArray array)
                foreach (var path in array.Select(node => (string?)node).OfType<string>())
                    if (Path.IsPathFullyQualified(path) && !locations.Contains(path, StringComparer.OrdinalIgnoreCase))
                        locations.Add(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { }
        return locations;
    }

    public static void AddLocation(string location)
    {
        var all = Locations();
        if (all.Contains(location, StringComparer.OrdinalIgnoreCase)) return;
        Directory.CreateDirectory(FilePaths.AppData);
        File.WriteAllText(LocationsFile,
            new JsonArray([.. all.Skip(1).Append(location).Select(path => (JsonNode?)path)]).ToJsonString());
    }

    public static void RemoveLocation(string location)
    {
        var kept = Locations().Skip(1).Where(kept => !string.Equals(kept, location, StringComparison.OrdinalIgnoreCase));
        Directory.CreateDirectory(FilePaths.AppData);
        File.WriteAllText(LocationsFile, new JsonArray([.. kept.Select(path => (JsonNode?)path)]).ToJsonString());
    }

    /// The VMs' folders in every location there is, each location's by name, and whether each is made (a Machine.json)
    /// or one a session started making (a New.json only): what the Machines tab lists, and how it sees one come or go.
    public static List<(string Folder, bool Made)> Machines() =>
        // A location on a drive that isn't there has no VMs to show now.
        [.. Locations().Where(Directory.Exists)
            .SelectMany(location => Directory.GetDirectories(location).Order(StringComparer.CurrentCultureIgnoreCase))
            .Select(folder => (Folder: folder, Made: File.Exists(Path.Combine(folder, "Machine.json"))))
            .Where(machine => machine.Made || File.Exists(Path.Combine(machine.Folder, NewFile)))];

    /// Why a folder can't hold VMs, or null when it can: it needn't exist yet, since it's made when used.
    public static string? LocationProblem(string location)
    {
        if (!Path.IsPathFullyQualified(location)) return $"{location} isn't a folder's full path.";
        if (File.Exists(location)) return $"{location} is a file, not a folder.";
        // Hyper-V keeps a VM's disk open on a local drive: one that isn't there, or a disc, can't hold it.
        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(location))!);
        if (!drive.IsReady) return $"{location} is on a drive that isn't connected.";
        if (drive.DriveType is DriveType.CDRom or DriveType.Network)
            return $"{location} is on a {(drive.DriveType == DriveType.CDRom ? "disc" : "network drive")}: a VM's disk needs a drive of this PC.";
        // Inside the Base OS folder, or a VM's own folder, a location's VMs would be taken for its files.
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(location)) + Path.DirectorySeparatorChar;
        if (full.StartsWith(Path.TrimEndingDirectorySeparator(FilePaths.BaseOS) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return $"{location} is inside DrataFen's Base OS folder.";
        for (var folder = Path.TrimEndingDirectorySeparator(full); folder is not null; folder = Path.GetDirectoryName(folder))
            if (File.Exists(Path.Combine(folder, "Machine.json")) || File.Exists(Path.Combine(folder, NewFile)))
                return $"{location} is inside the VM in {folder}.";
        return null;
    }

    /// A new VM's folder under a location: its name, made safe for a Windows file name, uniqued against it.
    public static string NewFolder(string location, string name)
    {
        // Invalid file-name characters become hyphens, and trailing dots and spaces go since
        // Windows drops them; e.g. "a:b." becomes "a-b", then "a-b 2" if that exists.
        var safe = new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c).ToArray())
            .Trim().TrimEnd('.');
        if (safe.Length == 0) safe = "VM";
        var folder = Path.Combine(location, safe);
        var number = 2;
        while (Directory.Exists(folder)) folder = Path.Combine(location, $"{safe} {number++}");
        return folder;
    }

    public static void WriteNew(string folder, HyperVMachineSettings settings) =>
        File.WriteAllText(Path.Combine(folder, NewFile), JsonSerializer.Serialize(settings));

    /// Marks a folder as being made, or as failed, with the step it's at; null takes the mark away.
    public static void WriteStatus(string folder, string? status, bool failed = false)
    {
        var file = Path.Combine(folder, StatusFile);
        try
        {
            // Marks are written only into a folder that still exists, so a status update can't
            // recreate a deleted folder.
            if (status is null) File.Delete(file);
            else if (Directory.Exists(folder)) File.WriteAllText(file, (failed ? "failed\n" : "making\n") + status);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    public static (bool Failed, string Step)? ReadStatus(string folder)
    {
        try
        {
            var lines = File.ReadAllText(Path.Combine(folder, StatusFile)).Split('\n', 2);
            // Anything but a first line of exactly "failed" counts as still making; the step may
            // be empty.
            return (lines[0] == "failed", lines.Length > 1 ? lines[1] : "");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return null; }
    }

    /// Held open and unshared for as long as the caller keeps it, and deleted when it's closed.
    public static FileStream Claim(string folder) =>
        new(Path.Combine(folder, ClaimFile), FileMode.CreateNew, FileAccess.Write, FileShare.None,
            1, FileOptions.DeleteOnClose);

    // Whether another of DrataFen's processes holds the folder: the claim's open unshared by its holder, so opening it
    // fails while it's held, and succeeds when it's only left behind.
    public static bool IsBeingMade(string folder)
    {
        var file = Path.Combine(folder, ClaimFile);
        if (!File.Exists(file)) return false;
        // Opening succeeds only if nobody holds it unshared, meaning the file is stale.
        try { new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete).Close(); return false; }
        catch (IOException) { return true; }
        catch (UnauthorizedAccessException) { return true; }
    }

    // A folder with a New description is a VM a session has started making: its settings, or null when that's not
    // what the folder is — made already, or the description missing or unreadable.
    public static HyperVMachineSettings? ReadNew(string folder)
    {
        try
        {
            // A Machine.json means the VM was finished, whatever New.json says.
            if (File.Exists(Path.Combine(folder, "Machine.json"))) return null;
            return JsonSerializer.Deserialize<HyperVMachineSettings>(File.ReadAllText(Path.Combine(folder, NewFile)));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        { return null; }
    }

    /// <summary>
    /// Laid out as SHFILEOPSTRUCTW; field order and types must stay as they are for the
    /// marshalling.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FileOperation
    {
        public nint Window;
        public uint Function;
        public string From;
        public string To;
        public ushort Flags;
        [MarshalAs(UnmanagedType.Bool)] public bool Aborted;
        public nint NameMappings;
        public string? ProgressTitle;
    }

    [DllImport("shell32.dll", EntryPoint = "SHFileOperationW", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref FileOperation operation);

    /// The folder (and so the VM's disk in it) to the Recycle Bin, where the files can be taken back from. False
    /// when the operation was aborted.
    public static bool Recycle(string path, nint owner)
    {
        var operation = new FileOperation
        {
            Window = owner,
            Function = Delete,
            From = Path.GetFullPath(path) + "\0\0",
            Flags = Silent | NoConfirmation | AllowUndo | WantNukeWarning
        };
        var failed = SHFileOperation(ref operation);
        // A nonzero return is a failure code from the shell, thrown as a Win32Exception.
        if (failed != 0) throw new Win32Exception(failed);
        return !operation.Aborted;
    }
}
