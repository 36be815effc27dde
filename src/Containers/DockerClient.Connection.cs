using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32.SafeHandles;

namespace DrataFen.Source.Containers;

/// <summary>
/// A reply from the container engine.
/// </summary>
internal sealed record DockerResponse(int Status, IReadOnlyDictionary<string, string> Headers)
{
    public byte[] Body { get; init; } = [];

    /// <summary>
    /// Only 2xx counts as success. A 304 is handled separately in Check.
    /// </summary>
    public bool IsSuccess => Status is >= 200 and < 300;
    public string? ContentType => Headers.GetValueOrDefault("content-type");

    /// <summary>What the engine said went wrong, in words.</summary>
    public string Message
    {
        get
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(Body);
                // The engine usually sends {"message": ...}. Any other body, JSON or not, is
                // returned as trimmed text, and an empty body gives "".
                if (
                    document.RootElement.ValueKind == JsonValueKind.Object
                    && document.RootElement.TryGetProperty("message", out JsonElement message)
                    && message.ValueKind == JsonValueKind.String
                )
                {
                    return message.GetString() ?? "";
                }
            }
            catch (JsonException) { }
            return Encoding.UTF8.GetString(Body).Trim();
        }
    }

    /// <summary>Reads the body as JSON, whatever shape it takes.</summary>
    public T Decode<T>() =>
        JsonSerializer.Deserialize<T>(Body, Json.Options)
        ?? throw new JsonException("The container engine's answer is empty.");

    /// <summary>Takes the reply for good; throws if the engine said no.</summary>
    public DockerResponse Check(bool notModified = false)
    {
        // A 304 passes only when the caller says it expects one. Any other status outside 200–299
        // throws.
        if (!IsSuccess && !(notModified && Status == 304))
        {
            throw new DockerAPIError(this);
        }
        return this;
    }
}

/// <summary>
/// DrataFen can't talk to the container engine at all.
/// </summary>
internal abstract class DockerClientError(string message) : Exception(message)
{
    /// <summary>Nothing's listening on the pipe.</summary>
    public sealed class NotRunning() : DockerClientError("The container engine isn't running.");

    /// <summary>The engine didn't answer in time.</summary>
    public sealed class TimedOut() : DockerClientError("The container engine didn't answer in time.");

    /// <summary>The pipe broke while reading or writing.</summary>
    public sealed class Io(string message) : DockerClientError(message);
}

/// <summary>
/// The container engine refused something, and says what.
/// </summary>
internal sealed partial class DockerAPIError : Exception
{
    public DockerAPIError(DockerResponse response)
        : this(response.Status, response.Message) { }

    /// <summary>The status code the engine answered with.</summary>
    public int Status { get; }

    /// <summary>
    /// What the engine said went wrong, as it wrote it.
    /// </summary>
    public string EngineMessage { get; }

    /// <summary>
    /// Two errors are equal when both status and engine text match.
    /// </summary>
    public override bool Equals(object? other) =>
        other is DockerAPIError error && error.Status == Status && error.EngineMessage == EngineMessage;

    public override int GetHashCode() => HashCode.Combine(Status, EngineMessage);
}


/// <summary>
/// How a running log follow or events stream is told to stop.
/// </summary>
internal sealed class DockerStreamHandle
{
    private readonly CancellationTokenSource source = new CancellationTokenSource();
    public bool IsCancelled => source.IsCancellationRequested;
    public void Cancel()
    {
        try
        {
            // Cancel runs registered callbacks, and a callback that throws surfaces here as an
            // AggregateException. It is swallowed so stopping a stream never throws.
            source.Cancel();
        }
        catch (AggregateException) { }
    }

    internal CancellationToken Token => source.Token;
}

/// <summary>
/// A raw connection to the container engine's named pipe.
///
/// <para>The request is written here and the reply read back from the same place.
/// One pipe per command.</para>
/// </summary>
internal sealed class DockerConnection : IDisposable
{

