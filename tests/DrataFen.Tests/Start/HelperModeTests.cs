using DrataFen.Source.Agents;
using DrataFen.Source.Machines;
using DrataFen.Source.Remote;
using DrataFen.Source.Service;
using Xunit;

namespace DrataFen.Tests.Start;

// App.OnStartup asks each helper mode in turn, so each must leave the arguments of the modes asked
// after it to them.
public class HelperModeTests
{
	delegate bool Mode(string[] arguments);

	[Fact]
	public void EachModeLeavesTheLaterModesArguments()
	{
		(Mode? Handles, string[][] Own)[] modes =
		[
			(arguments => WindowsFirewall.AddRuleIfAsked(arguments, out _), [["--allow-in-firewall"]]),
			(arguments => VirtualMachinePlatform.HandleIfAsked(arguments, out _), [["--turn-on-platform"]]),
			(arguments => AdminService.HandleIfAsked(arguments, out _),
				[["--admin-service"], ["--admin-service-install"], ["--admin-service-remove"]]),
			(arguments => AgentServer.HandleIfAsked(arguments, out _), [["--mcp"], ["--cli", "help"]]),
			// App.OnStartup takes the container engine's arguments itself.
			(null, [["--containers", "--service"]]),
			(arguments => MachineService.HandleIfAsked(arguments, out _),
				[["--dratafen-service"], ["--install-dratafen-service"]]),
		];
		for (int mode = 0; mode < modes.Length; mode++)
			foreach (var later in modes.Skip(mode + 1).SelectMany(next => next.Own).Append(["--background"]))
				Assert.False(modes[mode].Handles?.Invoke(later) ?? false, $"Mode {mode} took {string.Join(' ', later)}.");
	}
}
