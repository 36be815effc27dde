/*
 * Runs requests against an agent inside the container VM, opening a new socket to port 1024
 * through ContainerVM for each request. Each request is one text line (SH, WRITE, RESIZE, PROXY,
 * UDP or a verb the caller gives), optionally followed by raw bytes. Shell-style replies end with
 * an "#EXIT " marker and a status, which the methods split off and parse, falling back to 1 when
 * the status is not a number. Stream, Proxy and Datagrams return the open socket for the caller to
 * own, and Relay then copies bytes both ways between such a socket and a client stream.
 */
using System.IO;
using System.Text;

namespace DrataFen.Source.Containers;

internal sealed class ContainerAgent
{
    public const uint Port = 1024u;
    private readonly ContainerVM vm;

    public ContainerAgent(ContainerVM vm) => this.vm = vm;
    public ContainerVM Vm => this.vm;

    /// <summary>
    /// Buffers the whole reply, then splits it at the last "\n#EXIT ", so earlier output containing
    /// that text stays intact; for example, "hi\n#EXIT 3\n" gives ("hi", 3). Unlike Converse, the
    /// output is not trimmed.
    /// </summary>
    public (string output, int status) Shell(string command)
    {
        using var socket = vm.Connect(Port);
        if (!socket.Write(ShellLine(command))) {
            throw new ContainerError("The container VM's agent hung up.", 500);
        }

        var reply = ReadToEnd(socket);
        var marker = Encoding.UTF8.GetBytes("\n#EXIT ");
        var markerAt = LastIndexOf(reply, marker);
        if (markerAt < 0) {
            throw new ContainerError("The container VM's agent ended without an answer.", 500);
        }

        var status = int.TryParse(Encoding.UTF8.GetString(reply, markerAt + marker.Length, reply.Length - markerAt - marker.Length).Trim(), out var parsed)
            ? parsed : 1;
        return (Encoding.UTF8.GetString(reply, 0, markerAt), status);
    }

    /// <summary>
    /// Hands output to the callback line by line; once the callback returns false no more lines are
    /// delivered, but reading continues to the end so the status can still be read.
    /// </summary>
    public int Shell(string command, Func<string, bool> line)
    {
        using var socket = vm.Connect(Port);
        if (!socket.Write(ShellLine(command))) {
            throw new ContainerError("The container VM's agent hung up.", 500);
        }

        var carry = new List<byte>();
        var queue = new List<string>();
        var keep = true;

        byte[] data;
        while ((data = socket.Read(65536)) != null) {
            carry.AddRange(data);
            int index;
            // Splitting on the raw '\n' byte before decoding keeps multibyte UTF-8 characters
            // whole, since byte 0x0A never occurs inside one.
            while ((index = carry.IndexOf((byte)'\n')) >= 0) {
                queue.Add(Encoding.UTF8.GetString(carry.GetRange(0, index).ToArray()));
                carry.RemoveRange(0, index + 1);
                // Lines are held back because neither the marker nor the output's last line can be
                // recognised until the socket ends.
                if (queue.Count <= 2) {
                    continue; // the last two lines could still be the marker
                }

                var ready = queue[0];
                queue.RemoveAt(0);
                if (keep) {
                    keep = line(ready);
                }
            }
        }

        // These are bytes after the last newline, usually the marker line when it has no line end.
        if (carry.Count > 0) {
            queue.Add(Encoding.UTF8.GetString(carry.ToArray()));
        }
        if (queue.Count == 0 || !queue[^1].StartsWith("#EXIT ", StringComparison.Ordinal)) {
            throw new ContainerError("The container VM's agent ended without an answer.", 500);
        }
        // With two lines left, the first is output that came before the marker; it is passed on
        // only if it is non-empty and the callback has not stopped.
        if (queue.Count == 2 && queue[0].Length > 0 && keep) {
            line(queue[0]); // a final line the output ended without ending
        }
        // The slice skips the six characters of "#EXIT ".
        return int.TryParse(queue[^1][6..].Trim(), out var code) ? code : 1;
    }

    /// <summary>
    /// CloseWrite marks the end of the file bytes so the agent can finish. Any "#EXIT 0" in the
    /// answer counts as success.
    /// </summary>
    public void Write(byte[] data, string path)
    {
        using var socket = vm.Connect(Port);
        if (!socket.Write("WRITE " + path + "\n") || !socket.Write(data)) {
            throw new ContainerError("The container VM's agent hung up.", 500);
        }

        socket.CloseWrite();
        var answer = Encoding.UTF8.GetString(ReadToEnd(socket));
        if (!answer.Contains("#EXIT 0", StringComparison.Ordinal)) {
            throw new ContainerError(path + " couldn't be written in the container VM.", 500);
        }
    }

