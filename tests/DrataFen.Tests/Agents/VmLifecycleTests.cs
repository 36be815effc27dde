using System.Text;
using System.Text.Json.Nodes;
using DrataFen.Source.Machines;
using Xunit;

namespace DrataFen.Tests.Agents;

// The VM tools that start and stop a VM, through MachineService to DrataFen Service's pipe, which the test serves with
// MachineService.Serve and a host that notes what it was asked; the running DrataFen's pipe (SingleInstanceApplication)
// takes the order to open the VM's window.
public class VmLifecycleTests
{
	static readonly Guid Id = Guid.NewGuid();

	sealed class Host : MachineService.IHost
	{
		public readonly List<string> Asked = [];
		bool running = true;

		void Note(string call) { lock (Asked) Asked.Add(call); }
		public IReadOnlyList<MachineService.Started> List() { lock (Asked) return running ? [new(Id, "Running")] : []; }
		public void Start(string folder, string user, Action<string> log) { Note("start " + Path.GetFileName(folder)); log("Started."); lock (Asked) running = true; }
		public void ShutDown(Guid id, string user) => Note("shutdown " + id);
		public void TurnOff(Guid id, string user) { Note("turnoff " + id); lock (Asked) running = false; }
		public void Suspend(Guid id, string folder, string user, Action<string> log) => Note("suspend " + id);
		public void Resume(Guid id, string user) => Note("resume " + id);
		public void Pause(Guid id, string user) => Note("pause " + id);
		public void Apply(string image, int index, string disk, string answers, Action<string> log) => throw new NotSupportedException();
		public (Guid RuntimeId, string Mac) StartContainers(Guid id, string kernel, string root, string data, int cpus,
			int memoryMB, string cmdline, string? mac, string user, Action<string> log) => throw new NotSupportedException();
		public void StopContainers(Guid id, string user) => throw new NotSupportedException();
	}

	// restart_vm's reset turns the VM off, waits until the service no longer lists it, starts it again (its log going to
	// the VM's Engine.log) and has DrataFen open its window.
	[Fact]
	public async Task ResetTurnsOffAndStartsAgain()
	{
		string folder = "";
		using var agent = new AgentProcess(["--mcp"], prepare: data =>
		{
			folder = Path.Combine(data, "Virtual Machines", "Windows");
			Directory.CreateDirectory(folder);
			File.WriteAllText(Path.Combine(folder, "Machine.json"), $$"""{"Name":"Windows","Disk":"Disk.vhdx","Id":"{{Id}}"}""");
			File.WriteAllBytes(Path.Combine(folder, "Disk.vhdx"), [0]);
		});
		using var stop = new CancellationTokenSource();
		var host = new Host();
		var orders = new List<string>();
		_ = AgentProcess.Serve(Path.Combine(agent.Home, "CoreFxPipe_" + MachineService.PipeName),
			pipe => Task.Run(() => MachineService.Serve(pipe, "S-1-5-21-1-2-3-1001", check => check(), host)), stop.Token);
		_ = AgentProcess.Serve(Path.Combine(agent.Home, "CoreFxPipe_DrataFen-" + Environment.UserName), async pipe =>
		{
			var order = await new StreamReader(pipe, Encoding.UTF8).ReadLineAsync();
			lock (orders) orders.Add(order ?? "");
			await pipe.WriteAsync(Encoding.UTF8.GetBytes("ok\n"));
		}, stop.Token);

		var (text, isError) = await agent.Call("dratafen_restart_vm", new JsonObject { ["vm"] = "Windows", ["mode"] = "reset" });
		Assert.False(isError, text);
		Assert.Equal("running", (string?)JsonNode.Parse(text)!["state"]);
		lock (host.Asked) Assert.Equal(["turnoff " + Id, "start Windows"], host.Asked);
		lock (orders) Assert.Equal(["open " + Id], orders);
		Assert.EndsWith(" Started.", File.ReadAllLines(Path.Combine(folder, "Engine.log")).Single());
		stop.Cancel();
	}
}
