using Xunit;

namespace DrataFen.Tests.Agents;

// DrataFen --cli, as App.OnStartup starts it for cli\dratafen.exe: CommandLine.Run's exit codes and where it writes.
// CommandLine.Run first looks at its console through kernel32, so these run on Windows only.
public class CommandLineTests
{
	sealed class WindowsFactAttribute : FactAttribute
	{
		public WindowsFactAttribute()
		{
			if (!OperatingSystem.IsWindows()) Skip = "CommandLine.Run reads Windows' console (kernel32).";
		}
	}

	static async Task<(int Code, string Output, string Errors)> Run(params string[] arguments)
	{
		using var cli = new AgentProcess(["--cli", .. arguments]);
		return await cli.Finish();
	}

	// help prints the usage and exits 0; a command it doesn't know says so on standard error and exits 2.
	[WindowsFact]
	public async Task HelpAndABadCommand()
	{
		var help = await Run("help");
		Assert.Equal(0, help.Code);
		Assert.Contains("dratafen exec", help.Output);

		var bad = await Run("fly", "away");
		Assert.Equal(2, bad.Code);
		Assert.Equal("", bad.Output);
		Assert.Contains("dratafen doesn't know “fly away”", bad.Errors);
	}

	// A command reaches its tool: tool calls it with its JSON, and a tool's refusal is the command's error, exit 1.
	[WindowsFact]
	public async Task CommandsReachTheirTools()
	{
		var cp = await Run("tool", "dratafen_cli_help", """{"topic":"cp"}""");
		Assert.Equal(0, cp.Code);
		Assert.StartsWith("dratafen cp", cp.Output);

		var missing = await Run("info", "Nowhere");
		Assert.Equal(1, missing.Code);
		Assert.Contains("No VM is “Nowhere”", missing.Errors);
	}
}
