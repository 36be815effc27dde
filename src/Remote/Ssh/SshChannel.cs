using System.IO;
using System.Text;

namespace DrataFen.Source.Remote.Ssh;

// A flow-controlled stream over one SSH-2 channel.
//
// Two back-pressures keep memory bounded. Received data waits for whoever reads the channel; a
// write that would pass 2 MB stalls until the local reader gives bytes back, topping the window up
// when half of it has been read. Sending waits for the peer's window in the same way, so a large
// transfer uses constant memory instead of the whole file.
internal sealed class SshChannel : Stream
{
	/// <summary>
	/// Receive window granted to the peer; Receive rejects data beyond what is left of it.
	/// </summary>
	public const uint Window = 2 * 1024 * 1024;
	/// <summary>
	/// Upper bound on one outgoing data payload; the peer's maximum is clamped to between 1024 and
	/// this.
	/// </summary>
	public const uint LongestData = 32768;

	private readonly object sync = new();
	private readonly Queue<byte[]> received = new();
	private readonly ISshChannelOwner connection;
	private readonly StringBuilder errors = new(); // the channel's standard error, for reporting
	private uint windowLeft = Window;
	private int receivedOffset;
	private uint readSinceAdjust;
	private bool receivedEof, closed, ending;
	private uint peerWindow;
	private readonly uint peerLongest;
	private bool sentEof;
	private int? exitStatus;

	public uint Id { get; }
	public uint PeerId { get; }


	public string State
	{
		get
		{
			lock (sync)
			{
				return $"client EOF {receivedEof}, closed {closed}, ended here {ending}";
			}
		}
	}

	public string Command { get; set; }

	public SshChannel(ISshChannelOwner connection, uint id, uint peerId, uint peerWindow, uint peerLongest)
	{
		this.connection = connection;
		Id = id;
		PeerId = peerId;
		this.peerWindow = peerWindow;
		this.peerLongest = Math.Clamp(peerLongest, 1024, LongestData);
	}

	// Accumulated standard-error output, capped so a chatty one cannot eat memory.
	public string Errors { get { lock (sync) return errors.ToString(); } }

	// The remote command's exit status once it has arrived, or null.
	public int? ExitStatus
	{
		get
		{
			lock (sync)
				return exitStatus;
		}
	}

	// Channel standard-error data, kept for error reporting rather than passed to the command.
	public void ReceiveErrors(byte[] data)
	{
		lock (sync)
		{
			// Standard error is charged against the same window as ordinary data.
			if (data.Length > windowLeft)
				throw new SshProtocolException("The server sent more than its window.", SshDisconnectReason.ProtocolError);
			// Appending stops once 4096 characters are held, so a chatty command cannot eat
			// memory.
			if (errors.Length < 4096)
				errors.Append(Encoding.UTF8.GetString(data));
		}
		// Keep the window open so an erroring command cannot stall.
		if (data.Length > 0)
			connection.Send(new SshWriter(SshMessage.ChannelWindowAdjust).UInt32(PeerId).UInt32((uint)data.Length).ToArray());
	}

	public void ReceiveExitStatus(int status)
	{
		lock (sync)
		{
			exitStatus = status;
			Monitor.PulseAll(sync);
		}
	}

	// Wait briefly for the status if it has not arrived yet.
	public int? WaitForExit(int milliseconds)
	{
		// Uses TickCount64 so the deadline is unaffected by wall-clock changes.
		var deadline = Environment.TickCount64 + milliseconds;
		lock (sync)
		{
			// A closed channel ends the wait early, since no status can arrive after it.
			while (exitStatus is null && !closed)
			{
				var remaining = deadline - Environment.TickCount64;
				if (remaining <= 0)
					break;
				Monitor.Wait(sync, (int)remaining);
			}
			return exitStatus;
		}
	}

	// Data the peer sent, charged against the window it was told about. Anything else is a protocol
	// fault and the caller closes the connection.
	public void Receive(byte[] data)
	{
		lock (sync)
		{
			if (data.Length > windowLeft)
				throw new SshProtocolException("The client sent more than its window.", SshDisconnectReason.ProtocolError);
			// Charged even when the data is then dropped, because the peer already spent that
			// window.
			windowLeft -= (uint)data.Length;
			if (closed || receivedEof || data.Length == 0)
				return;
			received.Enqueue(data);
			Monitor.PulseAll(sync);
		}
	}

