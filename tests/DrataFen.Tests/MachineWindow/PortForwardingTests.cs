using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using DrataFen.Source.Windows.Machine;
using Xunit;

namespace DrataFen.Tests.MachineWindow;

// The port forwards of running machines, relaying on loopback: a listener of the test stands in
// for the VM's port, and loopback for the VM's address.
public sealed class PortForwardingTests : IDisposable
{
	readonly string folder = Directory.CreateTempSubdirectory("DrataFen-ports-").FullName;

	public void Dispose()
	{
		PortForwarding.Update(new Dictionary<Guid, string>(), _ => null);
		Directory.Delete(folder, true);
	}

	static int FreePort()
	{
		var probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		var port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		return port;
	}

	// A forwarded PC port relays both ways to the VM's port while the machine runs, and closes
	// once it stops.
	[Fact]
	public async Task APcPortRelaysToTheVm()
	{
		var vm = new TcpListener(IPAddress.Loopback, 0);
		vm.Start();
		var vmPort = ((IPEndPoint)vm.LocalEndpoint).Port;
		var pcPort = FreePort();
		File.WriteAllText(Path.Combine(folder, "Machine.json"), new JsonObject
		{
			["ForwardedPorts"] = new JsonArray(new JsonObject { ["PcPort"] = pcPort, ["VmPort"] = vmPort, ["Everyone"] = false }),
		}.ToJsonString());
		var machine = Guid.NewGuid();
		PortForwarding.Update(new Dictionary<Guid, string> { [machine] = folder }, _ => IPAddress.Loopback);
		Assert.Null(PortForwarding.Status(machine)[pcPort]);

		using var pc = new TcpClient();
		await pc.ConnectAsync(IPAddress.Loopback, pcPort).WaitAsync(TimeSpan.FromSeconds(10));
		using var served = await vm.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10));
		await pc.GetStream().WriteAsync(Encoding.ASCII.GetBytes("ping"));
		var heard = new byte[4];
		await served.GetStream().ReadExactlyAsync(heard).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
		Assert.Equal("ping", Encoding.ASCII.GetString(heard));
		await served.GetStream().WriteAsync(Encoding.ASCII.GetBytes("pong"));
		await pc.GetStream().ReadExactlyAsync(heard).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
		Assert.Equal("pong", Encoding.ASCII.GetString(heard));
		vm.Stop();

		PortForwarding.Update(new Dictionary<Guid, string>(), _ => null);
		Assert.Empty(PortForwarding.Status(machine));
		using var late = new TcpClient();
		await Assert.ThrowsAnyAsync<SocketException>(() => late.ConnectAsync(IPAddress.Loopback, pcPort).WaitAsync(TimeSpan.FromSeconds(10)));
	}
}
