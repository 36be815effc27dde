using DrataFen.Source.Remote.Ssh;

namespace DrataFen.Source.Remote.Computers;

/// <summary>
/// An open channel to one computer's DrataFen: a line-based conversation, so what rides
/// on it is the words they are and doesn't think about wires.
/// </summary>
internal sealed class LinkChannel
{
    private readonly SshChannel channel;
    private readonly Counting counted;
    private readonly LinkLines lines;
    private readonly ComputerLink link;

    /// <summary>
    /// A name for this channel.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// How many bytes the computer has sent on the channel so far.
    /// </summary>
    public long Received => counted.Received;

    internal LinkChannel(string name, SshChannel channel, ComputerLink link)
    {
        Name = name;
        this.channel = channel;
        this.link = link;
        // Lines read through the counting stream, so Received covers bytes read by both ReadLine
        // and Read.
        counted = new Counting(channel);
        lines = new LinkLines(counted);
    }

    /// <summary>
    /// Waits for this channel's answer: the link line, then "ok".
    /// </summary>
    /// <exception cref="ComputerLinkException">
    /// The channel ended, the link line never came, or the answer wasn't "ok" — a
    /// refusal carries the remote's reason.
    /// </exception>
    public void WaitForAnswer()
    {
        var target = link.Computer;
        // Whatever comes before the link line is skipped, noting a login hint among it —
        // capped, because something that isn't DrataFen may never send it.
        var skipped = 0;
        // A hint counts only if it comes before the link line; it turns a later refusal into
        // LoginWindow.
        var askedAtLoginWindow = false;
        string line;
        while (true)
        {
            line = lines.ReadLine() ?? throw Ended();
            // Exact match, with no trimming; a link-line version other than 1 is skipped like any
            // other line.
            if (line == "DRATAFEN-REMOTE-LINK 1") break;
            if (line == "DRATAFEN-REMOTE-HINT login-window") askedAtLoginWindow = true;
            // After 1000 lines without the link line the channel is closed and the answer is taken
            // as not from DrataFen, so the wait doesn't go on forever.
            if (++skipped == 1000)
            {
                Close();
                throw new ComputerLinkException(ComputerLinkException.Kinds.Other,
                    string.Format(link.Words("LinkNotDrataFen"), target.DisplayName));
            }
        }

        var result = lines.ReadLine() ?? throw Ended();
        if (result == "ok") return;
        // Every answer except "ok" closes the channel before throwing, so a failed wait never
        // leaves it open.
        Close();
        if (result.StartsWith("refused ", StringComparison.Ordinal))
            throw new ComputerLinkException(askedAtLoginWindow
                ? ComputerLinkException.Kinds.LoginWindow : ComputerLinkException.Kinds.Refused,
                result["refused ".Length..]);
        throw new ComputerLinkException(ComputerLinkException.Kinds.Other,
            string.Format(link.Words("LinkAnsweredOther"), target.DisplayName, result));
    }

    /// <summary>
    /// Reads a line off the channel, or null once it's ended.
    /// </summary>
    public string ReadLine(int longest = 1 << 14) => lines.ReadLine(longest);

    /// <summary>
    /// Reads exactly this many bytes off the channel, or as many as remained once it
    /// ended — for what lines don't carry (a picture).
    /// </summary>
    public byte[] Read(int count) => lines.ReadBytes(count);

    /// <summary>
    /// Sends a line, and says whether the channel still carried it — false once the
    /// computer is gone.
    /// </summary>
    public bool Send(string line) => lines.Send(line);

    /// <summary>
    /// Sends a line followed by the bytes it announces — for what lines don't carry
    /// (a file). False once the channel is gone.
    /// </summary>
    public bool Send(string line, ReadOnlySpan<byte> bytes) => lines.Send(line, bytes);

    /// <summary>
    /// Closes the channel — its share of the link isn't needed anymore.
    /// </summary>
    public void Close() => link.CloseChannel(channel);

    /// <summary>
    /// The exception for a channel that ended: NotInstalled when the command couldn't
    /// start there (exit 126/127, or "not found" / "No such file" among its errors),
    /// else how the link itself ended, else a bare Ended.
    /// </summary>
    public ComputerLinkException Ended()
    {
        var target = link.Computer;
        // Waits up to a second for an exit code, since the process may still be closing when its
        // stream ends; exit 126/127 is the shell saying the command couldn't run or wasn't found.
        var exit = channel.WaitForExit(1000);
        var errors = channel.Errors;
        if (exit is 126 or 127 ||
            errors.Contains("not found", StringComparison.Ordinal) ||
            errors.Contains("No such file", StringComparison.Ordinal))
            return new ComputerLinkException(ComputerLinkException.Kinds.NotInstalled,
                string.Format(link.Words("LinkNotInstalled"), target.DisplayName));
        // The link's own ending reason, when one is set, takes precedence over a generic Ended.
        return link.Ended ?? new ComputerLinkException(ComputerLinkException.Kinds.Ended,
            string.Format(link.Words("LinkEndedThere"), target.DisplayName));
    }

    /// <summary>
    /// A stream that counts what's read on it, so a channel can say how much its
    /// computer has sent on it.
    /// </summary>
    private sealed class Counting(Stream inner) : Stream
    {
        private long received;

        /// <summary>
        /// Interlocked so another thread reading Received gets a whole 64-bit value while a read is
        /// adding to it.
        /// </summary>
        public long Received => Interlocked.Read(ref received);

        public override int Read(byte[] buffer, int offset, int count) =>
            Read(buffer.AsSpan(offset, count));

        public override int Read(Span<byte> buffer)
        {
            var count = inner.Read(buffer);
            // Adds what was actually read, so a read of 0 at the end of the stream leaves the
            // count unchanged.
            Interlocked.Add(ref received, count);
            return count;
        }

        public override void Write(byte[] buffer, int offset, int count) =>
            inner.Write(buffer, offset, count);

        public override void Write(ReadOnlySpan<byte> buffer) => inner.Write(buffer);

        public override void Flush() => inner.Flush();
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
}
