/*
 * Moves files and folders between this PC and a remote computer over a "bulk" channel, using a
 * line-based protocol with base64 UTF-8 names. In walks the source and sends a put-dir or put-file
 * line for each item, with put-data blocks for file bytes and a put-end at the finish. A
 * background reader thread records the computer's replies (begun, acked, done, failure) under a
 * lock, and the sending thread waits on that lock. Out sends copy-out and writes the get-* stream
 * into a staging folder beside the destination. Place and Merge then move the single top item into
 * position, and the staging folder is deleted afterwards.
 */
using System.Text;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Globalization;
using System.Security.Cryptography;

namespace DrataFen.Source.Remote.Computers;

/// <summary>Why a copy to or from a computer didn't work, worded for the agent's reply: what was wrong, then what fixes it.</summary>
internal sealed class ComputerCopyException(string message) : Exception(message);

/// <summary>
/// Files and folders moving between this PC and a computer through a bulk channel of its link, a megabyte at
/// a time. Copies in read ahead only as far as the computer's acknowledgements allow; copies out land in a
/// hidden staging folder first and then move into place.
/// </summary>
internal static class ComputerCopies
{
    /// <summary>
    /// Bytes read from a source file per put-data block.
    /// </summary>
    private const int Chunk = 1_048_576;
    /// <summary>
    /// Most bytes that may be sent but not yet acknowledged: with acked at 2 MiB, sending goes on
    /// until moved reaches 10 MiB.
    /// </summary>
    private const long Window = 8L * 1_048_576;
    /// <summary>
    /// Largest get-data block Receive accepts, 4 MiB; anything bigger counts as not understood
    /// before any bytes are read.
    /// </summary>
    private const int LongestData = 4_194_304;

    /// <summary>
    /// Copies a file or a folder of this PC, or with <paramref name="contents"/> what's in a folder, to
    /// <paramref name="path"/> on the computer, and returns where it landed there. Throws when the computer
    /// refuses, the connection ends, or the copy is cancelled. Without a path it is a drop, which the
    /// computer puts on its desktop.
    /// </summary>
    public static string In(ComputerLink link, string source, string? path, bool contents,
                            Action<long, long> progress, CancellationToken cancel)
    {
        // Walking comes first, so a missing source, a drive root or an unreadable folder fails
        // before a channel is opened.
        List<Item> items = Items(source, contents);
        // Folders carry size 0, so total counts only file bytes.
        long total = items.Sum(item => item.Size);
        LinkChannel channel = link.Open("bulk");
        // The lock for begun, done, acked, failure and landed, which both the reader thread and
        // this thread touch; each change pulses it to wake Wait.
        object gate = new();
        bool begun = false, done = false;
        long acked = 0;
        string? failure = null, landed = null;
        // One id ties this copy's copy-in, put-end and put-cancel together.
        string id = Guid.NewGuid().ToString();
        using IDisposable _ = cancel.Register(() =>
        {
            // Closing the channel makes the reader's ReadLine end, and the pulse lets a blocked
            // Wait see the cancellation and throw OperationCanceledException.
            channel.Send($"put-cancel {id}");
            channel.Close();
            lock (gate) Monitor.PulseAll(gate);
        });
        void Wait(Func<bool> ready)
        {
            lock (gate)
                while (true)
                {
                    // Cancellation is checked before failure, so a cancelled copy reports the
                    // cancellation rather than the channel-ended message the reader records after
                    // the close.
                    cancel.ThrowIfCancellationRequested();
                    if (failure is not null) throw new ComputerCopyException(failure);
                    if (ready()) return;
                    // The one-second timeout makes the loop recheck even if a pulse is missed.
                    Monitor.Wait(gate, 1000);
                }
        }
        new Thread(() =>
        {
            string? line;
            // A null line ends the loop once the channel has ended.
            while ((line = channel.ReadLine(16384)) != null)
                lock (gate)
                {
                    // "ok " means the computer accepted copy-in, and sending waits for it only
                    // when a path was given.
                    if (line.StartsWith("ok ", StringComparison.Ordinal)) begun = true;
                    else if (line.StartsWith("got ", StringComparison.Ordinal) &&
                             long.TryParse(line[4..], out long got)) acked = got;
                    else if (line.StartsWith("done ", StringComparison.Ordinal))
                    {
                        done = true;
                        string[] words = line.Split(' ');
                        // A done line of three words carries the landing path in base64; otherwise
                        // landed stays null and In falls back to path, then "".
                        if (words.Length == 3) landed = Decoded(words[2]);
                    }
                    else if ((line.StartsWith("no ", StringComparison.Ordinal) ||
                              line.StartsWith("refused ", StringComparison.Ordinal)) && failure is null)
                        failure = $"DrataFen on “{link.Computer.DisplayName}”: {line[(line.IndexOf(' ') + 1)..]}";
                    Monitor.PulseAll(gate);
                }
            string said = channel.Ended().Message;
            lock (gate)
            {
                // If the channel ends before done with no refusal, its end message becomes the
                // failure, so a waiting sender throws instead of hanging.
                if (!done && failure is null) failure = said;
                Monitor.PulseAll(gate);
            }
        }) { IsBackground = true, Name = "DrataFen agent copy in" }.Start();
        try
        {
            // A drop (no path) sends no copy-in, and the following Wait returns at once.
            if (path is not null) channel.Send($"copy-in {id} {Encoded(path)} {(contents ? 'c' : '-')}");
            Wait(() => begun || path is null);
            long moved = 0;
            progress(0, total);
            byte[] buffer = new byte[Chunk];
            foreach (Item item in items)
            {
                // Folders have no full path here, so they only announce themselves.
                if (item.Full is null)
                {
                    channel.Send($"put-dir {Encoded(item.Path)}");
                    continue;
                }
                using FileStream stream = new(item.Full, FileMode.Open, FileAccess.Read,
                                              FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.SequentialScan);
                // The size and Unix modified seconds are sent up front; 644 goes as written.
                channel.Send($"put-file {Encoded(item.Path)} {item.Size} {item.Modified} 644");
                long left = item.Size;
                while (left > 0)
                {
                    Wait(() => moved - acked < Window);   // the connection needs no more room than that
                    int size = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                    // A zero-byte read while bytes are still owed means the file shrank after it
                    // was walked.
                    if (size == 0) throw new ComputerCopyException(
                        $"“{Path.GetFileName(item.Full)}” changed while DrataFen copied it. Copy it again.");
                    channel.Send($"put-data {size}", buffer.AsSpan(0, size));
                    left -= size;
                    moved += size;
                    long acknowledged;
                    // Progress reports acknowledged bytes, not sent ones, so it trails the sending
                    // by up to the window.
                    lock (gate) acknowledged = acked;
                    progress(acknowledged, total);
                }
            }
            channel.Send($"put-end {id}");
            // A refusal or the channel ending turns this wait into a throw.
            Wait(() => done);
            progress(total, total);
            return landed ?? path ?? "";
        }
        finally
        {
            // Closing on every exit also ends the reader thread's loop.
            channel.Close();
        }
    }

