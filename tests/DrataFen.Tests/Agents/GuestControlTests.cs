using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;
using DrataFen.Source.Machines;
using Xunit;

namespace DrataFen.Tests.Agents;

// The guest control tools against a running VM: DrataFen Service's pipe answers through MachineService.Serve that the VM
// runs, and the test holds the pipe of the VM's window, where DrataFen Tools' answers come from.
public class GuestControlTests
{
	static readonly Guid Id = Guid.NewGuid();

	sealed class Running : MachineService.IHost
	{
		public IReadOnlyList<MachineService.Started> List() => [new(Id, "Running")];
		public void Start(string folder, string user, Action<string> log) => throw new NotSupportedException();
		public void ShutDown(Guid id, string user) => throw new NotSupportedException();
		public void TurnOff(Guid id, string user) => throw new NotSupportedException();
		public void Suspend(Guid id, string folder, string user, Action<string> log) => throw new NotSupportedException();
		public void Resume(Guid id, string user) => throw new NotSupportedException();
		public void Pause(Guid id, string user) => throw new NotSupportedException();
		public void Apply(string image, int index, string disk, string answers, Action<string> log) => throw new NotSupportedException();
		public (Guid RuntimeId, string Mac) StartContainers(Guid id, string kernel, string root, string data, int cpus,
			int memoryMB, string cmdline, string? mac, string user, Action<string> log) => throw new NotSupportedException();
		public void StopContainers(Guid id, string user) => throw new NotSupportedException();
	}

	// DrataFen with a Windows VM that DrataFen Service says runs, whose window answers each request with what window gives.
	static AgentProcess RunningVm(Func<JsonNode, string> window, CancellationToken stop)
	{
		var agent = new AgentProcess(["--mcp"], prepare: data =>
		{
			var folder = Path.Combine(data, "Virtual Machines", "Windows");
			Directory.CreateDirectory(folder);
			File.WriteAllText(Path.Combine(folder, "Machine.json"), $$"""{"Name":"Windows","Disk":"Disk.vhdx","Id":"{{Id}}"}""");
		});
		_ = AgentProcess.Serve(Path.Combine(agent.Home, "CoreFxPipe_" + MachineService.PipeName),
			pipe => Task.Run(() => MachineService.Serve(pipe, "S-1-5-21-1-2-3-1001", check => check(), new Running())), stop);
		_ = AgentProcess.Serve(Path.Combine(agent.Home, "CoreFxPipe_" + GuestTools.PipeFor(Id)), async pipe =>
		{
			var request = JsonNode.Parse(await new StreamReader(pipe, Encoding.UTF8).ReadLineAsync() ?? "{}")!;
			await new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true }.WriteLineAsync(window(request));
		}, stop);
		return agent;
	}

	// A 2560×1440 screen, read as a tree: Notepad's window with an edit box, a button inside it.
	const string Tree = """
		{"screen":[2560,1440],"ms":12,"windows":[{"id":"1a2b","app":"Notepad","title":"notes.txt - Notepad","rect":[0,0,1280,720],"focused":true,
		"nodes":[{"role":"edit","name":"Text editor","value":"hello","states":["focused"],"rect":[100,200,400,50],
		"children":[{"role":"button","name":"Close","rect":[1200,0,80,40]}]}]}]}
		""";

	// dratafen_tree lists the window's elements under it, their boxes in the screenshot's pixels (half the screen's here)
	// and each with a reference; dratafen_act aims a click at a reference, at its element's middle on the screen.
	[Fact]
	public async Task TreeReferencesAreWhereActClicks()
	{
		using var stop = new CancellationTokenSource();
		var input = new List<string>();
		using var agent = RunningVm(request =>
		{
			if ((string?)request["op"] == "input") lock (input) input.AddRange(request["lines"]!.AsArray().Select(line => (string)line!));
			return (string?)request["op"] switch
			{
				"status" => """{"connected":true,"version":"0.80","features":["screen-tree"]}""",
				"tree" => $$"""{"tree":{{Tree.ReplaceLineEndings("")}}}""",
				"input" => "{}",
				_ => """{"error":"not here"}""",
			};
		}, stop.Token);

		var (tree, treeError) = await agent.Call("dratafen_tree", new JsonObject { ["vm"] = "Windows", ["shell"] = false });
		Assert.False(treeError, tree);
		var lines = tree.Split('\n');
		Assert.StartsWith("Screen 1280×720 (screenshot pixels).", lines[0]);
		Assert.Contains("▪ [1a2b] Notepad — “notes.txt - Notepad” [0,0 640×360] focused", lines);
		Assert.Contains("  e1 edit “Text editor” = “hello” focused [50,100 200×25]", lines);
		Assert.Contains("    e2 button “Close” [600,0 40×20]", lines);

		var (acted, actError) = await agent.Call("dratafen_act", new JsonObject
		{
			["vm"] = "Windows", ["observe"] = "none",
			["actions"] = new JsonArray(new JsonObject { ["action"] = "left_click", ["target"] = "e2" }),
		});
		Assert.False(actError, acted);
		lock (input) Assert.Equal(["click 1240 20 left 1"], input);
		stop.Cancel();
	}

	// dratafen_copy_in shares the file's folder with the VM, read only, while the guest's own command (through the window)
	// copies it, and answers where it landed; the share goes once the copy is done.
	[Fact]
	public async Task CopyInSharesTheFolderWhileTheGuestCopies()
	{
		using var stop = new CancellationTokenSource();
		string machine = "";
		JsonNode? shared = null, command = null;
		using var agent = RunningVm(request =>
		{
			command = request.DeepClone();
			shared = JsonNode.Parse(File.ReadAllText(machine))!["SharedFolders"]?.DeepClone();
			return """{"exitCode":0,"output":"C:\\Users\\me\\Desktop\\notes.txt\r\n","errors":""}""";
		}, stop.Token);
		machine = Path.Combine(agent.AppData, "Virtual Machines", "Windows", "Machine.json");
		var from = Path.Combine(agent.Home, "notes.txt");
		File.WriteAllText(from, "hello");

		var (text, isError) = await agent.Call("dratafen_copy_in", new JsonObject { ["vm"] = "Windows", ["from"] = from, ["path"] = "Desktop" });
		Assert.False(isError, text);
		Assert.Equal("C:\\Users\\me\\Desktop\\notes.txt", (string?)JsonNode.Parse(text)!["to"]);
		Assert.Equal("powershell.exe", (string?)command!["command"]);
		var share = Assert.Single(shared!.AsArray())!;
		Assert.Equal(Path.GetDirectoryName(from), (string?)share["Path"]);
		Assert.True((bool?)share["ReadOnly"]);
		Assert.Contains((string)share["Name"]!, (string?)command["args"]![3]);
		Assert.Empty(JsonNode.Parse(File.ReadAllText(machine))!["SharedFolders"]!.AsArray());
		stop.Cancel();
	}
}
