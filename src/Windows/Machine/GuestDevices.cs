using System.IO;
using System.Net.Sockets;

namespace DrataFen.Source.Windows.Machine;

/// <summary>What the guest's devices (its display, its shared folders) share in reading their sockets.</summary>
internal static class GuestDevices
{
	/// <summary>Fills the span from the socket, waiting for as many reads as that takes; the guest closing first throws.</summary>
	public static void Read(Socket socket, Span<byte> into)
	{
		while (into.Length > 0)
		{
			var read = socket.Receive(into);
			if (read == 0) throw new EndOfStreamException("The VM closed the connection.");
			into = into[read..];
		}
	}
}
