using DrataFen.Source.Containers;
using Xunit;

namespace DrataFen.Tests.Containers;

// `dratafen containers run`: its options read into the container's spec and the body the engine is
// sent, and the options it refuses before anything reaches the engine.
public class ContainersEnginePlanTests
{
	private static ContainersEnginePlan Run(params string[] words) =>
		ContainersEnginePlan.Parse("run", words, "/work", "/home/ann", new Dictionary<string, string> { ["TOKEN"] = "abc" });

	[Fact]
	public void RunOptionsMakeTheSpecAndItsBody()
	{
		ContainersEnginePlan.RunInfo run = Run("-d", "--name", "web", "-p", "127.0.0.1:8080:80", "-p", "53/udp", "-e", "A=1", "-e", "TOKEN",
			"-e", "UNSET", "-v", "data:/data:ro", "-l", "team=x", "--restart", "on-failure:3", "--pull", "never",
			"nginx:1.27", "nginx", "-g", "daemon off;").Run!;
		ContainerSpec spec = run.Spec;
		Assert.True(run.Detach);
		Assert.Equal(PullPolicy.Never, run.Pull);
		Assert.Equal(("web", "nginx:1.27"), (spec.Name, spec.Image));
		// Everything after the image is its command, its own options too.
		Assert.Equal(["nginx", "-g", "daemon off;"], spec.Command!);
		// A bare name takes this terminal's value, and one it doesn't have is left out.
		Assert.Equal(["A=1", "TOKEN=abc"], spec.Environment);

		var body = ContainerActions.CreateBody(spec, MadeBy.Agent);
		var host = body["HostConfig"]!;
		Assert.Equal("8080", (string?)host["PortBindings"]!["80/tcp"]![0]!["HostPort"]);
		Assert.Equal("127.0.0.1", (string?)host["PortBindings"]!["80/tcp"]![0]!["HostIp"]);
		// A container port alone is published on any free port the engine picks.
		Assert.Equal("", (string?)host["PortBindings"]!["53/udp"]![0]!["HostPort"]);
		Assert.Equal("data:/data:ro", (string?)host["Binds"]![0]);
		Assert.Equal(("on-failure", 3), ((string?)host["RestartPolicy"]!["Name"], (int?)host["RestartPolicy"]!["MaximumRetryCount"]));
		Assert.Equal("x", (string?)body["Labels"]!["team"]);
		Assert.Equal("agent", (string?)body["Labels"]![ContainerActions.MadeByLabel]);
		Assert.Equal(ContainerActions.Session, (string?)body["Labels"]![ContainerActions.SessionLabel]);
	}

	[Theory]
	[InlineData("Name the image", "-d")]
	[InlineData("don't go together", "--rm", "--restart", "always", "nginx")]
	[InlineData("--restart takes", "--restart", "sometimes", "nginx")]
	[InlineData("--pull takes", "--pull", "sometimes", "nginx")]
	[InlineData("-p takes", "-p", "80:http", "nginx")]
	[InlineData("-v takes", "-v", "data", "nginx")]
	[InlineData("-e takes", "-e", "=x", "nginx")]
	// The engine would refuse this name: the plan says so first, in the body's own words.
	[InlineData("can't name a container", "--name", "my web", "nginx")]
	public void RefusedOptions(string words, params string[] arguments)
	{
		var error = Assert.Throws<ContainersEnginePlan.UsageError>(() => Run(arguments));
		Assert.Contains(words, error.Message);
	}
}