    /// <summary>
    /// Returns null instead of throwing when the VM is not running (for the given boot, if one is
    /// passed) or when the agent fails part way.
    /// </summary>
    public (string output, int status)? ShellIfRunning(string command, int? boot = null)
    {
        var socket = vm.ConnectIfRunning(Port, boot);
        if (socket == null) {
            return null;
        }

        using (socket) {
            try {
                return Converse(socket, ShellLine(command));
            } catch (ContainerError) {
                return null;
            }
        }
    }

    public string ShellQuietly(string command, TimeSpan timeout)
    {
        var socket = vm.ConnectQuietly(Port);
        if (socket == null) {
            return null;
        }

        // The timer closes the socket once the timeout passes, cutting short a stalled
        // conversation; a resulting ContainerError becomes null.
        using var cap = new Timer(_ => socket.Close(), null, timeout, Timeout.InfiniteTimeSpan);
        using (socket) {
            try {
                return Converse(socket, ShellLine(command)).output;
            } catch (ContainerError) {
                return null;
            }
        }
    }

    public (string output, int status)? Send(string line, byte[] input, int? onlyIn = null)
    {
        // With onlyIn set, this only connects to a running VM of that boot and returns null
        // otherwise. Without it, errors from Connect propagate.
        var socket = onlyIn is int boot
            ? vm.ConnectIfRunning(Port, boot)
            : vm.Connect(Port);
        if (socket == null) {
            return null;
        }

        using (socket) {
            return Converse(socket, line + "\n", input);
        }
    }

    /// <summary>
    /// Commands that contain line breaks are base64-encoded and piped into sh so the request stays
    /// one agent line; "a\nb" becomes "SH echo YQpi | base64 -d | sh\n".
    /// </summary>
    public static string ShellLine(string command) =>
        "SH " + (command.Contains('\n')
            ? "echo " + Convert.ToBase64String(Encoding.UTF8.GetBytes(command)) + " | base64 -d | sh"
            : command) + "\n";

    public static (string output, int status) Converse(GuestSocket socket, string line, byte[] input = null)
    {
        input ??= Array.Empty<byte>();
        if (!socket.Write(line) || !socket.Write(input)) {
            throw new ContainerError("The container VM's agent hung up.", 500);
        }

        // The write side is half-closed only when input was sent or for NET lines; other requests
        // leave the socket open in both directions.
        if (input.Length != 0 || line.StartsWith("NET", StringComparison.Ordinal)) {
            socket.CloseWrite(); // the agent acts once it has the input
        }

        var reply = ReadToEnd(socket);
        var marker = "#EXIT "u8.ToArray();
        var markerAt = LastIndexOf(reply, marker);
        if (markerAt < 0) {
            throw new ContainerError("The container VM's agent ended without an answer.", 500);
        }

        var status = int.TryParse(Encoding.UTF8.GetString(reply, markerAt + marker.Length, reply.Length - markerAt - marker.Length).Trim(), out var parsed)
            ? parsed : 1;
        return (Encoding.UTF8.GetString(reply, 0, markerAt).Trim(), status);
    }

    /// <summary>
    /// When the status is not zero, the error carries the last 400 characters of the trimmed
    /// output, or "status N" if the output is empty.
    /// </summary>
    public string Run(string command, string failure)
    {
        var (output, status) = Shell(command);
        if (status != 0) {
            var text = output.Trim();
            if (text.Length > 400) {
                text = text[^400..];
            }
            throw new ContainerError(failure + ": " + (text.Length == 0 ? $"status {status}" : text), 500);
        }

        return output;
    }

    public AgentStream Stream(string verb, string name, string path, (int rows, int columns)? terminal = null)
    {
        var socket = vm.Connect(Port);
        var tty = terminal is (var rows, var columns) ? $" tty {rows} {columns}" : "";
        // Field escapes the path so spaces in it cannot split the line. The tty suffix is added
        // only when terminal dimensions are given.
        if (!socket.Write($"{verb} {name} {Field(path)}{tty}\n")) {
            socket.Close();
            throw new ContainerError("The container VM's agent hung up.", 500);
        }

        return new AgentStream(socket);
    }

    public void Resize(int pid, int rows, int columns)
    {
        // Non-positive values are silently ignored.
        if (pid <= 0 || rows <= 0 || columns <= 0) {
            return;
        }

        using var socket = vm.Connect(Port);
        socket.Write($"RESIZE {pid} {rows} {columns}\n");
        // Draining until the agent closes means the method returns only after the resize has been
        // handled.
        while (socket.Read(64) != null) {
            // RESIZE answers nothing; the agent closes once it has acted
        }
    }

