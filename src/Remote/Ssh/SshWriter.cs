using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DrataFen.Source.Remote.Ssh;

/// <summary>
/// Builds a message from RFC 4251's data types, each method returning the writer so that a
/// message is one expression.
/// </summary>
internal sealed class SshWriter
{
    private readonly MemoryStream buffer = new();

    public SshWriter()
    {
    }

    // A message, starting with its type.

    public SshWriter(byte messageType) => this.Byte(messageType);

    public SshWriter Byte(byte value)
    {
        this.buffer.WriteByte(value);
        return this;
    }

    public SshWriter Bool(bool value) => this.Byte(value ? (byte)1 : (byte)0);

    public SshWriter UInt32(uint value)
    {
        Span<byte> bytes = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(bytes, value);
        return this.Raw(bytes);
    }

    public SshWriter String(string value) => this.String(Encoding.UTF8.GetBytes(value));

    public SshWriter String(ReadOnlySpan<byte> value) => this.UInt32((uint)value.Length).Raw(value);

    // An unsigned big-endian number as an mpint.

    public SshWriter MPInt(ReadOnlySpan<byte> value) => this.Raw(EncodeMPInt(value.ToArray()));

    public SshWriter NameList(IEnumerable<string> names) => this.String(string.Join(",", names));

    public SshWriter Raw(ReadOnlySpan<byte> value)
    {
        this.buffer.Write(value);
        return this;
    }

    public byte[] ToArray() => this.buffer.ToArray();

    /// <summary>
    /// An unsigned big-endian number as RFC 4251's mpint, length included: leading zeros dropped,
    /// and one zero put back where the top bit is set, so that it doesn't read as negative. Zero
    /// is the empty string.
    /// </summary>
    public static byte[] EncodeMPInt(byte[] value)
    {
        int start = 0;
        while (start < value.Length && value[start] == 0)
            start++;

        ReadOnlySpan<byte> digits = value.AsSpan(start);
        bool pad = digits.Length > 0 && digits[0] >= 0x80;

        var writer = new SshWriter().UInt32((uint)(digits.Length + (pad ? 1 : 0)));
        if (pad)
            writer.Byte(0);
        return writer.Raw(digits).ToArray();
    }
}
