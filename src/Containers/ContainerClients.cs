using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DrataFen.Source.Containers;

/// <summary>For <c>POST /containers/{id}/wait</c>, read on a thread of its own. Finishes with a status code, or a problem.</summary>
internal sealed class ContainerExitWait
{
    private readonly object gate = new();
    private bool hasHead, ended;
    private int? code;
    private ContainerActionError? problem;
    public DockerStreamHandle Handle { get; } = new();

    public ContainerExitWait(string id, string condition, ContainerActions actions)
    {
        // The wait is a blocking stream read, so it gets its own background thread and never holds
        // up the caller or keeps the process alive.
        new Thread(() => Wait(id, condition, actions))
        {
            IsBackground = true,
            Name = "DrataFen container wait"
        }.Start();
    }

    private void Wait(string id, string condition, ContainerActions actions)
    {
        int? found = null;
        var lines = new DockerLines();
        ContainerActionError? failure = null;
        try
        {
            var response = DockerClient.Stream(
                "POST",
                $"/containers/{ContainerActions.Segment(id)}/wait",
                actions.Pipe,
                // It is finished once a code turns up, whatever else is still in the reply.
                onData: data => !(found = lines.Append<DockerWaitResponse>(data).Select(answer => answer.StatusCode).FirstOrDefault(statusCode => statusCode is not null)).HasValue,
                query: [("condition", condition)],
                handle: Handle,
                timeout: 10,
                onHead: _ =>
                {
                    lock (gate)
                    {
                        hasHead = true;
                        // Wakes any WaitForHead caller as soon as the engine has answered the
                        // request, before any exit code arrives.
                        Monitor.PulseAll(gate);
                    }
                }
            );
            if (!response.IsSuccess)
                failure = actions.Refusal(new DockerAPIError(response), id, ContainerResource.Container);
        }
        catch (Exception ex)
        {
            failure = actions.Failure(ex);
        }
        lock (gate)
        {
            ended = true;
            code = found;
            // A status code always wins over any failure. With no code, there is always a problem,
            // even when the request itself raised nothing, so Failure is set whenever Result
            // returns null after the wait has ended.
            problem = found is null ? failure ?? new ContainerActionError.Io("The container engine ended its wait without an exit code.") : null;
            Monitor.PulseAll(gate);
        }
    }

    /// <returns><see langword="true" /> once started.</returns>
    public bool WaitForHead(double timeout)
    {
        var clock = Stopwatch.StartNew();
        lock (gate)
        {
            // Also stops on ended, so a request that fails before any reply returns false at once
            // instead of waiting out the whole timeout. The loop absorbs spurious wakeups by
            // re-checking the flags.
            while (!hasHead && !ended)
            {
                var remaining = timeout - clock.Elapsed.TotalSeconds;
                // Monitor.Wait returns false on timeout. The remaining time is recomputed on each
                // pass so that wakeups do not extend the total wait.
                if (remaining <= 0 || !Monitor.Wait(gate, TimeSpan.FromSeconds(remaining)))
                    break;
            }
            return hasHead;
        }
    }

    /// <returns>The status code, or <see langword="null" /> with <see cref="Failure" /> saying why.</returns>
    public int? Result(double? timeout = null)
    {
        var clock = Stopwatch.StartNew();
        lock (gate)
        {
            while (!ended)
            {
                if (timeout is { } seconds)
                {
                    var remaining = seconds - clock.Elapsed.TotalSeconds;
                    if (remaining <= 0 || !Monitor.Wait(gate, TimeSpan.FromSeconds(remaining)))
                        break;
                }
                else
                {
                    Monitor.Wait(gate);
                }
            }
            // After a timeout the wait has not ended, so this is null and Failure is still null
            // too.
            return code;
        }
    }

    public ContainerActionError? Failure
    {
        get
        {
            lock (gate)
                return problem;
        }
    }

    public void Cancel() => Handle.Cancel();
}

/// <summary>
/// A connection to a workload inside the running guest. Reads, writes and shutdowns may run at
/// the same time, one thread each; <see cref="Close"/> only ever runs once.
/// </summary>
internal sealed partial class GuestSocket(Socket socket, Action? onClose = null) : IDisposable
{
    private readonly object gate = new();
    private int closed;
    /// <summary>
    /// Volatile read pairs with the Interlocked write in Close, which may run on another thread.
    /// </summary>
    public bool IsClosed => Volatile.Read(in closed) != 0;

