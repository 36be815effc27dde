/*
 * Receives the screens a guest agent sends over one socket, reads each 48-byte frame header and
 * handles the frame by its kind. Pointer images go to PointerChanged and HEVC pictures go to
 * ShowPicture, which can acknowledge them at once. Rectangle updates are copied into a shared BGRA
 * buffer under gate, and their bounding area accumulates until Paint hands it to a painter and
 * acknowledges the latest sequence. Serve swaps in the newest connection and runs the receive loop
 * under serving, so only one loop reads at a time. Tell sends the 16-byte control messages under
 * sending.
 */
using System.Buffers.Binary;
using System.IO;
using System.Net.Sockets;
using System.Windows;

namespace DrataFen.Source.Windows.Machine;

/// <summary>
/// Shows the screens the guest renders, as the guest sends them over the connection its agent made:
/// pointer images, HEVC pictures and changed rectangles of pixels.
/// </summary>
internal sealed class GuestDisplay : IDisposable
{
    /// <summary>
    /// Same value as HelloMagic, which Receive checks in the first four bytes of the hello it is
    /// given.
    /// </summary>
    public const uint Hello = 0x44504D56;

    private const uint HelloMagic = 0x44504D56;
    private const uint FrameMagic = 0x46504D56;
    private const uint AcknowledgementMagic = 0x41504D56;
    private const uint WholeScreenMagic = 0x4B504D56;
    private const uint SizeMagic = 0x53504D56;
    private const uint Version = 1;

    /// <summary>
    /// Values of the kind field at offset 4 of a frame header.
    /// </summary>
    private const uint KindRectangles = 1;
    private const uint KindHevc = 2;
    private const uint KindPointer = 3;

    private const int LargestPointer = 256;
    /// <summary>
    /// Upper bound, in bytes, for an HEVC picture only; rectangle payloads are bounded by screen
    /// size instead.
    /// </summary>
    private const int LargestPicture = 1 << 26;

    /// <summary>
    /// Header layout: magic at 0, kind at 4, width at 8, height at 12, 64-bit sequence at 16, count
    /// at 32, length at 36, flags at 40, and for pointers the hot spot at 44 and 46.
    /// </summary>
    private const int HeaderSize = 48;
    /// <summary>
    /// Each rectangle is four little-endian 32-bit integers: x, y, width, height.
    /// </summary>
    private const int RectangleSize = 16;
    /// <summary>
    /// With sides capped at 8192, the largest BGRA buffer is 8192 × 8192 × 4 = 268,435,456 bytes,
    /// so width * height * 4 still fits in an int.
    /// </summary>
    private const int LargestSide = 8192;
    private const int MostRectangles = 4096;

    private readonly Action<string> log;
    private readonly object gate = new();
    private readonly object sending = new();
    private readonly object serving = new();
    private Socket? connection;
    /// <summary>
    /// pixels, width, height, resized, changed and sequence are only touched under gate, shared by
    /// the receiving thread and Paint.
    /// </summary>
    private byte[] pixels = [];
    private int width, height;
    private bool resized;
    private Int32Rect? changed;
    private ulong sequence;
    /// <summary>
    /// Volatile because Dispose sets it from another thread while Serve reads it.
    /// </summary>
    private volatile bool disposed;

    /// <summary>
    /// Rate counters used only by Count, which only the receive loop calls.
    /// </summary>
    private int frames;
    private long bytes;
    private long countedSince;

    public GuestDisplay(Action<string> log)
    {
        this.log = log;
        countedSince = Environment.TickCount64;
        Received = "";
    }

    /// <summary>Raised after every frame, on the thread that receives them.</summary>
    public event Action? FrameCame;

    public event Action<Pointer>? PointerChanged;

    /// <summary>Raised when the guest's connection ends, unless another one took its place.</summary>
    public event Action? Disconnected;

    /// <summary>How many frames and how many megabytes arrived, over the last stretch, in the
    /// form a viewer's own readout shows it.</summary>
    public string Received { get; private set; }

    /// <summary>Plays an HEVC picture: its bytes, their length, its width and height, and whether it
    /// is the whole screen. True acknowledges the frame to the guest.</summary>
    public Func<byte[], int, int, int, bool, bool>? ShowPicture { get; set; }

