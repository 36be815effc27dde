using System;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DrataFen.Source.Remote.Ssh;

/// <summary>
/// RFC 4253's binary packets over a stream: the version lines, then packets with their padding,
/// in the clear until the first NEWKEYS and then under aes128-gcm or aes256-gcm@openssh.com
/// (RFC 5647, with OpenSSH's cleartext packet length as the associated data).
/// </summary>
internal sealed class SshTransport
{
    /// <summary>
    /// DrataFen's version line, whichever end it is.
    /// </summary>
    public const string ServerVersion = "SSH-2.0-DrataFen";

    // The longest packet taken, well above the 35000 bytes RFC 4253 asks every end to take.

    private const int LongestPacket = 256 * 1024;

    // The version lines a server may send before its own, and their longest.

    private const int MostLines = 64;
    private const int LongestLine = 255;

    private readonly Stream stream;
    private readonly object writing = new();
    private Keys? reading;
    private Keys? writingKeys;
    private uint readSequence;
    private uint writeSequence;

    public SshTransport(Stream stream)
    {
        this.stream = stream;
    }

    /// <summary>
    /// The client's version line: the peer's when this end is the server, this end's own when it
    /// is the client.
    /// </summary>
    public string ClientVersion { get; private set; } = "";

    /// <summary>
    /// The server's version line as the peer sent it, when this end is the client.
    /// </summary>
    public string PeerServerVersion { get; private set; } = "";

    public uint LastReadSequence { get; private set; }

    public long BytesWrittenSinceKeys { get; private set; }

    public long BytesReadSinceKeys { get; private set; }

    // The server's side: its own line, then the client's, which has to be the first line it sends.

    public void ExchangeVersions()
    {
        this.WriteLine(ServerVersion);
        this.ClientVersion = this.ReadLine()
            ?? throw new SshProtocolException("The client sent no version.", SshDisconnectReason.ProtocolError);

        if (!IsVersion(this.ClientVersion))
            throw new SshProtocolException("The client doesn't speak SSH 2.", SshDisconnectReason.ProtocolError);
    }

    // The client's side: its own line first, then the server's, after any other lines it sends.

    public void ExchangeVersionsAsClient()
    {
        this.ClientVersion = ServerVersion;
        this.WriteLine(this.ClientVersion);

        for (int lines = 0; lines < MostLines; lines++)
        {
            string line = this.ReadLine()
                ?? throw new SshProtocolException("The server ended before its version.", SshDisconnectReason.ProtocolError);

            if (line.StartsWith("SSH-", StringComparison.Ordinal))
            {
                if (!IsVersion(line))
                    throw new SshProtocolException($"The server speaks {line}.", SshDisconnectReason.ProtocolError);
                this.PeerServerVersion = line;
                return;
            }
        }

        throw new SshProtocolException("The server sent no version.", SshDisconnectReason.ProtocolError);
    }

    private static bool IsVersion(string line) =>
        line.StartsWith("SSH-2.0-", StringComparison.Ordinal) || line.StartsWith("SSH-1.99-", StringComparison.Ordinal);

    private void WriteLine(string line)
    {
        this.stream.Write(Encoding.ASCII.GetBytes(line + "\r\n"));
        this.stream.Flush();
    }

    // One line, without its CR LF, or null at the end of the stream.

    private string? ReadLine()
    {
        var line = new StringBuilder();
        Span<byte> one = stackalloc byte[1];

        while (true)
        {
            if (this.stream.Read(one) == 0)
                return line.Length == 0 ? null : line.ToString();
            if (one[0] == '\n')
                return line.ToString().TrimEnd('\r');
            if (line.Length >= LongestLine)
                throw new SshProtocolException("A version line is too long.", SshDisconnectReason.ProtocolError);
            line.Append((char)one[0]);
        }
    }

    // --- Packets -----------------------------------------------------------

