using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DrataFen.Source.Containers;

// Rewrites the owners recorded in a tar archive so that the members come out with the ids the caller asks for.
internal static class TarOwner
{
    internal sealed class Failure : Exception
    {
        public string Description => Message;

        public Failure(string description) : base(description) { }
    }

    // Copies a tar archive onto another one, giving every member the given user and group ids.
    public static void Rewrite(string input, string output, long uid, long gid)
    {
        using var reader = new FileStream(input, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
        using var writer = new FileStream(output, FileMode.Create, FileAccess.Write, FileShare.None, 65536);

        while (true)
        {
            // The archive is read a header at a time and copied through as it goes, so none of it is ever held
            // in memory. Only the few header fields this cares about get read off the copy.
            var raw = ReadExactly(512);

            // A trailing partial block is copied as it is, so the output ends exactly where the
            // input does.
            if (raw.Length != 512)
            {
                writer.Write(raw);

                return;
            }

            // An all-zero block marks the end of the archive, so it and everything after it are
            // copied unchanged.
            if (raw.All(value => value == 0))
            {
                writer.Write(raw);
                reader.CopyTo(writer, 1024 * 1024);

                return;
            }

            // The header is edited on a copy, so raw keeps the original bytes for the headers that
            // are passed through.
            var header = (byte[])raw.Clone();
            long? size = Number(header, 124, 12);

            if (size is not { } length)
            {
                throw new Failure("the archive has a header that isn't a tar header");
            }

            // The payload is rounded up to whole 512-byte blocks: a size of 1 occupies 512 bytes,
            // 512 occupies 512, and 0 occupies none.
            var payload = (length + 511) / 512 * 512;
            var type = header[156];

            if (type is (byte)'K' or (byte)'L')
            {
                // Long name and long link headers are copied through unchanged.
                writer.Write(raw);
            }
            else if (type is (byte)'x' or (byte)'g')
            {
                // PAX extended headers are records that can override what the ordinary header says, including
                // which user owns the file, so they are rewritten without their owner records.
                if (payload > int.MaxValue)
                {
                    throw new Failure("the archive has PAX records too long to read");
                }

                var payloadBlocks = ReadExactly((int)payload);

                // The record parser sees only the declared size, leaving out the block padding.
                var kept = payloadBlocks.Length > length
                    ? payloadBlocks[..(int)length]
                    : payloadBlocks;

                using var data = new MemoryStream();
                foreach (var (key, value) in Records(kept))
                {
                    // These four keys would override the ids and names given to the ordinary
                    // header, so they are never copied.
                    if (key is "uid" or "gid" or "uname" or "gname")
                    {
                        continue;
                    }

                    data.Write(Record(key, value));
                }

                // The size has to be replaced before the checksum is computed, because the
                // checksum covers it.
                Put(data.Length, header, 124, 12);
                Checksum(header);

                writer.Write(header);
                writer.Write(data.GetBuffer(), 0, (int)data.Length);
                // This pads the new records to a block boundary. When their length is already a
                // multiple of 512, it adds nothing.
                writer.Write(new byte[(512 - data.Length % 512) % 512]);

                continue;
            }
            else
            {
                Put(uid, header, 108, 8);
                Put(gid, header, 116, 8);

                // The saved user and group names are dropped too.
                for (var i = 265; i < 329; i++)
                {
                    header[i] = 0;
                }

                Checksum(header);

                writer.Write(header);
            }

            var remaining = payload;

            while (remaining > 0)
            {
                var chunk = ReadExactly((int)Math.Min(remaining, 1024 * 1024));

                // If the input ends partway through the member data, the output ends there too.
                if (chunk.Length == 0)
                {
                    return;
                }

                writer.Write(chunk);
                remaining -= chunk.Length;
            }
        }

        byte[] ReadExactly(int count)
        {
            var buffer = new byte[count];
            var read = 0;

            while (read < count)
            {
                var chunk = reader.Read(buffer, read, Math.Min(count - read, 1024 * 1024));

                if (chunk <= 0)
                {
                    break;
                }

                read += chunk;
            }

            // A short count means the input ended early; callers copy what was read and stop
            // rather than pad it.
            return read == count ? buffer : buffer[..read];
        }
    }

    public static long? Number(byte[] block, int offset, int width)
    {
        var field = block.AsSpan(offset, width);

        if (field.Length > 0 && (field[0] & 0x80) != 0)
        {
            // In base-256 form the top bit only marks the encoding. The low six bits of the first
            // byte are the start of the value.
            long number = field[0] & 0x3f;

            foreach (var digit in field[1..])
            {
                // Each further byte shifts left by 8, so the loop stops before the value would
                // overflow a long.
                if (number >= (1L << 55) - 1)
                {
                    return null;
                }

                number = number << 8 | digit;
            }

            return number;
        }

        var start = 0;
        while (start < field.Length && field[start] == ' ')
        {
            start++;
        }

        var end = start;
        while (end < field.Length && field[end] is >= (byte)'0' and <= (byte)'7')
        {
            end++;
        }

        // After the octal digits only NULs or spaces may follow; anything else means the field
        // isn't a number.
        for (var i = end; i < field.Length; i++)
        {
            if (field[i] != 0 && field[i] != ' ')
            {
                return null;
            }
        }

        long result = 0;

        for (var i = start; i < end; i++)
        {
            result = result * 8 + (field[i] - '0');
        }

        return result;
    }

    public static void Put(long value, byte[] block, int offset, int width)
    {
        // A number that fits is written as zero-padded octal followed by a NUL.
        var octal = value < 0 ? "-" + Convert.ToString(-value, 8) : Convert.ToString(value, 8);

        if (octal.Length < width)
        {
            // For a width of 8 and a value of 1000, the octal form 1750 becomes "0001750" followed
            // by a NUL.
            var padded = new string('0', width - 1 - octal.Length) + octal;

            for (var i = 0; i < padded.Length; i++)
            {
                block[offset + i] = (byte)padded[i];
            }

            block[offset + width - 1] = 0;

            return;
        }

        // A value too big for the field is written as a base-256 number, with its top bit set.
        var remainder = value;
        // Bytes are filled from the last one backwards, so the value sits big-endian in the field.
        for (var i = offset + width - 1; i >= offset; i--)
        {
            block[i] = (byte)(remainder & 0xff);
            remainder >>= 8;
        }

        block[offset] |= 0x80;
    }

    public static void Checksum(byte[] block)
    {
        // The checksum is defined with its own field taken as eight spaces.
        for (var i = 148; i < 156; i++)
        {
            block[i] = (byte)' ';
        }

        long sum = 0;
        foreach (var value in block)
        {
            sum += value;
        }

        var digits = Convert.ToString(sum, 8);
        // The checksum is written as six octal digits, then a NUL and a space.
        var text = new string('0', Math.Max(0, 6 - digits.Length)) + digits;

        for (var i = 0; i < Math.Min(6, text.Length); i++)
        {
            block[148 + i] = (byte)text[i];
        }

        block[154] = 0;
        block[155] = (byte)' ';
    }

    public static List<(string Key, byte[] Value)> Records(byte[] data)
    {
        var records = new List<(string, byte[])>();
        var position = 0;

        while (position < data.Length)
        {
            var space = Array.IndexOf(data, (byte)' ', position);

            // Parsing stops at the first malformed record, so it and every record after it are
            // left out of the rewrite.
            if (space < 0 || !long.TryParse(
                    System.Text.Encoding.UTF8.GetString(data, position, space - position),
                    NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var length) ||
                length <= 0 || position + length > data.Length)
            {
                break;
            }

            var content = space + 1;
            // The value ends before the record's trailing newline.
            var valueEnd = (int)(position + length - 1);

            if (content < valueEnd)
            {
                var field = data.AsSpan(content, valueEnd - content);
                var separator = field.IndexOf((byte)'=');

                if (separator >= 0)
                {
                    records.Add((
                        System.Text.Encoding.UTF8.GetString(field[..separator]),
                        field[(separator + 1)..].ToArray()));
                }
            }

            position += (int)length;
        }

        return records;
    }

    public static byte[] Record(string key, byte[] value)
    {
        // A record says how long it is, including the digits of that number, so the count is settled again
        // when adding its digits makes it one digit longer.
        var body = 1 + System.Text.Encoding.UTF8.GetByteCount(key) + 1 + value.Length + 1;
        // The length prefix counts its own digits. For a body of 17 bytes, 17 plus two digits
        // gives 19, still two digits. For a body of 98 bytes, 98 plus two gives 100, which has
        // three digits, so the length becomes 101.
        var length = body + body.ToString(CultureInfo.InvariantCulture).Length;

        // A second adjustment is enough because adding one digit can move the total across only
        // one power of ten.
        if (length.ToString(CultureInfo.InvariantCulture).Length != body.ToString(CultureInfo.InvariantCulture).Length)
        {
            length = body + length.ToString(CultureInfo.InvariantCulture).Length;
        }

        var line = System.Text.Encoding.UTF8.GetBytes(length.ToString(CultureInfo.InvariantCulture) + " " + key + "=");

        var output = new byte[line.Length + value.Length + 1];

        line.CopyTo(output, 0);
        value.CopyTo(output, line.Length);
        output[^1] = (byte)'\n';

        return output;
    }
}