    /// <summary>
    /// A computer's item, or what's in it (with <paramref name="contents"/>), into <paramref name="destination"/>
    /// here: first into a hidden staging folder beside the destination, then into place, so nothing is ever
    /// half there.
    /// </summary>
    public static string Out(ComputerLink link, string path, string destination, bool contents,
                             Action<long> progress, CancellationToken cancel)
    {
        // With "D:\out\" this gives "D:\out"; when that folder exists the staging goes inside it,
        // otherwise beside it in D:\.
        string target = Path.TrimEndingDirectorySeparator(destination);
        string holder = Directory.Exists(target) ? target : Path.GetDirectoryName(target)!;
        // GetDirectoryName gives null for a root that doesn't exist, which lands here too.
        if (holder is null || !Directory.Exists(holder))
            throw new ComputerCopyException($"There's no folder at {holder ?? target} on this PC: make it first, or give another place.");
        // Staging beside the destination keeps the final Directory.Move on one volume, since such
        // a move can't cross volumes.
        string staging = Path.Combine(holder, ".dratafen-copy-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(staging);
        try
        {
            LinkChannel channel = link.Open("bulk");
            using IDisposable _ = cancel.Register(channel.Close);
            try
            {
                channel.Send($"copy-out {Guid.NewGuid()} {Encoded(path)}");
                List<string> tops = Receive(channel, link.Computer.DisplayName, staging, progress, cancel);
                // Place expects exactly one top item, whatever the computer sent.
                if (tops.Count != 1)
                    throw new ComputerCopyException($"The computer sent {tops.Count} items, not one: update DrataFen there.");
                return Place(tops[0], destination, contents);
            }
            finally
            {
                channel.Close();
            }
        }
        finally
        {
            // Staging is deleted whether the copy worked or not; failures to delete are ignored.
            try { Directory.Delete(staging, true); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Reads what a copy out sends, line by line, into <paramref name="folder"/>, and returns the top items it
    /// made there. A file that ends short of the size it was announced with fails the copy.
    /// </summary>
    private static List<string> Receive(LinkChannel channel, string computer, string folder,
                                        Action<long> progress, CancellationToken cancel)
    {
        List<string> tops = [];
        FileStream? file = null;
        string? filePath = null;
        // left is the bytes still owed for the open file, modified its Unix seconds, and moved the
        // running total for progress.
        long left = 0, modified = 0, moved = 0;
        // Each new item, and get-end, first closes the open file, which is where a short file is
        // caught.
        void Close()
        {
            if (file is null) return;
            if (left > 0)
                throw new ComputerCopyException("The computer sent a file shorter than it said. Copy it again.");
            file.Dispose();
            file = null;
            // A modified time of zero or less, as from an unparsable value, leaves the write time
            // as it is.
            if (modified <= 0) return;
            try { File.SetLastWriteTimeUtc(filePath!, DateTime.UnixEpoch.AddSeconds(modified)); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException) { }
        }
        string Inside(string encoded)
        {
            // Undecodable base64 becomes "" and is rejected as an empty name; ".." is refused
            // because Path.Combine would climb out of folder.
            string[] names = (Decoded(encoded) ?? "").Split('/');
            if (names.Any(name => name is "" or "." or ".."))
                throw new ComputerCopyException("The computer sent a name DrataFen can't use: update DrataFen there.");
            string wanted = Path.Combine(folder, string.Join("\\", names.Select(WindowsName)));
            // Single-name paths are the top items, each recorded once.
            if (names.Length == 1 && !tops.Contains(wanted)) tops.Add(wanted);
            return wanted;
        }
        static ComputerCopyException NotUnderstood(string said)
            => new("DrataFen didn't understand “" + (said.Length <= 60 ? said : said[..60]) + "”: update DrataFen there, or here.");
        try
        {
            while (true)
            {
                cancel.ThrowIfCancellationRequested();
                string line = channel.ReadLine(16384) ?? throw new ComputerCopyException(channel.Ended().Message);
                string[] words = line.Split(' ');
                switch (words[0])
                {
                    case "get-dir":
                        if (words.Length != 2) throw NotUnderstood(line);
                        Close();
                        Directory.CreateDirectory(Inside(words[1]));
                        break;
                    case "get-link":
                        if (words.Length != 3) throw NotUnderstood(line);
                        // Links are accepted, but nothing is made for them.
                        Close();
                        break;
                    case "get-file":
                        // A get-file line has five words: name, size, modified seconds and a fifth
                        // that isn't read.
                        if (words.Length != 5 || !long.TryParse(words[2], out long size) || size < 0) throw NotUnderstood(line);
                        Close();
                        filePath = Inside(words[1]);
                        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
                        // CreateNew throws when a file of that name is already in staging.
                        file = new FileStream(filePath, FileMode.CreateNew, FileAccess.Write);
                        left = size;
                        // Seconds may have a fraction: "12.9" becomes 12.
                        modified = double.TryParse(words[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds)
                            ? (long)seconds : 0;
                        break;
                    case "get-data":
                        if (words.Length != 2 || !int.TryParse(words[1], out int length) || length is <= 0 or > LongestData) throw NotUnderstood(line);
                        // The whole block is read off the channel before it is checked against the
                        // open file.
                        byte[] bytes = channel.Read(length) ?? throw new ComputerCopyException(channel.Ended().Message);
                        if (file is null || length > left)
                            throw new ComputerCopyException("The computer sent more of a file than it said: update DrataFen there.");
                        file.Write(bytes);
                        left -= length;
                        moved += length;
                        progress(moved);
                        break;
                    case "get-end":
                        Close();
                        return tops;
                    case "get-fail":
                        // "get-fail " is nine characters, so what follows it is the computer's
                        // reason.
                        throw new ComputerCopyException(line.Length > 9 ? $"DrataFen on “{computer}”: {line[9..]}"
                                                                        : "The computer didn't say why the copy failed.");
                    default:
                        throw NotUnderstood(line);
                }
            }
        }
        finally
        {
            // Disposes a file left open by a throw, where Close's checks never ran.
            file?.Dispose();
        }
    }

    /// <summary>Moves a copied item into <paramref name="destination"/>: into it when it's a folder, merged into it with <paramref name="contents"/>, files replaced.</summary>
    private static string Place(string item, string destination, bool contents)
    {
        string target = Path.TrimEndingDirectorySeparator(Path.GetFullPath(destination));
        // A trailing separator names a folder, so a missing one fails rather than becoming a file
        // of that name.
        if (!contents && Path.EndsInDirectorySeparator(destination) && !Directory.Exists(target))
            throw new ComputerCopyException($"There's no folder at {target} to copy into: make it first, or give another place.");
        // Without contents an existing folder receives the item by name: "D:\out" plus "report"
        // gives "D:\out\report"; with contents the item's entries merge into D:\out itself.
        if (!contents && Directory.Exists(target)) target = Path.Combine(target, Path.GetFileName(item));
        Merge(item, target);
        return target;
    }

    private static void Merge(string source, string target)
    {
        try
        {
            bool folder = Directory.Exists(source);
            // With nothing at the target, the whole item moves in one step.
            if (!File.Exists(target) && !Directory.Exists(target))
            {
                if (folder) Directory.Move(source, target);
                else File.Move(source, target);
                return;
            }
            if (folder)
            {
                if (!Directory.Exists(target)) throw new ComputerCopyException($"{target} is a file: the folder copied out can't go there.");
                // Folders merge entry by entry, so existing files outside the copy stay and
                // matching ones are replaced.
                foreach (string entry in Directory.GetFileSystemEntries(source))
                    Merge(entry, Path.Combine(target, Path.GetFileName(entry)));
                return;
            }
            if (Directory.Exists(target)) throw new ComputerCopyException($"{target} is a folder: the file copied out can't replace it.");
            // Attributes are cleared first, so a read-only file can still be overwritten.
            File.SetAttributes(target, FileAttributes.Normal);
            File.Move(source, target, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are wrapped; messages thrown by inner Merge calls pass
            // through unchanged.
            throw new ComputerCopyException($"{target} can't be written: {exception.Message}");
        }
    }

    /// <summary>The items to send, top to bottom: what the source is or holds, folders before what's in them.</summary>
    private static List<Item> Items(string source, bool contents)
    {
        string top = Path.TrimEndingDirectorySeparator(Path.GetFullPath(source));
        if (!File.Exists(top) && !Directory.Exists(top))
            throw new ComputerCopyException($"There's nothing at {top} on this PC to copy.");
        if (contents && !Directory.Exists(top))
            throw new ComputerCopyException($"{top} isn't a folder, so nothing in it can be copied.");
        // A drive root such as "C:\" is refused.
        if (Path.GetPathRoot(top) == top)
            throw new ComputerCopyException($"{top} can't be copied whole: copy the folders in it.");
        List<Item> items = [];
        try
        {
            // The top's own name starts every relative path, so the computer rebuilds it under
            // that name.
            Walk(top, Path.GetFileName(top), true, items);
            return items;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new ComputerCopyException($"DrataFen couldn't read {top}: {exception.Message}");
        }
    }

    /// <summary>Adds <paramref name="path"/> and what's under it, folders first, in ordinal order; links below the top are skipped.</summary>
    private static void Walk(string path, string relative, bool top, List<Item> items)
    {
        FileAttributes attributes = File.GetAttributes(path);
        // Links and other reparse points are followed only when they are the top item.
        if (!top && attributes.HasFlag(FileAttributes.ReparsePoint)) return;
        if (attributes.HasFlag(FileAttributes.Directory))
        {
            items.Add(new Item(relative, null, 0, 0));
            // Ordinal sorting gives the same order on every run, and each folder is listed before
            // its entries.
            foreach (string entry in Directory.GetFileSystemEntries(path).Order(StringComparer.Ordinal))
                Walk(entry, relative + "/" + Path.GetFileName(entry), false, items);
            return;
        }
        FileInfo info = new(path);
        // Modified is the UTC write time in Unix seconds.
        items.Add(new Item(relative, path, info.Length, new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeSeconds()));
    }

    /// <summary>A name Windows can use: characters it won't take become underscores, trailing dots and spaces go, and reserved device names get an underscore in front.</summary>
    private static string WindowsName(string name)
    {
        StringBuilder builder = new();
        // Control characters and \ / : * ? " < > | each become '_'.
        foreach (char c in name) builder.Append(c < ' ' || "\\/:*?\"<>|".Contains(c) ? '_' : c);
        string safe = builder.ToString().TrimEnd('.', ' ');
        // A name made only of dots and spaces becomes "_".
        if (safe.Length == 0) safe = "_";
        string stem = safe.Split('.')[0].ToUpperInvariant();
        // "con.txt" has the stem CON and becomes "_con.txt"; "COM1.log" becomes "_COM1.log".
        if (stem is "CON" or "PRN" or "AUX" or "NUL" || (stem.Length == 4 && (stem.StartsWith("COM") || stem.StartsWith("LPT")) && char.IsDigit(stem[3])))
            safe = "_" + safe;
        return safe;
    }

    /// <summary>
    /// Base64 keeps spaces in names from splitting the protocol's space-separated words.
    /// </summary>
    private static string Encoded(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
    private static string? Decoded(string base64)
    {
        // Invalid base64 yields null instead of throwing.
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(base64)); }
        catch (FormatException) { return null; }
    }

    /// <summary>
    /// Path is relative and '/'-separated; Full is the local file, or null for a folder.
    /// </summary>
    private sealed record Item(string Path, string? Full, long Size, long Modified);
}
