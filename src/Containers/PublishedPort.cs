using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

namespace DrataFen.Source.Containers;

/// <summary>
/// A container port forwarded onto the host. Each TCP connection gets its own connection into the
/// container, and each UDP peer its own datagram connection.
/// </summary>
internal sealed class PublishedPort
{
    // UDP is connectionless, so there's nothing on the wire that says a peer has gone.
    public static readonly TimeSpan UdpIdle = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Upper bound on tracked UDP peers per listening socket before idle ones are ended.
    /// </summary>
    public const int UdpPeerLimit = 256;

    private readonly object gate = new();
    private readonly List<Socket> sockets;
    private readonly List<Thread> udpRelays = [];
    private readonly HashSet<GuestSocket> relays = [];
    private bool closed;
    private readonly bool udp;

    public PublishedPort(string hostIP, int port, bool udp, ContainerAgent agent, int containerPort,
        Func<string?> target)
    {
        // Kept so BeginClose and WaitClosed know whether sockets are disposed here or by the UDP
        // relay threads.
        this.udp = udp;
        // Binding an IPv4 and an IPv6 socket separately rather than leaning on dual-mode.
        var addresses = hostIP switch
        {
            "" or "127.0.0.1" or "localhost" => ["127.0.0.1", "::1"],
            "0.0.0.0" => ["0.0.0.0", "::"],
            "::" => ["::"],
            _ => new[] { hostIP },
        };
        var bound = new List<Socket>();
        try
        {
            foreach (var address in addresses)
            {
                var socket = Listen(address, port, udp);
                bound.Add(socket);
                // Port 0 binds a different port for each address. Share the first one, so every
                // address listens on the same port.
                if (port == 0) port = (socket.LocalEndPoint as IPEndPoint)?.Port ?? 0;
            }
        }
        catch
        {
            // Releases addresses already bound when a later one fails, so a failed publish holds
            // no port.
            foreach (var socket in bound) socket.Dispose();
            throw;
        }

        sockets   = bound;
        Port      = port;
        foreach (var socket in sockets)
        {
            if (udp)
            {
                RelayDatagrams(socket, agent, containerPort, target);
                continue;
            }
            var listener = socket;
            new Thread(() => Accept(listener, agent, containerPort, target))
                { IsBackground = true, Name = $"published port {Port}" }.Start();
        }
    }

    /// <summary>
    /// The port the host ended up listening on — what the caller asked for, or what binding
    /// port 0 was handed.
    /// </summary>
    public int Port { get; }

    private bool IsClosed { get { lock (gate) return closed; } }

    private void Accept(Socket listener, ContainerAgent agent, int containerPort, Func<string?> target)
    {
        while (true)
        {
            Socket client;
            try
            {
                client = listener.Accept();
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException or InvalidOperationException)
            {
                // Only closing the port ends the thread. Other failures are retried, after a short
                // pause unless the accept was interrupted or the pending connection aborted or reset.
                if (IsClosed || e is ObjectDisposedException) break;
                // Pauses on other errors so a persistent failure doesn't spin the thread.
                if (e is not SocketException { SocketErrorCode: SocketError.Interrupted or SocketError.ConnectionAborted or SocketError.ConnectionReset }) Thread.Sleep(100);
                continue;
            }
            new Thread(() => Serve(client, agent, containerPort, target))
                { IsBackground = true, Name = $"published port {Port} connection" }.Start();
        }
    }

    private void Serve(Socket client, ContainerAgent agent, int containerPort, Func<string?> target)
    {
        GuestSocket guest;
        bool accepted;
        try
        {
            var name = target();
            if (name is null)
            {
                client.Dispose();
                return;
            }
            guest = agent.Proxy(containerPort, name);
        }
        catch (ContainerError)
        {
            // The container isn't running (any more): refuse.
            client.Dispose();
            return;
        }

        // Register the guest socket so Close() can shut it down rather than sitting in a Read for good.
        lock (gate)
        {
            // Checked under the same lock BeginClose uses, so a guest socket is either seen by
            // BeginClose and closed there, or never registered.
            accepted = !closed;
            if (accepted) relays.Add(guest);
        }
        if (!accepted)
        {
            // Closed since the Accept() returned: don't leak a connection into the container.
            guest.Close();
            client.Dispose();
            return;
        }

        Relay.Join(new NetworkStream(client, ownsSocket: true), guest,
            endClient: () =>
            {
                try { client.Shutdown(SocketShutdown.Both); }
                catch (Exception e) when (e is SocketException or ObjectDisposedException) { }
            });

        // Removed after the relay ends so the set only holds live guest sockets for BeginClose to
        // close.
        lock (gate) relays.Remove(guest);
    }

