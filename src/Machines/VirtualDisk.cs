using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DrataFen.Source.Machines;

/// <summary>
/// Virtual hard disks (.vhdx), through <c>virtdisk.dll</c>: making them, differencing disks on
/// a parent, merging one into its parent, and where a disk's parent is.
/// </summary>
internal static class VirtualDisk
{
    /// <summary>The Microsoft vendor every VHD and VHDX is of.</summary>
    private static readonly Guid Microsoft = new("EC984AEC-A0F9-47E9-901F-71415A66345B");
    private const uint VhdxDevice = 3;

    private const int OpenNoParents = 1;
    private const uint AccessNone = 0, AccessMetaOps = 0x200000;
    private const int InfoParentLocation = 3, InfoProviderSubtype = 7;
    private const uint DifferencingSubtype = 4;
    private const int SetParentPathWithDepth = 4;
    private const int InsufficientBuffer = 122;

    /// <summary>Opens a disk without its parents, to read or change what it says of itself.</summary>
    public static SafeFileHandle Open(string path, bool readOnly)
    {
        var type = new StorageType { DeviceId = 0, VendorId = Guid.Empty };
        // Version 2 asks for no access mask: GetInfoOnly and ReadOnly say what the handle is for.
        var parameters = new OpenParameters { Version = 2, First = readOnly ? 1 : 0, ReadOnly = readOnly ? 1 : 0 };
        Check(OpenVirtualDisk(ref type, path, AccessNone, OpenNoParents, ref parameters, out SafeFileHandle handle), "open", path);
        return handle;
    }

