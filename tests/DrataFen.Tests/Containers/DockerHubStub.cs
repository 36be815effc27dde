using System.Diagnostics;
using System.Text.Json.Nodes;

namespace DrataFen.Tests.Containers;

/// <summary>
/// Runs the Docker Hub stand-in of stubs/DockerHub on loopback with the images given, and points
/// DockerHub.cs at it through DRATAFEN_DOCKER_HUB.
/// </summary>
internal sealed class DockerHubStub : IDisposable
{
	private readonly Process process;
	private readonly string file = Path.Combine(Path.GetTempPath(), "dratafen-hub-" + Guid.NewGuid().ToString("N")[..8] + ".json");

	public DockerHubStub(JsonArray images)
	{
		File.WriteAllText(file, images.ToJsonString());
		string source = Path.Combine(RepositoryRoot(), "stubs", "DockerHub", "hub.cs");
		ProcessStartInfo start = new("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
		foreach (string argument in new[] { "run", source, "--", file }) start.ArgumentList.Add(argument);
		process = Process.Start(start)!;
		// The first run builds the stand-in, which takes a while; later runs start at once.
		Task<string?> line = process.StandardOutput.ReadLineAsync();
		if (!line.Wait(TimeSpan.FromMinutes(3)) || line.Result?.Split(' ') is not ["listening", var port])
		{
			Dispose();
			throw new InvalidOperationException("The Docker Hub stand-in didn't start.");
		}
		Environment.SetEnvironmentVariable("DRATAFEN_DOCKER_HUB", "http://127.0.0.1:" + port);
	}

	private static string RepositoryRoot()
	{
		for (DirectoryInfo? folder = new(AppContext.BaseDirectory); folder is not null; folder = folder.Parent)
			if (File.Exists(Path.Combine(folder.FullName, "stubs", "DockerHub", "hub.cs"))) return folder.FullName;
		throw new InvalidOperationException("No stubs/DockerHub above " + AppContext.BaseDirectory);
	}

	public void Dispose()
	{
		Environment.SetEnvironmentVariable("DRATAFEN_DOCKER_HUB", null);
		try { process.StandardInput.Close(); } catch (IOException) { }
		if (!process.WaitForExit(5000)) process.Kill(entireProcessTree: true);
		process.Dispose();
		File.Delete(file);
	}
}
