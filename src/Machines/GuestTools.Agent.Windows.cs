/*
 * Copies the host's GPU driver into the VM and keeps the VM's copy in step with the host.
 * PutDrivers builds a single entry list: a FileRepository folder holding the walked driver-store
 * folders, then each Windows file under a Windows/ folder, with each parent folder added once. It
 * sends that list through Put with the "drivers" purpose, under the copying semaphore. For a Linux
 * VM, ForLinux drops Windows programs and any folders left empty. HostDrivers and PruneHostDrivers
 * read and trim what the VM holds, and Restart asks the agent to restart.
 */
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DrataFen.Source.Machines;

sealed partial class GuestTools
{

    /// <summary>Copies the host's GPU driver into the VM: its driver store folders, and the files it keeps under Windows.</summary>
    public async Task PutDrivers(IReadOnlyList<string> folders, IReadOnlyList<string> windowsFiles, Action<long, long> progress, CancellationToken cancel)
    {
        var connection = Ready() ?? throw new IOException(NotConnected);
        if (!Features.Contains("host-drivers"))
            throw new IOException("DrataFen Tools in the VM can't take the PC's GPU driver.");
        await copying.WaitAsync(cancel);
        try
        {
            var entries = await Task.Run(() =>
            {
                // This entry has no host path, but being a folder it only ever produces a put-dir
                // and is never opened.
                var list = new List<Entry> { new("", "FileRepository", true, 0, 0) };
                var repository = Entries(folders).Select(entry => entry with { Path = "FileRepository/" + entry.Path }).ToList();
                list.AddRange(linux ? ForLinux(repository) : repository);
                var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                var made = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var path in windowsFiles)
                {
                    var relative = Path.GetRelativePath(windows, path).Replace('\\', '/');
                    // A file outside the Windows folder gets a relative path beginning with "..",
                    // and is skipped. For example, C:\Windows\System32\x.dll becomes
                    // "System32/x.dll".
                    if (relative.StartsWith("..", StringComparison.Ordinal)) continue;
                    var found = Entries([path]);
                    // A missing file, a link, or a folder yields no single file entry, so it is
                    // skipped.
                    if (found.Count != 1 || found[0].IsFolder) continue;
                    var steps = ("Windows/" + relative).Split('/');
                    // Parents are added before the file so folders precede what they hold.
                    // "Windows/System32/x.dll" adds "Windows", then "Windows/System32", each only
                    // once across all the files.
                    for (var i = 1; i < steps.Length; i++)
                    {
                        var parent = string.Join('/', steps[..i]);
                        if (made.Add(parent)) list.Add(new Entry("", parent, true, 0, 0));
                    }
                    list.Add(found[0] with { Path = "Windows/" + relative });
                }
                return list;
            }, cancel);
            await Put(connection, entries, "drivers", progress, cancel);
        }
        finally { copying.Release(); }
    }

    /// <summary>The driver store entries a Linux VM takes: no Windows programs, and only the folders that still hold a file.</summary>
    private static List<Entry> ForLinux(List<Entry> entries)
    {
        // Entry is a record, so the set matches entries by value.
        var files = entries.Where(entry => !entry.IsFolder && !IsExecutable(entry.Full)).ToHashSet();
        var folders = new HashSet<string>(StringComparer.Ordinal);
        foreach (var file in files)
        {
            var slash = file.Path.LastIndexOf('/');
            // Adds every ancestor of the file: "FileRepository/a/b.sys" adds "FileRepository/a"
            // and then "FileRepository". A slash at position 0 would end the loop.
            while (slash > 0)
            {
                folders.Add(file.Path[..slash]);
                slash = file.Path.LastIndexOf('/', slash - 1);
            }
        }
        // Filtering keeps the original order, so folders still come before their contents.
        return entries.Where(entry => entry.IsFolder ? folders.Contains(entry.Path) : files.Contains(entry)).ToList();
    }

    /// <summary>The host drivers the VM already holds, or null when the agent can't say.</summary>
    public async Task<IReadOnlySet<string>?> HostDrivers()
    {
        var connection = Ready();
        if (connection is null || !Features.Contains("host-drivers")) return null;
        var answer = await Ask(connection, "host-drivers");
        // "host-drivers" alone means the VM holds none. Otherwise the 13 characters "host-drivers
        // " are skipped and the rest is decoded as Base64 UTF-8 names, one per line.
        if (!answer.StartsWith("host-drivers", StringComparison.Ordinal)) return null;
        return (answer.Length > 13 ? Encoding.UTF8.GetString(Convert.FromBase64String(answer[13..])) : "")
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Has the VM drop the host drivers it holds but the host no longer keeps.</summary>
    public async Task PruneHostDrivers(IEnumerable<string> keep)
    {
        var connection = Ready();
        if (connection is null || !Features.Contains("host-drivers")) return;
        // The names to keep travel newline-joined and Base64-encoded, with a 120-second wait for
        // the agent's "ok".
        Accepted(await Ask(connection, "host-drivers-prune " + Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Join('\n', keep))), 120));
    }

    /// <summary>Asks the agent to restart, when it knows how.</summary>
    public void Restart()
    {
        var connection = Ready();
        // The line is sent without waiting for any answer.
        if (connection is not null && Features.Contains("restart")) connection.Send("restart");
    }
}
