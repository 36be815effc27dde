using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using DrataFen.Source.Machines;

namespace DrataFen.Source.Windows.Machine;

/// <summary>
/// Forwards ports of the PC to the virtual machines that run on it.
/// </summary>
internal static partial class PortForwarding
{
	/// <summary>How often the forwards are checked.</summary>
	private static readonly TimeSpan Interval = TimeSpan.FromSeconds(3);

	private static readonly object Gate = new();
	private static readonly Dictionary<(Guid Machine, int Port), Forward> Forwards = [];
	private static Timer? timer;
	private static int checking;

	/// <summary>
	/// What stopped each of a machine's ports from being forwarded, by
	/// port.
	/// </summary>
	public static IReadOnlyDictionary<int, string> Status(Guid machine)
	{
		lock (Gate)
		{
			// The values come from Problem, which is null for a port whose listeners all opened.
			return Forwards.Where(pair => pair.Key.Machine == machine).ToDictionary(pair => pair.Key.Port, pair => pair.Value.Problem);
		}
	}

	public static void Start()
	{
		lock (Gate)
		{
			// The timer is created only once and runs its first check straight away, then once
			// every Interval. Later calls do nothing.
			timer ??= new Timer(_ => Check(), null, TimeSpan.Zero, PortForwarding.Interval);
		}
	}

