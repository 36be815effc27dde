using System.IO;
using System.Text;
using DrataFen.Source.Service;
#pragma warning disable CA1822

namespace DrataFen.Source.Containers;

#region ContainerPaths

/// <summary>
/// Paths and names for one engine root; two roots get different pipes, flags and stop events so
/// both can run side by side.
/// </summary>
sealed class ContainerPaths(string root)
{
    #region Our files

    public const int VmVersion = 1;
    public const int VmMinimumVersion = 1;

    public string Root { get; } = Path.GetFullPath(root);
    public static string DefaultRoot => Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
            "DrataFen", "Containers");
    public static ContainerPaths Current => new(DefaultRoot);
    /// <summary>
    /// Compared without trailing backslashes and ignoring case, so a root written as
    /// "...\Containers\" still counts as the default.
    /// </summary>
    public bool IsDefault => string.Equals(
        Root.TrimEnd('\\'), Path.GetFullPath(DefaultRoot).TrimEnd('\\'),
        StringComparison.OrdinalIgnoreCase);

    public string EnabledKey => IsDefault ? "Containers" : "Containers." + Root;
    public bool IsTurnedOn => AppDefaults.Flag(EnabledKey);
    public void SetTurnedOn(bool on) => AppDefaults.SetFlag(EnabledKey, on);

    /// <summary>
    /// The default root keeps the plain pipe name; any other root adds eight hex digits of a hash
    /// of its lower-cased path, so the same folder in any casing gets the same pipe.
    /// </summary>
    public string PipeName => IsDefault ? "dratafen-docker" : "dratafen-docker-" + Hash;
    public string BuildKitPipeName => IsDefault ? "dratafen-buildkit" : "dratafen-buildkit-" + Hash;
    public string DockerHost => $@"npipe:////./pipe/{PipeName}";
    public string BuildKitHost => $@"npipe:////./pipe/{BuildKitPipeName}";
    string Hash => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
        Encoding.UTF8.GetBytes(Root.ToLowerInvariant()))).ToLowerInvariant()[..8];

    /// <summary>The newest copy of our VM files among those we make.</summary>
    public string Vm
    {
        get
        {
            // Looks from the newest release down to the oldest still accepted, and takes the first
            // folder holding both the kernel and the root disk.
            for (int version = VmVersion; version >= VmMinimumVersion; version--)
                if (HasVmFiles(VmFolder(version))) return VmFolder(version);
            // With no complete copy anywhere, this names the newest release's folder, where new
            // files are expected to go.
            return VmFolder(VmVersion);
        }
    }
    public string VmVersions => Path.Combine(Root, "VM");
    public string VmFolder(int version) => Path.Combine(VmVersions, version.ToString());
    public static bool HasVmFiles(string folder) =>
        File.Exists(Path.Combine(folder, "vmlinuz")) &&
        File.Exists(Path.Combine(folder, "root.vhd"));
    /// <summary>The release this folder's VM files are, from its name.</summary>
    public int VmFilesVersion => int.TryParse(Path.GetFileName(Vm), out int name) ? name : 0;
    public string Kernel => Path.Combine(Vm, "vmlinuz");
    public string RootDisk => Path.Combine(Vm, "root.vhd");
    public string DataDisk => Path.Combine(Root, "data.vhdx");
    public string Blobs => Path.Combine(Root, "Blobs");
    public string Bundles => Path.Combine(Root, "Bundles");
    public string Logs => Path.Combine(Root, "Logs");
    public string Transfers => Path.Combine(Root, "Transfers");
    public string Images => Path.Combine(Root, "images.json");
    public string State => Path.Combine(Root, "state.json");
    /// <summary>How this VM identifies itself on the network.</summary>
    public string MachineIdentifier => Path.Combine(Root, "machine-id");
    /// <summary>The network card's address the VM keeps.</summary>
    public string MacAddress => Path.Combine(Root, "mac-address");
    /// <summary>Where the VM's console is written.</summary>
    public string ConsoleLog => Path.Combine(Root, "console.log");
    public string Settings => Path.Combine(Root, "settings.json");

    /// <summary>Set to ask the engine to stop, which shuts the VM down.</summary>
    public string StopEvent => $@"Local\DrataFen-Containers-{Hash}";
    /// <summary>Held by the running engine.</summary>
    public string Lock => Path.Combine(Root, "engine.lock");
    public string EngineFailure => Path.Combine(Root, "engine-status.json");
    public string Log => IsDefault
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DrataFen",
            "Logs", "Containers.log")
        : Path.Combine(Root, "Containers.log");
    /// <summary>IDs removed from the engine that are still to be passed on.</summary>
    public string PendingRemovals => Path.Combine(Root, "pending-removals");
    /// <summary>How much each image's layers add up to, and when that was.</summary>
    public string DiskUsage => Path.Combine(Root, "disk-usage.json");
    /// <summary>What a client asked for that the engine does not support yet, as it happened.</summary>
    public string Unsupported => Path.Combine(Root, "unsupported.log");
    /// <summary>Whether the engine was left running, so it can come back.</summary>
    public string ServiceState => Path.Combine(Root, "service-state.json");

    #endregion

    #region Paths

    /// <summary>
    /// Digests such as "sha256:abc" become "sha256-abc", since a colon cannot appear in a Windows
    /// file name.
    /// </summary>
    public string Blob(string digest) => Path.Combine(Blobs, digest.Replace(':', '-'));

    /// <summary>Creates the engine's folders, which must be inside a folder the VM shares.</summary>
    public void Prepare()
    {
        // Checked before any folder is made, so a root outside the shared folder leaves nothing
        // behind and fails with status 500.
        if (!ContainerFolders.IsShared(Root))
            throw new ContainerError("The container engine's folder must be in your user folder, " +
                "which the VM shares: " + Root, 500);
        foreach (string folder in new[] { Root, Blobs, Bundles, Logs, Transfers })
            Directory.CreateDirectory(folder);
    }

    #endregion
}

