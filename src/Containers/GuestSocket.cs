using System.Net.Sockets;

namespace DrataFen.Source.Containers;

internal sealed partial class GuestSocket
{
    /// <returns><see langword="false" /> once the guest has gone.</returns>
    public bool Write(ReadOnlySpan<byte> data)
    {
        if (IsClosed)
            return false;
        try
        {
            // Writes from different threads don't interleave their bytes.
            lock (gate)
            {
                while (!data.IsEmpty)
                    data = data[socket.Send(data)..];
            }
            return true;
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
        {
            return false;
        }
    }
}
