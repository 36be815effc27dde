using System;
using System.Buffers.Binary;
using System.Text;

namespace DrataFen.Source.Remote.Ssh;

/// <summary>
/// Reads RFC 4251's data types off a message, from an offset on. Anything that runs past the
/// end is a message that isn't what it says, and throws SshProtocolException.
/// </summary>
internal sealed class SshReader
{
    private readonly byte[] data;
    private int position;

    public SshReader(byte[] data, int offset = 0)
    {
        this.data = data;
        this.position = offset;
    }

    public bool AtEnd => this.position >= this.data.Length;

    public bool Bool() => this.Take(1)[0] != 0;

    public uint UInt32() => BinaryPrimitives.ReadUInt32BigEndian(this.Take(4));

    // A string: its length, then that many bytes.

    public byte[] String()
    {
        uint length = this.UInt32();

        if (length > int.MaxValue)
            throw Truncated();

        return this.Take((int)length).ToArray();
    }

    public string Utf8() => Encoding.UTF8.GetString(this.String());

    private ReadOnlySpan<byte> Take(int count)
    {
        if (this.position < 0 || this.data.Length - this.position < count)
            throw Truncated();

        var taken = this.data.AsSpan(this.position, count);
        this.position += count;
        return taken;
    }

    private static SshProtocolException Truncated() =>
        new("A message ended before its last field.", SshDisconnectReason.ProtocolError);
}
