using System.Collections.Concurrent;
using System.Diagnostics;

namespace DrataFen.Tests;

/// <summary>Starts a stand-in of stubs/ with <c>dotnet run</c> and waits for the port it listens on.</summary>
internal static class Stubs
{
	// Each run builds a stand-in once, before any copy of it starts: copies that build at the same
	// moment take each other's build files. The value is what a failed build printed.
	static readonly ConcurrentDictionary<string, Lazy<string?>> Built = new();

	public static Process Start(string source, IEnumerable<string> arguments, string what, out string port)
	{
		string path = Path.Combine(RepositoryRoot(source), source);
		if (Built.GetOrAdd(path, _ => new(() => Build(path))).Value is { } failed)
			throw new InvalidOperationException($"The {what} stand-in didn't build:\n{failed}");
		ProcessStartInfo start = new("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
		foreach (string argument in new[] { "run", "--no-build", path, "--" }.Concat(arguments)) start.ArgumentList.Add(argument);
		Process process = Process.Start(start)!;
		Task<string> errors = process.StandardError.ReadToEndAsync();
		Task<string?> line = process.StandardOutput.ReadLineAsync();
		if (line.Wait(TimeSpan.FromMinutes(1)) && line.Result?.Split(' ') is ["listening", var listening])
		{
			port = listening;
			return process;
		}
		process.Kill(entireProcessTree: true);
		process.WaitForExit();
		string said = (line.IsCompletedSuccessfully ? line.Result + "\n" : "") + errors.Result;
		process.Dispose();
		throw new InvalidOperationException($"The {what} stand-in didn't start:\n{said}");
	}

	static string? Build(string path)
	{
		ProcessStartInfo start = new("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
		start.ArgumentList.Add("build");
		start.ArgumentList.Add(path);
		using Process build = Process.Start(start)!;
		Task<string> errors = build.StandardError.ReadToEndAsync();
		string output = build.StandardOutput.ReadToEnd();
		build.WaitForExit();
		return build.ExitCode == 0 ? null : output + errors.Result;
	}

	static string RepositoryRoot(string source)
	{
		for (DirectoryInfo? folder = new(AppContext.BaseDirectory); folder is not null; folder = folder.Parent)
			if (File.Exists(Path.Combine(folder.FullName, source))) return folder.FullName;
		throw new InvalidOperationException($"No {source} above {AppContext.BaseDirectory}");
	}
}
