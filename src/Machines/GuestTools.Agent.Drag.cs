/*
 * Moves files between the host and the VM over the agent's line protocol, with every request line
 * waiting for its answer through Ask and Accepted. Copies into the VM walk the host items with
 * Entries, then Put sends put-begin, a put-dir or a put-file followed by put-data chunks for each
 * entry, and finally put-end. Copies out send get-begin and then get-next after each answer,
 * writing the files into a folder until get-end. Both directions hold the copying semaphore, so
 * only one copy runs at a time. When a copy fails partway and the connection is still ready, it
 * sends the agent a cancel line. DragCheck and DragEnd ask about a drag out of the VM and end it.
 */
using System.IO;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DrataFen.Source.Machines;

sealed partial class GuestTools
{

    /// <summary>Copies files and folders from the host into the VM, to its clipboard or as a drop.</summary>
    public async Task PutFiles(IReadOnlyList<string> items, bool drop, Action<long, long> progress, CancellationToken cancel)
    {
        var connection = Ready() ?? throw new IOException(NotConnected);
        // The feature is checked before waiting on the semaphore, so an agent that lacks it fails
        // at once instead of queuing behind another copy.
        if (!Features.Contains(drop ? "drop" : "files"))
            throw new IOException("DrataFen Tools in the VM don't take files.");
        // Waits for any other copy, in or out, to finish; the finally below always releases the
        // semaphore.
        await copying.WaitAsync(cancel);
        try
        {
            // Walking folders on disk can be slow, so it runs on the thread pool.
            var entries = await Task.Run(() => Entries(items), cancel);
            await Put(connection, entries, drop ? "drop" : "clipboard", progress, cancel);
        }
        finally { copying.Release(); }
    }

    /// <summary>Sends entries to the agent one at a time, each file in chunks; files that can't be opened are skipped.</summary>
    private async Task Put(Connection connection, List<Entry> entries, string purpose, Action<long, long> progress, CancellationToken cancel)
    {
        var total = entries.Sum(entry => entry.Size);
        var id = Interlocked.Increment(ref copies);
        // The count sent is the number of top-level items, meaning entries whose copy path has no
        // slash. Dropping folder A (holding A/x and A/y) together with file b sends 2.
        Accepted(await Ask(connection, $"put-begin {id} {purpose} {entries.Count(entry => !entry.Path.Contains('/'))} {total}"));
        long sent = 0;
        progress(0, total);
        var buffer = new byte[ChunkBytes];
        try
        {
            foreach (var entry in entries)
            {
                cancel.ThrowIfCancellationRequested();
                if (entry.IsFolder)
                {
                    Accepted(await Ask(connection, "put-dir " + Encoded(entry.Path)));
                    continue;
                }
                FileStream file;
                try
                {
                    // A buffer size of 1 turns off FileStream's own buffering, since reads already
                    // go through the chunk buffer. The sharing flags let a file that is open
                    // elsewhere still be read.
                    file = new FileStream(entry.Full, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.SequentialScan);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // The agent is never told about a file that can't be opened, and its bytes
                    // come off the total so progress can still reach the end.
                    total -= entry.Size;
                    continue;
                }
                await using (file)
                {
                    Accepted(await Ask(connection, $"put-file {Encoded(entry.Path)} {entry.Size} {entry.Modified}"));
                    int read;
                    while ((read = await file.ReadAsync(buffer, cancel)) > 0)
                    {
                        // Each chunk waits for its "ok" before the next one is read, so at most
                        // one chunk of ChunkBytes is in flight.
                        Accepted(await Ask(connection, "put-data " + Convert.ToBase64String(buffer, 0, read)));
                        sent += read;
                        // A file that grew after Entries measured it can push sent past total. For
                        // example, with total 100 and sent 120, the call reports 120 of 120 rather
                        // than a fraction above one.
                        progress(sent, Math.Max(total, sent));
                    }
                }
            }
            // put-end gets a 600-second wait instead of Ask's default of 30 seconds.
            Accepted(await Ask(connection, $"put-end {id}", 600));
        }
        catch (Exception e) when (e is OperationCanceledException or IOException or UnauthorizedAccessException)
        {
            // A failure while sending put-cancel is swallowed, so the exception that stopped the
            // copy is the one rethrown.
            if (connection.Ready)
            {
                try { await Ask(connection, $"put-cancel {id}"); }
                catch (IOException) { }
            }
            throw;
        }
    }

