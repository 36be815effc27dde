using System.Diagnostics;

namespace DrataFen.Tests;

/// <summary>Starts a stand-in of stubs/ with <c>dotnet run</c> and waits for the port it listens on.</summary>
internal static class Stubs
{
	public static Process Start(string source, IEnumerable<string> arguments, string what, out string port)
	{
		string path = Path.Combine(RepositoryRoot(source), source);
		ProcessStartInfo start = new("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
		foreach (string argument in new[] { "run", path, "--" }.Concat(arguments)) start.ArgumentList.Add(argument);
		Process process = Process.Start(start)!;
		// The first run builds the stand-in, which takes a while; later runs start at once.
		Task<string?> line = process.StandardOutput.ReadLineAsync();
		if (line.Wait(TimeSpan.FromMinutes(3)) && line.Result?.Split(' ') is ["listening", var listening])
		{
			port = listening;
			return process;
		}
		process.Kill(entireProcessTree: true);
		process.Dispose();
		throw new InvalidOperationException($"The {what} stand-in didn't start.");
	}

	static string RepositoryRoot(string source)
	{
		for (DirectoryInfo? folder = new(AppContext.BaseDirectory); folder is not null; folder = folder.Parent)
			if (File.Exists(Path.Combine(folder.FullName, source))) return folder.FullName;
		throw new InvalidOperationException($"No {source} above {AppContext.BaseDirectory}");
	}
}