	// The client has turned the window back up.
	public void AddPeerWindow(uint bytes)
	{
		lock (sync)
		{
			// Summed in 64 bits and capped, so repeated adjustments cannot wrap past
			// uint.MaxValue.
			peerWindow = (uint)Math.Min((ulong)peerWindow + bytes, uint.MaxValue);
			Monitor.PulseAll(sync);
		}
	}

	public void ReceiveEof()
	{
		lock (sync)
		{
			receivedEof = true;
			Monitor.PulseAll(sync);
		}
	}

	// Called when the command on the far end has finished, so a thread blocked reading ends.
	public void End()
	{
		lock (sync)
		{
			ending = true;
			Monitor.PulseAll(sync);
		}
	}

	public void MarkClosed()
	{
		lock (sync)
		{
			closed = true;
			Monitor.PulseAll(sync);
		}
	}

	public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

	// The OpenSSH client reads through this overload, so the data path has to be the accounting one —
	// the base implementation funnels through Read(byte[], int, int) and never gives peer window back.
	public override int Read(Span<byte> buffer)
	{
		if (buffer.Length == 0)
			return 0;
		int length;
		uint adjust = 0;
		lock (sync)
		{
			// Every state change pulses sync, so this wait wakes on data, EOF, close or end.
			while (received.Count == 0 && !receivedEof && !closed && !ending)
				Monitor.Wait(sync);
			// Once ending is set, queued but unread data is abandoned and reads return 0.
			if (received.Count == 0 || ending)
				return 0; // end-of-file, or the command has ended this channel
			var chunk = received.Peek();
			length = Math.Min(buffer.Length, chunk.Length - receivedOffset);
			chunk.AsSpan(receivedOffset, length).CopyTo(buffer);
			receivedOffset += length;
			if (receivedOffset == chunk.Length)
			{
				received.Dequeue();
				receivedOffset = 0;
			}
			readSinceAdjust += (uint)length;
			// Window is returned only after 1 MB has been read, half of Window, so one adjust goes
			// out per megabyte rather than per read.
			if (readSinceAdjust >= 1 << 20 && !closed)
			{
				adjust = readSinceAdjust;
				windowLeft += adjust;
				readSinceAdjust = 0;
			}
		}
		// Sent outside the lock so a blocking send cannot hold up Receive on another thread.
		if (adjust > 0)
			connection.Send(new SshWriter(SshMessage.ChannelWindowAdjust).UInt32(PeerId).UInt32(adjust).ToArray());
		return length;
	}

	public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

	// Never sends more than the remote end said it could take at once, nor past its window. Sending
	// too much is answered with a disconnect, so this waits for space instead.
	public override void Write(ReadOnlySpan<byte> data)
	{
		while (data.Length > 0)
		{
			int length;
			lock (sync)
			{
				while (peerWindow == 0 && !closed && !ending)
					Monitor.Wait(sync);
				// After Finish sets sentEof, further writes fail instead of sending data past EOF.
				if (closed || ending || sentEof)
					throw new IOException("The channel is closed.");
				// For example, 100000 bytes with a 50000-byte window and a 32768 limit sends 32768
				// now.
				length = (int)Math.Min(Math.Min((uint)data.Length, peerWindow), peerLongest);
				// Window is reserved under the lock before sending, so a concurrent writer cannot
				// overspend it.
				peerWindow -= (uint)length;
			}
			// Only one thread writes at a time — the remote command's output — so the queue order is
			// the order of the bytes on the wire.
			connection.Send(new SshWriter(SshMessage.ChannelData).UInt32(PeerId).String(data[..length]).ToArray());
			data = data[length..];
		}
	}

	// The command has finished: report that it exited cleanly and close our side.
	public void Finish()
	{
		lock (sync)
		{
			// Guards against sending EOF and exit status twice.
			if (closed || sentEof)
				return;
			sentEof = true;
		}
		try
		{
			// EOF, then exit status 0 without a reply requested, then close, in this order.
			connection.Send(new SshWriter(SshMessage.ChannelEof).UInt32(PeerId).ToArray());
			connection.Send(new SshWriter(SshMessage.ChannelRequest).UInt32(PeerId).String("exit-status").Bool(false).UInt32(0).ToArray());
			connection.CloseChannel(this);
		}
		catch (IOException)
		{
			// The connection is already gone; the peer has nothing left to receive.
		}
	}

	public override void Flush() { }
	public override bool CanRead => true;
	public override bool CanWrite => true;
	public override bool CanSeek => false;
	public override long Length => throw new NotSupportedException();
	public override long Position
	{
		get => throw new NotSupportedException();
		set => throw new NotSupportedException();
	}
	public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
	public override void SetLength(long value) => throw new NotSupportedException();
}