    public GuestSocket Proxy(int port, string address = null) =>
        Open($"PROXY {(address == null ? "" : address + " ")}{port}\n");

    public GuestSocket Proxy(string path)
    {
        // Only absolute paths without control characters are sent, because a control character
        // could break the request line.
        if (!path.StartsWith('/') || path.Any(char.IsControl)) {
            throw new ContainerError("The container VM's agent hung up.", 500);
        }
        return Open("PROXY " + path + "\n");
    }

    public GuestSocket Datagrams(int port, string address = null) =>
        Open($"UDP {(address == null ? "" : address + " ")}{port}\n");

    private GuestSocket Open(string line)
    {
        // The socket is closed here if the write fails; on success it belongs to the caller.
        var socket = vm.Connect(Port);
        if (!socket.Write(line)) {
            socket.Close();
            throw new ContainerError("The container VM's agent hung up.", 500);
        }

        return socket;
    }

    // Escapes spaces, tabs, line ends and '%' so a path stays one field of an agent line.
    public static string Field(string path)
    {
        // For example, "a b%" becomes "a%20b%25"; escaping '%' itself keeps the encoding
        // reversible.
        var text = new StringBuilder(path.Length);
        foreach (var character in path) {
            text.Append(character switch
            {
                ' ' => "%20",
                '\t' => "%09",
                '\n' => "%0A",
                '\r' => "%0D",
                '%' => "%25",
                _ => character.ToString()
            });
        }

        return text.ToString();
    }

    public void RemoveInVm(string path, string command = null)
    {
        // If the VM accepts removal at its next start, nothing runs now. Otherwise the method
        // tries to remove the path immediately and only falls back to the deferred removal if that
        // fails or the agent errors.
        if (vm.RemoveAtNextStart(path)) {
            return;
        }

        try {
            if (Shell(command ?? "rm -rf " + Quote(path)).status == 0) {
                vm.DataFreed();
                return;
            }
        } catch (ContainerError) {
        }

        vm.RemoveAtNextStart(path);
    }

    /// <summary>
    /// Wraps the text in single quotes for sh and turns each inner quote into '\'' so it closes,
    /// escapes and reopens; "it's" becomes 'it'\''s'.
    /// </summary>
    public static string Quote(string text) => "'" + text.Replace("'", "'\\''") + "'";

    /// <summary>
    /// Reads until Read returns null, holding the whole reply in memory.
    /// </summary>
    public static byte[] ReadToEnd(GuestSocket socket)
    {
        using var buffer = new MemoryStream();
        byte[] part;
        while ((part = socket.Read(65536)) != null) {
            buffer.Write(part);
        }
        return buffer.ToArray();
    }

    /// <summary>
    /// Scanning backwards makes the last match win; data shorter than the marker returns -1 without
    /// looping.
    /// </summary>
    private static int LastIndexOf(byte[] data, byte[] marker)
    {
        for (var index = data.Length - marker.Length; index >= 0; index--) {
            if (data.AsSpan(index, marker.Length).SequenceEqual(marker)) {
                return index;
            }
        }

        return -1;
    }
}

internal static class Relay
{
    /// <summary>
    /// Client-to-guest copying runs on a background thread and guest-to-client copying on the
    /// calling thread. When the guest side ends, endClient runs, the client is disposed, and the
    /// method waits briefly for the other thread before closing upstream.
    /// </summary>
    public static void Join(Stream client, GuestSocket upstream, Action endClient = null)
    {
        var up = new Thread(() =>
        {
            var buffer = new byte[65536];
            try
            {
                int count;
                while ((count = client.Read(buffer, 0, buffer.Length)) > 0)
                {
                    if (!upstream.Write(buffer.AsSpan(0, count)))
                    {
                        break;
                    }
                }
            }
            catch (Exception exception) when (exception is IOException or ObjectDisposedException or InvalidOperationException)
            {
            }
            // Half-closing tells the guest that no more data is coming, while its replies can
            // still flow back.
            upstream.CloseWrite();
        })
        { IsBackground = true, Name = "Relay" };
        up.Start();

        var buffer = new byte[65536];
        try
        {
            int count;
            while ((count = upstream.Read(buffer)) > 0)
            {
                client.Write(buffer, 0, count);
            }
            client.Flush();
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException or InvalidOperationException)
        {
        }

        endClient?.Invoke();
        try
        {
            client.Dispose();
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException)
        {
        }
        // The wait is capped at five seconds, so upstream is closed even if the copy thread has
        // not finished.
        up.Join(TimeSpan.FromSeconds(5));
        upstream.Close();
    }
}