    /// <summary>Whether the last frame was an HEVC picture, and the size of the screen it had.</summary>
    public (bool Picture, int Width, int Height) Last { get; private set; }

    public bool IsConnected { get { lock (gate) return connection != null; } }

    /// <summary>
    /// pixels is the live shared buffer, passed while gate is held, so a painter should copy what
    /// it needs before returning.
    /// </summary>
    public delegate void Painter(byte[] pixels, int width, int height, bool resized, Int32Rect changed);

    /// <summary>Paints what changed since it last did, then acknowledges it to the guest.
    /// False if nothing did.</summary>
    public bool Paint(Painter paint)
    {
        // The painter runs inside gate so the receive loop cannot rewrite pixels mid-copy; the
        // acknowledgement is sent after leaving it so a slow send never holds gate.
        ulong ack;
        Socket? to;
        lock (gate)
        {
            if (changed is not { } area)
                return false;
            paint(pixels, width, height, resized, area);
            changed = null;
            resized = false;
            ack = sequence;
            to = connection;
        }
        Tell(to, AcknowledgementMagic, ack);
        return true;
    }

    /// <summary>Asks the guest to send the whole screen again.</summary>
    public void RequestWholeScreen()
    {
        Socket? to;
        lock (gate)
            to = connection;
        Tell(to, WholeScreenMagic, 0);
    }

    /// <summary>Asks the guest to make its screens the size given.</summary>
    public void RequestSize(int width, int height)
    {
        Socket? to;
        lock (gate)
            to = connection;
        // Height goes in the high 32 bits and width in the low; 1920×1080 packs as
        // 0x00000438_00000780.
        Tell(to, SizeMagic, (ulong)(uint)height << 32 | (uint)width);
    }

