using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using DrataFen.Source.Service;

namespace DrataFen.Source.Remote;

/// <summary>
/// Files between the Mac and this PC: what the Mac drops lands on the desktop or in a folder it
/// names, and the Mac can ask for a file or folder from this PC.
/// </summary>
/// <remarks>
/// Names from the Mac never leave the folder they land in: empty, "." and ".." parts are refused,
/// and characters Windows will not have in a name are replaced.
/// </remarks>
internal sealed class FilesChannel(LinkLines lines, LinkRequest request, RemoteControl remote)
{
    /// every part the Mac says it sends is at most this long, so anything longer is the Mac speaking
    /// what we will not hear
    private const int LongestData = 4 * 1 << 20;

    /// <summary>The longest clipboard the Mac may put here, as much as it takes from here.</summary>
    private const int LongestClipboard = 64 * 1024 * 1024;

    /// <summary>
    /// Answers the Mac's lines until it closes the channel: copies out (get-*), copies in and drops
    /// (put-*, each acknowledged with "got" and the bytes written so far, ended with "done"), and the
    /// clipboard both ways.
    /// </summary>
    public void Run()
    {
        // The put sequence under reception; null between sequences.
        Drop? drop = null;
        var failed = false;   // a put that failed: what follows of it is read and dropped until its end
        try
        {
            while (lines.ReadLine(16384) is { } line)
            {
                // Split on single spaces. A doubled space yields an empty word, which fails the
                // guards below and is refused.
                var words = line.Split(' ');
                try
                {
                    switch (words[0])
                    {
                        // A line whose word count or numbers do not match a guard falls to default
                        // and is refused.
                        case "copy-out" when words.Length == 3:
                            if (!remote.Settings.Allows(RemoteFeature.Commands))
                            {
                                lines.Send("get-fail " + RemoteFeature.Commands.Refusal(ConnectionInfo.ComputerName));
                                break;
                            }
                            // False only when a send fails, and then the channel ends.
                            if (!SendCopy(words[1], words[2]))
                                return;
                            break;
                        case "copy-in" when words.Length == 4:
                            // A copy-in always starts fresh. A refusal thrown below goes through
                            // the catch and sets failed for the puts that follow.
                            drop?.Discard();
                            drop = null;
                            failed = false;
                            if (!remote.Settings.Allows(RemoteFeature.Commands))
                                throw new FilesFailure(RemoteFeature.Commands.Refusal(ConnectionInfo.ComputerName));
                            drop = Drop.Begin(words[1]);
                            // The destination is resolved before any data arrives, so a bad path
                            // is refused up front. "c" means the item's contents go into the
                            // destination itself.
                            drop.Copy = (CopyPaths.Destination(Decoded(words[2])), words[3] == "c");
                            lines.Send("ok " + words[1]);
                            break;
                        case "put-dir" when words.Length == 2:
                            if (!failed)
                                (drop ??= Receiving()).Folder(words[1]);
                            break;
                        case "put-file" when words.Length == 5 && long.TryParse(words[2], out var size) && size >= 0:
                            if (!failed)
                                (drop ??= Receiving()).File(words[1], size, long.TryParse(words[3], out var modified) ? modified : 0);
                            break;
                        case "put-data":
                            // The bytes are read before failed is checked, so the stream stays in
                            // step even when they are thrown away.
                            var bytes = ReadData(words) ?? throw Bad(line);
                            if (failed)
                                break;
                            if (drop is null)
                                throw Bad(line);
                            drop.Write(bytes);
                            // Written is a running total over every file in this drop, not just
                            // the current one.
                            lines.Send("got " + drop.Written);
                            break;
                        case "put-end" when words.Length == 2:
                            if (!failed && drop is not null)
                                Finish(drop, words[1]);
                            // put-end always clears the state, so the next sequence starts clean
                            // even after a failure.
                            drop = null;
                            failed = false;
                            break;
                        case "put-cancel":
                            drop?.Discard();
                            drop = null;
                            failed = false;
                            break;
                        // Lengths of 1 to 64 MiB are allowed; 0 or more falls to default. The
                        // bytes are read before the refusal check to stay in step.
                        case "clip-put" when words.Length == 2 && int.TryParse(words[1], out var length) && length is > 0 and <= LongestClipboard:
                            var text = lines.ReadBytes(length);
                            if (text is null)
                                return;
                            if (ClipboardRefusal() is { } refusal)
                                lines.Send("clip-no " + refusal);
                            else
                            {
                                RemoteClipboard.Put(text);
                                lines.Send("clip-ok");
                            }
                            break;
                        case "clip-get" when words.Length == 1:
                            if (ClipboardRefusal() is { } refused)
                                lines.Send("clip-no " + refused);
                            else if (RemoteClipboard.Take() is { Length: > 0 } taken)
                                lines.Send("clip-data " + taken.Length, taken);
                            else
                                lines.Send("clip-none");
                            break;
                        default:
                            throw Bad(line);
                    }
                }
                catch (Exception e) when (e is FilesFailure or IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or FormatException)
                {
                    // The Mac hears why and stops sending; what it still has on the way is read past.
                    drop?.Discard();
                    drop = null;
                    // From here until put-end, put-cancel or copy-in, the puts are read and
                    // skipped.
                    failed = true;
                    // A failed send means the link is gone.
                    if (!lines.Send("no " + e.Message))
                        return;
                }
            }
        }
        finally
        {
            // A drop still open when the channel closes is deleted with its temporary folder.
            drop?.Discard();
        }

        // A drop from the Mac, which lands on the desktop, once the user lets files in.
        Drop Receiving() => remote.Settings.Allows(RemoteFeature.ReceiveFiles)
            ? Drop.Begin("")
            : throw new FilesFailure(RemoteFeature.ReceiveFiles.Refusal(ConnectionInfo.ComputerName));
    }

