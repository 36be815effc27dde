using System.IO;
using System.Net;
using System.Text.Json;
using DrataFen.Source.Machines;
using DrataFen.Source.Windows.Library.Machines;

namespace DrataFen.Source.Windows.Machine;

internal static partial class PortForwarding
{
	/// <summary>
	/// The timer's work: the running machines' forwards are opened, the others closed, and each
	/// pointed at its machine's address on the virtual switch. A check still going when the next
	/// tick comes is left to finish.
	/// </summary>
	private static void Check()
	{
		if (Interlocked.Exchange(ref checking, 1) == 1) return;
		try
		{
			HashSet<Guid> ids;
			// No service means no machine runs, so every forward closes.
			try { ids = MachineService.List().Select(machine => machine.Id).ToHashSet(); }
			catch (MachineServiceException) { ids = []; }
			Dictionary<Guid, string> running = [];
			foreach (var location in ids.Count == 0 ? [] : MachineFolders.Locations())
			{
				if (!Directory.Exists(location)) continue;
				foreach (var folder in Directory.GetDirectories(location))
				{
					try
					{
						if (File.Exists(Path.Combine(folder, "Machine.json")) && HyperVMachineSettings.Load(folder).Id is var id && ids.Contains(id))
							running[id] = folder;
					}
					catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or InvalidDataException) { }
				}
			}
			var neighbors = running.Count == 0 ? [] : Neighbors();
			Update(running, folder => MacAddress(folder) is { } mac && neighbors.TryGetValue(mac, out var address) ? address : null);
		}
		finally { Volatile.Write(ref checking, 0); }
	}

	/// <summary>
	/// Listens on each PC port the running machines (by id, with their folders) forward, and relays
	/// what comes to the machine's address; a forward whose machine stopped or whose rule is gone
	/// is closed.
	/// </summary>
	internal static void Update(IReadOnlyDictionary<Guid, string> running, Func<string, IPAddress?> address)
	{
		lock (Gate)
		{
			var wanted = running.ToDictionary(pair => pair.Key, pair => MachineOptions.Ports(pair.Value));
			foreach (var (key, forward) in Forwards.ToList())
			{
				if (wanted.TryGetValue(key.Machine, out var ports) && ports.Contains(forward.Port)) continue;
				forward.Dispose();
				Forwards.Remove(key);
			}
			foreach (var (machine, ports) in wanted)
			{
				var at = address(running[machine]);
				foreach (var port in ports)
				{
					if (!Forwards.TryGetValue((machine, port.PcPort), out var forward))
						Forwards[(machine, port.PcPort)] = forward = new Forward(port, running[machine]);
					forward.Address = at;
				}
			}
		}
	}
}