    public bool Write(string text) => Write(Encoding.UTF8.GetBytes(text));

    /// <returns>The data, or <see langword="null" /> once finished.</returns>
    public byte[]? Read(int max = 65536)
    {
        if (IsClosed)
            return null;
        var buffer = new byte[max];
        try
        {
            int got = socket.Receive(buffer);
            // Zero bytes means the peer has finished sending. The copy is trimmed to what arrived.
            return got > 0 ? buffer[..got] : null;
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
        {
            return null;
        }
    }

    public int Read(Span<byte> buffer)
    {
        if (IsClosed)
            return 0;
        try { return Math.Max(0, socket.Receive(buffer)); }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
        {
            return 0;
        }
    }

    /// <returns><see langword="null" /> if the line finishes first.</returns>
    public byte[]? ReadExactly(int count)
    {
        // Starts at no more than 64 KiB and grows only as data actually arrives, so a large
        // declared count does not allocate everything up front. For a count of 200000, the buffer
        // goes 65536, 131072, 200000.
        var result = new byte[Math.Min(count, 65536)];
        int got = 0;
        while (got < count)
        {
            if (got == result.Length)
                Array.Resize(ref result, (int)Math.Min(count, (long)result.Length * 2));
            int step = Read(result.AsSpan(got));
            if (step <= 0)
                return null;
            got += step;
        }
        return result;
    }

    public void CloseWrite()
    {
        if (IsClosed)
            return;
        try
        {
            socket.Shutdown(SocketShutdown.Send);
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
        {
            /* already gone is the same answer */
        }
    }

    public void Close()
    {
        // Only the first caller shuts down, disposes and runs onClose. Later or concurrent calls
        // return here.
        if (Interlocked.Exchange(ref closed, 1) != 0)
            return;
        try
        {
            // Shutting down before disposing lets the peer see an orderly end of stream.
            socket.Shutdown(SocketShutdown.Both);
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
        {
            /* already gone is the same answer */
        }
        socket.Dispose();
        onClose?.Invoke();
    }

    public void Dispose() => Close();

    /// <returns>A stream over the socket that does not take it.</returns>
    public Stream AsStream() => new NetworkStream(socket, ownsSocket: false);
}

/// <summary>
/// One frame of the workload channel. Standard error keeps its own channel.
/// </summary>
internal abstract record AgentFrame
{
    public sealed record Stdout(byte[] Data) : AgentFrame;

    public sealed record Stderr(byte[] Data) : AgentFrame;

    /// <summary>Sent once the process exists, carrying its id.</summary>
    public sealed record Started(int Pid) : AgentFrame;

    /// <summary>Carries the exit status.</summary>
    public sealed record Exited(int Status) : AgentFrame;
}

/// <summary>
/// Reads frames from one agent connection and writes the process's input back down it.
/// </summary>
internal sealed class AgentStream(GuestSocket socket)
{
    public GuestSocket Socket { get; } = socket;

    /// <returns><see langword="null" /> once finished.</returns>
    public AgentFrame? Next()
    {
        // A 4-byte big-endian value. Any other body length reads as 0.
        int Number(byte[] body) => body.Length == 4
            ? (body[0] << 24) | (body[1] << 16) | (body[2] << 8) | body[3]
            : 0;
        while (true)
        {
            var header = Socket.ReadExactly(5);
            if (header is null)
                return null;
            // Bytes 1 to 4 are a big-endian length. A value with the top bit set comes out
            // negative and is treated as an empty body. For example, 01 00 00 01 00 is a 256-byte
            // stdout frame.
            int length = (header[1] << 24) | (header[2] << 16) | (header[3] << 8) | header[4];
            var body = length > 0 ? Socket.ReadExactly(length) : [];
            if (body is null)
                return null;
            switch (header[0])
            {
                case 1:
                    return new AgentFrame.Stdout(body);
                case 2:
                    return new AgentFrame.Stderr(body);
                case 3:
                    return new AgentFrame.Exited(Number(body));
                case 4:
                    return new AgentFrame.Started(Number(body));
                default:
                    // Unknown frame types are skipped. Their body has already been read, so the
                    // next header still lines up.
                    break;
            }
        }
    }

    public bool WriteStdin(ReadOnlySpan<byte> data) => Socket.Write(data);

    public void CloseStdin() => Socket.CloseWrite();

    public void Close() => Socket.Close();
}