    /// <summary>
    /// Relays datagrams arriving on one listening socket. Each peer address gets its own datagram
    /// connection into the container, and its replies go back out through the listening socket.
    /// </summary>
    private void RelayDatagrams(Socket socket, ContainerAgent agent, int containerPort, Func<string?> target)
    {
        // Receives time out so the relay notices the port being closed.
        socket.ReceiveTimeout = 100;
        var thread = new Thread(Loop) { IsBackground = true, Name = $"published port {Port} (udp)" };
        lock (gate) udpRelays.Add(thread);
        thread.Start();

        void Loop()
        {
            var peers   = new Dictionary<EndPoint, DatagramPeer>();
            // Large enough for any UDP datagram.
            var buffer  = new byte[65536];
            // Starts at 1 for this loop itself. Each reply thread adds one, and the loop signals
            // its own count at the end before waiting for the rest.
            using var replying = new CountdownEvent(1);

            while (!IsClosed)
            {
                // Pruning runs only once the limit is exceeded. Peers idle past UdpIdle go first,
                // then the longest-idle ones until exactly UdpPeerLimit remain. For example, 260
                // peers with none stale lose the 4 most idle. The check comes before the receive,
                // so the map can hold UdpPeerLimit + 1 entries between passes.
                if (peers.Count > PublishedPort.UdpPeerLimit)
                {
                    var stale = peers.Where(entry => entry.Value.Idle > PublishedPort.UdpIdle).ToList();
                    foreach (var entry in stale) { entry.Value.End(); peers.Remove(entry.Key); }
                    if (peers.Count > PublishedPort.UdpPeerLimit)
                        foreach (var entry in peers.OrderByDescending(entry => entry.Value.Idle)
                                     .Take(peers.Count - PublishedPort.UdpPeerLimit).ToList())
                        { entry.Value.End(); peers.Remove(entry.Key); }
                }

                // The endpoint is reset before each receive because ReceiveFrom replaces it with
                // the sender's address, which then keys the peer map.
                EndPoint address = new IPEndPoint(
                    socket.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                int length;
                try { length = socket.ReceiveFrom(buffer, ref address); }
                catch (Exception e) when (e is SocketException or ObjectDisposedException) { continue; }
                // Copied because the receive buffer is reused by the next ReceiveFrom.
                var datagram = buffer.AsSpan(0, length).ToArray();

                if (!peers.TryGetValue(address, out var peer))
                {
                    GuestSocket guest;
                    try
                    {
                        var name = target();
                        // With no target, the datagram is dropped and no peer is recorded, so the
                        // next datagram from that address tries again.
                        if (name is null) continue;
                        guest = agent.Datagrams(containerPort, name);
                    }
                    catch (ContainerError) { continue; }
                    peer = new(guest);
                    peers[address] = peer;

                    // Replies are read on their own thread and go back to the address this peer
                    // came from.
                    var to = address;
                    replying.AddCount();
                    new Thread(() =>
                    {
                        try { Replies(peer, socket, to); }
                        finally { replying.Signal(); }
                    })
                        { IsBackground = true, Name = $"published port {Port} (udp reply)" }.Start();
                }
                peer.Touch();

                // A datagram can go unanswered, so a send that fails is not held against the peer.
                try { peer.Socket.Write(datagram); }
                catch (Exception e) when (e is ContainerError or ObjectDisposedException) { }
            }

            // Closing each guest socket makes its Replies read return null, which lets every reply
            // thread finish and signal before Wait.
            foreach (var entry in peers.Values) entry.End();
            // This thread owns the UDP socket's disposal. BeginClose leaves it open so a reply
            // thread's SendTo isn't cut off mid-loop.
            socket.Dispose();
            replying.Signal();
            replying.Wait();
        }
    }

    /// <summary>
    /// One peer's replies: each is taken off its two-byte length prefix and sent back to the peer's
    /// address. Ends when the peer's guest socket is closed.
    /// </summary>
    private static void Replies(DatagramPeer peer, Socket socket, EndPoint address)
    {
        var buffer  = new byte[131072];
        var queued  = 0;
        while (true)
        {
            // A null read means the guest socket is closed, which is the only way this loop ends.
            var bytes = peer.Socket.Read(65536);
            if (bytes is null) break;
            peer.Touch();
            // Grows to at least double, so a stream of reads doesn't resize every time. For
            // example, 100000 queued plus a 65536-byte read exceeds 131072, so the buffer becomes
            // max(165536, 262144) = 262144.
            if (buffer.Length < queued + bytes.Length)
                Array.Resize(ref buffer, Math.Max(queued + bytes.Length, buffer.Length * 2));
            Buffer.BlockCopy(bytes, 0, buffer, queued, bytes.Length);
            queued += bytes.Length;

            var sent = 0;
            while (queued - sent >= 2)
            {
                // The prefix is big-endian: bytes 0x01 0x2C give a length of 300, so the frame is
                // only sent once 302 bytes are queued from that point.
                var length = buffer[sent] << 8 | buffer[sent + 1];
                // A frame split across reads waits for more bytes rather than being sent short.
                if (queued - sent < 2 + length) break;
                try { socket.SendTo(buffer, sent + 2, length, SocketFlags.None, address); }
                catch (Exception e) when (e is SocketException or ObjectDisposedException) { }
                // Advances past the frame even when SendTo failed, so one bad send doesn't stall
                // the frames behind it.
                sent += 2 + length;
            }
            if (sent > 0)
            {
                // Moves the unsent partial frame to the front so the next read appends after it
                // and its prefix is parsed again from offset 0.
                Buffer.BlockCopy(buffer, sent, buffer, 0, queued - sent);
                queued -= sent;
            }
        }
    }

    private sealed class DatagramPeer(GuestSocket socket)
    {
        private readonly object gate = new();
        private DateTime last = DateTime.UtcNow;

        public GuestSocket Socket => socket;

        public void Touch() { lock (gate) last = DateTime.UtcNow; }
        public TimeSpan Idle { get { lock (gate) return DateTime.UtcNow - last; } }

        /// <summary>
        /// Ends the peer by closing its guest socket.
        /// </summary>
        public void End() => socket.Close();
    }

    private static Socket Listen(string address, int port, bool udp)
    {
        // IPv6 for an IPv6 address, IPv4 for everything else.
        var v6   = address.Contains(':');
        // An address that doesn't parse listens on the wildcard address of its family.
        var host = IPAddress.TryParse(address, out var parsed) ? parsed : v6 ? IPAddress.IPv6Any : IPAddress.Any;

        Socket socket;
        try
        {
            socket = new Socket(v6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork,
                udp ? SocketType.Dgram : SocketType.Stream, udp ? ProtocolType.Udp : ProtocolType.Tcp);
        }
        catch (SocketException)
        {
            if (v6) throw new ContainerError($"IPv6 isn't available for {address}", 500);
            throw new ContainerError("A socket for the published port couldn't be made.", 500);
        }
        try
        {
            // IPv6 only: the IPv4 address gets a socket of its own.
            if (v6) socket.DualMode = false;

            if (udp)
            {
                // Matches the largest UDP payload sent back through this socket.
                socket.SendBufferSize = 65535;
                // Keep port-unreachable answers to a sent datagram from failing the next receive
                // with WSAECONNRESET.
                try { socket.IOControl(unchecked((int)0x9800000C), new byte[4], null); }
                catch (Exception e) when (e is SocketException or PlatformNotSupportedException) { }
            }

            socket.Bind(new IPEndPoint(host, port));
            // UDP sockets take no Listen call. TCP queues up to 128 pending connections.
            if (!udp) socket.Listen(128);
            return socket;
        }
        catch (SocketException e)
        {
            socket.Dispose();
            // On an IPv6 address, this error is reported as IPv6 being unavailable rather than as
            // a port clash.
            if (e.SocketErrorCode == SocketError.AddressNotAvailable && v6)
                throw new ContainerError($"IPv6 isn't available for {address}", 500);

            var shown = $"{(v6 ? "[" + address + "]" : address)}:{port}";
            throw e.SocketErrorCode switch
            {
                SocketError.AccessDenied => new ContainerError(
                    $"Bind for {shown} failed: permission denied: Windows keeps port {port} for itself " +
                    $"(`netsh interface ipv4 show excludedportrange protocol={(udp ? "udp" : "tcp")}` lists the ports it keeps). Publish another port.",
                    500),
                _ => new ContainerError($"Bind for {shown} failed: port is already allocated ({e.Message})", 500),
            };
        }
    }

    /// <summary>
    /// Stops listening and closes every relay. Blocks until any UDP relay threads have finished
    /// shutting down, which closes their listening sockets and the guest sockets behind them.
    /// </summary>
    public void Close()
    {
        if (BeginClose()) WaitClosed();
    }

    /// <summary>
    /// Puts a container's published ports down together rather than one at a time: every port
    /// begins closing first and only then is each UDP relay waited on.
    /// </summary>
    public static void Close(IEnumerable<PublishedPort> ports)
    {
        // ToList forces every BeginClose to run before any WaitClosed, so the ports' UDP relays
        // wind down in parallel.
        foreach (var port in ports.Where(port => port.BeginClose()).ToList()) port.WaitClosed();
    }

    /// <returns>whether this call ended the port, false if it had already been ended.</returns>
    private bool BeginClose()
    {
        List<GuestSocket> stopped;
        lock (gate)
        {
            // Makes closing idempotent: only the first call closes relays and reports true.
            if (closed) return false;
            closed = true;

            // A UDP socket is disposed by its own relay thread once it sees the port closed.
            if (!udp) foreach (var socket in sockets) socket.Dispose();

            stopped = relays.ToList();
            relays.Clear();
        }
        // Guest sockets are closed outside the lock so Close calls don't run while holding gate.
        foreach (var socket in stopped) socket.Close();
        return true;
    }

    /// <summary>
    /// Joins the UDP relay threads, which wind down on their own once the port is closed.
    /// TCP relays are ended by closing their guest sockets in BeginClose.
    /// </summary>
    private void WaitClosed()
    {
        // TCP relays need no join, since BeginClose already closed their guest sockets and
        // listeners.
        if (!udp) return;
        List<Thread> relaying;
        lock (gate) relaying = udpRelays.ToList();
        foreach (var thread in relaying) thread.Join();
    }
}
