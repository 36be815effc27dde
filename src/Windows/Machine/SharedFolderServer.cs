/*
 * Runs a FUSE file server over a socket that shows a set of host folders to a VM, each one as a
 * top-level directory under a single root. Serve reads length-framed requests and passes each to
 * Handle under one lock. Handle first calls Follow, which refreshes the folder table from either a
 * fixed list or the settings file and licence state, and then dispatches by opcode. Paths travel
 * as relative strings such as "share/sub/file". Node ids map to those strings through the nodes
 * and nodeIds tables, which keep lookup counts, and Absolute turns them into Windows paths. Open
 * files and directory listings sit in tables keyed by handle numbers drawn from one counter.
 */
using System.Buffers.Binary;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using DrataFen.Source.Service;

namespace DrataFen.Source.Windows.Machine;

/// <summary>
/// Serves Machine Settings' Shared folders to the VM through virtiofs: FUSE.
/// </summary>
internal sealed class SharedFolderServer
{
    /// <param name="machineFolder">The Machine folder to serve from - live: the folder list is re-read whenever the host writes its settings back, found by watching the file's own write time.</param>
    public SharedFolderServer(string machineFolder, Action<string> log) =>
    (this.machineFolder, this.log) = (machineFolder, log);

    /// <summary>Serves a fixed list of folders, with files owned by the given uid.</summary>
    public SharedFolderServer(IReadOnlyList<SharedFolder> fixedFolders, uint owner, Action<string> log)
        : this("", log) => (this.fixedFolders, this.owner) = (fixedFolders, owner);

    /// <summary>
    /// Only used as the name that connect and disconnect log lines give the peer.
    /// </summary>
    private string Client => fixedFolders != null ? "the VM's FUSE mount" : "Shared folders: virtiofs.exe in the VM";