    /// <summary>
    /// The next packet's payload, at least its type byte.
    /// </summary>
    public byte[] Read()
    {
        byte[] head = new byte[4];
        this.stream.ReadExactly(head);
        uint length = BinaryPrimitives.ReadUInt32BigEndian(head);

        Keys? keys = this.reading;
        int block = keys is null ? 8 : 16;

        // Without keys the length counts in the block; with GCM it stays outside.

        if (length > LongestPacket || length < 8
            || (keys is null ? (length + 4) % block : length % block) != 0)
            throw new SshProtocolException("A packet's length is wrong.", SshDisconnectReason.ProtocolError);

        byte[] packet = new byte[length];

        if (keys is null)
            this.stream.ReadExactly(packet);
        else
        {
            byte[] sealedPacket = new byte[length + 16];
            this.stream.ReadExactly(sealedPacket);
            try
            {
                keys.Cipher.Decrypt(keys.Nonce, sealedPacket.AsSpan(0, (int)length),
                                    sealedPacket.AsSpan((int)length), packet, head);
            }
            catch (AuthenticationTagMismatchException)
            {
                throw new SshProtocolException("A packet failed its check.", SshDisconnectReason.ProtocolError);
            }
            keys.Next();
        }

        int padding = packet[0];
        if (padding < 4 || padding >= length - 1)
            throw new SshProtocolException("A packet's padding is wrong.", SshDisconnectReason.ProtocolError);

        this.LastReadSequence = this.readSequence++;
        this.BytesReadSinceKeys += length + 4;

        return packet[1..(int)(length - padding)];
    }

    public void Write(byte[] payload)
    {
        lock (this.writing)
        {
            Keys? keys = this.writingKeys;
            int block = keys is null ? 8 : 16;

            // At least four bytes of padding, and the padded part a whole number of blocks.

            int counted = 1 + payload.Length + (keys is null ? 4 : 0);
            int padding = block - counted % block;
            if (padding < 4)
                padding += block;

            int length = 1 + payload.Length + padding;
            byte[] packet = new byte[4 + length + (keys is null ? 0 : 16)];
            BinaryPrimitives.WriteUInt32BigEndian(packet, (uint)length);
            packet[4] = (byte)padding;
            payload.CopyTo(packet, 5);
            RandomNumberGenerator.Fill(packet.AsSpan(5 + payload.Length, padding));

            if (keys is not null)
            {
                var plain = packet.AsSpan(4, length);
                keys.Cipher.Encrypt(keys.Nonce, plain, plain, packet.AsSpan(4 + length), packet.AsSpan(0, 4));
                keys.Next();
            }

            this.stream.Write(packet);
            this.stream.Flush();
            this.writeSequence++;
            this.BytesWrittenSinceKeys += packet.Length;
        }
    }

    /// <summary>
    /// Sends NEWKEYS under the old keys, then writes under the new ones; strict key exchange
    /// starts the sequence numbers over.
    /// </summary>
    public void WriteNewKeys(byte[] key, byte[] nonce, bool strict)
    {
        lock (this.writing)
        {
            this.Write([SshMessage.NewKeys]);
            this.writingKeys = new Keys(key, nonce);
            this.BytesWrittenSinceKeys = 0;
            if (strict)
                this.writeSequence = 0;
        }
    }

    /// <summary>
    /// Reads under the new keys from the packet after the peer's NEWKEYS on.
    /// </summary>
    public void UseNewReadingKeys(byte[] key, byte[] nonce, bool strict)
    {
        this.reading = new Keys(key, nonce);
        this.BytesReadSinceKeys = 0;
        if (strict)
            this.readSequence = 0;
    }

    /// <summary>
    /// One direction's cipher, and its nonce: four fixed bytes and a 64-bit counter that goes up by
    /// one for each packet (RFC 5647 §7.1).
    /// </summary>
    private sealed class Keys(byte[] key, byte[] nonce)
    {
        public AesGcm Cipher { get; } = new(key, 16);

        public byte[] Nonce { get; } = [.. nonce];

        public void Next()
        {
            ulong counter = BinaryPrimitives.ReadUInt64BigEndian(this.Nonce.AsSpan(4));
            BinaryPrimitives.WriteUInt64BigEndian(this.Nonce.AsSpan(4), counter + 1);
        }
    }
}
