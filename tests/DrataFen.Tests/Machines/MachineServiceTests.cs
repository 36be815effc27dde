using System.IO.Pipes;
using DrataFen.Source.Machines;
using Xunit;

namespace DrataFen.Tests.Machines;

// The app's calls to DrataFen Service, through its own client and the service's own dispatcher,
// over the service's pipe, which the test holds. Hyper-V itself is left out: a host that notes
// what it was asked stands in for it. Other tests reach the same pipe through the program's own
// calls, so these run alone.
[CollectionDefinition(nameof(MachineServiceTests), DisableParallelization = true)]
[Collection(nameof(MachineServiceTests))]
public class MachineServiceTests
{
	const string User = "S-1-5-21-1-2-3-1001";
	static readonly Guid Vm = Guid.NewGuid();

	sealed class Host : MachineService.IHost
	{
		public readonly List<string> Asked = [];
		public Exception? Failure;

		void Note(string call, Action<string>? log = null)
		{
			Asked.Add(call);
			log?.Invoke("did " + call.Split(' ')[0]);
			if (Failure is not null) throw Failure;
		}

		public IReadOnlyList<MachineService.Started> List() { Note("list"); return [new(Vm, "Paused")]; }
		public void Start(string folder, string user, Action<string> log) => Note($"start {folder} {user}", log);
		public void ShutDown(Guid id, string user) => Note($"shutdown {id} {user}");
		public void TurnOff(Guid id, string user) => Note($"turnoff {id} {user}");
		public void Suspend(Guid id, string folder, string user, Action<string> log) => Note($"suspend {id} {folder} {user}", log);
		public void Resume(Guid id, string user) => Note($"resume {id} {user}");
		public void Pause(Guid id, string user) => Note($"pause {id} {user}");
		public void Apply(string image, int index, string disk, string answers, Action<string> log) =>
			Note($"apply {Path.GetFileName(image)} {index} {Path.GetFileName(disk)} {answers}", log);
		public (Guid RuntimeId, string Mac) StartContainers(Guid id, string kernel, string root, string data, int cpus,
			int memoryMB, string cmdline, string? mac, string user, Action<string> log)
		{
			Note($"containers {id} {Path.GetFileName(kernel)} {Path.GetFileName(root)} {Path.GetFileName(data)} {cpus} {memoryMB} {cmdline} {mac} {user}", log);
			return (Vm, "00-15-5D-00-00-01");
		}
		public void StopContainers(Guid id, string user) => Note($"stopcontainers {id} {user}");
	}

	// Serves one connection on the service's pipe, as the service would for User.
	static Task Serving(Host host) => Task.Run(async () =>
	{
		using var pipe = new NamedPipeServerStream(MachineService.PipeName, PipeDirection.InOut, 1);
		await pipe.WaitForConnectionAsync().WaitAsync(TimeSpan.FromSeconds(10));
		MachineService.Serve(pipe, User, check => check(), host);
	});

	static string Folder()
	{
		string folder = Directory.CreateTempSubdirectory("dratafen-service-").FullName;
		File.WriteAllText(Path.Combine(folder, "Machine.json"), "{\"Name\":\"Test\",\"Disk\":\"Disk.vhdx\"}");
		File.WriteAllBytes(Path.Combine(folder, "Disk.vhdx"), [0]);
		return folder;
	}

	[Fact]
	public async Task ListGivesTheRunningVMsAndTheirStates()
	{
		var host = new Host();
		Task serving = Serving(host);
		var listed = await Task.Run(MachineService.List);
		await serving;
		Assert.Equal([new MachineService.Started(Vm, "Paused")], listed);
	}

	public static TheoryData<string, string> Calls => new()
	{
		{ "shutdown", $"shutdown {Vm} {User}" },
		{ "turnoff", $"turnoff {Vm} {User}" },
		{ "resume", $"resume {Vm} {User}" },
		{ "pause", $"pause {Vm} {User}" },
		{ "suspend", $"suspend {Vm} FOLDER {User}" },
		{ "start", $"start FOLDER {User}" },
		{ "apply", "apply Disk.vhdx 6 Disk.vhdx <unattend/>" },
	};

