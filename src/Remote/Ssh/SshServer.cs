using System.Net;
using System.Net.Sockets;

namespace DrataFen.Source.Remote.Ssh;

// Listens and hands each accepted connection to its own thread. A connection is removed from the set when it ends,
// and one past the limits is closed at once; Dispose closes the listener and everything left.
internal sealed class SshServer : IDisposable
{
	// No more than this in all, and no more than MostSigningIn of them not yet signed in - so a flood of
	// unauthenticated connections cannot exhaust the threads
	private const int MostConnections = 32;
	/// <summary>
	/// Accept counts the connections not signed in as it goes, so at most 8 are waiting at once,
	/// inside the 32 in total.
	/// </summary>
	private const int MostSigningIn = 8;

	private readonly TcpListener listener;
	private readonly SshHostKey hostKey;
	private readonly ISshHost host;
	private readonly HashSet<SshConnection> connections = [];
	private bool stopped;

	private SshServer(TcpListener listener, SshHostKey hostKey, ISshHost host, int port)
	{
		this.listener = listener;
		this.hostKey = hostKey;
		this.host = host;
		Port = port;
	}

	public int Port { get; }

	// only, if given, is the address to listen on - the default being every one there is, address families
	// included. "::1" is the way to one that is just this machine
	public static SshServer Start(int port, SshHostKey hostKey, ISshHost host, IPAddress only = null)
	{
		// ExclusiveAddressUse stops another socket binding the same port. Port 0 takes an
		// ephemeral one, read back into Port below.
		TcpListener listener = new(only ?? IPAddress.IPv6Any, port) { ExclusiveAddressUse = true };

		// The default is IPv6's any address, made dual-mode so that IPv4 clients reach it as mapped addresses
		if (only is null)
		{
			listener.Server.DualMode = true;
		}

		listener.Start(backlog: 16);

		// The port actually bound, which differs from the one asked for when that was 0.
		SshServer server = new(listener, hostKey, host, ((IPEndPoint)listener.LocalEndpoint).Port);

		new Thread(server.Accept) { IsBackground = true, Name = "DrataFen ssh server" }.Start();

		return server;
	}

	private void Accept()
	{
		while (true)
		{
			Socket socket;

			try
			{
				socket = listener.AcceptSocket();
			}
			catch (Exception ex) when (ex is SocketException or ObjectDisposedException or InvalidOperationException)
			{
				lock (connections)
				{
					if (stopped || ex is not SocketException)
					{
						return; // Dispose has stopped it
					}
				}

				continue; // one accept failed, the listener is still open
			}

			// Turns off Nagle so that small SSH packets are not held back.
			socket.NoDelay = true;

			SshConnection connection;
			lock (connections)
			{
				// Past the limits, turn it away before a thread is given to it.
				if (stopped || connections.Count >= MostConnections || connections.Count(c => !c.IsSignedIn) >= MostSigningIn)
				{
					socket.Close();
					continue;
				}

				// Ended runs on the connection's own thread when it finishes, and takes the same
				// lock to remove it.
				connection = new(socket, hostKey, host, Ended);
				connections.Add(connection);
			}

			// A thread per connection, so one that has announced its data but not yet sent it cannot stall the
			// rest - or the listener taking another
			new Thread(connection.Run) { IsBackground = true, Name = "DrataFen ssh connection" }.Start();
		}
	}

	private void Ended(SshConnection connection)
	{
		lock (connections)
		{
			// Removing a connection not in the set does nothing, so an end reported twice is
			// harmless.
			connections.Remove(connection);
		}
	}

	public void Dispose()
	{
		List<SshConnection> closing;
		lock (connections)
		{
			stopped = true; // so a connection accepted after this can never not be closed
			closing = [.. connections];
		}

		// Stopping the listener makes AcceptSocket throw, and the accept thread then returns.
		listener.Stop();

		foreach (SshConnection connection in closing)
		{
			connection.Close();
		}
	}
}