#endregion

#region ContainerFolders

/// <summary>
/// The folders the VM can see and where each lands inside it, which is fixed when the VM starts and only
/// changes by a restart - both the VM and the containers inside take their folders from the same list.
/// </summary>
static class ContainerFolders
{
    /// <summary>The folders a container can mount, under the names the VM gives them.</summary>
    public static IReadOnlyList<string> Shared { get; } =
    [
        // Everything in your user's folder, because that is where your work is
        Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)).TrimEnd('\\')
    ];

    /// <summary>
    /// Each entry is "index:parent-in-VM"; the profile C:\Users\you gives "0:/mnt/host/c/Users", so
    /// the index counts from zero in list order.
    /// </summary>
    public static string CommandLine => "vmfuse=" + string.Join(',', Shared.Select((folder, index) =>
        $"{index}:{VmPath(Path.GetDirectoryName(folder)!)}"));

    public static bool IsShared(string path)
    {
        // Matching needs a backslash after the shared folder, so C:\Users\you2 does not count as
        // inside C:\Users\you.
        string full = Path.GetFullPath(path).TrimEnd('\\');
        return Shared.Any(folder =>
            full.Equals(folder, StringComparison.OrdinalIgnoreCase) ||
            full.StartsWith(folder + '\\', StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Where a folder of this PC is inside the VM, <c>/mnt/host/c/Users/you/data</c>.</summary>
    public static string VmPath(string path)
    {
        string full = Path.GetFullPath(path);
        // Only drive-letter paths are accepted; a UNC path or a device path gets status 400.
        if (full.Length < 2 || full[1] != ':' || !char.IsAsciiLetter(full[0]))
            throw new ContainerError("Only folders on this PC's drives go into containers: " + path, 400);
        string rest = full[2..].Replace('\\', '/').TrimEnd('/');
        // C:\Users\you\data becomes /mnt/host/c/Users/you/data, and a drive root C:\ becomes
        // /mnt/host/c.
        return $"/mnt/host/{char.ToLowerInvariant(full[0])}{rest}";
    }

    /// <summary>The folder of this PC a mount's source is, or <c>null</c> when it is not one of ours.</summary>
    public static string? PcPath(string source)
    {
        // A path that already starts with a drive letter is only normalised, with forward slashes
        // turned to backslashes.
        if (source.Length >= 2 && source[1] == ':' && char.IsAsciiLetter(source[0]))
            return Path.GetFullPath(source.Replace('/', '\\'));
        // A container's details name a folder inside the VM, so bring it back to this PC
        foreach (string prefix in new[] { "/run/desktop/mnt/host/", "/mnt/host/", "//", "/" })
            if (source.StartsWith(prefix, StringComparison.Ordinal))
            {
                string rest = source[prefix.Length..];
                // Stops at the first matching prefix that is not followed by a single letter and
                // then either a slash or nothing, so "/usr/x" is not read as drive u.
                if (rest.Length == 0 || !char.IsAsciiLetter(rest[0]) || rest.Length > 1 && rest[1] != '/') break;
                // "/mnt/host/c/Users/x" becomes C:\Users\x, and "/c" on its own becomes C:\.
                return Path.GetFullPath(char.ToUpperInvariant(rest[0]) + @":\" + rest[Math.Min(2, rest.Length)..]
                    .Replace('/', '\\'));
            }
        return null;
    }
}
#endregion
