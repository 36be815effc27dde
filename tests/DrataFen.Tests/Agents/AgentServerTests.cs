using System.Text.Json.Nodes;
using Xunit;

namespace DrataFen.Tests.Agents;

// DrataFen --mcp, as App.OnStartup starts it: AgentServer's MCP exchange on the process's stdio, and the tools it
// calls, each through to its part of the program.
public class AgentServerTests
{
	static readonly string[] Mcp = ["--mcp"];

	// initialize, tools/list and a tools/call are answered by their ids; an unknown method and a line that isn't JSON get
	// JSON-RPC's errors; the server ends with 0 when its input does.
	[Fact]
	public async Task AnswersTheExchange()
	{
		using var agent = new AgentProcess(Mcp);
		var initialized = await agent.Ask("""{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-03-26"}}""");
		Assert.Equal(1, (int?)initialized["id"]);
		Assert.Equal("2025-03-26", (string?)initialized["result"]!["protocolVersion"]);
		Assert.Equal("dratafen", (string?)initialized["result"]!["serverInfo"]!["name"]);

		var listed = await agent.Ask("""{"jsonrpc":"2.0","id":"two","method":"tools/list"}""");
		Assert.Equal("two", (string?)listed["id"]);
		var names = listed["result"]!["tools"]!.AsArray().Select(tool => (string?)tool!["name"]).ToList();
		Assert.Equal(65, names.Count);
		Assert.Contains("dratafen_update_containers_settings", names);
		Assert.All(listed["result"]!["tools"]!.AsArray(), tool => Assert.Equal("object", (string?)tool!["inputSchema"]!["type"]));

		var (help, isError) = await agent.Call("dratafen_cli_help", new JsonObject { ["topic"] = "exec" }, 3);
		Assert.False(isError);
		Assert.StartsWith("dratafen exec [--admin]", help);

		var unknown = await agent.Ask("""{"jsonrpc":"2.0","id":4,"method":"resources/list"}""");
		Assert.Equal(-32601, (int?)unknown["error"]!["code"]);
		Assert.Equal(4, (int?)unknown["id"]);

		var garbled = await agent.Ask("{not json");
		Assert.Equal(-32700, (int?)garbled["error"]!["code"]);
		Assert.Null(garbled["id"]);

		Assert.Equal(0, (await agent.Finish()).Code);
	}

	// Every call passes the licence gate first: with coding agents turned off by the licence's policy, even listing is
	// refused, as a tool error.
	[Fact]
	public async Task TheLicenceGateRefusesEveryTool()
	{
		using var agent = new AgentProcess(Mcp, agentsOff: true);
		var (text, isError) = await agent.Call("dratafen_list_vms");
		Assert.True(isError);
		Assert.Contains("turned off coding agents", text);
	}

	// A VM the library doesn't have, a vm left out and a tool that isn't there are tool errors, each saying what to do.
	[Fact]
	public async Task RefusesWhatTheToolsCheck()
	{
		using var agent = new AgentProcess(Mcp);
		var missing = await agent.Call("dratafen_start_vm", new JsonObject { ["vm"] = "Nowhere" });
		Assert.True(missing.IsError);
		Assert.Equal("No VM is “Nowhere”: dratafen_list_vms lists them.", missing.Text);

		var unnamed = await agent.Call("dratafen_snapshots");
		Assert.True(unnamed.IsError);
		Assert.Equal("Say which VM: vm.", unnamed.Text);

		var unknown = await agent.Call("dratafen_fly");
		Assert.True(unknown.IsError);
		Assert.Equal("DrataFen has no tool named dratafen_fly.", unknown.Text);
	}

	// One call of each group through to its part of the program, on a library with one VM, shut down: list_vms reads
	// its folder, get_library the locations, snapshots the VM's, exec (guest control) and copy_in (files) refuse a VM that
	// isn't running, and a container tool reaches the container tools (list_containers said there was no such tool).
	[Fact]
	public async Task EachGroupReachesItsPart()
	{
		const string Id = "6f1c1e0e-2b7a-4d55-9a43-0b0f5d3c1a11";
		string? folder = null;
		using var agent = new AgentProcess(Mcp, prepare: data =>
		{
			folder = Path.Combine(data, "Virtual Machines", "Test");
			Directory.CreateDirectory(folder);
			File.WriteAllText(Path.Combine(folder, "Machine.json"), $$"""{"Name":"Test","Disk":"Disk.vhdx","Id":"{{Id}}"}""");
		});
		var vm = () => new JsonObject { ["vm"] = "Test" };
		var results = await agent.Calls(
			("dratafen_list_vms", new JsonObject()),
			("dratafen_get_library", new JsonObject()),
			("dratafen_snapshots", vm()),
			("dratafen_exec", new JsonObject { ["vm"] = Id, ["command"] = "hostname" }),
			("dratafen_copy_in", new JsonObject { ["vm"] = folder, ["from"] = folder, ["path"] = "C:\\" }),
			("dratafen_list_containers", new JsonObject()));

		var listed = JsonNode.Parse(results["dratafen_list_vms"].Text)!.AsArray().Single()!;
		Assert.Equal(Id, (string?)listed["id"]);
		Assert.Equal("stopped", (string?)listed["state"]);
		Assert.Equal(Path.GetDirectoryName(folder), (string?)JsonNode.Parse(results["dratafen_get_library"].Text)!["locations"]![0]!["path"]);
		Assert.Empty(JsonNode.Parse(results["dratafen_snapshots"].Text)!["snapshots"]!.AsArray());
		foreach (var refused in new[] { "dratafen_exec", "dratafen_copy_in" })
		{
			Assert.True(results[refused].IsError);
			Assert.Equal("That VM isn't running: dratafen_start_vm starts it.", results[refused].Text);
		}
		var (containers, containersError) = results["dratafen_list_containers"];
		Assert.False(containersError, containers);
		Assert.Equal("off", (string?)JsonNode.Parse(containers)!["engine"]!["state"]);
	}
}
