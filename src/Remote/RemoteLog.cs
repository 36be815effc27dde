using System.IO;
using DrataFen.Source.Service;

namespace DrataFen.Source.Remote;

/// <summary>
/// Remote control's log, Logs\Remote.log, which Diagnostics packs with the others: who came, what they
/// opened, and how the tunnels went.
/// </summary>
internal static class RemoteLog
{
    private static readonly object Gate = new();

    public static void Write(string line)
    {
        // Channels and tunnels log from their own threads; the lock keeps rotating and appending whole.
        lock (Gate)
        {
            try
            {
                var directory = Path.Combine(FilePaths.AppData, "Logs");
                Directory.CreateDirectory(directory);
                var file = Path.Combine(directory, "Remote.log");
                // Past 256 KiB the log becomes Remote.1.log, and only that one older file is kept.
                if (new FileInfo(file) is { Exists: true, Length: > 256 * 1024 })
                    File.Move(file, Path.Combine(directory, "Remote.1.log"), true);
                File.AppendAllText(file, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}{Environment.NewLine}");
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // A lost log line must never end a connection.
            }
        }
    }
}
