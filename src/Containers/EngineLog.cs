namespace DrataFen.Source.Containers;

using System;
using System.IO;
using System.Text;
using System.Threading;

/// <summary>What the packaged engine writes now that it's not a console anyone is
/// watching. Without this redirect its own lines—the ones that say why something
/// failed—died with the console, and the end user had nothing to send us. It gets a
/// rotating file of its own.</summary>
internal static class EngineLog
{
    /// <summary>
    /// Once the file passes 10 MiB (10 × 1024 × 1024 = 10,485,760 bytes) it is moved aside on the
    /// next rotation, so at most about two of these files exist at a time.
    /// </summary>
    private const long Limit = 10 * 1024 * 1024;
    private static readonly object Gate = new();
    private static string? file;
    private static Timer? timer;

    public static void Redirect(string path, bool console)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Setting the path and rotating under one lock means no line is appended to a file that is
        // being moved at that moment.
        lock (Gate) { file = path; Rotate(); }
        // A machine that stays up for days never passes a start and therefore never got
        // the rotation this makes room for.
        timer = new Timer(_ => { lock (Gate) Rotate(); }, null, TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(10));
        // The same writer takes both standard output and standard error, so their lines land in
        // the file interleaved in the order they were written.
        if (console) // what the engine prints goes to the file as well
        {
            var both = new LineWriter();
            Console.SetOut(both);
            Console.SetError(both);
        }
        Write($"DrataFen's container engine starting, pid {Environment.ProcessId}");
    }

    public static void Write(string line)
    {
        lock (Gate)
        {
            if (file == null) return;
            // A failed append is dropped rather than thrown, because the caller could be any line
            // the engine prints.
            try { File.AppendAllText(file, $"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ss.fffZ} {line}\n"); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    private static void Rotate()
    {
        if (file == null) return;
        try
        {
            // The old ".1" file is overwritten, so only one earlier generation is ever kept.
            if (File.Exists(file) && new FileInfo(file).Length > Limit)
                File.Move(file, Path.Combine(Path.GetDirectoryName(file)!, Path.GetFileNameWithoutExtension(file) + ".1" + Path.GetExtension(file)), true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private sealed class LineWriter : TextWriter
    {
        private readonly StringBuilder pending = new();
        public override Encoding Encoding => Encoding.UTF8;
        public override void Write(char value)
        {
            lock (pending)
            {
                // Only '\n' ends a line; a trailing '\r' is trimmed so CRLF output gives the same
                // lines, and text without a final newline stays pending.
                if (value == '\n') { EngineLog.Write(pending.ToString().TrimEnd('\r')); pending.Clear(); }
                else pending.Append(value);
            }
        }
    }
}
