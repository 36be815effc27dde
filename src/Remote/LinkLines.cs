using System.IO;
using System.Text;

namespace DrataFen.Source.Remote;

/// <summary>
/// A link's words over a stream: lines of UTF-8 ending in "\n", and byte runs whose length the line
/// before them gives. Sends are whole, even from two threads.
/// </summary>
internal sealed class LinkLines(Stream stream)
{
    private readonly object sending = new();
    private readonly byte[] buffer = new byte[1 << 16];
    private int start, end;

    /// <summary>Sends a line; false once the stream is gone.</summary>
    public bool Send(string line) => Send(line, ReadOnlySpan<byte>.Empty);

    /// <summary>Sends a line and the bytes it announces after it; false once the stream is gone.</summary>
    public bool Send(string line, ReadOnlySpan<byte> bytes)
    {
        var text = Encoding.UTF8.GetBytes(line + "\n");
        lock (sending)
        {
            try
            {
                stream.Write(text);
                if (bytes.Length > 0) stream.Write(bytes);
                stream.Flush();
                return true;
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException) { return false; }
        }
    }

    /// <summary>The next line without its "\n"; null when the stream ends or the line runs past <paramref name="longest"/> bytes.</summary>
    public string? ReadLine(int longest = 16384)
    {
        var line = new MemoryStream();
        while (true)
        {
            if (start == end && !Fill()) return null;
            var found = Array.IndexOf(buffer, (byte)'\n', start, end - start);
            var stop = found < 0 ? end : found;
            if (line.Length + stop - start > longest) return null;
            line.Write(buffer, start, stop - start);
            start = found < 0 ? end : found + 1;
            if (found >= 0) return Encoding.UTF8.GetString(line.GetBuffer(), 0, (int)line.Length);
        }
    }

    /// <summary>Exactly <paramref name="count"/> bytes, or null when the stream ends before they are all there.</summary>
    public byte[]? ReadBytes(int count)
    {
        var bytes = new byte[count];
        var have = Math.Min(count, end - start);
        Array.Copy(buffer, start, bytes, 0, have);
        start += have;
        try
        {
            while (have < count)
            {
                var read = stream.Read(bytes, have, count - have);
                if (read == 0) return null;
                have += read;
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException) { return null; }
        return bytes;
    }

    private bool Fill()
    {
        try
        {
            start = 0;
            end = stream.Read(buffer, 0, buffer.Length);
            return end > 0;
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException) { end = 0; return false; }
    }
}