    /// <summary>Follows the folder list off the settings file, and whether the licence still allows folder sharing.</summary>
    private void Follow()
    {
        // Runs at the start of every request, so folder and licence changes apply before the
        // request is handled. In fixed mode the list is only re-read while nothing has been
        // accepted from it.
        if (fixedFolders != null)
        {
            // A fixed list is read once; what's on it then is what's served.
            if (folderOrder.Count > 0) return;
            // Skips names containing '/', '\\' or ':', because any of them would break the
            // "share/rest" split used by FolderOf and Absolute. When two names differ only in
            // case, the first one wins, because the table ignores case.
            foreach (var folder in fixedFolders)
                if (!folders.ContainsKey(folder.Name) && folder.Name.IndexOfAny(['/', '\\', ':']) < 0)
                {
                    // Stores the resolved final path when it can be found, so that Child's
                    // containment check compares like with like. Otherwise it stores the full path
                    // with any trailing separator removed.
                    folders[folder.Name] = (FinalPath(folder.Path) ?? Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder.Path)), folder.ReadOnly);
                    folderOrder.Add(folder.Name);
                }
            return;
        }

        DateTime time;
        // The write time of Machine.json is the only change signal; its contents are read through
        // MachineOptions.ServedFolders further down.
        try { time = File.GetLastWriteTimeUtc(Path.Combine(machineFolder, "Machine.json")); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return; /* keep what's already served until there is something to follow */ }

        var off = LicensePolicy.IsOff(LicenseFeature.FolderSharing);
        // Nothing is rebuilt unless the file's write time or the licence state has changed since
        // the last call.
        if (time == settingsTime && off == sharingOff) return;
        settingsTime = time;
        // The first read under an expired licence closes every open file that isn't in a Folder copy.
        if (off && !sharingOff)
            foreach (var pair in files.ToList())
            {
                // The fileFolders value is the share name recorded by Opened. A handle with no
                // record is also closed.
                var (node, handle) = pair;
                if (!fileFolders.TryGetValue(node, out var folder) || !MachineOptions.IsCopy(folder))
                {
                    files.Remove(node);
                    fileFolders.Remove(node);
                    handle.Dispose();
                }
            }
        sharingOff = off;
        // The whole table is rebuilt, so a share that has been removed stops resolving. Node ids
        // that still point into it will fail with ENOENT in Absolute.
        folders.Clear();
        folderOrder.Clear();
        // Under an expired licence only the Folder copies are served.
        foreach (var folder in MachineOptions.ServedFolders(machineFolder))
        {
            if (off && !MachineOptions.IsCopy(folder.Name)) continue;
            if (!folders.ContainsKey(folder.Name) && folder.Name.IndexOfAny(['/', '\\', ':']) < 0)
            {
                folders[folder.Name] = (FinalPath(folder.Path) ?? Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder.Path)), folder.ReadOnly);
                folderOrder.Add(folder.Name);
            }
        }
    }

    /// <summary>
    /// Answers one connection's FUSE requests until it closes: each request is framed by its own
    /// length, the first word of its header, and each reply goes back whole. The hello was read
    /// and checked by the listener; requests of several connections are handled one at a time.
    /// </summary>
    public void Serve(System.Net.Sockets.Socket socket, byte[] hello)
    {
        // Requests are not read here until after the listener has consumed the hello.
        log($"{Client} connected.");
        try
        {
            var length = new byte[4];
            while (true)
            {
                GuestDevices.Read(socket, length);
                // The length word counts the whole request, itself included. A request that is
                // only a 40-byte header therefore arrives with size 40.
                var size = BinaryPrimitives.ReadUInt32LittleEndian(length);
                // A header is 40 bytes; a request past the limit would only fill memory.
                if (size is < 40 or > RequestLimit) throw new InvalidDataException($"A request of {size} bytes.");
                var request = new byte[size];
                // The length word is copied back in so that Handle sees the full request at its
                // usual offsets.
                length.CopyTo(request, 0);
                GuestDevices.Read(socket, request.AsSpan(4));
                byte[] reply;
                // The gate lock serialises every connection's requests over the shared tables.
                lock (gate) reply = Handle(request);
                // Forget and Interrupt take no reply.
                if (reply.Length > 0) socket.Send(reply);
            }
        }
        catch (Exception exception) when (exception is System.Net.Sockets.SocketException or IOException or ObjectDisposedException or InvalidDataException)
        {
            // Any other exception type leaves Serve after the finally block has disposed the
            // socket.
            log($"{Client} disconnected: {exception.Message}");
        }
        finally { socket.Dispose(); }
    }

    /// <summary>
    /// Out-of-range reads return 0 instead of throwing, so a short body turns into zero fields
    /// rather than an exception.
    /// </summary>
    private static uint U32(byte[] bytes, int offset) => offset + 4 <= bytes.Length ? BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(offset)) : 0;
    private static ulong U64(byte[] bytes, int offset) => offset + 8 <= bytes.Length ? BinaryPrimitives.ReadUInt64LittleEndian(bytes.AsSpan(offset)) : 0;
    private static void Put32(byte[] bytes, int offset, uint value) => BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(offset), value);
    private static void Put64(byte[] bytes, int offset, ulong value) => BinaryPrimitives.WriteUInt64LittleEndian(bytes.AsSpan(offset), value);

    /// <summary>
    /// Reads a NUL-terminated UTF-8 name. It runs to the end of the array when there is no NUL, and
    /// returns "" when offset is past the end.
    /// </summary>
    private static string CString(byte[] bytes, int offset)
    {
        if (offset >= bytes.Length) return "";
        var end = Array.IndexOf(bytes, (byte)0, offset);
        return System.Text.Encoding.UTF8.GetString(bytes, offset, (end < 0 ? bytes.Length : end) - offset);
    }

    private readonly string machineFolder;
    private readonly Action<string> log;
    private readonly IReadOnlyList<SharedFolder>? fixedFolders;
    /// <summary>
    /// 1000 is the uid and gid reported for files when the live-settings constructor is used.
    /// </summary>
    private readonly uint owner = 1000;
    public const uint Hello = 0x5A504D56;
    /// <summary>
    /// The request size cap that Serve enforces.
    /// </summary>
    private const int RequestLimit = (1 << 20) + 4 * 1024;

    private readonly object gate = new();
    /// <summary>
    /// Together with sharingOff, this is the snapshot Follow compares against to decide whether to
    /// rebuild.
    /// </summary>
    private DateTime settingsTime;
    private bool sharingOff;

    /// <summary>
    /// Maps a share name to its host path and read-only flag. Lookups ignore case, and folderOrder
    /// keeps the order in which the shares are listed.
    /// </summary>
    private readonly Dictionary<string, (string Path, bool ReadOnly)> folders = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> folderOrder = new();

    /// <summary>
    /// The node id to relative path table, with the kernel's lookup count for each entry. The root
    /// is "" and is seeded with one lookup.
    /// </summary>
    private readonly Dictionary<ulong, (string Relative, ulong Lookups)> nodes = new() { [RootNode] = ("", 1) };
    /// <summary>
    /// The reverse map, from relative path back to node id, so a path looked up again reuses its
    /// id.
    /// </summary>
    private readonly Dictionary<string, ulong> nodeIds = new(StringComparer.OrdinalIgnoreCase) { [""] = RootNode };
    private ulong nextNode = 2;

    /// <summary>
    /// File handles and directory handles share the counter nextHandle. The tables never hold the
    /// same number twice.
    /// </summary>
    private readonly Dictionary<ulong, SafeFileHandle> files = new();
    /// <summary>
    /// Records the share name each open file came from, so Follow can close handles outside Folder
    /// copies when the licence expires.
    /// </summary>
    private readonly Dictionary<ulong, string> fileFolders = new();
    private readonly Dictionary<ulong, List<(string Name, ulong Node, uint Type)>> directories = new();
    private ulong nextHandle = 1;

    /// <summary>
    /// Validity is the number of seconds the kernel may cache entries and attributes. The uint
    /// values are FUSE opcode numbers, and the int values below are Linux errno codes.
    /// </summary>
    const ulong RootNode = 1, Validity = 1;
    const uint Lookup = 1, Forget = 2, Getattr = 3, Setattr = 4, Readlink = 5, Mknod = 8, Mkdir = 9, Unlink = 10,
        Rmdir = 11, Rename = 12, Open = 14, Read = 15, Write = 16, Statfs = 17, Release = 18, Fsync = 20, Flush = 25, Init = 26,
        Opendir = 27, Readdir = 28, Releasedir = 29, Fsyncdir = 30, Access = 34, Create = 35, Interrupt = 36, Destroy = 38,
        BatchForget = 42, Readdirplus = 44, Rename2 = 45;
    const int ENOENT = 2, EIO = 5, EBADF = 9, EACCES = 13, EBUSY = 16, EEXIST = 17, EXDEV = 18, ENOTDIR = 20, EISDIR = 21,
        EINVAL = 22, ENOSPC = 28, ENAMETOOLONG = 36, ENOSYS = 38, ENOTEMPTY = 39;

    /// <summary>
    /// Used only by FinalPath. With backup semantics it can open directories as well as files.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, nint security, uint disposition, uint flags, nint template);

    [DllImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int GetFinalPathNameByHandleW(SafeFileHandle file, [Out] char[] path, int length, uint flags);

    /// <remarks>A runtime failure - a file that vanished underneath us, a permission, a full disk - becomes an error reply.</remarks>
    private byte[] Handle(byte[] request)
    {
        Follow();
        // The FUSE in-header holds the length at 0, the opcode at 4, the request id at 8 and the
        // node id at 16. The body starts at 40.
        uint operation = U32(request, 4);
        ulong unique = U64(request, 8);
        ulong node = U64(request, 16);
        // Each case reads its own argument layout from body at offset 0.
        byte[] body = request[40..].ToArray();
        byte[] payload;
        try
        {
            switch (operation)
            {
                case Init: payload = Initialize(body); break;
                case Lookup: payload = LookupName(node, CString(body, 0)); break;
                case Getattr: payload = AttributeReply(PathOf(node)); break;
                case Setattr: payload = SetAttributes(node, body); break;
                case Readlink: throw new Fuse(EINVAL);
                // The name offsets depend on the argument structure: mknod carries 16 bytes of
                // arguments before the name and mkdir carries 8. Mknod always makes a regular
                // file.
                case Mknod: payload = Make(node, CString(body, 16), false); break;
                case Mkdir: payload = Make(node, CString(body, 8), true); break;
                case Unlink: payload = Remove(node, CString(body, 0), false); break;
                case Rmdir: payload = Remove(node, CString(body, 0), true); break;
                case Rename: payload = Move(node, body, 8, 0); break;
                // The rename2 arguments are the new directory, the flags and padding, which puts
                // the names at 16.
                case Rename2: payload = Move(node, body, 16, body.Length >= 12 ? U32(body, 8) : 0); break;
                case Open: payload = OpenFile(node, body.Length >= 4 ? U32(body, 0) : 0); break;
                case Create: payload = CreateFile(node, body); break;
                case Read: payload = ReadFile(body); break;
                case Write: payload = WriteFile(body); break;
                case Statfs: payload = Statistics(); break;
                case Release: payload = CloseFile(body.Length >= 8 ? U64(body, 0) : 0); break;
                case Fsync: payload = SyncFile(body.Length >= 8 ? U64(body, 0) : 0); break;
                case Flush or Fsyncdir or Access or Destroy: payload = []; break;
                case Opendir: payload = OpenDirectory(node); break;
                case Readdir: payload = ReadDirectory(node, body, false); break;
                case Readdirplus: payload = ReadDirectory(node, body, true); break;
                case Releasedir: payload = CloseDirectory(body.Length >= 8 ? U64(body, 0) : 0); break;
                case Forget:
                    // A forget that is too short counts as dropping a single lookup.
                    DropLookups(node, body.Length >= 8 ? U64(body, 0) : 1);
                    return [];
                case BatchForget:
                    int count = body.Length >= 8 ? (int)U32(body, 0) : 0;
                    // Each batch entry is 16 bytes, a node id followed by a count, and the entries
                    // start at 8. The loop stops at the first entry that does not fit in the body.
                    for (int i = 0; i < count && body.Length >= 8 + 16 * (i + 1); i++) DropLookups(U64(body, 8 + 16 * i), U64(body, 16 + 16 * i));
                    return [];
                case Interrupt: return [];
                default: throw new Fuse(ENOSYS);
            }
        }
        catch (Fuse failure)
        {
            // Codes are carried as positive values and sent back negated, which is how FUSE
            // replies signal an error.
            return Reply(unique, -failure.Code, []);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or System.Security.SecurityException)
        {
            return Reply(unique, -Errno(exception), []);
        }
        return Reply(unique, 0, payload);
    }

    private static byte[] Reply(ulong unique, int error, byte[] payload)
    {
        // The out-header is 16 bytes: the total length, the error and the request id being
        // answered.
        var reply = new byte[16 + payload.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(reply, (uint)reply.Length);
        BinaryPrimitives.WriteInt32LittleEndian(reply.AsSpan(4), error);
        BinaryPrimitives.WriteUInt64LittleEndian(reply.AsSpan(8), unique);
        payload.CopyTo(reply, 16);
        return reply;
    }

    private static byte[] Initialize(byte[] body)
    {
        if (body.Length < 16) throw new Fuse(EINVAL);
        // The peer's second word (its minor version) is capped at 31 and echoed back. The third
        // word (readahead) is echoed unchanged.
        var major = Math.Min(U32(body, 4), 31);
        var minor = U32(body, 8);
        // Only the capability bits in this mask that the peer also offered are granted.
        var capability = U32(body, 12) & 0x402021;
        var reply = new byte[64];
        // The reply reports protocol major version 7, a 1 MiB maximum write at 20 and a time
        // granularity of 1 at 24.
        Put32(reply, 0, 7);
        Put32(reply, 4, major);
        Put32(reply, 8, minor);
        Put32(reply, 12, capability);
        BinaryPrimitives.WriteUInt16LittleEndian(reply.AsSpan(16), 16); // background requests
        BinaryPrimitives.WriteUInt16LittleEndian(reply.AsSpan(18), 12); // congestion threshold
        Put32(reply, 20, 1 << 20);
        Put32(reply, 24, 1);
        BinaryPrimitives.WriteUInt16LittleEndian(reply.AsSpan(28), 256); // max pages
        return reply;
    }

    private string PathOf(ulong node) => nodes.TryGetValue(node, out var value) ? value.Relative : throw new Fuse(ENOENT);

    /// <summary>
    /// The share is the first component of the relative path. Both the root "" and an unknown share
    /// give null.
    /// </summary>
    private (string Path, bool ReadOnly)? FolderOf(string relative)
    {
        var share = relative.Split('/')[0];
        return share.Length > 0 && folders.TryGetValue(share, out var value) ? value : null;
    }

    private string Absolute(string relative)
    {
        // The path is split only at the first '/'. For example "Docs/a/b.txt" becomes the Docs
        // folder's path plus "a\\b.txt".
        var parts = relative.Split('/', 2);
        if (parts[0].Length == 0 || !folders.TryGetValue(parts[0], out var folder)) throw new Fuse(ENOENT);
        return parts.Length == 1 ? folder.Path : Path.Combine(folder.Path, parts[1].Replace('/', '\\'));
    }

    /// <summary>
    /// This is true for anything that is not inside a known writable share, including the root.
    /// </summary>
    private bool IsReadOnly(string relative) => FolderOf(relative) is not { ReadOnly: false };

    /// <summary>The name has to name one component, and the directory it's in has to still lead back to the folder it was shared from.</summary>
    private string Child(ulong parent, string name)
    {
        // At the root, the name must be a share, and the stored spelling is returned. Further
        // down, the parent's resolved final path must equal the share path or sit below it, or the
        // request gets EACCES.
        var directory = PathOf(parent);
        if (name.Length == 0 || name is "." or ".." || name.IndexOfAny(['/', '\\', ':', '\0']) >= 0) throw new Fuse(EINVAL);
        if (System.Text.Encoding.UTF8.GetByteCount(name) > 255) throw new Fuse(ENAMETOOLONG);
        if (directory.Length == 0) return folderOrder.FirstOrDefault(folder => string.Equals(folder, name, StringComparison.OrdinalIgnoreCase)) ?? throw new Fuse(ENOENT);
        var share = FolderOf(directory) ?? throw new Fuse(ENOENT);
        var path = FinalPath(Absolute(directory)) ?? throw new Fuse(ENOENT);
        // The backslash is appended so that a share at C:\Share does not also accept C:\Sharex.
        if (!path.Equals(share.Path, StringComparison.OrdinalIgnoreCase) && !path.StartsWith(Path.EndsInDirectorySeparator(share.Path) ? share.Path : share.Path + "\\", StringComparison.OrdinalIgnoreCase)) throw new Fuse(EACCES);
        return directory + "/" + name;
    }

    private ulong Remember(string relative)
    {
        // Every entry reply adds one lookup to the node's count. The kernel later hands these back
        // through Forget or BatchForget.
        if (nodeIds.TryGetValue(relative, out var existing))
        {
            var value = nodes[existing];
            nodes[existing] = (value.Relative, value.Lookups + 1);
            return existing;
        }
        var node = nextNode++;
        nodes[node] = (relative, 1);
        nodeIds[relative] = node;
        return node;
    }

    private void DropLookups(ulong node, ulong count)
    {
        // The root is never forgotten. The count stops at zero, so with 3 lookups a forget of 5
        // removes the node.
        if (node == RootNode || !nodes.TryGetValue(node, out var value)) return;
        var lookups = value.Lookups > count ? value.Lookups - count : 0;
        if (lookups > 0)
        {
            nodes[node] = (value.Relative, lookups);
            return;
        }
        nodes.Remove(node);
        // The reverse mapping is removed only while it still points at this node, because a rename
        // may have handed that path to another node.
        if (nodeIds.TryGetValue(value.Relative, out var id) && id == node) nodeIds.Remove(value.Relative);
    }

    private byte[] LookupName(ulong parent, string name)
    {
        if (name is "." or "..")
        {
            var directory = PathOf(parent);
            // ".." walks up one component: "Docs/a" gives "Docs", "Docs" gives "", and the root
            // stays the root.
            var relative = name == "." || directory.Length == 0 ? directory : directory.Contains('/') ? directory[..directory.LastIndexOf('/')] : "";
            return Entry(relative);
        }
        return Entry(Child(parent, name));
    }

    private byte[] Entry(string relative)
    {
        var attributes = Attributes(relative);
        // The fuse_entry_out layout: node id at 0, generation left 0, entry and attribute validity
        // at 16 and 24, and the attributes at 40.
        var reply = new byte[128];
        Put64(reply, 0, Remember(relative));
        // Attributes runs before Remember, so a path that does not exist throws without taking a
        // lookup.
        Put64(reply, 16, Validity);
        Put64(reply, 24, Validity);
        attributes.CopyTo(reply, 40);
        return reply;
    }

    private byte[] Attributes(string relative)
    {
        var reply = new byte[88];
        // The root is synthetic: a directory with mode 0555, timestamps set to now and uid 0.
        if (relative.Length == 0)
        {
            var now = DateTimeOffset.UtcNow;
            Put64(reply, 0, RootNode);
            Times(reply, now, now, now);
            Put32(reply, 60, 0x4000 | 0x16D); Put32(reply, 64, 2); Put32(reply, 80, 4096);
            return reply;
        }
        var absolute = Absolute(relative);
        // Directories are checked first, so a path is presented as a directory or a regular file
        // and as nothing else.
        FileSystemInfo info = Directory.Exists(absolute) ? new DirectoryInfo(absolute) : new FileInfo(absolute);
        if (!info.Exists) throw new Fuse(ENOENT);
        var directory = info is DirectoryInfo;
        var size = directory ? 0 : ((FileInfo)info).Length;
        // Write permission is shown only when the share is writable and the host file lacks the
        // read-only attribute.
        var writable = !IsReadOnly(relative) && !info.Attributes.HasFlag(FileAttributes.ReadOnly);
        var presented = directory
            ? writable ? 0x1EDu : 0x16Du          // 0755 / 0555
            : writable ? 0x1A4u : 0x124u;         // 0644 / 0444
        var type = directory ? 0x4000u : 0x8000u;
        Put64(reply, 0, Inode(absolute));
        Put64(reply, 8, (ulong)size);
        // The block count is rounded up in 512-byte units, so a 1000-byte file reports 2.
        Put64(reply, 16, ((ulong)size + 511) / 512); // POSIX block accounting
        Times(reply, info.LastAccessTimeUtc, info.LastWriteTimeUtc, info.LastWriteTimeUtc);
        Put32(reply, 60, type | presented);
        // The fuse_attr offsets are mode at 60, nlink at 64, uid and gid at 68 and 72, and blksize
        // at 80.
        Put32(reply, 64, directory ? 2u : 1u);
        Put32(reply, 68, owner);
        Put32(reply, 72, owner);
        Put32(reply, 80, 4096);
        return reply;
    }

    private static void Times(byte[] bytes, DateTimeOffset accessed, DateTimeOffset modified, DateTimeOffset changed)
    {
        var (accessedSeconds, accessedNanoseconds) = Ticks(accessed);
        var (modifiedSeconds, modifiedNanoseconds) = Ticks(modified);
        var (changedSeconds, changedNanoseconds) = Ticks(changed);
        Put64(bytes, 24, accessedSeconds); Put64(bytes, 32, modifiedSeconds); Put64(bytes, 40, changedSeconds);
        Put32(bytes, 48, accessedNanoseconds); Put32(bytes, 52, modifiedNanoseconds); Put32(bytes, 56, changedNanoseconds);
    }

    /// <summary>FNV-1a of the upper-cased path: NTFS comparisons are case-insensitive, so either spelling of a name gets the same inode.</summary>
    private static ulong Inode(string path)
    {
        const ulong offset = 14695981039346656037, prime = 1099511628211;
        var hash = offset;
        // The hash runs over UTF-16 characters, each XORed in whole.
        foreach (var next in path.ToUpperInvariant()) { hash ^= next; hash *= prime; }
        // Setting bit 1 means the result can never be 0 or the root's 1.
        return hash | 2;
    }

    private byte[] AttributeReply(string relative)
    {
        // The fuse_attr_out layout puts attribute validity at 0 and the attributes at 16.
        var reply = new byte[104];
        Put64(reply, 0, Validity);
        Attributes(relative).CopyTo(reply, 16);
        return reply;
    }

    /// <remarks>SETATTR: what a VM writes on <c>utimensat</c>, <c>chmod</c> and truncate - one message carrying a request flag mask.</remarks>
    private byte[] SetAttributes(ulong node, byte[] body)
    {
        // This is the fuse_setattr_in layout: a valid mask at 0, fh at 8, size at 16, times at 32
        // and 40 with nanoseconds at 56 and 60, and the mode at 68.
        if (body.Length < 88) throw new Fuse(EINVAL);
        var relative = PathOf(node);
        if (IsReadOnly(relative)) throw new Fuse(EACCES);
        var valid = U32(body, 0);
        // A time's "now" bit takes precedence over the given time. Nanoseconds become 100 ns ticks
        // by integer division, so 1 s plus 250 ns gives 10,000,002 ticks.
        DateTime When(int seconds, int nanoseconds, uint now) => (valid & now) != 0 ? DateTime.UtcNow : DateTimeOffset.UnixEpoch.UtcDateTime.AddTicks((long)U64(body, seconds) * 10_000_000 + U32(body, nanoseconds) / 100);
        var handle = U64(body, 8);
        var path = Absolute(relative);
        // A mode change only toggles the host read-only attribute, following the owner-write bit
        // 0x80, and it applies to files only.
        if ((valid & 0x1) != 0 && File.Exists(path))
        {
            var attributes = File.GetAttributes(path);
            var mode = U32(body, 68);
            File.SetAttributes(path, (mode & 0x80) != 0 ? attributes & ~FileAttributes.ReadOnly : attributes | FileAttributes.ReadOnly);
        }
        if ((valid & 0x8) != 0)
        {
            var length = (long)U64(body, 16);
            // When the mask carries a file handle that is open here, the length is set through
            // that handle. Otherwise the path is opened for writing.
            if ((valid & 0x40) != 0 && files.TryGetValue(handle, out var open))
                RandomAccess.SetLength(open, length);
            else
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                    stream.SetLength(length);
        }
        var directory = Directory.Exists(path);
        if ((valid & (0x10 | 0x80)) != 0)
        {
            var time = When(32, 56, 0x80);
            if (directory) Directory.SetLastAccessTimeUtc(path, time); else File.SetLastAccessTimeUtc(path, time);
        }
        if ((valid & (0x20 | 0x100)) != 0)
        {
            var time = When(40, 60, 0x100);
            if (directory) Directory.SetLastWriteTimeUtc(path, time); else File.SetLastWriteTimeUtc(path, time);
        }
        return AttributeReply(relative);
    }

    private byte[] Make(ulong parent, string name, bool directory)
    {
        // The parent is checked first, so a read-only share refuses the request before Child
        // resolves anything.
        if (IsReadOnly(PathOf(parent))) throw new Fuse(EACCES);
        var relative = Child(parent, name);
        var path = Absolute(relative);
        if (directory)
        {
            if (Directory.Exists(path) || File.Exists(path)) throw new Fuse(EEXIST);
            Directory.CreateDirectory(path);
        }
        else
        {
            // CreateNew fails if the name already exists. Errno maps that failure to EEXIST.
            using (new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) { }
        }
        return Entry(relative);
    }

    private byte[] Remove(ulong parent, string name, bool directory)
    {
        if (IsReadOnly(PathOf(parent))) throw new Fuse(EACCES);
        var path = Absolute(Child(parent, name));
        if (directory)
        {
            // The errno depends on what is actually there: a file gives ENOTDIR, and nothing at
            // all gives ENOENT.
            if (!Directory.Exists(path)) throw new Fuse(File.Exists(path) ? ENOTDIR : ENOENT);
            if (Directory.EnumerateFileSystemEntries(path).Any()) throw new Fuse(ENOTEMPTY);
            Directory.Delete(path);
        }
        else
        {
            if (!File.Exists(path)) throw new Fuse(Directory.Exists(path) ? EISDIR : ENOENT);
            File.Delete(path);
        }
        return [];
    }

    private byte[] Move(ulong parent, byte[] body, int argumentsSize, uint flags)
    {
        if (body.Length <= argumentsSize) throw new Fuse(EINVAL);
        var target = U64(body, 0);
        var fromName = CString(body, argumentsSize);
        // The target name follows the source name and its NUL. With 8 bytes of arguments and
        // "a.txt", it starts at 8 + 5 + 1 = 14.
        var toName = CString(body, argumentsSize + System.Text.Encoding.UTF8.GetByteCount(fromName) + 1);
        var source = Child(parent, fromName);
        var destination = Child(target, toName);
        if (IsReadOnly(source) || IsReadOnly(destination)) throw new Fuse(EACCES);
        // Shares are compared by host path, so two shares that point at the same folder count as
        // one device.
        if (FolderOf(source)?.Path != FolderOf(destination)?.Path) throw new Fuse(EXDEV);
        // Flag 2, exchange, is refused. Flag 1, no-replace, is honoured below.
        if ((flags & 2) != 0) throw new Fuse(EINVAL);
        var from = Absolute(source);
        var to = Absolute(destination);
        var replace = (flags & 1) == 0;
        if (Directory.Exists(from))
        {
            // When the two paths differ only in case, the move is a rename of the same directory,
            // so nothing is deleted.
            if (Directory.Exists(to) && !from.Equals(to, StringComparison.OrdinalIgnoreCase))
            {
                if (!replace) throw new Fuse(EEXIST);
                if (Directory.EnumerateFileSystemEntries(to).Any()) throw new Fuse(ENOTEMPTY);
                Directory.Delete(to);
            }
            else if (File.Exists(to)) throw new Fuse(ENOTDIR);
            Directory.Move(from, to);
        }
        else
        {
            if (!replace && (File.Exists(to) || Directory.Exists(to)) && !from.Equals(to, StringComparison.OrdinalIgnoreCase)) throw new Fuse(EEXIST);
            File.Move(from, to, replace);
        }
        // Every node at the source or beneath it is re-pointed, keeping its id and count. For
        // example "Docs/a/x.txt" becomes "Docs/b/x.txt".
        foreach (var pair in nodes.Where(p => p.Value.Relative.Equals(source, StringComparison.OrdinalIgnoreCase) || p.Value.Relative.StartsWith(source + "/", StringComparison.OrdinalIgnoreCase)).ToList())
        {
            var (node, value) = pair;
            if (nodeIds.TryGetValue(value.Relative, out var id) && id == node) nodeIds.Remove(value.Relative);
            var renamed = destination + value.Relative[source.Length..];
            nodes[node] = (renamed, value.Lookups);
            nodeIds[renamed] = node;
        }
        return [];
    }

    private ulong Opened(string relative, uint flags, bool create)
    {
        // The low two bits are the access mode: 0 means read, 1 means write, and anything else
        // means both.
        var access = ((int)flags & 3) switch { 0 => FileAccess.Read, 1 => FileAccess.Write, _ => FileAccess.ReadWrite };
        var creating = create || (flags & 0x40) != 0;
        var exclusive = (flags & 0x80) != 0;
        var truncating = (flags & 0x200) != 0;
        if (IsReadOnly(relative) && (access != FileAccess.Read || creating || truncating)) throw new Fuse(EACCES);
        if (relative.Length == 0) throw new Fuse(EISDIR);
        var path = Absolute(relative);
        if (Directory.Exists(path)) throw new Fuse(EISDIR);
        // The mode follows the create, exclusive and truncate bits. For example create with
        // truncate gives FileMode.Create, and truncate alone gives FileMode.Truncate.
        var mode = creating ? exclusive ? FileMode.CreateNew : truncating ? FileMode.Create : FileMode.OpenOrCreate : truncating ? FileMode.Truncate : FileMode.Open;
        // Create and Truncate modes need write access, so a read-only request is widened to
        // read-write.
        if ((truncating || creating) && access == FileAccess.Read) access = FileAccess.ReadWrite;
        var handle = File.OpenHandle(path, mode, access, FileShare.ReadWrite | FileShare.Delete);
        var node = nextHandle++;
        files[node] = handle;
        fileFolders[node] = relative.Split('/')[0];
        return node;
    }

    private static byte[] OpenReply(ulong handle)
    {
        var reply = new byte[16];
        Put64(reply, 0, handle);
        return reply;
    }

    /// <summary>
    /// The create and exclusive bits are cleared, so a plain open never makes a file.
    /// </summary>
    private byte[] OpenFile(ulong node, uint flags) => OpenReply(Opened(PathOf(node), flags & ~0xC0u, false));

    private byte[] CreateFile(ulong parent, byte[] body)
    {
        // This is the fuse_create_in layout: open flags at 0 and the name at 16.
        if (body.Length <= 16) throw new Fuse(EINVAL);
        var relative = Child(parent, CString(body, 16));
        var handle = Opened(relative, U32(body, 0), true);
        // A create reply is an entry reply followed directly by an open reply.
        return [.. Entry(relative), .. OpenReply(handle)];
    }

    private byte[] ReadFile(byte[] body)
    {
        if (body.Length < 24 || !files.TryGetValue(U64(body, 0), out var handle)) throw new Fuse(EBADF);
        var offset = (long)U64(body, 8);
        // The read is capped at 1 MiB. A short read is trimmed, and at end of file the result is
        // empty.
        var wanted = (int)Math.Min(U32(body, 16), 1024 * 1024);
        var bytes = new byte[wanted];
        var got = RandomAccess.Read(handle, bytes, offset);
        return got == wanted ? bytes : bytes[..got];
    }

    private byte[] WriteFile(byte[] body)
    {
        if (body.Length < 40 || !files.TryGetValue(U64(body, 0), out var handle)) throw new Fuse(EBADF);
        var offset = (long)U64(body, 8);
        // The length written is the smaller of the stated size and the data actually present after
        // the 40-byte write header.
        var size = (int)Math.Min(U32(body, 16), body.Length - 40);
        RandomAccess.Write(handle, body.AsSpan(40, size), offset);
        var reply = new byte[8];
        Put32(reply, 0, (uint)size);
        return reply;
    }

    private byte[] CloseFile(ulong handle)
    {
        // Releasing an unknown handle still succeeds.
        fileFolders.Remove(handle);
        if (files.Remove(handle, out var value)) value.Dispose();
        return [];
    }

    private byte[] SyncFile(ulong handle)
    {
        if (files.TryGetValue(handle, out var value)) RandomAccess.FlushToDisk(value);
        return [];
    }

    private byte[] Statistics()
    {
        // Space is reported for the drive of the first share, falling back to the temp path when
        // there are no shares. Counts are in 4 KiB blocks, and the file counts are fixed at 1 <<
        // 20.
        var drive = new DriveInfo(Path.GetPathRoot(folderOrder.Count > 0 ? folders[folderOrder[0]].Path : Path.GetTempPath()) ?? "C:\\");
        var reply = new byte[80];
        Put64(reply, 0, (ulong)(drive.TotalSize / 4096));
        Put64(reply, 8, (ulong)(drive.TotalFreeSpace / 4096));
        Put64(reply, 16, (ulong)(drive.AvailableFreeSpace / 4096));
        Put64(reply, 24, 1 << 20); Put64(reply, 32, 1 << 20);
        Put32(reply, 40, 4096);
        Put32(reply, 44, 255);
        Put32(reply, 48, 4096);
        return reply;
    }

    private byte[] OpenDirectory(ulong node)
    {
        var relative = PathOf(node);
        var entries = new List<(string, ulong, uint)>();
        // At the root, each share is listed as a directory (type 4) with a made-up inode of 2 plus
        // its index. Deeper entries use type 4 for directories and 8 for files, with hashed
        // inodes.
        if (relative.Length == 0)
            for (int folder = 0; folder < folderOrder.Count; folder++) entries.Add((folderOrder[folder], (ulong)(2 + folder), 4));
        else
        {
            var absolute = Absolute(relative);
            if (!Directory.Exists(absolute)) throw new Fuse(File.Exists(absolute) ? ENOTDIR : ENOENT);
            foreach (var child in new DirectoryInfo(absolute).EnumerateFileSystemInfos())
                entries.Add((child.Name, Inode(child.FullName), child is DirectoryInfo ? 4u : 8u));
        }
        var handle = nextHandle++;
        // The listing is a snapshot taken at open time. Changes made afterwards do not appear
        // until the directory is opened again.
        directories[handle] = entries;
        return OpenReply(handle);
    }

    private byte[] CloseDirectory(ulong handle)
    {
        directories.Remove(handle);
        return [];
    }

    private byte[] ReadDirectory(ulong node, byte[] body, bool plus)
    {
        if (body.Length < 24 || !directories.TryGetValue(U64(body, 0), out var entries)) throw new Fuse(EBADF);
        var parent = PathOf(node);
        // The offset is the index of the next entry to return, because each record carries index +
        // 1 as its cookie.
        var next = (int)U64(body, 8);
        var size = (int)U32(body, 16);
        var reply = new List<byte>();
        for (int index = next; index < entries.Count; index++)
        {
            var (name, inode, type) = entries[index];
            var text = System.Text.Encoding.UTF8.GetBytes(name);
            var entry = Array.Empty<byte>();
            if (plus)
            {
                var relative = parent.Length == 0 ? name : parent + "/" + name;
                byte[] attributes;
                try { attributes = Attributes(relative); }
                catch (Exception exception) when (exception is Fuse or IOException or UnauthorizedAccessException) { continue; }
                entry = new byte[128];
                Put64(entry, 16, Validity); Put64(entry, 24, Validity);
                attributes.CopyTo(entry, 40);
                // The fit is checked before Remember, so an entry that will not be sent does not
                // take a lookup.
                if (reply.Count + entry.Length + ((24 + text.Length + 7) & ~7) > size) break;
                Put64(entry, 0, Remember(relative));
            }
            // A dirent is 24 bytes plus the name, padded to 8. For example "abc" takes 24 + 3 = 27
            // bytes and is padded to 32.
            var record = new byte[(24 + text.Length + 7) & ~7];
            Put64(record, 0, inode); Put64(record, 8, (ulong)(index + 1));
            Put32(record, 16, (uint)text.Length);
            Put32(record, 20, type); text.CopyTo(record, 24);
            if (reply.Count + entry.Length + record.Length > size)
            {
                if (!plus || entry.Length == 0 || U64(entry, 0) == 0) break;
                // Gives back the lookup Remember took, because this entry is not sent.
                DropLookups(U64(entry, 0), 1);
                break;
            }
            reply.AddRange(entry); reply.AddRange(record);
        }
        return [.. reply];
    }

    private static int Errno(Exception exception) => exception switch
    {
        FileNotFoundException or DirectoryNotFoundException => ENOENT,
        UnauthorizedAccessException or System.Security.SecurityException => EACCES,
        PathTooLongException => ENAMETOOLONG,
        ArgumentException or NotSupportedException => EINVAL,
        IOException failure => (failure.HResult & 0xFFFF) switch { 2 or 3 => ENOENT, 5 => EACCES, 32 or 33 => EBUSY, 80 or 183 => EEXIST, 112 => ENOSPC, 145 => ENOTEMPTY, 206 => ENAMETOOLONG, _ => EIO },
        _ => EIO,
    };

    private static string? FinalPath(string path)
    {
        // The handle is opened with no access rights and full sharing, for existing paths only,
        // with backup semantics so that directories can be opened too.
        using var handle = CreateFileW(path, 0, 7, nint.Zero, 3, 0x2000000, nint.Zero);
        if (handle.IsInvalid) return null;
        var buffer = new char[32768];
        var length = GetFinalPathNameByHandleW(handle, buffer, buffer.Length, 0);
        // A result at least as long as the buffer means the buffer was too small, which is treated
        // as failure.
        if (length == 0 || length >= buffer.Length) return null;
        var final = new string(buffer, 0, length);
        // Extended prefixes are stripped, and "\\?\UNC\server\share" becomes "\\server\share".
        if (final.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) return @"\\" + final[8..];
        return Path.TrimEndingDirectorySeparator(final.StartsWith(@"\\?\", StringComparison.Ordinal) ? final[4..] : final);
    }

    internal static (ulong Seconds, uint Nanoseconds) Ticks(DateTimeOffset time)
    {
        static(ulong, uint) pair(DateTimeOffset value)
        {
            var interval = Math.Max(0, value.UtcTicks - DateTimeOffset.UnixEpoch.UtcTicks);
            // Ticks are 100 ns units. For example 15,000,000 ticks after the epoch gives (1,
            // 500,000,000). Times before the epoch are clamped to zero.
            return ((ulong)(interval / 10_000_000), (uint)(interval % 10_000_000 * 100));
        }

        return pair(time);
    }

    /// <summary>
    /// Carries a positive errno out of any handler. Handle catches it and turns it into an error
    /// reply.
    /// </summary>
    private sealed class Fuse(int code) : Exception { public int Code { get; } = code; }
}
