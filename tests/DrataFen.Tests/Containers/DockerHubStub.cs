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
		process = Stubs.Start("stubs/DockerHub/hub.cs", [file], "Docker Hub", out string port);
		Environment.SetEnvironmentVariable("DRATAFEN_DOCKER_HUB", "http://127.0.0.1:" + port);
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