    /// <summary>Whether the named pipe the client connects to exists yet.</summary>
    [DllImport("kernel32.dll", EntryPoint = "WaitNamedPipeW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool WaitNamedPipe(string name, uint timeout);

    private readonly PipeStream pipe;
    private readonly CancellationToken cancellation;
    private byte[] buffer = new byte[64 * 1024];
    private int position;
    private int length;
    private bool isClosed;

    /// <summary>The uptime, in seconds, by which reading the engine's answer should give up.</summary>
    public double? Deadline { get; set; }

/// <summary>Seconds since the process started, monotonic and cheap.</summary>
public static double Uptime =>
    (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;

/// <summary>
/// How long a write to the pipe may take before it counts as timed out.
/// </summary>
    private static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(5);

    public DockerConnection(string pipe, double connectTimeout = 5, CancellationToken cancellation = default)
    {
        this.cancellation = cancellation;

        // ask whether the pipe exists, and open it only if it does.

        string name = PipeName(pipe);
        if (!PipeExists(name))
        {
            throw new DockerClientError.NotRunning();
        }

        NamedPipeClientStream stream = new NamedPipeClientStream(
            ".",
            name,
            PipeDirection.InOut,
            PipeOptions.Asynchronous
        );
        try
        {
            // The connect timeout is given in seconds and turned into milliseconds, with at least
            // 1: for example 5 becomes 5000. The clamp also keeps a huge value from overflowing
            // int.
            stream.Connect((int)Math.Clamp(connectTimeout * 1000, 1, int.MaxValue));
            try
            {
                // Message mode is needed for the zero-length end-of-input message. If the server's
                // pipe is byte mode or refuses it, the connection stays usable, so that failure is
                // ignored.
                stream.ReadMode = PipeTransmissionMode.Message;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException) { }
        }
        catch (TimeoutException)
        {
            // Nothing owns the stream yet, so it has to be disposed on each failure path.
            stream.Dispose();
            throw new DockerClientError.NotRunning();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            stream.Dispose();
            throw new DockerClientError.Io("The container engine's pipe can't be reached: " + Reason(exception) + ".");
        }
        this.pipe = stream;
    }

    /// <summary>Closes the pipe.</summary>
    public void Close()
    {
        if (isClosed)
        {
            return;
        }
        isClosed = true;
        pipe.Dispose();
    }

    public void Dispose() => Close();

    /// <summary>Gives the open pipe up for an upgraded stream, which closes it later.</summary>
    public PipeStream Release()
    {
        // Marking the connection closed keeps Close and Dispose from disposing the pipe. The
        // upgraded stream owns it from now on.
        isClosed = true;
        return pipe;
    }

    private static DockerClientError.Io Ended =>
        new DockerClientError.Io("The container engine ended its answer early.");

    /// <summary>The pipe's bare name, with any known prefix taken off.</summary>
    public static string PipeName(string pipe)
    {
        foreach (string prefix in new[] { "npipe:////./pipe/", "npipe://./pipe/", @"\\.\pipe\", "//./pipe/" })
        {
            if (pipe.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return pipe[prefix.Length..];
            }
        }
        return pipe;
    }

    /// <summary>
    /// Whether <c>\\.\pipe\<paramref name="name"/></c> exists right now.
    /// </summary>
    public static bool PipeExists(string name)
    {
        // Off Windows there's no such probe: the connect itself tells whether anything listens.
        if (!OperatingSystem.IsWindows()) return true;
        // A 1 ms wait is just a probe. Any failure except "not found" or "bad path" means the pipe
        // exists; a busy pipe (every instance taken) still counts as there.
        if (WaitNamedPipe(@"\\.\pipe\" + name, 1))
        {
            return true;                                                  // something answered: it's there
        }
        int win32 = Marshal.GetLastWin32Error();
        return win32 is not (2 /* ERROR_FILE_NOT_FOUND */ or 161 /* ERROR_BAD_PATHNAME */);
    }

    /// <summary>How an exception phrases the one thing it wants to say.</summary>
    private static string Reason(Exception exception) => exception.Message.TrimEnd().TrimEnd('.');

    /// <summary>
    /// Sends raw bytes, giving up after <see cref="SendTimeout"/>.
    /// </summary>
    public void Write(byte[] data)
    {
        if (data.Length == 0)
        {
            return;
        }
        using CancellationTokenSource limit = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        limit.CancelAfter(SendTimeout);
        try
        {
            pipe.WriteAsync(data.AsMemory(), limit.Token).AsTask().GetAwaiter().GetResult();
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            throw new DockerClientError.TimedOut();
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException or InvalidOperationException)
        {
            throw new DockerClientError.Io("Can't send to the container engine: " + Reason(exception) + ".");
        }
    }

    /// <summary>
    /// As many bytes as the pipe has to give now, waiting until the deadline if one is set:
    /// zero once it ends, breaks or the caller cancels.
    /// </summary>
    private int ReadSome(byte[] into, int offset, int count)
    {
        CancellationTokenSource? own = null;
        CancellationToken token = cancellation;
        if (Deadline is { } deadline)
        {
            // The time left is at least 1 ms. A deadline already passed still makes one brief read
            // and then reports TimedOut instead of waiting forever. The cap keeps the TimeSpan in
            // range.
            double remaining = Math.Clamp(deadline - Uptime, 1.0 / 1000, 1e6);
            own = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            own.CancelAfter(TimeSpan.FromSeconds(remaining));
            token = own.Token;
        }
        try
        {
            return pipe.ReadAsync(into.AsMemory(offset, count), token).AsTask().GetAwaiter().GetResult();
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            // Our own deadline ran out, not the caller: that's the engine running
            // slow, which the caller should hear about.
            throw new DockerClientError.TimedOut();
        }
        catch (Exception exception) when (exception is OperationCanceledException or IOException or ObjectDisposedException or InvalidOperationException)
        {
            // A caller's cancellation, or a broken or closed pipe, reads as end of stream. Callers
            // see it as a null line or read.
            return 0;
        }
        finally
        {
            own?.Dispose();
        }
    }

    private bool Fill()
    {
        // Once everything buffered is used up, the next read starts at the front again.
        if (position > 0 && position == length)
        {
            position = length = 0;
        }
        // A full buffer is compacted if bytes at the front have already been used. It only doubles
        // when one unread run fills it, such as a long line.
        if (length == buffer.Length)
        {
            if (position > 0)
            {
                Buffer.BlockCopy(buffer, position, buffer, 0, length - position);
                length -= position;
                position = 0;
            }
            else
            {
                Array.Resize(ref buffer, buffer.Length * 2);
            }
        }
        int read = ReadSome(buffer, length, buffer.Length - length);
        if (read <= 0)
        {
            return false;
        }
        length += read;
        return true;
    }

    /// <summary>
    /// One line, read to its end and with its ending taken off: null if the reply ended
    /// before a newline, and an error past <paramref name="limit"/> bytes.
    /// </summary>
    public string? ReadLine(int limit = 64 * 1024)
    {
        // Scanning starts from where the last search stopped. Bytes already searched for a newline
        // aren't searched again after each Fill.
        int scanned = position;
        while (true)
        {
            int found = Array.IndexOf(buffer, (byte)'\n', scanned, length - scanned);
            if (found >= 0)
            {
                // A CR is trimmed only if it sits inside the line, so an empty CRLF line comes
                // back as "".
                int end = found > position && buffer[found - 1] == '\r' ? found - 1 : found;
                string line = Encoding.UTF8.GetString(buffer, position, end - position);
                position = found + 1;
                return line;
            }
            // A header line longer than limit bytes with no newline means this isn't HTTP. That
            // stops the buffer growing without end.
            if (length - position >= limit)
            {
                throw new DockerClientError.Io("The container engine's answer isn't HTTP.");
            }
            int before = length - position;
            if (!Fill())
            {
                return null;
            }
            scanned = position + before;
        }
    }

    /// <summary>As many bytes as are buffered or arrive: null once the pipe ends.</summary>
    public byte[]? Read(int max)
    {
        if (position == length && !Fill())
        {
            return null;
        }
        int count = Math.Min(max, length - position);
        byte[] bytes = buffer[position..(position + count)];
        position += count;
        return bytes;
    }

    /// <summary>The bytes already buffered, handed over as they are.</summary>
    public byte[] TakeBuffered()
    {
        byte[] bytes = buffer[position..length];
        position = length;
        return bytes;
    }

    /// <summary>The engine's reply head: the status line and its headers, with the continue-100s gone.</summary>
    public DockerResponse ReadHead()
    {
        while (true)
        {
            string line = ReadLine() ?? throw Ended;
            // Stray blank lines before a status line are skipped.
            if (line.Length == 0)
            {
                continue;
            }
            string[] parts = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (
                parts.Length < 2
                || !parts[0].StartsWith("HTTP/", StringComparison.Ordinal)
                || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int status)
            )
            {
                throw new DockerClientError.Io("The container engine's answer isn't HTTP.");
            }

            Dictionary<string, string> headers = [];
            while (true)
            {
                string header = ReadLine() ?? throw Ended;
                if (header.Length == 0)
                {
                    break;
                }
                int colon = header.IndexOf(':');
                if (colon >= 0)
                {
                    // Header names are lowercased so lookups such as ContentType match whatever
                    // case the engine used. Repeated headers are joined with ", ".
                    string key = header[..colon].ToLowerInvariant();
                    string value = header[(colon + 1)..].Trim([' ', '\t']);
                    headers[key] = headers.TryGetValue(key, out string? existing) ? existing + ", " + value : value;
                }
            }
            // 100 Continue replies come before the real one. Their heads are read and thrown away.
            if (status != 100)
            {
                return new DockerResponse(status, headers);
            }
        }
    }

    /// <summary>
    /// The reply's body, framed by its headers and handed to <paramref name="each"/> piece by
    /// piece, until it ends (true) or <paramref name="each"/> says stop (false).
    /// </summary>
    public bool ReadBody(DockerResponse head, string method, Func<byte[], bool> each)
    {
        // HEAD, every 1xx status, 204 and 304 carry no body by HTTP's rules. Reading one here
        // would wait for bytes that never come, or would eat the start of the next reply.
        if (method == "HEAD" || head.Status < 200 || head.Status is 204 or 304)
        {
            return true;
        }
        // Chunked framing is checked before content-length, so a reply that sends both is framed
        // by its chunks.
        if (
            head.Headers.TryGetValue("transfer-encoding", out string? transfer)
            && transfer.Contains("chunked", StringComparison.OrdinalIgnoreCase)
        )
        {
            while (true)
            {
                string sizeLine = ReadLine() ?? throw Ended;
                // Chunk extensions after ';' are dropped. The size is hex, so "1a" means 26 bytes.
                string sizeHex = sizeLine.Split(';', 2)[0].Trim([' ', '\t']);
                if (!long.TryParse(sizeHex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out long size) || size < 0)
                {
                    throw new DockerClientError.Io("The container engine's answer has a bad chunk.");
                }
        if (size == 0)
        {
            // A zero-size chunk ends the body. Trailer lines are read up to the blank line so the
            // pipe is left at the end of the reply.
            while (ReadLine() is { Length: > 0 }) { }       // the last zero chunk's trailers
            return true;
        }
                long left = size;
                while (left > 0)
                {
                    // A chunk may arrive over many reads. Each piece goes to the callback as it
                    // comes, rather than the whole chunk being buffered first.
                    byte[] piece = Read((int)Math.Min(left, int.MaxValue)) ?? throw Ended;
                    left -= piece.Length;
                    if (!each(piece))
                    {
                        return false;
                    }
                }
                // Each chunk's data is followed by a CRLF, which reads as an empty line and is
                // thrown away.
                if (ReadLine() is null)                             // the CRLF after a chunk
                {
                    throw Ended;
                }
            }
        }
        // A content-length that doesn't parse falls through to reading until the pipe ends. A
        // negative one skips the loop and counts as an empty body.
        if (
            head.Headers.TryGetValue("content-length", out string? lengthText)
            && long.TryParse(lengthText, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long length)
        )
        {
            long remaining = length;
            while (remaining > 0)
            {
                byte[] piece = Read((int)Math.Min(remaining, 64 * 1024)) ?? throw Ended;
                remaining -= piece.Length;
                if (!each(piece))
                {
                    return false;
                }
            }
            return true;
        }
        // With neither framing header, the body runs until the engine closes the pipe.
        while (Read(64 * 1024) is { } piece)
        {
            if (!each(piece))
            {
                return false;
            }
        }
        return true;
    }
}

/// <summary>
/// The engine's answer to an upgrade: a pipe that now speaks something else.
/// </summary>
internal sealed class DockerUpgradedStream : Stream
{

    /// <summary>Writes bytes to a pipe handle.</summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern unsafe bool WriteFile(
        SafePipeHandle file,
        byte* buffer,
        uint count,
        nint written,
        System.Threading.NativeOverlapped* overlapped
    );

    /// <summary>Retrieves the result of an overlapped operation on a pipe.</summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern unsafe bool GetOverlappedResult(
        SafePipeHandle file,
        System.Threading.NativeOverlapped* overlapped,
        out uint transferred,
        bool wait
    );

    private PipeStream pipe;
    private readonly object writeGate;

    public DockerUpgradedStream(PipeStream pipe)
    {
        this.pipe = pipe;
        writeGate = new object();
    }

    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }

    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    public override int Read(Span<byte> buffer)
    {
        if (buffer.IsEmpty)
        {
            return 0;
        }
        try
        {
            // Read returns 0 at end of stream, which is how a reader learns the upgraded
            // connection is over.
            return pipe.Read(buffer);
        }
        // a pipe broken or closed out from under us ends the stream;
        // anything else has to surface, or a caller waiting on the stream hangs
        catch (Exception exception) when (exception is IOException or ObjectDisposedException or InvalidOperationException or OperationCanceledException)
        {
            return 0;
        }
    }

    public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

    public override void Write(ReadOnlySpan<byte> buffer)
    {
        if (buffer.IsEmpty)
        {
            return;
        }
        // Writes and the zero-length end marker share one lock, so the marker can never land
        // inside a message that is half written.
        lock (writeGate)
        {
            try
            {
                pipe.Write(buffer);
            }
            catch (ObjectDisposedException error)
            {
                // The caller sees a closed connection as an IOException, the same as a broken
                // pipe.
                throw new IOException("The connection to the container engine is closed.", error);
            }
        }
    }

    /// <summary>Says the engine's input is over, through the stream alone.</summary>
    public void CloseWrite()
    {
        lock (writeGate)
        {
            try
            {
                WriteZeroLength();
            }
            catch (ObjectDisposedException)
            {
                // already closed: there's nothing left to say
            }
        }
    }

    public override void Flush() { }

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

    public override void SetLength(long value) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            pipe.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// A zero-length message, which tells the engine the input is over.
    /// </summary>
    private unsafe void WriteZeroLength()
    {
        using ManualResetEvent ready = new ManualResetEvent(false);
        NativeOverlapped overlapped = new NativeOverlapped
        {
            EventHandle = ready.SafeWaitHandle.DangerousGetHandle() | 1,
        };
        byte nothing = 0;
        // The zero-byte WriteFile goes straight to the handle because a stream write of no bytes
        // returns without sending anything. Here an empty message is the signal itself. 997 means
        // the overlapped write is still in flight, so the call waits for it to finish before the
        // event and the stack-held overlapped go away.
        if (!WriteFile(pipe.SafePipeHandle, &nothing, 0, IntPtr.Zero, &overlapped) && Marshal.GetLastWin32Error() == 997) // ERROR_IO_PENDING
        {
            GetOverlappedResult(pipe.SafePipeHandle, &overlapped, out _, true);
        }
    }
}

/// <summary>
/// A log stream, which comes one of two ways: raw, as a tty's output comes, or with the
/// eight-byte frame the non-tty stream comes in: a stream id at byte 0, and the length of the
/// rest in bytes 4..8, big-endian.
///
/// <para>Bytes arrive as they do; a pending header or payload is just carried to the
/// next call instead of waiting for the whole stream.</para>
/// </summary>
internal sealed class DockerLogDecoder
{
    /// <summary>Which of the stream's two pipes a piece of it came off.</summary>
    public enum Stream { Stdout, Stderr }

    /// <summary>Some output, by which pipe it came off.</summary>
    public readonly record struct Piece(Stream Stream, byte[] Data);

    private readonly byte[] header = new byte[8];
    private int headerCount;
    private Stream current = Stream.Stdout;
    private long left;

    /// <summary>Whether this decoder reads the raw stream rather than the framed one.</summary>
    public bool IsRaw { get; }

    public DockerLogDecoder(bool raw)
    {
        IsRaw = raw;
    }

    public DockerLogDecoder(string? contentType)
    {
        // Only a content type naming the raw stream switches to raw reading. A null or other type
        // reads the framed form.
        IsRaw = contentType?.Contains("raw-stream", StringComparison.Ordinal) ?? false;
    }

    public List<Piece> Append(ReadOnlySpan<byte> data)
    {
        if (IsRaw)
        {
            // A raw stream has no frames, so everything counts as stdout.
            return data.IsEmpty ? [] : [new Piece(Stream.Stdout, data.ToArray())];
        }
        List<Piece> found = [];
        MemoryStream? run = null;
        Stream runStream = Stream.Stdout;
        int offset = 0;
        while (offset < data.Length)
        {
            if (left == 0)
            {
                // A header can be split across calls. The bytes gathered so far stay in header and
                // headerCount until all eight are there.
                int taken = Math.Min(8 - headerCount, data.Length - offset);
                data.Slice(offset, taken).CopyTo(header.AsSpan(headerCount));
                headerCount += taken;
                offset += taken;
                if (headerCount < 8)
                {
                    break;                                      // wait for the rest of a split header
                }
                headerCount = 0;
                // A stream id of 0 or 1 counts as stdout and anything higher as stderr.
                current = header[0] < 2 ? Stream.Stdout : Stream.Stderr;
                // The payload length is the last four header bytes, big-endian. For example 00 00
                // 01 00 gives 256 bytes.
                left = ((long)header[4] << 24) | ((long)header[5] << 16) | ((long)header[6] << 8) | header[7];
                continue;
            }
            int count = (int)Math.Min(left, data.Length - offset);
            // Back-to-back frames from the same stream are joined into one piece. A new piece
            // starts only when the stream changes, so each call returns at most one piece per run.
            if (run is null || runStream != current)
            {
                if (run is not null)
                {
                    found.Add(new Piece(runStream, run.ToArray()));
                }
                run = new MemoryStream();
                runStream = current;
            }
            run.Write(data.Slice(offset, count));
            offset += count;
            left -= count;
        }
        if (run is not null)
        {
            found.Add(new Piece(runStream, run.ToArray()));
        }
        return found;
    }
}

/// <summary>
/// An event stream and a follow each are one JSON object per line, but a chunk of a
/// body doesn't end on a newline, so the lines are re-cut here first.
/// A line longer than <see cref="Limit"/> bytes is handed over in pieces of that size.
/// </summary>
internal sealed class DockerLines
{
    public const int Limit = 1048576;
    private byte[] pending = new byte[4096];
    private int count;

    public List<byte[]> Append(ReadOnlySpan<byte> data)
    {
        // The buffer at least doubles, so a run of small appends is copied only a logarithmic
        // number of times.
        if (count + data.Length > pending.Length)
        {
            Array.Resize(ref pending, Math.Max(pending.Length * 2, count + data.Length));
        }

        data.CopyTo(pending.AsSpan(count));
        count += data.Length;
        List<byte[]> lines = [];
        int scanned = 0;
        // Each pass finds the next newline after the last line taken. A CR right before it is
        // trimmed, so both LF and CRLF endings work.
        while (pending.AsSpan(scanned, count - scanned).IndexOf((byte)'\n') is var found && found >= 0)
        {
            int end = scanned + found;
            int take = end > scanned && pending[end - 1] == '\r' ? end - 1 : end;
            lines.Add(pending[scanned..take]);
            scanned = end + 1;
        }
        Drop(scanned);
        // Without this cap, a stream that never sends a newline would grow pending without end.
        // Whatever reaches Limit bytes is handed over in Limit-sized slices, and the rest waits
        // for more.
        while (count >= Limit)
        {
            lines.Add(pending[..Limit]);
            Drop(Limit);
        }
        return lines;
    }

    /// <summary>The same, decoded straight into what each line is.</summary>
    public List<T> Append<T>(ReadOnlySpan<byte> data)
    {
        List<T> values = [];
        foreach (byte[] line in Append(data))
        {
            if (line.Length == 0)
            {
                continue;
            }
            try
            {
                // A line that isn't valid JSON for T, or decodes to null, is skipped, so the rest
                // of the stream keeps flowing.
                if (JsonSerializer.Deserialize<T>(line, Json.Options) is { } value)
                {
                    values.Add(value);
                }
            }
            catch (JsonException) { }
        }
        return values;
    }

    public byte[]? Finish()
    {
        // The bytes after the last newline are handed over once at the end of the stream, and the
        // buffer is cleared.
        byte[]? rest = count == 0 ? null : pending[..count];
        count = 0;
        return rest;
    }

    private void Drop(int bytes)
    {
        if (bytes == 0)
        {
            return;
        }
        Buffer.BlockCopy(pending, bytes, pending, 0, count - bytes);
        count -= bytes;
    }
}