	// Each call reaches the host with its VM and the caller; the calls that report progress pass
	// the host's lines back to the caller's log.
	[Theory]
	[MemberData(nameof(Calls))]
	public async Task EachCallReachesTheHostAsTheCaller(string call, string asked)
	{
		var host = new Host();
		string folder = Folder();
		List<string> lines = [];
		Task serving = Serving(host);
		await Task.Run(() =>
		{
			switch (call)
			{
				case "shutdown": MachineService.ShutDown(Vm); break;
				case "turnoff": MachineService.TurnOff(Vm); break;
				case "resume": MachineService.Resume(Vm); break;
				case "pause": MachineService.Pause(Vm); break;
				case "suspend": MachineService.Suspend(Vm, folder, lines.Add); break;
				case "start": MachineService.Start(folder, lines.Add); break;
				case "apply": MachineService.Apply(Path.Combine(folder, "Disk.vhdx"), 6, Path.Combine(folder, "Disk.vhdx"), "<unattend/>", lines.Add); break;
			}
		});
		await serving;
		Assert.Equal([asked.Replace("FOLDER", folder)], host.Asked);
		if (call is "start" or "suspend" or "apply") Assert.Equal(["did " + call], lines);
	}

	// The containers' VM runs under the caller's own ID, the same every time, and its runtime ID
	// and MAC come back; stopping it asks for that same VM.
	[Fact]
	public async Task ContainersStartAndStopUnderTheCallersId()
	{
		var host = new Host();
		string folder = Folder();
		string disk = Path.Combine(folder, "Disk.vhdx");
		List<string> lines = [];
		Task serving = Serving(host);
		var started = await Task.Run(() => MachineService.StartContainers(disk, disk, disk, 2, 4096, "quiet", null, lines.Add));
		await serving;
		serving = Serving(host);
		await Task.Run(MachineService.StopContainers);
		await serving;

		Assert.Equal((Vm, "00-15-5D-00-00-01"), started);
		Assert.Equal(["did containers"], lines);
		string id = host.Asked[0].Split(' ')[1];
		Assert.Equal($"containers {id} Disk.vhdx Disk.vhdx Disk.vhdx 2 4096 quiet  {User}", host.Asked[0]);
		Assert.Equal($"stopcontainers {id} {User}", host.Asked[1]);
		Assert.NotEqual(Guid.Empty, Guid.Parse(id));
	}

	// What went wrong in the service reaches the caller as a MachineServiceException, in its words.
	[Fact]
	public async Task AFailureInTheServiceReachesTheCaller()
	{
		var host = new Host { Failure = new IOException("Hyper-V said no.") };
		Task serving = Serving(host);
		var thrown = await Assert.ThrowsAsync<MachineServiceException>(() => Task.Run(() => MachineService.Pause(Vm)));
		await serving;
		Assert.Equal("Hyper-V said no.", thrown.Message);
	}

	// A VM whose disk the caller can't open isn't started: the host is never asked.
	[Fact]
	public async Task StartRefusesAVMWhoseDiskIsntThere()
	{
		var host = new Host();
		string folder = Folder();
		File.Delete(Path.Combine(folder, "Disk.vhdx"));
		Task serving = Serving(host);
		await Assert.ThrowsAsync<MachineServiceException>(() => Task.Run(() => MachineService.Start(folder, _ => { })));
		await serving;
		Assert.Empty(host.Asked);
	}

	// With no service to answer, the caller gets a MachineServiceException, which its callers
	// take as nothing running.
	[Fact]
	public async Task NoServiceIsAMachineServiceException()
	{
		var thrown = await Assert.ThrowsAsync<MachineServiceException>(() => Task.Run(MachineService.List));
		Assert.Contains("isn't running", thrown.Message);
	}
}
