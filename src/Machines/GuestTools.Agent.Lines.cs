using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DrataFen.Source.Machines;

sealed partial class GuestTools
{

    /// <summary>One task's completion source, with the parts of its reply as they arrive.</summary>
    private sealed class RunningCommand
    {
        private readonly MemoryStream output = new();
        private readonly MemoryStream errors = new();
        private bool truncated;

        /// <summary>The finished answer, filled in once the task exits.</summary>
        public TaskCompletionSource<CommandResult> Result { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>One piece of what the task printed, in the order it came, capped at what an answer is worth holding.</summary>
        public void Append(bool error, byte[] bytes)
        {
            var stream = error ? errors : output;
            lock (stream)
            {
                // Room can go negative never, since writes stop at the cap; Math.Max guards it
                // anyway, and the cap is per stream.
                var room = OutputLimit - (int)stream.Length;
                if (bytes.Length > room) truncated = true;
                stream.Write(bytes, 0, Math.Max(0, Math.Min(room, bytes.Length)));
            }
        }

        /// <summary>Finishes with the task's own reply, and with anything it streamed.</summary>
        public void Finish(JsonObject result)
        {
            // Either way the agent answers in the same shape, and what it streamed wins when it streamed anything.
            string Text(MemoryStream streamed, string key)
            {
                // Streamed output, when any arrived, wins over the stdout or stderr in the final
                // answer.
                lock (streamed) return 0 < streamed.Length ? Encoding.UTF8.GetString(streamed.ToArray()) : (string?)result[key] ?? "";
            }
            Result.TrySetResult(new CommandResult(
                (int?)result["exitCode"], Text(output, "stdout"), Text(errors, "stderr"),
                (string?)result["error"], (bool?)result["timedOut"] ?? false,
                truncated || (bool?)result["truncated"] == true, (string?)result["user"],
                (bool?)result["elevated"] ?? false));
        }
    }

    /// <summary>One connected agent, and whatever its requests are waiting on.</summary>
    private sealed partial class Connection
    {
        private readonly Action<string> log;
        private readonly NetworkStream stream;
        private readonly object writing = new();
        private readonly byte[] buffer = new byte[64 * 1024];
        /// <summary>
        /// Buffered bytes run from start to end; start equal to end means the buffer is empty.
        /// </summary>
        private int start, end;
        public readonly Dictionary<Guid, RunningCommand> Commands = [];
        public readonly Dictionary<Guid, TaskCompletionSource<JsonObject>> Requests = [];
        public readonly Dictionary<Guid, TreeParts> Trees = [];
        /// <summary>
        /// Announced is separate from Ready: the main connection's flags, read and written under
        /// gate.
        /// </summary>
        public bool Ready, Announced;
        public long Polled;
        /// <summary>
        /// Polls sent and not yet answered; Poll waits 3 seconds on it.
        /// </summary>
        public int Unanswered;

        /// <summary>What was sent and hasn't been answered, oldest first. See GuestTools.Ask.</summary>
        private readonly Queue<TaskCompletionSource<string>> asked = [];
        private bool askingEnded;

        /// <summary>Sends a line and makes its answer the one a given task gets back.</summary>
        public void Ask(string line, TaskCompletionSource<string> answer)
        {
            // Enqueuing and sending under one lock keeps the queue in the order the lines went
            // out.
            lock (asked)
            {
                if (askingEnded)
                {
                    answer.TrySetException(new IOException("DrataFen Tools disconnected."));
                    return;
                }
                asked.Enqueue(answer);
                Send(line);
            }
        }

        /// <summary>Hands a line back to the task that asked, if there was one to ask.</summary>
        public void Answered(string line)
        {
            TaskCompletionSource<string>? task;
            // An answer with nothing waiting is ignored.
            lock (asked) asked.TryDequeue(out task);
            task?.TrySetResult(line);
        }

        /// <summary>The connection ended: anything still waiting on it fails with its reason.</summary>
        public void EndAsking(Exception why)
        {
            lock (asked)
            {
                askingEnded = true;
                while (asked.TryDequeue(out var task)) task.TrySetException(why);
            }
        }

        public Connection(Socket socket, Action<string> log)
        {
            this.log = log;
            // The stream owns the socket, so Close also closes the socket.
            stream = new NetworkStream(socket, ownsSocket: true);
        }

        /// <summary>The connection's next line, or null once it's closed: the runner's lines travel as text, one per line.</summary>
        public string? ReadLine()
        {
            var line = new MemoryStream();
            while (true)
            {
                if (start == end)
                {
                    start = 0;
                    end = stream.Read(buffer, 0, buffer.Length);
                    // A last line with no newline is still returned; null only when nothing is
                    // left.
                    if (end == 0) return line.Length > 0 ? Text(line) : null;
                }
                var newline = Array.IndexOf(buffer, (byte)'\n', start, end - start);
                var stop = newline < 0 ? end : newline;
                // A line over 64 MiB ends the connection rather than growing without bound.
                if (line.Length + (stop - start) > LineLimit) throw new IOException("DrataFen Tools said a line longer than DrataFen takes.");
                line.Write(buffer, start, stop - start);
                start = newline < 0 ? end : newline + 1;
                if (newline >= 0) return Text(line);
            }
        }

        /// <summary>
        /// A trailing carriage return is dropped, so lines ended by CRLF read the same as LF.
        /// </summary>
        private static string Text(MemoryStream line) => Encoding.UTF8.GetString(line.GetBuffer(), 0, (int)line.Length).TrimEnd('\r');

        public void Close() => stream.Dispose();
    }

    /// <summary>A Hyper-V socket address: the VM it belongs to and the service inside it, for a bind's listener.</summary>
    internal sealed class HyperVEndPoint : EndPoint
    {
        public HyperVEndPoint(Guid machine, Guid service)
        {
            Machine = machine;
            Service = service;
        }

        /// <summary>The VM the service is inside.</summary>
        public Guid Machine { get; }

        /// <summary>The service inside the VM.</summary>
        public Guid Service { get; }

        public override AddressFamily AddressFamily => HyperV;

        /// <summary>
        /// Two 16-bit fields, the family and a reserved one, then the two 16-byte GUIDs: 36 bytes.
        /// </summary>
        private const int Size = sizeof(ushort) + sizeof(ushort) + 16 + 16;

        public override SocketAddress Serialize()
        {
            var address = new SocketAddress(HyperV, Size);
            var machine = Machine.ToByteArray();   // a GUID's bytes go in as .NET lays them out, which Hyper-V reads the same way
            // The VM id starts at byte 4, after the family and reserved fields; the service id at
            // byte 20.
            for (var i = 0; i < 16; i++) address[4 + i] = machine[i];
            var service = Service.ToByteArray();
            for (var i = 0; i < 16; i++) address[20 + i] = service[i];
            return address;
        }

        public override EndPoint Create(SocketAddress address)
        {
            // Anything shorter than 36 bytes or of another family can't hold both GUIDs.
            if (address.Family != HyperV || address.Size < Size) throw new ArgumentException("That isn't a Hyper-V socket's address.", nameof(address));
            var bytes = new byte[16];
            for (var i = 0; i < 16; i++) bytes[i] = address[4 + i];
            var machine = new Guid(bytes);
            for (var i = 0; i < 16; i++) bytes[i] = address[20 + i];
            return new HyperVEndPoint(machine, new Guid(bytes));
        }

        public override string ToString() => $"{Machine}:{Service}";
    }
}