    /// <summary>Puts what arrived in place: where a copy in asked, or on the desktop for a drop.</summary>
    private void Finish(Drop drop, string id)
    {
        if (drop.Copy is { } copy)
        {
            var landed = drop.LandCopy(copy.Folder, copy.InPlace);
            RemoteLog.Write($"{request.MacName} ({request.MacId}): an agent copied {Path.GetFileName(landed)} to {Path.GetDirectoryName(landed)}");
            ActivityLog.Append(ActivityKind.Received, request.MacName, string.Format(Locale.Localized("ActivityCopiedIn"), Path.GetFileName(landed), Path.GetDirectoryName(landed)));
            // The landed path goes back as Base64 of UTF-8, so spaces in it do not split the line.
            lines.Send($"done {id} {Convert.ToBase64String(Encoding.UTF8.GetBytes(landed))}");
            return;
        }
        var all = drop.Land();
        ActivityLog.Append(ActivityKind.Received, request.MacName, string.Format(Locale.Localized("ActivityDropped"), all.Count));
        lines.Send("done " + id);
        // Explorer opens only after "done" is sent, so the reply does not wait on it.
        Show(all);
    }

    /// <summary>Why the clipboard can't be shared now, or null when it can.</summary>
    private string? ClipboardRefusal() =>
        LicensePolicy.IsOff(LicenseFeature.Clipboard) ? string.Format(Locale.Localized("LicenseDragAndDropOff"), ConnectionInfo.ComputerName)
        : !remote.Settings.Allows(RemoteFeature.Clipboard) ? RemoteFeature.Clipboard.Refusal(ConnectionInfo.ComputerName)
        : null;

    /// <summary>
    /// A path from the Mac, sent as Base64 of UTF-8 text; one that does not decode, is empty or
    /// holds a NUL is refused.
    /// </summary>
    private static string Decoded(string encoded)
    {
        string text;
        // Text that is not Base64 is treated the same as an empty path.
        try { text = Encoding.UTF8.GetString(Convert.FromBase64String(encoded)); }
        catch (FormatException) { text = ""; }
        if (text.Length == 0 || text.Contains('\0'))
            throw new FilesFailure("DrataFen on the Mac sent no path to copy: update DrataFen there.");
        return text;
    }

