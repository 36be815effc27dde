namespace DrataFen.Source.Containers;

using System.Text.Json.Nodes;

/// <summary>The request body: content-length-bounded or chunked, read
/// incrementally. Large uploads (archives, exported images) stream to a file
/// rather than buffering the whole body in memory.</summary>
internal sealed class HttpBody(HttpConnection connection, Dictionary<string, string> headers)
{
    /// <summary>
    /// An absent or unparsable content-length counts as zero bytes left.
    /// </summary>
    private long left = headers.TryGetValue("content-length", out string? length) &&
        long.TryParse(length, out long parsed) ? parsed : 0;
    private readonly bool chunked = headers.TryGetValue("transfer-encoding", out string? transfer) &&
        transfer.Contains("chunked", StringComparison.OrdinalIgnoreCase);
    private int chunkLeft;
    /// <summary>
    /// Without chunked encoding and with no positive length, the body is empty from the start and
    /// Read returns null at once.
    /// </summary>
    public bool IsDone { get; private set; } = !(headers.TryGetValue("transfer-encoding", out string? t) &&
        t.Contains("chunked", StringComparison.OrdinalIgnoreCase)) &&
        !(headers.TryGetValue("content-length", out string? size) &&
            long.TryParse(size, out long count) && count != 0);

    /// <summary>The next piece of the body, or null when it's exhausted.</summary>
    public byte[]? Read(int max = 64 * 1024)
    {
        if (IsDone)
        {
            return null;
        }
        if (!chunked)
        {
            // The cast holds because the minimum never exceeds max, which is an int.
            byte[]? data = connection.Read((int)Math.Min(max, left));
            if (data == null)
            {
                IsDone = true;
                return null;
            }
            left -= data.Length;
            // A short read only lowers left. The body ends when the declared length is reached or
            // the connection returns null.
            if (left <= 0)
            {
                IsDone = true;
            }
            return data;
        }

        if (chunkLeft == 0)
        {
            // the next chunk: `<hex size>[;ext]\r\n`
            if (connection.ReadLine(1024 * 1024) is not { } line ||
                !int.TryParse(line.Split(';')[0].Trim(), System.Globalization.NumberStyles.HexNumber, null,
                    out int size))
            {
                IsDone = true;
                return null;
            }
            if (size == 0)
            {
                // After the zero-size chunk, lines are read until an empty one, which ends the
                // trailer section.
                while (connection.ReadLine(1024 * 1024) is { Length: > 0 }) { }    // the trailers
                IsDone = true;
                return null;
            }
            chunkLeft = size;
        }

        byte[]? piece = connection.Read(Math.Min(max, chunkLeft));
        if (piece == null)
        {
            IsDone = true;
            return null;
        }
        chunkLeft -= piece.Length;
        // The CRLF closing a chunk is consumed only once the chunk is fully read, so the next call
        // starts at a size line.
        if (chunkLeft == 0)
        {
            connection.ReadLine(1024 * 1024);    // the CRLF after the chunk
        }
        return piece;
    }

    /// <summary>The whole body (capped) — for the JSON bodies.</summary>
    public byte[] ReadAll(int limit = 64 * 1024 * 1024)
    {
        using MemoryStream stream = new();
        // The limit is checked before each read, so the result can run up to one Read (64 KiB)
        // past the limit.
        while (stream.Length < limit && Read() is { } data)
        {
            stream.Write(data);
        }
        return stream.ToArray();
    }

    /// <summary>
    /// An empty or invalid body, or a JSON body that is not an object, yields an empty object.
    /// </summary>
    public JsonObject Json() => DrataFen.Source.Containers.Json.Parse(ReadAll()) as JsonObject ?? new JsonObject();

    public void Drain()
    {
        while (Read() != null)
        {
        }
    }

    /// <summary>Streams the whole body to a file (image/config uploads).</summary>
    public void Save(string path)
    {
        using FileStream file = new(path, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024);
        while (Read() is { } data)
        {
            file.Write(data);
        }
    }
}
