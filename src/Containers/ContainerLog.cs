using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Threading;
namespace DrataFen.Source.Containers;
/// <summary>The host-wide framed log file that belongs to one container.</summary>
unsafe sealed class ContainerLog
{
    readonly string path;
    const int HeaderSize = 13;
    const FileShare Sharing =
        FileShare.ReadWrite | FileShare.Delete;
    readonly object gate;
    FileStream? handle;

    /// <summary>The host-wide framed log file that belongs to one container.</summary>
    /// <param name="path">The log file path.</param>
    public ContainerLog(string path)
    {
        this.path = path;
        gate = new object();
    }

    /// <summary>The host-wide log file path.</summary>
    public string Path => path;

    /// <summary>Reads complete records after one byte position and reports where reading stopped.</summary>
    public long? Stream(long offset, Func<List<Record>, bool> body, int batch = 1_048_576)
    {
        FileStream source;
        long end;
        try
        {
            source = new FileStream(path, FileMode.Open, FileAccess.Read, Sharing, 65_536);
            end = source.Length;
            source.Seek(offset, SeekOrigin.Begin);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // An unreadable file or a bad offset returns the same offset, so the caller can retry
            // from there.
            return offset;
        }

        using (source)
        {
            var remaining = end - offset;
            var bytes = Array.Empty<byte>();
            var filled = 0;
            while (remaining > 0)
            {
                var size = (int)Math.Min(batch, remaining);
                if (bytes.Length < filled + size)
                {
                    // The buffer grows to at least double its size so that a record longer than
                    // one batch can build up over several reads.
                    Array.Resize(ref bytes, Math.Max(filled + size, bytes.Length * 2));
                }
                int read;
                try
                {
                    read = source.ReadAtLeast(bytes.AsSpan(filled, size), size, throwOnEndOfStream: false);
                }
                catch (IOException)
                {
                    return offset;
                }
                if (read == 0)
                {
                    // A file that shrank while being read stops here with the last full record's
                    // offset.
                    return offset;
                }
                remaining -= read;
                filled += read;
                var (parsed, consumed) = Records(bytes.AsSpan(0, filled));
                if (consumed > 0)
                {
                    // A partial record at the end moves to the front of the buffer to wait for
                    // more bytes; the offset advances only past whole records.
                    Buffer.BlockCopy(bytes, consumed, bytes, 0, filled - consumed);
                    filled -= consumed;
                }
                offset += consumed;
                if (parsed.Count > 0 && !body(parsed))
                {
                    // A false from the body stops reading, and null tells the caller it stopped
                    // early.
                    return null;
                }
            }
            return offset;
        }
    }

    /// <summary>
    /// The header is 13 bytes: a stream byte, 8 bytes of big-endian nanoseconds, then a 4-byte
    /// big-endian length.
    /// </summary>
    static (List<Record> Records, int Consumed) Records(ReadOnlySpan<byte> data)
    {
        var parsed = new List<Record>();
        var point = 0;
        while (Header(data, point) is var header)
        {
            // A record whose data runs past the buffer is left for the next read.
            if (header is null || point + HeaderSize + header.Value.Length > data.Length)
            {
                break;
            }
            parsed.Add(new Record(header.Value.Stream, header.Value.Time, data.Slice(point + HeaderSize, (int)header.Value.Length).ToArray()));
            point += HeaderSize + (int)header.Value.Length;
        }
        return (parsed, point);
    }

    /// <summary>Reads the most recent complete records and the byte position where reading ended.</summary>
    public (List<Record> Records, long Offset) Tail(int count)
    {
        FileStream source;
        try
        {
            // Sharing keeps the logger able to move or append the file while reading.
            source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return (new List<Record>(), 0);
        }
        using (source)
        {
            var size = source.Length;
            if (size == 0)
            {
                return (new List<Record>(), 0);
            }
            try
            {
                using var mapping = MemoryMappedFile.CreateFromFile(
                    source, null, size, MemoryMappedFileAccess.Read,
                    HandleInheritability.None, leaveOpen: true);
                using var view = mapping.CreateViewAccessor(0, size, MemoryMappedFileAccess.Read);
                return Tail(view, size, count);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                return (new List<Record>(), 0);
            }
        }
    }

