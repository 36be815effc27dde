using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DrataFen.Source.Remote;

/// <summary>
/// The screen channel: this PC's desktop (all its screens), sent while the other computer watches.
/// It says "watch on W H" to start and "watch off" to pause; this side says "display W H" with the
/// desktop's size in pixels, then a whole "frame" and after it "patch"es of what changed, each a PNG,
/// and "gen N" after each round, which the other side acknowledges ("acks"). Windows that RemoteGuard
/// holds are left out of the picture by Windows itself.
/// </summary>
internal sealed class ScreenChannel(LinkLines lines, RemoteControl remote)
{
    private const int Tile = 64;
    /// <summary>Rounds sent and not yet acknowledged before this side waits.</summary>
    private const int Ahead = 2;
    private const int Pause = 100;

    private readonly object sync = new();
    private bool watching, ended, whole = true;
    private long acked;

    /// <summary>The desktop of every screen, in pixels: where it starts and its size.</summary>
    public static (int X, int Y, int Width, int Height) Desktop =>
        (GetSystemMetrics(76), GetSystemMetrics(77), GetSystemMetrics(78), GetSystemMetrics(79));

    public void Run()
    {
        if (!remote.Settings.Allows(RemoteFeature.SeeScreen))
        {
            lines.Send("refused " + RemoteFeature.SeeScreen.Refusal(ConnectionInfo.ComputerName));
            return;
        }
        new Thread(Listen) { IsBackground = true, Name = "DrataFen screen channel" }.Start();
        byte[]? last = null;
        int lastWidth = 0, lastHeight = 0;
        long generation = 0;
        lines.Send("acks");
        while (true)
        {
            lock (sync)
            {
                while (!ended && (!watching || generation - acked >= Ahead))
                    Monitor.Wait(sync);
                if (ended)
                    return;
            }
            var (x, y, width, height) = Desktop;
            var pixels = Capture(x, y, width, height);
            var picture = pixels is null ? null : BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgr32, null, pixels, width * 4);
            bool sent;
            if (pixels is null || picture is null)
                sent = lines.Send($"frame png {width} {height} 0");   // a locked or secure desktop shows nothing
            else if (last is null || width != lastWidth || height != lastHeight || TakeWhole())
                sent = lines.Send($"display {width} {height}") && Send($"frame png {width} {height}", picture, 0, 0, width, height);
            else
                sent = Patches(last, pixels, picture, width, height);
            if (!sent || !lines.Send($"gen {++generation}"))
                return;
            (last, lastWidth, lastHeight) = (pixels, width, height);
            Thread.Sleep(Pause);
        }
    }

    /// <summary>Reads what the other side says: watching or not, acknowledgements, and asks for a whole frame.</summary>
    private void Listen()
    {
        while (lines.ReadLine(16384) is { } line)
        {
            var words = line.Split(' ');
            lock (sync)
            {
                switch (words[0])
                {
                    case "watch" when words.Length >= 2:
                        watching = words[1] == "on";
                        whole = true;
                        break;
                    case "ack" when words.Length == 2 && long.TryParse(words[1], out var generation):
                        acked = Math.Max(acked, generation);
                        break;
                    case "frame":
                        whole = true;
                        break;
                }
                Monitor.PulseAll(sync);
            }
        }
        lock (sync)
        {
            ended = true;
            Monitor.PulseAll(sync);
        }
    }

    private bool TakeWhole()
    {
        lock (sync)
        {
            var taken = whole;
            whole = false;
            return taken;
        }
    }

    /// <summary>The rows of tiles that changed, one patch for each row's changed span.</summary>
    private bool Patches(byte[] before, byte[] now, BitmapSource picture, int width, int height)
    {
        var stride = width * 4;
        for (var top = 0; top < height; top += Tile)
        {
            var rows = Math.Min(Tile, height - top);
            int first = -1, end = -1;
            for (var left = 0; left < width; left += Tile)
            {
                var span = Math.Min(Tile, width - left) * 4;
                for (var row = top; row < top + rows; row++)
                    if (!before.AsSpan(row * stride + left * 4, span).SequenceEqual(now.AsSpan(row * stride + left * 4, span)))
                    {
                        if (first < 0) first = left;
                        end = left + span / 4;
                        break;
                    }
            }
            if (first >= 0 && !Send($"patch png {first} {top} {end - first} {rows}", picture, first, top, end - first, rows))
                return false;
        }
        return true;
    }

    /// <summary>Sends a part of the picture as PNG after its line, which gets the PNG's length added.</summary>
    private bool Send(string line, BitmapSource picture, int x, int y, int width, int height)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(new CroppedBitmap(picture, new System.Windows.Int32Rect(x, y, width, height))));
        using var png = new MemoryStream();
        encoder.Save(png);
        return lines.Send($"{line} {png.Length}", png.GetBuffer().AsSpan(0, (int)png.Length));
    }

    /// <summary>The desktop's pixels, 32 bits each, top row first, with the pointer drawn in; null when it can't be read.</summary>
    private static byte[]? Capture(int x, int y, int width, int height)
    {
        if (width <= 0 || height <= 0)
            return null;
        var screen = GetDC(IntPtr.Zero);
        var memory = CreateCompatibleDC(screen);
        var bitmap = CreateCompatibleBitmap(screen, width, height);
        var old = SelectObject(memory, bitmap);
        try
        {
            if (!BitBlt(memory, 0, 0, width, height, screen, x, y, SourceCopy | CaptureBlt))
                return null;
            var cursor = new CursorInfo { Size = Marshal.SizeOf<CursorInfo>() };
            if (GetCursorInfo(ref cursor) && cursor.Flags == CursorShowing && GetIconInfo(cursor.Cursor, out var icon))
            {
                DrawIconEx(memory, cursor.X - x - icon.HotX, cursor.Y - y - icon.HotY, cursor.Cursor, 0, 0, 0, IntPtr.Zero, DrawNormal);
                DeleteObject(icon.Mask);
                DeleteObject(icon.Color);
            }
            SelectObject(memory, old);
            var pixels = new byte[width * height * 4];
            var header = new BitmapInfoHeader { Size = Marshal.SizeOf<BitmapInfoHeader>(), Width = width, Height = -height, Planes = 1, BitCount = 32 };
            return GetDIBits(memory, bitmap, 0, (uint)height, pixels, ref header, 0) == height ? pixels : null;
        }
        finally
        {
            SelectObject(memory, old);
            DeleteObject(bitmap);
            DeleteDC(memory);
            ReleaseDC(IntPtr.Zero, screen);
        }
    }

    private const uint SourceCopy = 0x00CC0020, CaptureBlt = 0x40000000;
    private const int CursorShowing = 1, DrawNormal = 3;

    [StructLayout(LayoutKind.Sequential)]
    private struct CursorInfo { public int Size, Flags; public IntPtr Cursor; public int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    private struct IconInfo { public bool IsIcon; public int HotX, HotY; public IntPtr Mask, Color; }

    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public int Size, Width, Height;
        public short Planes, BitCount;
        public int Compression, SizeImage, XPelsPerMeter, YPelsPerMeter, ClrUsed, ClrImportant;
    }

    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr window);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr window, IntPtr dc);
    [DllImport("user32.dll")] private static extern bool GetCursorInfo(ref CursorInfo info);
    [DllImport("user32.dll")] private static extern bool GetIconInfo(IntPtr icon, out IconInfo info);
    [DllImport("user32.dll")] private static extern bool DrawIconEx(IntPtr dc, int x, int y, IntPtr icon, int width, int height, int step, IntPtr brush, int flags);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleBitmap(IntPtr dc, int width, int height);
    [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr dc, IntPtr thing);
    [DllImport("gdi32.dll")] private static extern bool BitBlt(IntPtr dc, int x, int y, int width, int height, IntPtr source, int fromX, int fromY, uint operation);
    [DllImport("gdi32.dll")] private static extern int GetDIBits(IntPtr dc, IntPtr bitmap, uint start, uint lines, byte[] bits, ref BitmapInfoHeader header, uint usage);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr thing);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);
}