    /// <summary>The parent a differencing disk names, or null when it is a disk of its own.</summary>
    public static string? Parent(SafeFileHandle disk)
    {
        byte[] subtype = Information(disk, InfoProviderSubtype);
        if (BitConverter.ToUInt32(subtype, 8) != DifferencingSubtype) return null;
        // Resolved or not, the buffer after the flag holds the paths it stores, one after another.
        byte[] location = Information(disk, InfoParentLocation);
        string[] paths = System.Text.Encoding.Unicode.GetString(location, 12, location.Length - 12)
            .Split('\0', StringSplitOptions.RemoveEmptyEntries);
        // The absolute path is the one that names the file; a volume path or a relative one
        // doesn't alone.
        return paths.Select(stored => stored.StartsWith(@"\\?\", StringComparison.Ordinal) ? stored[4..] : stored)
            .FirstOrDefault(Path.IsPathFullyQualified) ?? paths.FirstOrDefault();
    }

    /// <summary>The parent the disk at <paramref name="path"/> names, even one that isn't there any more.</summary>
    public static string? StoredParent(string path)
    {
        using SafeFileHandle disk = Open(path, true);
        return Parent(disk);
    }

    /// <summary>Points a differencing disk at its parent's new place.</summary>
    public static unsafe void SetParent(string path, string parent)
    {
        using SafeFileHandle disk = Open(path, false);
        // The parameters are the version, then, at a pointer's alignment, the depth of the disk
        // whose parent this is (the disk itself) and the parent's path.
        nint text = Marshal.StringToHGlobalUni(parent);
        nint info = Marshal.AllocHGlobal(32);
        try
        {
            new Span<byte>((void*)info, 32).Clear();
            Marshal.WriteInt32(info, SetParentPathWithDepth);
            Marshal.WriteInt32(info, 8, 1);
            Marshal.WriteIntPtr(info, 16, text);
            Check(SetVirtualDiskInformation(disk, info), "set the parent of", path);
        }
        finally
        {
            Marshal.FreeHGlobal(info);
            Marshal.FreeHGlobal(text);
        }
    }

    /// <summary>Makes an empty dynamically growing VHDX of at most <paramref name="bytes"/>.</summary>
    public static IDisposable Create(string path, ulong bytes) => Make(path, bytes, null);

    /// <summary>Makes <paramref name="child"/>, a VHDX that keeps only what changes from <paramref name="parent"/>.</summary>
    public static void CreateDifferencing(string child, string parent) => Make(child, 0, parent).Dispose();

    /// <summary>Writes a differencing disk's changes into its parent.</summary>
    public static void MergeIntoParent(string path)
    {
        var type = new StorageType { DeviceId = 0, VendorId = Guid.Empty };
        // Version 1 with a read-write depth of two: the disk and its parent, which the merge
        // writes.
        var parameters = new OpenParameters { Version = 1, First = 2 };
        Check(OpenVirtualDisk(ref type, path, AccessMetaOps, 0, ref parameters, out SafeFileHandle disk), "open", path);
        using (disk)
        {
            var merge = new MergeParameters { Version = 1, MergeDepth = 1 };
            Check(MergeVirtualDisk(disk, 0, ref merge, nint.Zero), "merge", path);
        }
    }

    private static SafeFileHandle Make(string path, ulong bytes, string? parent)
    {
        var type = new StorageType { DeviceId = VhdxDevice, VendorId = Microsoft };
        var parameters = new CreateParameters { Version = 2, MaximumSize = bytes, ParentPath = parent };
        Check(CreateVirtualDisk(ref type, path, AccessNone, nint.Zero, 0, 0, ref parameters, nint.Zero,
            out SafeFileHandle handle), "make", path);
        return handle;
    }

    /// <summary>One kind of information about the disk, as the buffer the API filled.</summary>
    private static byte[] Information(SafeFileHandle disk, int version)
    {
        uint size = 1024;
        while (true)
        {
            var buffer = new byte[size];
            BitConverter.GetBytes(version).CopyTo(buffer, 0);
            int result = GetVirtualDiskInformation(disk, ref size, buffer, out uint used);
            if (result == InsufficientBuffer) continue;
            Check(result, "read", "the disk");
            return buffer[..(int)Math.Max(used, Math.Min(size, 16))];
        }
    }

    private static void Check(int result, string action, string path)
    {
        if (result != 0)
            throw new IOException($"Windows couldn't {action} {path}: {new Win32Exception(result).Message}", result);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct StorageType
    {
        public uint DeviceId;
        public Guid VendorId;
    }

    /// <summary>The open parameters of versions 1 and 2: RWDepth or GetInfoOnly comes first.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct OpenParameters
    {
        public int Version;
        public int First;
        public int ReadOnly;
        public Guid ResiliencyGuid;
        public Guid SnapshotId;
    }

    /// <summary>The create parameters of version 2; the union after the version is 8-aligned.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CreateParameters
    {
        public int Version;
        private int alignment;
        public Guid UniqueId;
        public ulong MaximumSize;
        public uint BlockSizeInBytes;
        public uint SectorSizeInBytes;
        public uint PhysicalSectorSizeInBytes;
        public string? ParentPath;
        public string? SourcePath;
        public int OpenFlags;
        public StorageType ParentVirtualStorageType;
        public StorageType SourceVirtualStorageType;
        public Guid ResiliencyGuid;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MergeParameters
    {
        public int Version;
        public uint MergeDepth;
    }

    [DllImport("virtdisk.dll", CharSet = CharSet.Unicode)]
    private static extern int OpenVirtualDisk(ref StorageType type, string path, uint access, int flags,
        ref OpenParameters parameters, out SafeFileHandle handle);

    [DllImport("virtdisk.dll", CharSet = CharSet.Unicode)]
    private static extern int CreateVirtualDisk(ref StorageType type, string path, uint access, nint securityDescriptor,
        int flags, uint providerFlags, ref CreateParameters parameters, nint overlapped, out SafeFileHandle handle);

    [DllImport("virtdisk.dll")]
    private static extern int GetVirtualDiskInformation(SafeFileHandle disk, ref uint size, byte[] info, out uint used);

    [DllImport("virtdisk.dll")]
    private static extern int SetVirtualDiskInformation(SafeFileHandle disk, nint info);

    [DllImport("virtdisk.dll")]
    private static extern int MergeVirtualDisk(SafeFileHandle disk, int flags, ref MergeParameters parameters, nint overlapped);
}
