/*
 * Produces two kinds of compatibility output for a container tool. GRPCErrorReply plays the server
 * side of a plaintext HTTP/2 connection. It answers each new request stream with a gRPC
 * trailers-only failure that carries status 14 and a message from the caller. It handles only as
 * much framing (preface, SETTINGS, PING, GOAWAY) as it needs to keep the client talking.
 * ClassicBuildLog turns BuildKit-style progress lines into classic "Step N/M : instruction" lines,
 * keeping a cursor into the instruction list so each instruction is emitted once and in order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;

namespace DrataFen.Source.Containers;

internal static class GRPCErrorReply
{
    /// <summary>
    /// Reads frames from client, starting with any bytes already taken off the connection in
    /// pending, and returns when the peer closes, sends GOAWAY, breaks the preface, or a write
    /// fails; DATA and other unhandled frame types are read and dropped.
    /// </summary>
    public static void Serve(HttpConnection client, byte[] pending, string message)
    {
        using Timer timer = new Timer(_ => client.Close(), null, TimeSpan.FromSeconds(30),
            Timeout.InfiniteTimeSpan);
        var input = new List<byte>(pending);

        // Blocks until at least count bytes are buffered in input, reading up to 64 KiB at a time;
        // false means the peer closed before that many arrived.
        bool Fill(int count)
        {
            while (input.Count < count)
            {
                byte[] read = client.Read(65536);
                if (read == null || read.Length == 0) return false;
                input.AddRange(read);
            }

            return true;
        }

        // Builds a 9-byte HTTP/2 frame header (24-bit big-endian payload length, type, flags,
        // 31-bit stream id) followed by the payload; an 8-byte PING payload gives length bytes 00
        // 00 08.
        bool Send(byte type, byte flags, uint stream, byte[] payload = null)
        {
            payload ??= [];
            int length = payload.Length;
            var frame = new byte[9 + length];
            frame[0] = (byte)(length >> 16 & 0xFF);
            frame[1] = (byte)(length >> 8 & 0xFF);
            frame[2] = (byte)(length & 0xFF);
            frame[3] = type;
            frame[4] = flags;
            // Masking with 0x7F clears the reserved high bit of the stream id.
            frame[5] = (byte)(stream >> 24 & 0x7F);
            frame[6] = (byte)(stream >> 16 & 0xFF);
            frame[7] = (byte)(stream >> 8 & 0xFF);
            frame[8] = (byte)(stream & 0xFF);
            payload.CopyTo(frame, 9);
            return client.Write(frame);
        }

        byte[] preface = "PRI * HTTP/2.0\r\n\r\nSM\r\n\r\n"u8.ToArray();
        // The client connection preface must come first; anything else ends the exchange without a
        // reply.
        if (!Fill(preface.Length) || !input.Take(preface.Length).SequenceEqual(preface)) return;
        // The server's own SETTINGS frame must be the first frame it sends; it is left empty so
        // every default applies.
        if (!Send(0x04, 0x00, 0)) return;
        input.RemoveRange(0, preface.Length);
        byte[] head = HeaderBlock(message);
        var opened = new HashSet<uint>();
        while (Fill(9))
        {
            // Header fields are decoded with the same layout Send writes, and the whole frame is
            // buffered before it leaves input, so a partial frame never throws parsing out of
            // step.
            int length = (input[0] << 16) | (input[1] << 8) | input[2];
            byte type = input[3];
            byte flags = input[4];
            uint stream = ((uint)input[5] << 24 | (uint)input[6] << 16 | (uint)input[7] << 8 | input[8]) &
                          0x7FFFFFFF;
            if (!Fill(9 + length)) return;
            byte[] payload = input.GetRange(9, length).ToArray();
            input.RemoveRange(0, 9 + length);
            bool ok = true;
            switch (type)
            {
                case 0x01:
                    // Only the first HEADERS frame on a stream gets a reply, flagged END_STREAM
                    // and END_HEADERS (0x01 | 0x04), so the one block is the complete
                    // trailers-only response; later HEADERS on that stream, such as request
                    // trailers, are ignored.
                    if (opened.Add(stream)) ok = Send(0x01, 0x05, stream, head);
                    break;
                case 0x04:
                    // A SETTINGS frame without the ACK flag must be acknowledged with an empty
                    // SETTINGS frame flagged ACK; incoming ACKs need no answer.
                    if ((flags & 0x01) == 0)
                        ok = Send(0x04, 0x01, 0);
                    break;
                case 0x06:
                    // A PING without ACK is echoed back with its payload and the ACK flag, as the
                    // protocol requires.
                    if ((flags & 0x01) == 0)
                        ok = Send(0x06, 0x01, 0, payload);
                    break;
                case 0x07:
                    // GOAWAY means the peer is shutting down, so serving stops.
                    return;
            }

            if (!ok) return;
        }
    }

    /// <summary>
    /// Encodes the reply headers as an HPACK block using only static-table references and literals
    /// without indexing, so the client's dynamic table is never touched.
    /// </summary>
    private static byte[] HeaderBlock(string message)
    {
        var encoded = new StringBuilder();
        // grpc-message is percent-encoded per UTF-8 byte: printable ASCII other than '%' passes
        // through, so "é!" becomes "%C3%A9!".
        foreach (byte value in Encoding.UTF8.GetBytes(message))
            if (value >= 32 && value <= 126 && value != 0x25)
                encoded.Append((char)value);
            else encoded.Append('%').Append(value.ToString("X2", CultureInfo.InvariantCulture));
        // 0x88 is indexed static-table entry 8, ":status: 200"; gRPC failures still use HTTP
        // status 200.
        var block = new List<byte>([0x88]);
        // Literal without indexing whose name is static entry 31, content-type: Integer(31, 4)
        // gives 0x0F then 0x10, since 31 exceeds the 4-bit maximum of 15 by 16.
        block.AddRange(Integer(31, 4));
        block.AddRange(Literal("application/grpc"));
        // 0x00 starts a literal without indexing whose name follows as a string.
        block.Add(0x00);
        block.AddRange(Literal("grpc-status"));
        // gRPC status 14 is UNAVAILABLE.
        block.AddRange(Literal("14"));
        block.Add(0x00);
        block.AddRange(Literal("grpc-message"));
        block.AddRange(Literal(encoded.ToString()));
        return block.ToArray();

        // HPACK integer with a bits-wide prefix: values below 2^bits - 1 fit in one byte;
        // otherwise the prefix is filled and the rest follows in 7-bit groups, low group first,
        // with the high bit marking continuation. For 300 with 7 bits the bytes are 127, 173 (45 +
        // 128), then 1.
        List<byte> Integer(int value, int bits)
        {
            int limit = (1 << bits) - 1;
            if (value < limit)
            {
                return [(byte)value];
            }

            List<byte> result = [(byte)limit];
            int remaining = value - limit;
            while (remaining >= 128)
            {
                result.Add((byte)(remaining % 128 + 128));
                remaining /= 128;
            }

            result.Add((byte)remaining);
            return result;
        }

        // String literal with the Huffman bit clear: the UTF-8 byte count as a 7-bit-prefix
        // integer, then the bytes, so "14" becomes 0x02 '1' '4'.
        List<byte> Literal(string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            List<byte> result = Integer(data.Length, 7);
            result.AddRange(data);
            return result;
        }
    }
}

/// <summary>
/// One instance should follow one build, since Lines and Rest advance a shared cursor and never
/// move it back.
/// </summary>
internal sealed class ClassicBuildLog
{
    /// <summary>
    /// Matches a bracketed step label ending in "n/m", either alone as "2/5" or after a stage name
    /// as "builder 2/5".
    /// </summary>
    private static readonly Regex StepNumber = new Regex(@"(^|\s)\d+/\d+$");
    /// <summary>
    /// Index of the first instruction not yet emitted.
    /// </summary>
    private int next;


    public ClassicBuildLog(IReadOnlyList<string> instructions)
    {
        Instructions = instructions;
    }

    public IReadOnlyList<string> Instructions { get; }

    /// <summary>
    /// Translates one progress line. "#7 [2/5] RUN make" yields the Step lines up to the next RUN,
    /// "#7 0.512 compiling" yields "compiling", and "#7 ERROR: ..." yields the text after "#7 ";
    /// anything else yields an empty list.
    /// </summary>
    public List<string> Lines(string line)
    {
        int space = line.IndexOf(' ');
        if (!line.StartsWith('#') || space < 0) return new List<string>();
        string text = line.Substring(space + 1);
        int bracket = text.IndexOf(']');
        if (text.StartsWith('[') && bracket >= 0 && StepNumber.IsMatch(text.Substring(1, bracket - 1)))
        {
            // Only the first word after the bracket is used, uppercased, as the instruction
            // keyword to find.
            string keyword = text.Substring(bracket + 1).Trim().Split(
                [' '],
                StringSplitOptions.RemoveEmptyEntries
            ).FirstOrDefault()?.ToUpperInvariant() ?? "";
            return Steps(keyword);
        }

        // A leading number is the elapsed-seconds column of command output; the rest of the line
        // is passed through.
        int seconds = text.IndexOf(' ');
        if (seconds >= 0 && double.TryParse(
            text.Substring(0, seconds), NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            return
            [
                text.Substring(seconds + 1)
            ];
        if (text.StartsWith("ERROR", StringComparison.Ordinal)) return [text];
        return new List<string>();
    }


    /// <summary>
    /// Emits every instruction not yet emitted, for use once the build ends.
    /// </summary>
    public List<string> Rest()
    {
        return Steps(null);
    }


    /// <summary>
    /// Emits from the cursor up to and including the first instruction at or after it whose first
    /// word equals keyword, or up to the last instruction when keyword is null. With FROM, RUN,
    /// COPY, cursor 0 and keyword COPY, the result is Step 1/3 to Step 3/3 and the cursor becomes
    /// 3.
    /// </summary>
    private List<string> Steps(string keyword)
    {
        if (next >= Instructions.Count) return new List<string>();
        int target = Instructions.Count - 1;
        if (keyword != null)
        {
            int found = -1;
            for (int index = next; index < Instructions.Count; index++)
                if (Instructions[index].Split(
                        [' '],
                        StringSplitOptions.RemoveEmptyEntries
                    ).FirstOrDefault()?.ToUpperInvariant() == keyword)
                {
                    found = index;
                    break;
                }

            // An unmatched keyword emits nothing and leaves the cursor where it was.
            if (found < 0) return new List<string>();
            target = found;
        }

        var result = new List<string>();
        for (int index = next; index <= target; index++)
            result.Add($"Step {index + 1}/{Instructions.Count} : {Instructions[index]}");
        next = target + 1;
        return result;
    }
}
