using System;
using DrataFen.Source.Service;

namespace DrataFen;

/// <summary>
/// The app's own log, Logs\DrataFen.log in the app's data folder, which the diagnostics pack with
/// the other logs there.
/// </summary>
public static class Log
{
	static readonly object Gate = new();

	static string File => Path.Combine(FilePaths.AppData, "Logs", "DrataFen.log");

	/// <summary>
	/// Writes an error that was handled, so that it can still be diagnosed. Logging never fails
	/// its caller: a log that can't be written loses the line.
	/// </summary>
	public static void Error(Exception error)
	{
		try
		{
			lock (Gate)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(File)!);
				System.IO.File.AppendAllText(File, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} error: {error}{Environment.NewLine}");
			}
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
	}
}