    /// <summary>
    /// Sends the file or folder the Mac asked for, item by item, then get-end; what cannot be sent
    /// is answered with get-fail.
    /// </summary>
    private bool SendCopy(string id, string encoded)
    {
        // Returns false only when a send fails. Refusals return the send's own result, so the
        // channel goes on.
        string where;
        try
        {
            where = Path.TrimEndingDirectorySeparator(Path.GetFullPath(CopyPaths.Destination(Decoded(encoded))));
            if (!File.Exists(where) && !Directory.Exists(where))
                return lines.Send("get-fail There's nothing at " + where + " on this PC to copy.");
            // A drive root keeps its separator after trimming ("C:\"), so only a root equals its
            // own path root.
            if (Path.GetPathRoot(where) == where)
                return lines.Send("get-fail " + where + " can't be copied whole: copy the folders in it.");
            // With roots refused above, the top item always has a name of its own.
            if (!SendItem(where, Path.GetFileName(where), true))
                return false;
        }
        catch (Exception e) when (e is FilesFailure or IOException or UnauthorizedAccessException
                                      or ArgumentException or NotSupportedException or FormatException)
        {
            return lines.Send("get-fail " + e.Message);
        }
        RemoteLog.Write($"{request.MacName} ({request.MacId}): an agent copied {Path.GetFileName(where)} from {Path.GetDirectoryName(where)}");
        ActivityLog.Append(ActivityKind.Sent, request.MacName, string.Format(Locale.Localized("ActivityCopiedOut"), Path.GetFileName(where), Path.GetDirectoryName(where)!));
        return lines.Send("get-end " + id);
    }

    /// <summary>
    /// Names go as Base64 of UTF-8, relative to the top item with "/" between parts, e.g.
    /// "Photos/2/a.jpg".
    /// </summary>
    private bool SendItem(string path, string relative, bool top)
    {
        var attributes = File.GetAttributes(path);
        // The top item is sent even when it is a link. Links inside are not followed, so a link
        // back to a parent cannot recurse.
        if (!top && attributes.HasFlag(FileAttributes.ReparsePoint))
            return true;   // links inside are skipped
        var name = Convert.ToBase64String(Encoding.UTF8.GetBytes(relative));
        if (attributes.HasFlag(FileAttributes.Directory))
        {
            if (!lines.Send("get-dir " + name))
                return false;
            // Ordinal order, so the Mac gets the same order for the same folder.
            foreach (var child in Directory.GetFileSystemEntries(path).Order(StringComparer.Ordinal))
                if (!SendItem(child, relative + "/" + Path.GetFileName(child), false))
                    return false;
            return true;
        }
        // Sharing for writing and deleting lets a file another program has open still be read.
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        // Seconds since the Unix epoch, the same unit Drop.Close turns back into a time.
        var modified = new DateTimeOffset(File.GetLastWriteTimeUtc(path)).ToUnixTimeSeconds();
        var remaining = file.Length;
        // Every file is announced with mode 644.
        if (!lines.Send($"get-file {name} {remaining} {modified} 644"))
            return false;
        var part = new byte[1 << 20]; // megabyte parts, as the Mac reads them
        while (remaining > 0)
        {
            // Read may return fewer bytes than asked, so each part is as long as what was read.
            var count = file.Read(part, 0, (int)Math.Min(part.Length, remaining));
            // The file shrank since its length was taken. If it grew, only the first file.Length
            // bytes are sent.
            if (count == 0)
                throw new FilesFailure("“" + Path.GetFileName(path) + "” changed while DrataFen copied it. Copy it again.");
            if (!lines.Send($"get-data {count}", part.AsSpan(0, count)))
                return false;
            remaining -= count;
        }
        return true;
    }

    /// <summary>The bytes a "data" line announces, or null when its count is missing or out of range.</summary>
    private byte[]? ReadData(string[] words)
    {
        // LongestData is (4 * 1) << 20, 4 MiB, because * binds tighter than <<. A count must be 1
        // to 4194304.
        if (words.Length != 2 || !int.TryParse(words[1], out var count) || count is <= 0 or > LongestData)
            return null;
        return lines.ReadBytes(count);
    }

