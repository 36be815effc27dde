using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;

namespace DrataFen.Source.Containers;

/// <summary>
/// One client connection to the engine's API (the named pipe, or /run/docker.sock in the VM):
/// HTTP/1.1 requests in, responses out, sized, chunked, or taken over as a raw stream by attach
/// and exec start.
/// </summary>
internal sealed class HttpConnection(Stream stream)
{
    /// <summary>The Docker version the engine answers as, and its API's.</summary>
    public const string ServerVersion = "29.0.0-dratafen";
    public const string ApiVersion = "1.52";

    private readonly object writeGate = new();
    private readonly byte[] buffer = new byte[64 * 1024];
    private int position;
    private int length;
    private bool inputEnded;
    private volatile bool closedByPeer;
    private bool closed;
    // A chunked response is open: writes are framed as chunks until EndStream.
    private bool chunked;

    /// <summary>Whether the client has gone: a write failed, or the input ended while watched.</summary>
    public bool IsClosedByPeer => closedByPeer;

    /// <summary>The connection was handed to a stream (attach, exec): it is closed by whoever holds it.</summary>
    public bool IsTaken { get; private set; }

    /// <summary>A response has begun on the connection.</summary>
    public bool HasAnswered { get; private set; }

    private bool watched;

    /// <summary>Whether another request can follow on this connection.</summary>
    public bool CanContinue => !IsTaken && !watched && !closed && !closedByPeer;

    /// <summary>The next bytes, up to <paramref name="max"/>; null at the end of the input.</summary>
    public byte[]? Read(int max)
    {
        if (max <= 0)
        {
            return [];
        }
        if (length == 0 && !Fill())
        {
            return null;
        }
        int count = Math.Min(max, length);
        byte[] data = buffer.AsSpan(position, count).ToArray();
        position += count;
        length -= count;
        return data;
    }

    /// <summary>A line without its CRLF; null at the end of the input or past <paramref name="max"/> bytes.</summary>
    public string? ReadLine(int max)
    {
        using MemoryStream line = new();
        while (true)
        {
            if (length == 0 && !Fill())
            {
                return null;
            }
            int end = buffer.AsSpan(position, length).IndexOf((byte)'\n');
            int take = end < 0 ? length : end;
            line.Write(buffer, position, take);
            position += end < 0 ? take : take + 1;
            length -= end < 0 ? take : take + 1;
            if (line.Length > max)
            {
                return null;
            }
            if (end >= 0)
            {
                return Encoding.UTF8.GetString(line.GetBuffer(), 0, (int)line.Length).TrimEnd('\r');
            }
        }
    }

    private bool Fill()
    {
        if (inputEnded)
        {
            return false;
        }
        position = 0;
        try
        {
            // A zero-length message on the pipe, or a half-close on a socket, ends the input.
            length = stream.Read(buffer, 0, buffer.Length);
        }
        catch (Exception error) when (error is IOException or ObjectDisposedException or InvalidOperationException)
        {
            length = 0;
        }
        if (length <= 0)
        {
            length = 0;
            inputEnded = true;
            return false;
        }
        return true;
    }

    /// <summary>Writes the bytes (as one chunk while a chunked response is open); false once the peer has gone.</summary>
    public bool Write(byte[] data)
    {
        lock (writeGate)
        {
            if (closed || closedByPeer)
            {
                return false;
            }
            if (chunked && data.Length == 0)
            {
                return true;
            }
            byte[] output = chunked
                ? [.. Encoding.ASCII.GetBytes(data.Length.ToString("x", CultureInfo.InvariantCulture) + "\r\n"), .. data, (byte)'\r', (byte)'\n']
                : data;
            try
            {
                stream.Write(output);
                stream.Flush();
                return true;
            }
            catch (Exception error) when (error is IOException or ObjectDisposedException or InvalidOperationException or NotSupportedException)
            {
                closedByPeer = true;
                return false;
            }
        }
    }

    private bool WriteHead(int status, IEnumerable<(string Name, string Value)> headers)
    {
        HasAnswered = true;
        StringBuilder head = new($"HTTP/1.1 {status} {Reason(status)}\r\n");
        head.Append("Api-Version: ").Append(ApiVersion).Append("\r\n");
        head.Append("Server: Docker/").Append(ServerVersion).Append(" (linux)\r\n");
        foreach (var (name, value) in headers)
        {
            head.Append(name).Append(": ").Append(value).Append("\r\n");
        }
        head.Append("\r\n");
        return Write(Encoding.ASCII.GetBytes(head.ToString()));
    }

    /// <summary>A whole response, sized by Content-Length.</summary>
    public bool Respond(int status, byte[] body, string contentType = "application/json")
    {
        List<(string, string)> headers = [];
        if (status is not (204 or 304))
        {
            headers.Add(("Content-Type", contentType));
            headers.Add(("Content-Length", body.Length.ToString(CultureInfo.InvariantCulture)));
        }
        return WriteHead(status, headers) && (body.Length == 0 || status is 204 or 304 || Write(body));
    }