    static (List<Record> Records, long Offset) Tail(
        MemoryMappedViewAccessor view, long size, int count)
    {
        byte* bytes = null;
        var handle = view.SafeMemoryMappedViewHandle;
        // This safe mapping keeps the pointer alive while the loops read headers.
        handle.AcquirePointer(ref bytes);
        try
        {
            bytes += view.PointerOffset;
            // Keep only the current final records, not every record.
            // Count 0 parses headers but keeps no data.
            var held = new long[(int)Math.Min(Math.Max(count, 0), size / HeaderSize)];
            long total = 0, point = 0;
            while (Header(bytes, size, point) is { } walk)
            {
                // A trailing partial record ends the walk, and the offset returned points at its
                // start, so a later read resumes there.
                if (point + HeaderSize + walk.Length > size)
                {
                    break;
                }
                if (held.Length > 0)
                {
                    held[total % held.Length] = point;
                }
                total++;
                point += HeaderSize + walk.Length;
            }
            var kept = (int)Math.Min(total, held.Length);
            var result = new List<Record>(kept);
            for (var index = 0; index < kept; index++)
            {
                // Starting from the oldest kept record: with 10 records and a count of 3, slots 7,
                // 8 and 9 are read in order.
                var at = held[(total - kept + index) % held.Length];
                // Lengths above int.MaxValue are skipped because a span can't be that long.
                if (Header(bytes, size, at) is { Length: <= int.MaxValue } record)
                {
                    result.Add(new Record(record.Stream, record.Time, new ReadOnlySpan<byte>(bytes + at + HeaderSize, (int)record.Length).ToArray()));
                }
            }
            return (result, point);
        }
        finally
        {
            handle.ReleasePointer();
        }
    }

    static (byte Stream, DateTime Time, long Length)? Header(ReadOnlySpan<byte> data, int position)
    {
        if (position + HeaderSize > data.Length)
        {
            return null;
        }
        var nanoseconds = BinaryPrimitives.ReadUInt64BigEndian(data.Slice(position + 1, 8));
        return Header(data[position], nanoseconds, BinaryPrimitives.ReadUInt32BigEndian(data.Slice(position + 9, 4)));
    }

    static (byte Stream, DateTime Time, long Length)? Header(byte* bytes, long size, long position)
    {
        if (position + HeaderSize > size)
        {
            return null;
        }
        var header = new ReadOnlySpan<byte>(bytes + position, HeaderSize);
        var nanoseconds = BinaryPrimitives.ReadUInt64BigEndian(header.Slice(1, 8));
        return Header(header[0], nanoseconds, BinaryPrimitives.ReadUInt32BigEndian(header.Slice(9, 4)));
    }

    static (byte Stream, DateTime Time, long Length) Header(byte stream, ulong nanoseconds, uint length)
        => (stream, Time(nanoseconds), length);

    // Times beyond the representable range clamp to the largest one so the record is still kept.
    static DateTime Time(ulong nanoseconds)
        => DateTime.UnixEpoch.AddTicks((long)Math.Min(
            nanoseconds / 100,
            (ulong)(DateTime.MaxValue - DateTime.UnixEpoch).Ticks));

    /// <summary>Adds one record, the 13-byte header and then the data, and wakes the readers waiting in WaitForMore.</summary>
    public void Append(byte[] data, byte stream)
    {
        var record = new byte[HeaderSize + data.Length];
        record[0] = stream;
        BinaryPrimitives.WriteUInt64BigEndian(record.AsSpan(1, 8), (ulong)((DateTime.UtcNow - DateTime.UnixEpoch).Ticks * 100));
        BinaryPrimitives.WriteUInt32BigEndian(record.AsSpan(9, 4), (uint)data.Length);
        data.CopyTo(record, HeaderSize);
        lock (gate)
        {
            try
            {
                handle ??= new FileStream(path, FileMode.Append, FileAccess.Write, Sharing);
                handle.Write(record);
                handle.Flush();
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // A record that can't be written is lost; the next one opens the file again.
                handle?.Dispose();
                handle = null;
            }
            Monitor.PulseAll(gate);
        }
    }

    /// <summary>Waits for output after a byte position until new bytes appear, removal ends waiting, or the shutdown grace ends.</summary>
    public void WaitForMore(long offset, double seconds)
    {
        lock (gate)
        {
            long size;
            try
            {
                // A missing or unreadable file counts as empty, so the caller waits.
                size = File.Exists(path) ? new FileInfo(path).Length : 0;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                size = 0;
            }
            if (size <= offset)
            {
                // The wait ends early only when something pulses the gate; otherwise it lasts the
                // given seconds, and a negative value doesn't wait.
                Monitor.Wait(gate, TimeSpan.FromSeconds(Math.Max(0, seconds)));
            }
        }
    }

    /// <summary>Stops watching the file and deletes the log.</summary>
    public void Remove()
    {
        lock (gate)
        {
            try
            {
                handle?.Dispose();
            }
            catch (IOException)
            {
            }
            handle = null;
            try
            {
                File.Delete(path);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>One framed output record.</summary>
    /// <param name="Stream">The byte number for the stream the record came from.</param>
    /// <param name="Time">The timestamp that the log's header bytes carry.</param>
    /// <param name="Data">The bytes the container wrote.</param>
    public readonly record struct Record(byte Stream, DateTime Time, byte[] Data);
}
