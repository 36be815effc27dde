using System.IO;
using System.Text;

namespace DrataFen.Source.Machines;

sealed partial class GuestTools
{

    /// <summary>The command lines the agent writes without being asked.</summary>
    private static readonly string[] Unasked =
		["log ", "hello ", "features ", "agent-config ", "system ", "hostname ",
			"displays-layout ", "shared-folders ", "apps-on-mac-ports "];

    /// <summary>The files in a Windows VM's update, by name.</summary>
    private static readonly string[] UpdateFiles =
		["DrataFenTools.exe", "DrataFenMCP.exe", "register-tools.ps1", "install.cmd", "version.txt"];

    /// <summary>Files a Windows update sends only when they are there.</summary>
    private static readonly string[] OptionalUpdateFiles = ["DrataFenToolsService.exe", "virtiofs.exe"];

    /// <summary>A Linux VM's agent and installer.</summary>
    private static readonly string[] LinuxUpdateFiles = ["install.sh", "version.txt", "dratafen-tools.py", "dratafen-tools.service"];

    /// <summary>A Linux VM's files too small or specific to be worth refusing an update over.</summary>
    private static readonly string[] OptionalLinuxUpdateFiles =
		["dratafen-tools.png", "dratafen-tools-session.desktop", "dratafen-tools-installer.desktop",
			"dratafen-tools-shell.js", "dratafen-tools-shell-loader.js", "dratafen-tools-shell.json"];

    /// <summary>Whether a file is a Windows program: the "MZ" every executable begins with.</summary>
    internal static bool IsExecutable(string path)
    {
        try
        {
            using var file = File.OpenRead(path);
            Span<byte> start = stackalloc byte[2];
            // A file shorter than two bytes is not a program.
            return file.Read(start) == 2 && start[0] == 'M' && start[1] == 'Z';
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Sends the agent an update: the files in a folder and any files made for it, between update-begin and update-end.
    /// False when the agent can't take one.</summary>
    public bool Update(string folder, IReadOnlyList<(string Name, byte[] Content)>? made = null)
    {
        var connection = Ready();
        // An update also needs exec-admin, since the agent installs it as administrator.
        if (connection is null || !Features.Contains("update-setup") || !Features.Contains("exec-admin")) return false;
        var lines = new List<string> { "update-begin" };
        var names = linux ? LinuxUpdateFiles : UpdateFiles;
        var optional = linux ? OptionalLinuxUpdateFiles : OptionalUpdateFiles;
        // Required files are read whether or not they exist, so a missing one throws; optional
        // ones are sent only when present.
        foreach (var name in names.Concat(optional.Where(name => File.Exists(Path.Combine(folder, name)))))
        {
            var path = Path.Combine(folder, name);
            // A BOM at the start of a pinned version would throw off the agent's comparison against its own.
            var bytes = linux && name == "version.txt" ? Encoding.UTF8.GetBytes(File.ReadAllText(path).Trim() + "\n") : File.ReadAllBytes(path);
            lines.Add("update-file " + name + " " + Convert.ToBase64String(bytes));
        }
        // Made files go after the folder's, so one with the same name is sent later.
        foreach (var file in made ?? [])
        {
            lines.Add("update-file " + file.Name + " " + Convert.ToBase64String(file.Content));
        }
        lines.Add("update-end");
        // The flag only stops Poll; other callers' sends can still land between these lines.
        pollsPaused = true; // no poll between the files
        try { foreach (var line in lines) connection.Send(line); }
        finally { pollsPaused = false; }
        return true;
    }

    /// <summary>A "ok", or why the agent refused the files.</summary>
    private static void Accepted(string answer)
    {
        // Any answer other than "ok" throws, so a copy stops at the first refusal.
        if (answer == "ok") return;
        throw new IOException(answer.StartsWith("no ", StringComparison.Ordinal)
            ? "The VM refused the files: " + answer[3..]
            : "DrataFen Tools answered what DrataFen can't read: " + answer[..Math.Min(answer.Length, 40)]);
    }

    /// <summary>Sends a line and waits for the answer it's owed, giving up after the given seconds.</summary>
    private static async Task<string> Ask(Connection connection, string line, int seconds = 30)
    {
        var answer = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Answers are matched to questions by order, so every asked line must get exactly one
        // answer or later ones go to the wrong caller.
        connection.Ask(line, answer);
        // On timeout the task stays queued; the next answer still goes to it, which keeps later
        // answers in line.
        if (await Task.WhenAny(answer.Task, Task.Delay(TimeSpan.FromSeconds(seconds))).ConfigureAwait(false) != answer.Task)
            throw new IOException("DrataFen Tools stopped answering.");
        return await answer.Task.ConfigureAwait(false);
    }

    /// <summary>Whether a line from the agent is one of its answers to something DrataFen asked, which names itself like one.</summary>
    private static bool IsAnswer(string line) =>
        line == "ok" || line == "drag-none" || line.StartsWith("no ", StringComparison.Ordinal)
        || line.StartsWith("get-", StringComparison.Ordinal) || line.StartsWith("drag-files ", StringComparison.Ordinal)
        || line.StartsWith("screen-image ", StringComparison.Ordinal) || line == "host-drivers"
        || line.StartsWith("host-drivers ", StringComparison.Ordinal);
}