    public bool Respond(int status, JsonNode? json) => Respond(status, [.. Json.Data(json), (byte)'\n']);

    /// <summary>The engine's error answer: <c>{"message": ...}</c>.</summary>
    public bool Fail(int status, string message) => Respond(status, new JsonObject { ["message"] = message });

    /// <summary>Starts a chunked response; each Write is a chunk until <see cref="EndStream"/>.</summary>
    public bool BeginStream(int status, string contentType)
    {
        bool written = WriteHead(status, [("Content-Type", contentType), ("Transfer-Encoding", "chunked")]);
        lock (writeGate)
        {
            chunked = true;
        }
        return written;
    }

    /// <summary>
    /// Takes the connection over as a raw stream both ways: 101 when the client asked to upgrade,
    /// 200 otherwise, as Docker's attach and exec start answer.
    /// </summary>
    public bool Hijack(bool upgrade, string contentType)
    {
        IsTaken = true;
        return upgrade
            ? WriteHead(101, [("Content-Type", contentType), ("Connection", "Upgrade"), ("Upgrade", "tcp")])
            : WriteHead(200, [("Content-Type", contentType)]);
    }

    /// <summary>Ends what the connection is sending: the last chunk of a chunked response, or the taken-over stream.</summary>
    public void EndStream()
    {
        bool wasChunked;
        lock (writeGate)
        {
            wasChunked = chunked;
            chunked = false;
        }
        if (wasChunked)
        {
            Write("0\r\n\r\n"u8.ToArray());
        }
        if (!wasChunked || IsTaken)
        {
            Close();
        }
    }

    /// <summary>Reads on in the background, so a client that leaves a long answer is noticed.</summary>
    public void WatchPeer()
    {
        watched = true;
        new Thread(() =>
        {
            while (!closed && Read(buffer.Length) != null)
            {
            }
            closedByPeer = true;
        })
        { IsBackground = true, Name = "API client watch" }.Start();
    }

    public void Close()
    {
        lock (writeGate)
        {
            if (closed)
            {
                return;
            }
            closed = true;
        }
        try
        {
            stream.Dispose();
        }
        catch (Exception error) when (error is IOException or ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// The next request's line and headers; null when the client has sent no more. The API version
    /// prefix (<c>/v1.47</c>) is taken off the path and header names are lower-cased.
    /// </summary>
    public HttpRequest? ReadRequest()
    {
        string? line;
        // Blank lines between requests are allowed.
        do
        {
            line = ReadLine(64 * 1024);
        } while (line is { Length: 0 });
        if (line == null)
        {
            return null;
        }
        string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2)
        {
            throw new ContainerError("malformed HTTP request line: " + line, 400);
        }
        Dictionary<string, string> headers = [];
        while (ReadLine(64 * 1024) is { Length: > 0 } header)
        {
            int colon = header.IndexOf(':');
            if (colon > 0)
            {
                string name = header[..colon].Trim().ToLowerInvariant();
                string value = header[(colon + 1)..].Trim();
                headers[name] = headers.TryGetValue(name, out string? earlier) ? earlier + ", " + value : value;
            }
        }
        return Parse(parts[0].ToUpperInvariant(), parts[1], headers);
    }

    /// <summary>Builds the request from its method, target and headers.</summary>
    public static HttpRequest Parse(string method, string target, Dictionary<string, string> headers)
    {
        int mark = target.IndexOf('?');
        string path = mark < 0 ? target : target[..mark];
        Dictionary<string, List<string>> query = [];
        if (mark >= 0)
        {
            foreach (string pair in target[(mark + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int equal = pair.IndexOf('=');
                string name = Decode(equal < 0 ? pair : pair[..equal], true);
                string value = equal < 0 ? "" : Decode(pair[(equal + 1)..], true);
                if (!query.TryGetValue(name, out List<string>? values))
                {
                    query[name] = values = [];
                }
                values.Add(value);
            }
        }
        List<string> components = path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(part => Decode(part, false)).ToList();
        string? version = null;
        if (components.Count > 0 && components[0].Length > 1 && components[0][0] == 'v'
            && components[0][1..].All(each => char.IsAsciiDigit(each) || each == '.'))
        {
            version = components[0][1..];
            components.RemoveAt(0);
        }
        return new HttpRequest(method, "/" + string.Join('/', components), [.. components], version, query, headers);
    }

    private static string Decode(string text, bool plusIsSpace)
    {
        if (plusIsSpace)
        {
            text = text.Replace('+', ' ');
        }
        try
        {
            return Uri.UnescapeDataString(text);
        }
        catch (UriFormatException)
        {
            return text;
        }
    }

    private static string Reason(int status) => status switch
    {
        101 => "UPGRADED",
        200 => "OK",
        201 => "Created",
        204 => "No Content",
        304 => "Not Modified",
        400 => "Bad Request",
        401 => "Unauthorized",
        403 => "Forbidden",
        404 => "Not Found",
        409 => "Conflict",
        500 => "Internal Server Error",
        501 => "Not Implemented",
        503 => "Service Unavailable",
        _ => "Status",
    };
}