	/// <summary>
	/// Where the machine keeps its own hardware, which is where its
	/// address will be found.
	/// </summary>
	private static string? MacAddress(string folder)
	{
		try
		{
			// Dashes and upper case match the keys that Neighbors builds. Any settings that cannot
			// be read mean no address.
			return HyperVMachineSettings.Load(folder).MacAddress?.Replace(':', '-').ToUpperInvariant();
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
		{
			return null;
		}
	}

	/// <summary>
	/// The machines that are on the virtual switch, and where.
	/// </summary>
	/// <remarks>
	/// GetIpNetTable2 is passed a pointer it fills in; each row is read
	/// through <see cref="NeighborRow"/>, which holds the fields needed
	/// at their native offsets.
	/// </remarks>
	private static Dictionary<string, IPAddress> Neighbors()
	{
		Dictionary<string, IPAddress> all = [];
		// The 2 asks for IPv4 rows only. When the call fails there is no table to free, so it
		// returns before the try block.
		if (GetIpNetTable2(2, out IntPtr table) != 0)
		{
			return all;
		}

		try
		{
			int rows = Marshal.ReadInt32(table);
			int size = Marshal.SizeOf<NeighborRow>();
			for (int i = 0; i < rows; i++)
			{
				// The array begins eight bytes in, because the count
				// that precedes it is padded to the structure's own
				// alignment.
				NeighborRow row = Marshal.PtrToStructure<NeighborRow>(table + 8 + (i * size));

				// Only IPv4 neighbors with a six-byte hardware address
				// that have been resolved, and only on the virtual
				// switch's 172.31.250.x block, leaving out .0, .1 and
				// the broadcast address.
				if (row.State >= 2 && row.PhysicalAddressLength == 6 && row.Family == 2)
				{
					IPAddress address = new(row.Address);
					byte[] bytes = address.GetAddressBytes();
					bool virtualSwitch = bytes[0] == 172 && bytes[1] == 31 && bytes[2] == 250 && bytes[3] is > 1 and not 255;
					if (virtualSwitch)
					{
						// The key is written the way MacAddress formats its value, as upper-case
						// pairs joined by dashes, so the two can be matched. If one hardware
						// address appears twice, the later row wins.
						all[BitConverter.ToString(row.PhysicalAddress, 0, 6)] = address;
					}
				}
			}
		}
		finally
		{
			FreeMibTable(table);
		}

		return all;
	}

	[DllImport("iphlpapi.dll")]
	private static extern int GetIpNetTable2(ushort family, out nint table);

	[DllImport("iphlpapi.dll")]
	private static extern void FreeMibTable(nint table);

	/// <summary>One row of the address table, at its native offsets.</summary>
	[StructLayout(LayoutKind.Explicit, Size = 88)]
	private struct NeighborRow
	{
		[FieldOffset(0)] public ushort Family;

		/// <summary>The IPv4 address, in network byte order.</summary>
		/// <remarks>At offset 4, inside the SOCKADDR_INET the row
		/// begins with.</remarks>
		[FieldOffset(4)] public uint Address;
		[FieldOffset(28)] public uint InterfaceIndex;
		[FieldOffset(32)] public ulong InterfaceLuid;
		[FieldOffset(40), MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] PhysicalAddress;
		[FieldOffset(72)] public uint PhysicalAddressLength;
		[FieldOffset(76)] public int State;
	}

	/// <summary>One forward, and the listeners it is made of.</summary>
	private sealed class Forward : IDisposable
	{
		private readonly string folder;
		private readonly List<TcpListener> listeners = [];
		private readonly CancellationTokenSource stopping = new();
		/// <summary>Read by the connections being accepted on other threads.</summary>
		public volatile IPAddress? Address;

		public ForwardedPort Port { get; }

		/// <summary>
		/// What stopped the port from being forwarded.
		/// </summary>
		public string? Problem { get; private set; }

		public Forward(ForwardedPort port, string folder)
		{
			Port = port;
			this.folder = folder;

			// Binding to the IPv6 wildcard in dual mode lets one listener cover both families for
			// the whole network. The local-only case needs two loopback listeners, one per family.
			foreach (IPAddress bind in port.Everyone ? new[] { IPAddress.IPv6Any } : [IPAddress.Loopback, IPAddress.IPv6Loopback])
			{
				try
				{
					var listener = new TcpListener(bind, port.PcPort);
					if (bind.Equals(IPAddress.IPv6Any))
					{
						// Accepts IPv4 connections as well.
						listener.Server.DualMode = true;
					}
					listener.Start();
					listeners.Add(listener);
					_ = Accept(listener);
				}
				catch (SocketException ex) when (!bind.Equals(IPAddress.IPv6Loopback) || ex.SocketErrorCode != SocketError.AddressFamilyNotSupported)
				{
					Problem = ex.SocketErrorCode == SocketError.AddressAlreadyInUse ? string.Format(Locale.Localized("PortInUseHere"), port.PcPort) : ex.Message;
					Log($"Port {port.PcPort} isn't forwarded: {ex.Message}");
				}
				catch (SocketException)
				{
					// IPv6 is switched off; the IPv4 loopback still
					// serves.
				}
			}
			if (listeners.Count > 0)
			{
				Log($"Forwarding port {port.PcPort} of {(port.Everyone ? "the PC" : "this PC alone")} to the VM's {port.VmPort}.");
			}
		}

		private async Task Accept(TcpListener listener)
		{
			while (!stopping.IsCancellationRequested)
			{
				TcpClient connection;
				try
				{
					connection = await listener.AcceptTcpClientAsync(stopping.Token);
				}
				catch (Exception exception) when (exception is SocketException or OperationCanceledException or ObjectDisposedException)
				{
					// One accept that fails, such as a client that reset first, leaves the listener
					// open: only a stop ends the loop.
					if (exception is SocketException && !stopping.IsCancellationRequested) continue;
					break;
				}

				// One that fails shouldn't take the listener with it, so
				// each runs on its own.
				_ = Pass(connection);
			}
		}

		private async Task Pass(TcpClient client)
		{
			using (client)
			{
				// No address is known for the machine yet.
				IPAddress? address = Address;
				if (address == null)
				{
					return;
				}

				using TcpClient vm = new(AddressFamily.InterNetwork);
				try
				{
					using CancellationTokenSource connecting = CancellationTokenSource.CreateLinkedTokenSource(stopping.Token);
					// Connecting gives up after ten seconds, or sooner if the forward is disposed,
					// so a machine that doesn't answer cannot hold the PC's connection open for
					// good.
					connecting.CancelAfter(TimeSpan.FromSeconds(10));
					await vm.ConnectAsync(address, Port.VmPort, connecting.Token);
				}
				catch (Exception exception) when (exception is SocketException or OperationCanceledException)
				{
					// Closing the PC's connection is the answer.
					return;
				}

				// Turning off Nagle's algorithm on both legs lets small writes go through straight
				// away, so the relay adds no delay on top of the endpoints' own.
				client.NoDelay = vm.NoDelay = true;
				NetworkStream fromPc = client.GetStream();
				NetworkStream fromVm = vm.GetStream();
				// Each direction shuts down the sending half of the opposite socket when it ends.
				// Both halves have to finish before the using blocks close the sockets.
				await Task.WhenAll(Copy(fromPc, fromVm, vm.Client), Copy(fromVm, fromPc, client.Client));
			}
		}

		private void Log(string line)
		{
			try
			{
				File.AppendAllText(Path.Combine(folder, "Engine.log"), $"{DateTime.Now:HH:mm:ss} {line}{Environment.NewLine}");
			}
			catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
			{
			}
		}

		public void Dispose()
		{
			// Cancelling first breaks the accept loops and any copies in flight. Stopping the
			// listeners then frees the ports.
			stopping.Cancel();
			foreach (var listener in listeners)
			{
				listener.Stop();
			}
		}

		/// <summary>
		/// Relays one direction of a connection, and passes its finish
		/// on to the other side.
		/// </summary>
		/// <remarks>
		/// Only the sending side is shut, so the other direction can
		/// still finish.
		/// </remarks>
		private async Task Copy(NetworkStream from, NetworkStream to, Socket toSocket)
		{
			try
			{
				await from.CopyToAsync(to, 65536, stopping.Token);
			}
			catch (Exception exception) when (exception is IOException or SocketException or OperationCanceledException or ObjectDisposedException)
			{
			}
			try
			{
				toSocket.Shutdown(SocketShutdown.Send);
			}
			catch (Exception exception) when (exception is SocketException or ObjectDisposedException)
			{
				// The other direction finished first.
			}
		}
	}
}