    /// <summary>
    /// The echoed line is cut to 60 characters.
    /// </summary>
    private static FilesFailure Bad(string line) => new(
        string.Format(Locale.Localized("FilesBadLine"), line.Length > 60 ? line[..60] : line));

    private static void Show(IReadOnlyList<string> landed)
    {
        if (landed.Count == 0)
            return;
        // Selects the first landed item in Explorer, which is started directly rather than through
        // the shell.
        try { Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + landed[0] + "\"") { UseShellExecute = false }); }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { /* the files are there anyway */ }
    }

    private sealed class FilesFailure(string message) : Exception(message);

    /// <summary>One drop under reception: its own folder on this PC, written file by file.</summary>
    private sealed class Drop
    {
        /// <summary>
        /// Each drop gets its own folder here, named by a GUID in "N" form (32 hex digits), so
        /// drops never mix.
        /// </summary>
        private static string Incoming => Path.Combine(Path.GetTempPath(), "DrataFen Drops");
        private readonly string folder;
        private readonly List<string> tops = [];
        private FileStream? file;
        private string? filePath;
        /// <summary>
        /// fileLeft is the bytes still due for the open file; fileModified is Unix seconds, 0 for
        /// unknown.
        /// </summary>
        private long fileLeft, fileModified;

        /// <summary>A drop under its own new folder among the incoming ones.</summary>
        public static Drop Begin(string id)
        {
            var folder = Path.Combine(Incoming, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return new Drop(id, folder);
        }

        private Drop(string id, string folder)
        {
            Id = id;
            this.folder = folder;
        }

        public string Id { get; }
        public long Written { get; private set; }
        /// <summary>
        /// Set only for a copy-in. Null means a desktop drop, and that picks the path Finish takes.
        /// </summary>
        public (string Folder, bool InPlace)? Copy { get; set; }

        public void Folder(string encoded)
        {
            // A new item before the previous file is complete fails with FilesShort.
            Finish();
            Directory.CreateDirectory(Place(encoded));
        }

        public void File(string encoded, long size, long modified)
        {
            Finish();
            var path = Place(encoded);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // A name sent twice fails rather than overwrite what already arrived.
            file = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
            filePath = path;
            fileLeft = size;
            fileModified = modified;
            // A zero-length file is closed at once; no put-data follows for it.
            if (size == 0)
                Close();
        }

        public void Write(byte[] bytes)
        {
            // No open file, or more bytes than announced, is refused rather than written.
            if (file == null || bytes.Length > fileLeft)
                throw new FilesFailure(Locale.Localized("FilesTooLong"));
            file.Write(bytes);
            fileLeft -= bytes.Length;
            Written += bytes.Length;
            if (fileLeft == 0)
                Close();
        }

        /// <summary>Moves what arrived to the desktop under free names; the drop's own folder goes either way.</summary>
        public List<string> Land()
        {
            // Throws before the try when the last file is short. Nothing moves, and Run's catch
            // discards the drop.
            Finish();
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            var landed = new List<string>();
            try
            {
                foreach (var source in tops)
                {
                    // Each top item gets a free name on the desktop: "a.txt" beside an existing
                    // one lands as "a (2).txt".
                    var target = FreeName(desktop, Path.GetFileName(source));
                    try
                    {
                        // A move across drives throws IOException and falls back to a copy. The
                        // temporary folder is deleted either way.
                        if (Directory.Exists(source)) Directory.Move(source, target);
                        else System.IO.File.Move(source, target);
                    }
                    catch (IOException) { CopyTree(source, target); } // a move that cannot be done is a copy
                    landed.Add(target);
                }
                return landed;
            }
            finally
            {
                Discard();
            }
        }

        /// <summary>Puts the one item that arrived where the Mac asked; the drop's own folder goes either way.</summary>
        public string LandCopy(string destination, bool contents)
        {
            try
            {
                Finish();
                if (tops.Count == 0)
                    throw new FilesFailure("DrataFen on this PC skips links, and a link was all there was to copy: copy what it points to.");
                // Exactly one top item must have arrived, since it is placed as one thing.
                if (tops.Count != 1)
                    throw new FilesFailure($"DrataFen on the Mac sent {tops.Count} items to copy, not one: update DrataFen there.");
                return CopyPaths.Place(tops[0], destination, contents);
            }
            finally
            {
                Discard();
            }
        }

        public void Discard()
        {
            file?.Dispose();
            file = null;
            // A folder that cannot be deleted is left in the temp folder; the drop goes on
            // regardless.
            try { Directory.Delete(folder, true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }

        private void Finish()
        {
            if (file != null && fileLeft > 0)
                throw new FilesFailure(Locale.Localized("FilesShort"));
        }

        private void Close()
        {
            file?.Dispose();
            file = null;
            // A time of 0 means none was sent, and the time stays as written.
            if (filePath != null && fileModified > 0)
                try { System.IO.File.SetLastWriteTimeUtc(filePath, DateTime.UnixEpoch.AddSeconds(fileModified)); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { }
        }

        /// <summary>
        /// "a/b.txt" becomes folder\a\b.txt. Refusing empty, "." and ".." parts keeps every path
        /// under the drop's folder.
        /// </summary>
        private string Place(string encoded)
        {
            // Bad Base64 throws FormatException, which Run's catch reports.
            var name = Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
            var names = name.Split('/');
            var pieces = new List<string>();
            foreach (var piece in names)
            {
                bool hostile;
                switch (piece)
                {
                    case "": case ".":
                    case "..":
                        hostile = true;
                        break;
                    default:
                        hostile = false;
                        break;
                }
                if (hostile)
                    throw new FilesFailure(Locale.Localized("FilesBadPath"));
                pieces.Add(WindowsName(piece));
            }
            var path = Path.Combine([folder, ..pieces]);
            // Only one-part names count as top items, so a top folder is recorded from its own
            // put-dir.
            if (pieces.Count == 1 && !tops.Contains(path))
                tops.Add(path);
            return path;
        }

        private static string WindowsName(string name)
        {
            var cleaned = new StringBuilder();
            foreach (var c in name)
                cleaned.Append(c < ' ' || "\\/:*?\"<>|".Contains(c) ? '_' : c);
            // Windows drops trailing dots and spaces, so they are trimmed here. A part such as
            // "..." trims to nothing and becomes "_".
            var result = cleaned.ToString().TrimEnd('.', ' ');
            if (result.Length == 0)
                result = "_";
            // CON, PRN, AUX, NUL and the COM and LPT ports are device names, with or without an
            // extension, so Windows will not create a file by those names.
            var stem = result.Split('.')[0].ToUpperInvariant();
            // "con.txt" becomes "_con.txt" and "COM1" becomes "_COM1"; "COM10" is left as it is.
            if (stem is "CON" or "PRN" or "AUX" or "NUL"
                || (stem.Length == 4 && (stem.StartsWith("COM") || stem.StartsWith("LPT")) && char.IsDigit(stem[3])))
                result = "_" + result;
            return result;
        }

        private static string FreeName(string folder, string name)
        {
            var target = Path.Combine(folder, name);
            var bare = Path.GetFileNameWithoutExtension(name);
            var extension = Path.GetExtension(name);
            // Numbering starts at 2: "photo.jpg", then "photo (2).jpg", "photo (3).jpg".
            for (var n = 2; System.IO.File.Exists(target) || Directory.Exists(target); n++)
                target = Path.Combine(folder, bare + " (" + n + ")" + extension);
            return target;
        }

        public static void CopyTree(string source, string target)
        {
            // Copies only, leaving the source to the caller. File.Copy throws when the target
            // exists.
            if (!Directory.Exists(source)) { System.IO.File.Copy(source, target); return; }
            Directory.CreateDirectory(target);
            foreach (var child in Directory.GetFileSystemEntries(source))
                CopyTree(child, Path.Combine(target, Path.GetFileName(child)));
        }
    }

    /// <summary>Where a copy comes from or lands on this PC.</summary>
    private static class CopyPaths
    {
        /// <summary>What the Mac sends, as a PC path.</summary>
        /// <remarks>
        /// "~" is the user's home folder; a path starting with desktop, documents or pictures starts in
        /// that folder of the user's; any other relative path is taken from the home folder.
        /// </remarks>
        public static string Destination(string path)
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (path is "~" or ".")
                return home;
            // "~/x" and "~\x" lose the prefix, then resolve like any relative path: "~/Desktop/x"
            // lands in the desktop.
            if (path.StartsWith("~/", StringComparison.Ordinal) || path.StartsWith(@"~\", StringComparison.Ordinal))
                path = path[2..];
            if (Path.IsPathRooted(path))
                return path;           // a path the user typed for this PC: the user's own doing
            // Splits at the first separator: "Desktop/notes" gives "Desktop" and "notes".
            var split = path.Split(['/', '\\'], 2);
            Environment.SpecialFolder? special = split[0].ToLowerInvariant() switch
            {
                "desktop" => Environment.SpecialFolder.DesktopDirectory,
                "documents" => Environment.SpecialFolder.MyDocuments,
                "pictures" => Environment.SpecialFolder.MyPictures,
                _ => null
            };
            if (special is { } folder)
            {
                var named = Environment.GetFolderPath(folder);
                // A special folder that comes back empty falls through to the home folder.
                if (named.Length > 0)
                {
                    if (split.Length == 1)
                        return named;
                    // "desktop/" returns the folder with a trailing "\", so Place requires it to
                    // be an existing folder.
                    return split[1].Length != 0 ? Path.Combine(named, split[1]) : named + @"\";
                }
            }
            return Path.Combine(home, path);
        }

        /// <summary>
        /// Puts the item at the destination: into it when it is a folder (unless the contents go in
        /// place), merging with what is there and replacing files of the same name.
        /// </summary>
        public static string Place(string item, string destination, bool contents)
        {
            var target = Path.GetFullPath(destination);
            // A trailing separator means the destination must already be a folder.
            if (!contents && Path.EndsInDirectorySeparator(destination) && !Directory.Exists(target))
                throw new FilesFailure("There's no folder at " + target + " to copy into: make it first, or give another place.");
            // An existing folder receives the item inside it, under the item's own name.
            if (!contents && Directory.Exists(target))
                target = Path.Combine(target, Path.GetFileName(item));
            target = Path.TrimEndingDirectorySeparator(target);
            var parent = Path.GetDirectoryName(target);
            // Nothing is created here: only the last part of the target may be new.
            if (!File.Exists(target) && !Directory.Exists(target) && (parent is null || !Directory.Exists(parent)))
                throw new FilesFailure("There's no folder at " + (parent ?? target) + " to copy into: make it first, or give another place.");
            Merge(item, target);
            return target;
        }

        private static void Merge(string source, string target)
        {
            try
            {
                var folder = Directory.Exists(source);
                if (!File.Exists(target) && !Directory.Exists(target))
                {
                    // A target that does not exist takes the item whole.
                    Move(source, target, folder);
                    return;
                }
                if (folder)
                {
                    if (!Directory.Exists(target))
                        throw new FilesFailure(target + " is a file: a folder can't go there.");
                    foreach (var child in Directory.GetFileSystemEntries(source))
                        Merge(child, Path.Combine(target, Path.GetFileName(child)));
                }
                else
                {
                    if (Directory.Exists(target))
                        throw new FilesFailure(target + " is a folder: a file can't replace it.");
                    // Clears read-only so the delete succeeds.
                    File.SetAttributes(target, FileAttributes.Normal);     // a read-only file is replaced too
                    File.Delete(target);
                    Move(source, target, false);
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Errors name the target, and Run's catch reports them.
                throw new FilesFailure(target + " can't be written: " + e.Message);
            }
        }

        /// <summary>A folder is moved on the same drive and copied to another one.</summary>
        private static void Move(string source, string target, bool folder)
        {
            if (!folder)
            {
                File.Move(source, target);
                return;
            }
            // Roots are compared case-insensitively. Directory.Move cannot cross drives, so other
            // drives get a copy.
            if (String.Equals(Path.GetPathRoot(source), Path.GetPathRoot(Path.GetFullPath(target)), StringComparison.OrdinalIgnoreCase))
                Directory.Move(source, target);
            else
                Drop.CopyTree(source, target);
        }
    }
}
