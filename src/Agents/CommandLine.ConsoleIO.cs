using System;
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using DrataFen.Source.Containers;

namespace DrataFen.Source.Agents;

internal static partial class CommandLine
{
    /// <summary>The console, reached through <c>kernel32</c>.</summary>
    private static partial class TerminalConsole
    {
        /// <summary>
        /// Blocks until the console returns a read. A read aborted with 995 is retried; any other
        /// failure returns false with count 0.
        /// </summary>
        public static bool Read(char[] buffer, out int count)
        {
            count = 0;
            nint input = GetStdHandle(StdInput);
            for (; ; )
            {
                if (ReadConsoleW(input, buffer, (uint)buffer.Length, out uint read, nint.Zero))
                {
                    count = (int)read;
                    return true;
                }
                // 995, ERROR_OPERATION_ABORTED: the read was woken with nothing to give; wait again.
                if (Marshal.GetLastPInvokeError() != 995)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Writes the first count chars in portions of at most 8192. For example, 20000 chars go
        /// out as 8192, 8192 and 3616. Returns false on failure or when nothing was written.
        /// </summary>
        public static bool Write(char[] text, int count, bool error = false)
        {
            nint output = GetStdHandle(error ? StdError : StdOutput);
            int done = 0;
            // A high surrogate at the end of a portion is left for the next round instead of
            // split from its partner.
            while (done < count)
            {
                int portion = Math.Min(8192, count - done);
                if (portion < count - done && char.IsHighSurrogate(text[done + portion - 1]))
                {
                    portion--;
                }
                // The whole array is passed uncopied only when it is the single portion. Otherwise
                // the portion is copied, because the call reads from the array's start.
                var slice = done == 0 && portion == text.Length ? text : text[done..(done + portion)];
                if (!WriteConsoleW(output, slice, (uint)portion, out uint written, nint.Zero) ||
                    written == 0)
                {
                    return false;
                }
                // Advances by what the console reports as written, so a short write resumes from
                // that point.
                done += (int)written;
            }
            return true;
        }

        private static readonly nint Invalid = new(-1);
        private static readonly object gate = new();
        private static nint screen = nint.Zero;

        /// <summary>
        /// Claims Ctrl+C and Ctrl+Break (control types 0 and 1); every other control event is
        /// left to the default handling.
        /// </summary>
        private static readonly ConsoleControlHandler LeaveToDratafen = type => type <= 1;

        private delegate bool ConsoleControlHandler(uint type);

        /// <summary>
        /// This struct and the two below follow the console's native structures field by field, so
        /// field order and widths must not change.
        /// </summary>
        private struct Coord
        {
            public short X, Y;
        }

        private struct SmallRect
        {
            public short Left, Top, Right, Bottom;
        }

        private struct ScreenBufferInfo
        {
            public Coord Size;
            public Coord Cursor;
            public ushort Attributes;
            public SmallRect Window;
            public Coord MaximumSize;
        }
    }

    /// <summary>
    /// Reads standard input as UTF-8 bytes, from the redirected stream or from the console.
    /// Bytes that do not yet form one character stay behind in the encoder until they do.
    /// </summary>
    private sealed class InputReader
    {
        private readonly Stream? stream;
        private readonly char[] chars;
        private readonly Encoder encoder;

        public InputReader(bool console)
        {
            // Console input goes through ReadConsoleW; redirected input is read as raw bytes.
            stream = console ? null : Console.OpenStandardInput();
            chars = new char[4096];
            // The encoder is kept across reads, so a high surrogate at the end of one read waits
            // for its partner in the next.
            encoder = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetEncoder();
        }

        /// <summary>Byte for byte what the stream holds, or nothing once it ends.</summary>
        public byte[] Read()
        {
            if (stream is not null)
            {
                var read = new byte[65536];
                try
                {
                    int count = stream.Read(read, 0, read.Length);
                    // A count of 0 at the end of the stream yields an empty array, which also
                    // stands for end of input.
                    return read[..Math.Max(0, count)];
                }
                catch (Exception caught) when (caught is IOException or ObjectDisposedException)
                {
                    return [];
                }
            }

            for (; ; )
            {
                if (!TerminalConsole.Read(chars, out var read))
                {
                    return [];
                }
                // A read of zero chars is not the end of input; read again.
                if (read == 0)
                {
                    continue;
                }
                var text = chars.AsSpan(0, read).ToString();
                if (!TerminalConsole.IsRaw)
                {
                    // In line-input mode a read starting with Ctrl+Z ends the input, and line
                    // ends become plain newlines.
                    if (text.StartsWith('\x1A'))
                    {
                        return [];
                    }
                    text = text.Replace("\r\n", "\n", StringComparison.Ordinal);
                }
                var source = text.ToCharArray();
                var data = new byte[encoder.GetByteCount(source, 0, source.Length, flush: false)];
                int produced = encoder.GetBytes(source, 0, source.Length, data, 0, flush: false);
                // Zero bytes means the read held only a high surrogate that the encoder kept back,
                // so read again for its partner.
                if (produced > 0)
                {
                    // The copy is skipped when every counted byte was produced.
                    return produced == data.Length ? data : data[..produced];
                }
            }
        }
    }

    /// <summary>Decodes a command's UTF-8 output and writes it to the console.</summary>
    private sealed class ConsoleWriter
    {
        private readonly Decoder decoder = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetDecoder();
        private char[] chars = new char[16384];

        /// <summary>Forwards one read's bytes to the console.</summary>
        public bool Write(byte[] data)
        {
            // Bytes ending in an incomplete sequence stay in the decoder for the next call, so
            // this can be 0 for non-empty data.
            int charCount = decoder.GetCharCount(data, 0, data.Length, flush: false);
            // The buffer only grows and is never shrunk.
            if (chars.Length < charCount)
            {
                chars = new char[charCount];
            }
            int readChars = decoder.GetChars(data, 0, data.Length, chars, 0, flush: false);
            // Having nothing to write yet counts as success.
            return readChars == 0 || TerminalConsole.Write(chars, readChars);
        }
    }

    /// <summary>
    /// Polls the console's size every quarter second and reports each change, or the current
    /// size once more after <see cref="Now"/>.
    /// </summary>
    private sealed class SizeWatch : IDisposable
    {
        private volatile bool stopped;
        private volatile bool force;

        public SizeWatch((int, int)? initial, Action<(int, int)> resize)
        {
            var last = initial;
            new Thread(() =>
            {
                while (!stopped)
                {
                    // A null size is skipped until the next poll. The flag is cleared before
                    // resize runs, so a Now call made during resize reports the size again.
                    if (TerminalConsole.Size() is { } size &&
                        (force || last is null || last.Value != size))
                    {
                        force = false;
                        last = size;
                        resize(size);
                    }
                    Thread.Sleep(250);
                }
            })
            { IsBackground = true, Name = "dratafen containers size" }.Start();
        }

        public void Now()
        {
            force = true;
        }

        public void Dispose()
        {
            // The thread stops at its next check, up to a quarter second later, and is not waited
            // for.
            stopped = true;
        }
    }
}