    /// <summary>Copies the files the VM offered into a folder, returning the paths of the items at the top of the copy.</summary>
    public async Task<IReadOnlyList<string>> GetFiles(string offer, string folder, long total, Action<long, long> progress, CancellationToken cancel)
    {
        var connection = Ready() ?? throw new IOException(NotConnected);
        await copying.WaitAsync(cancel);
        var top = new List<string>();
        FileStream? file = null;
        string? filePath = null;
        long modified = 0;
        long received = 0;
        var root = Path.GetFullPath(folder);
        // Tracks whether the agent still holds the copy open, which decides whether get-cancel is
        // sent; it is cleared on get-none, get-fail and get-end.
        var begun = false;
        try
        {
            progress(0, total);
            var answer = await Ask(connection, "get-begin " + offer);
            begun = true;
            while (true)
            {
                // The split stops at four pieces, so the last field stays whole.
                var parts = answer.Split(' ', 4);
                // Cancellation is checked only between lines, and not when the line already ends
                // the copy, so a finished copy still returns and an agent's refusal keeps its own
                // message.
                if (cancel.IsCancellationRequested && parts[0] is not ("get-end" or "get-none" or "get-fail"))
                    throw new OperationCanceledException(cancel);
                switch (parts[0])
                {
                    case "get-none":
                        begun = false;
                        throw new IOException("The files are no longer on the VM's clipboard.");
                    case "get-fail":
                        begun = false;
                        // answer[9..] skips the nine characters of "get-fail ".
                        throw new IOException("DrataFen Tools couldn't send the files: " + (answer.Length > 9 ? answer[9..] : "they didn't say why"));
                    case "get-end":
                        begun = false;
                        CloseFile();
                        // The copy counts as complete only when get-end names the same offer this
                        // copy began with.
                        if (parts.Length < 2 || parts[1] != offer) throw new IOException("The copy was interrupted.");
                        return top;
                    case "get-dir":
                    case "get-file":
                    {
                        // Starting a new item closes the previous file first, which is also when
                        // that file gets its time.
                        CloseFile();
                        var relative = parts.Length >= 2 ? Decoded(parts[1]) : null;
                        var full = relative is null ? null : Path.GetFullPath(Path.Combine(root, relative));
                        // Decoded has already refused ".." and empty parts; this check also
                        // requires the resolved path to sit strictly under root plus a separator,
                        // so root itself fails.
                        if (full is null || !full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                            throw new IOException("DrataFen Tools sent a file with a name DrataFen can't use.");
                        if (parts[0] == "get-dir") Directory.CreateDirectory(full);
                        else
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
                            // CreateNew throws if the name already exists, so nothing already in
                            // the folder is overwritten.
                            file = new FileStream(full, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                            filePath = full;
                            // A missing or unreadable time becomes 0, which CloseFile takes as
                            // leaving the time the write gave.
                            modified = parts.Length >= 4 && long.TryParse(parts[3], out var seconds) ? seconds : 0;
                        }
                        // Decoded joins parts with backslashes, so a path with none is a top-level
                        // item: "A" is added, "A\x" is not.
                        if (!relative!.Contains('\\')) top.Add(full);
                        break;
                    }
                    case "get-data":
                    {
                        if (file is null || parts.Length < 2) throw new IOException("DrataFen Tools sent a file's piece DrataFen can't read.");
                        var bytes = Convert.FromBase64String(parts[1]);
                        await file.WriteAsync(bytes, cancel);
                        received += bytes.Length;
                        progress(received, Math.Max(total, received));
                        break;
                    }
                    default:
                        throw new IOException("DrataFen Tools answered what DrataFen can't read: " + parts[0]);
                }
                // The agent sends one item or chunk per get-next.
                answer = await Ask(connection, "get-next");
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or IOException or UnauthorizedAccessException or FormatException)
        {
            CloseFile();
            if (begun && connection.Ready)
            {
                try { await Ask(connection, "get-cancel"); }
                catch (IOException) { }
            }
            // Bad Base64 and refused access are rewrapped as IOException, so callers handle a
            // single exception type.
            if (exception is FormatException or UnauthorizedAccessException)
                throw new IOException(exception.Message, exception);
            throw;
        }
        finally { copying.Release(); }

        // Closes the file being written before giving it its time from the VM, so its last write doesn't change it.
        void CloseFile()
        {
            if (file is null) return;
            file.Dispose();
            file = null;
            if (modified <= 0) return;
            // A time that can't be set is ignored; the file keeps its contents.
            try { File.SetLastWriteTimeUtc(filePath!, DateTime.UnixEpoch.AddSeconds(modified)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentOutOfRangeException) { }
        }
    }

    /// <summary>What is being dragged out of the VM, or null when nothing is or the agent can't say.</summary>
    public async Task<DragOffer?> DragCheck()
    {
        var connection = Ready();
        if (connection is null || !Features.Contains("dragout")) return null;
        string answer;
        // A timeout after 4 seconds arrives as IOException, like a dropped connection, and both
        // yield null.
        try { answer = await Ask(connection, "drag-check", 4); }
        catch (IOException) { return null; }
        var parts = answer.Split(' ');
        // The answer has the shape "drag-files id bytes item…", where each item is a kind letter
        // followed by a Base64 path; anything else, including drag-none, gives null.
        if (parts[0] != "drag-files" || parts.Length < 4 || !long.TryParse(parts[2], out var bytes)) return null;
        var items = new List<(string Path, bool IsFolder)>();
        foreach (var part in parts[3..])
        {
            var path = part.Length >= 2 ? Decoded(part[1..]) : null;
            // A backslash after Decoded means the path had several parts. Only top-level names are
            // taken, and one bad item drops the whole offer.
            if (path is null || path.Contains('\\')) return null;
            items.Add((path, part[0] == 'd'));
        }
        return new DragOffer(parts[1], bytes, items);
    }

    /// <summary>Tells the agent the drag out of the VM is over.</summary>
    public void DragEnd() => Ready()?.Send("drag-end");
}