    private void Tell(Socket? to, uint magic, ulong value)
    {
        if (to == null)
            return;

        // Bytes 4 to 7 stay zero; the value sits at offset 8.
        var bytes = new byte[16];
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, magic);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes.AsSpan(8), value);
        // Paint and the receive thread can both send, so the lock keeps their 16-byte messages
        // from interleaving. Send errors are ignored here; the receive loop is what notices the
        // connection ended.
        lock (sending)
        {
            try { to.Send(bytes); } catch (Exception e) when (e is SocketException or ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// Blocks the calling thread until the connection ends. hello must hold at least the first
    /// eight bytes the agent sent.
    /// </summary>
    public void Serve(Socket socket, byte[] hello)
    {
        Socket? previous;
        lock (gate)
        {
            previous = connection;
            connection = socket;
        }
        // Disposing the older socket ends its receive loop, so it leaves serving and lets this one
        // in.
        previous?.Dispose();

        lock (serving)
        {
            try
            {
                // Checked inside serving so a Serve that was waiting behind an earlier loop does
                // not start after Dispose.
                if (disposed)
                    return;

                Receive(socket, hello);
                log("DrataFen Display disconnected.");
            }
            catch (Exception e) when (e is SocketException or IOException or ObjectDisposedException or InvalidDataException)
            {
                if (!disposed)
                    log("DrataFen Display's connection ended: " + e.Message);
            }
            finally
            {
                bool current;
                lock (gate)
                {
                    // If a newer Serve has already replaced connection, it is left alone and
                    // Disconnected is not raised, since the display is still connected.
                    current = ReferenceEquals(connection, socket);
                    if (current)
                        connection = null;
                }
                socket.Dispose();
                if (!disposed && current)
                    Disconnected?.Invoke();
            }
        }
    }

    private void Receive(Socket socket, byte[] hello)
    {
        if (BinaryPrimitives.ReadUInt32LittleEndian(hello) != HelloMagic
            || BinaryPrimitives.ReadUInt32LittleEndian(hello.AsSpan(4)) != Version)
            throw new InvalidDataException("It didn't say it's DrataFen Display, version 1.");
        log("DrataFen Display connected.");

        var header = new byte[HeaderSize];
        var rectangles = Array.Empty<byte>();
        var picture = Array.Empty<byte>();
        var items = new List<Int32Rect>();

        while (true)
        {
            Read(socket, header);
            var fields = header.AsSpan();
            if (BinaryPrimitives.ReadUInt32LittleEndian(fields) != FrameMagic)
                throw new InvalidDataException("Not a frame.");

            var kind = BinaryPrimitives.ReadUInt32LittleEndian(fields[4..]);
            if (kind is not (KindRectangles or KindHevc or KindPointer))
                throw new InvalidDataException($"A kind of frame DrataFen doesn't know: {kind}.");

            var w = BinaryPrimitives.ReadUInt32LittleEndian(fields[8..]);
            var h = BinaryPrimitives.ReadUInt32LittleEndian(fields[12..]);
            var sequence = BinaryPrimitives.ReadUInt64LittleEndian(fields[16..]);
            var count = BinaryPrimitives.ReadUInt32LittleEndian(fields[32..]);
            var length = BinaryPrimitives.ReadUInt32LittleEndian(fields[36..]);
            // Zero and anything over 8192 are rejected for every kind, pointers included.
            if (w is > LargestSide or 0 || h is > LargestSide or 0)
                throw new InvalidDataException($"A {w}×{h} screen.");

            var width = (int)w;
            var height = (int)h;
            if (kind == KindPointer)
            {
                var hotX = BinaryPrimitives.ReadUInt16LittleEndian(fields[44..]);
                var hotY = BinaryPrimitives.ReadUInt16LittleEndian(fields[46..]);
                // A pointer carries no rectangles and exactly width × height × 4 bytes, so a 32×32
                // pointer needs 4096; the hot spot must lie on it.
                if (count != 0 || width > LargestPointer || height > LargestPointer
                    || length != width * height * 4 || hotX >= width || hotY >= height)
                    throw new InvalidDataException($"A {width}×{height} pointer of {length} bytes.");
                var image = new byte[(int)length];
                Read(socket, image);
                // Bit 1 of the flags sets MaskedColor and bit 0 sets Shows.
                var flags = BinaryPrimitives.ReadUInt32LittleEndian(fields[40..]);
                PointerChanged?.Invoke(new Pointer(image, width, height, hotX, hotY,
                    (flags & 2) != 0, (flags & 1) != 0));
            }
            else if (kind == KindHevc)
            {
                if (count != 0 || length is 0 or > LargestPicture)
                    throw new InvalidDataException($"An HEVC picture of {length} bytes.");
                // The buffer only grows and is shared by HEVC and rectangle frames, which is why
                // ShowPicture is given the length as well: the array may be longer than this
                // picture.
                if (picture.Length < length)
                    picture = new byte[(int)length];
                Read(socket, picture.AsSpan(0, (int)length));
                var whole = (BinaryPrimitives.ReadUInt32LittleEndian(fields[40..]) & 1) != 0;

                Last = (true, width, height);
                Count(HeaderSize + (int)length);
                // Only a true result acknowledges, and with this frame's sequence. Otherwise
                // nothing is sent back for this picture.
                if (ShowPicture?.Invoke(picture, (int)length, width, height, whole) == true)
                    Tell(socket, AcknowledgementMagic, sequence);
                FrameCame?.Invoke();
            }
            else
            {
                if (count is > MostRectangles or 0)
                    throw new InvalidDataException($"{count} rectangles.");
                // At most 4096 × 16 = 65,536 bytes of rectangle records.
                if (rectangles.Length < count * RectangleSize)
                    rectangles = new byte[(int)count * RectangleSize];
                Read(socket, rectangles.AsSpan(0, (int)count * RectangleSize));

                items.Clear();
                long needed = 0;
                for (var i = 0; i < count; i++)
                {
                    var item = rectangles.AsSpan(i * RectangleSize);
                    var x = BinaryPrimitives.ReadInt32LittleEndian(item);
                    var y = BinaryPrimitives.ReadInt32LittleEndian(item[4..]);
                    var itemWidth = BinaryPrimitives.ReadInt32LittleEndian(item[8..]);
                    var itemHeight = BinaryPrimitives.ReadInt32LittleEndian(item[12..]);
                    // Sums are taken as long so a large x plus width cannot overflow before the
                    // bound check.
                    if (x < 0 || y < 0 || itemWidth <= 0 || itemHeight <= 0
                        || x + (long)itemWidth > width || y + (long)itemHeight > height)
                        throw new InvalidDataException($"A rectangle off the screen: {x},{y} {itemWidth}×{itemHeight}.");
                    items.Add(new Int32Rect(x, y, itemWidth, itemHeight));
                    needed += (long)itemWidth * itemHeight * 4;
                }
                // The payload must match the rectangles exactly, and may be at most twice a full
                // screen, allowing overlaps; on 1920×1080 that cap is 16,588,800 bytes.
                if (needed != length || needed > (long)width * height * 8)
                    throw new InvalidDataException($"{length} bytes of pixels, for {needed}.");
                if (picture.Length < length)
                    picture = new byte[(int)length];
                Read(socket, picture.AsSpan(0, (int)length));

                lock (gate)
                {
                    // A new size replaces the buffer with zeros and marks the whole screen
                    // changed, so Paint repaints all of it with resized set.
                    if (width != this.width || height != this.height)
                    {
                        this.pixels = new byte[width * height * 4];
                        this.width = width;
                        this.height = height;
                        resized = true;
                        changed = new Int32Rect(0, 0, width, height);
                    }
                    var from = 0;
                    foreach (var item in items)
                    {
                        // Pixels arrive packed row by row, rectangle after rectangle. A row at
                        // (10, 5) on a 1920-wide screen lands at (5 × 1920 + 10) × 4 = 38,440.
                        var row = item.Width * 4;
                        for (var y = 0; y < item.Height; y++)
                        {
                            Buffer.BlockCopy(picture, from, this.pixels, ((item.Y + y) * width + item.X) * 4, row);
                            from += row;
                        }
                        // The area keeps growing across frames until Paint clears it; (0,0,10,10)
                        // joined with (20,5,5,5) gives (0,0,25,10).
                        changed = Union(changed, item);
                    }
                    // Rectangle frames are not acknowledged here; Paint acknowledges this sequence
                    // once the pixels have been painted.
                    this.sequence = sequence;
                }
                Last = (false, width, height);
                Count(HeaderSize + (int)count * RectangleSize + (int)length);
                FrameCame?.Invoke();
            }
        }
    }

    /// <summary>Counts a frame; every five seconds, updates <see cref="Received" /> and logs the
    /// rates.</summary>
    private void Count(int size)
    {
        frames++;
        bytes += size;
        var now = Environment.TickCount64;
        if (now - countedSince < 5000)
            return;

        // Rates use the real elapsed time, which can exceed five seconds; 300 frames over 5.0 s
        // reads as 60 frames/s.
        var seconds = (now - countedSince) / 1000.0;
        Received = $"{frames / seconds:0} frames/s, {bytes / seconds / 1048576:0.0} MB/s";
        log($"DrataFen Display: {frames} frames, {bytes / 1048576.0:0.0} MB in {seconds:0.0} s");
        frames = 0;
        bytes = 0;
        countedSince = now;
    }

    /// <summary>
    /// Returns the bounding box of both, or just added when there is no area yet.
    /// </summary>
    private static Int32Rect Union(Int32Rect? area, Int32Rect added)
    {
        if (area is not { } a)
            return added;

        var left = Math.Min(a.X, added.X);
        var top = Math.Min(a.Y, added.Y);
        var right = Math.Max(a.X + a.Width, added.X + added.Width);
        var bottom = Math.Max(a.Y + a.Height, added.Y + added.Height);
        return new Int32Rect(left, top, right - left, bottom - top);
    }

    private static void Read(Socket socket, Span<byte> into) => GuestDevices.Read(socket, into);

    public void Dispose()
    {
        // Set before disposing so the ending loop neither logs the error nor raises Disconnected.
        disposed = true;
        lock (gate)
            connection?.Dispose();
    }

    /// <summary>What the guest draws the pointer with: its 32-bit BGRA pixels, its size, where on
    /// it the click is, whether its colour is masked, and whether the guest shows it at all.</summary>
    internal sealed record Pointer(byte[] Pixels, int Width, int Height, int HotX, int HotY, bool MaskedColor, bool Shows);
}
