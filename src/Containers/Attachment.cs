using System;
using System.Buffers.Binary;

namespace DrataFen.Source.Containers;

/// <summary>
/// One per attached client; the flags are fixed at creation.
/// </summary>
sealed class Attachment (HttpConnection connection, bool stdout, bool stderr) {
	/// <summary>
	/// The client's connection. Non tty it gets multiplexed frames, tty it gets the raw bytes.
	/// </summary>
	HttpConnection connection = connection;
	
	/// <summary>
	/// Which of the two streams the client wants.
	/// </summary>
	bool stdout = stdout;
	bool stderr = stderr;
	readonly object gate = new();
	bool ended;

	public HttpConnection Connection => this.connection;
	public bool Stdout => this.stdout;
	public bool Stderr => this.stderr;
	/// <summary>
	/// Stream 1 is stdout; every other stream byte, 2 included, is treated as stderr.
	/// </summary>
	public bool Wants(byte stream) => stream != 1 ? this.stderr : this.stdout;

	/// <summary>
	/// The lock both orders the frames and orders them against
	/// <see cref="End"/>, since the last ones arrive on another thread.
	/// </summary>
	public bool Send(byte[] data, byte stream, bool tty) {
		// Unwanted streams and empty chunks count as sent, so the caller keeps the client.
		if (!Wants(stream) || data.Length == 0) {
			return true;
		}

		lock (gate) {
			// After End nothing more is written, and Send reports false so the caller can drop the
			// client.
			return ended == false && connection.Write(tty ? data : Frame(data, stream));
		}
	}

	public static byte[] Frame(byte[] data, byte stream) {
		byte[] output = new byte[8 + data.Length];
		
		// 1 byte picks the stream, the other 3 are reserved.
		output[0] = stream;
		
		// Bytes 1 to 3 stay zero; the length sits big endian in bytes 4 to 7. A 5 byte stdout
		// chunk gives 01 00 00 00 00 00 00 05 then the data.
		BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(4), (uint) data.Length);
		
		data.CopyTo(output, 8);

		return output;
	}

	/// <summary>
	/// Whether the client closed its end.
	/// </summary>
	public bool IsClientGone => this.connection.IsClosedByPeer;

	/// <summary>
	/// Ends the stream, once.
	/// </summary>
	public void End() {
		lock (gate) {
			// The flag makes a second End a no-op, so EndStream runs only once.
			if (this.ended == false) {
				this.ended = true;
				this.connection.EndStream();
			}
		}
	}
}
