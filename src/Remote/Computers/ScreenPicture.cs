namespace DrataFen.Source.Remote.Computers;

internal sealed class ScreenPicture
{
    public const int TileSize = 64, TileCount = 2048;

    private const int Largest = 16_384;
    private readonly object sync = new();
    private int width, height;             //  back buffer's size
    private byte[] back = [];              //  the canvas the worker works on
    private readonly List<System.Windows.Int32Rect> changed = [];
    private readonly Dictionary<int, byte[]> tiles = [];
    private int Stride => width * 4;

    //  The window's canvas - a copy the window reads on its own time.
    private int frontWidth, frontHeight;
    private byte[] front = [];
    private readonly List<System.Windows.Int32Rect> pending = [];
    private bool pendingWhole;

    //  Give the screen a setting of this size. Old picture tossed.
    private bool Sized(int newWidth, int newHeight)
    {
        if (newWidth == width && newHeight == height) return true;
        // A size outside 1 to Largest is refused and the old buffer is kept, so no huge or empty
        // buffer is made.
        if (newWidth is < 1 or > Largest || newHeight is < 1 or > Largest) return false;
        width = newWidth;
        height = newHeight;
        // The new buffer is all zero bytes, which is what Blank leaves on screen.
        back = new byte[width * height * 4];
        changed.Clear();
        return true;
    }

    private System.Windows.Int32Rect Whole => new(0, 0, width, height);

    //  A whole new picture as encoded bytes. Broken ones are ignored.
    //  (Data over the network isn't trusted - a bad piece must not crash.)
    public void Replace(byte[] encoded)
    {
        var image = Decode(encoded);
        // A refused size drops the picture and keeps the current one.
        if (image is null || !Sized(image.PixelWidth, image.PixelHeight)) return;
        Draw(image, new System.Windows.Int32Rect(0, 0, width, height), 0, 0);
        // The full rectangle replaces earlier marks, since it covers all of them.
        changed.Clear();
        changed.Add(Whole);
    }

    //  Screen turned off: a setting of this size with nothing in it.
    public void Blank(int newWidth, int newHeight)
    {
        if (!Sized(newWidth, newHeight)) return;
        Array.Clear(back);
        changed.Clear();
        changed.Add(Whole);
    }

    //  Some of a picture: these bytes with their top-left corner here.
    public void Patch(byte[] encoded, int x, int y)
    {
        // Nothing is drawn until a size has been set by Replace or Blank.
        if (width == 0 || Decode(encoded) is not { } image) return;
        if (Draw(image, new System.Windows.Int32Rect(0, 0, image.PixelWidth, image.PixelHeight), x, y) is { } hit)
            changed.Add(hit);
    }

    //  Several pieces of one picture, drawn in the order given.
    public void Sheet(byte[] encoded,
                      IEnumerable<(System.Windows.Int32Rect From, int X, int Y)> places)
    {
        if (width == 0 || Decode(encoded) is not { } image) return;
        foreach (var place in places)
            if (Draw(image, new System.Windows.Int32Rect(place.From.X, place.From.Y,
                                                         place.From.Width, place.From.Height),
                     place.X, place.Y) is { } hit)
                changed.Add(hit);
    }

    //  The picture's lines are already here. Only `rect`'s lines slide
    //  by `dy`: each is copied from the line `dy` above it (below, when going up),
    //  bottom-most first (top-most first) so nothing waits to be slid after
    //  it was drawn over.
    public void Move(System.Windows.Int32Rect rect, int dy)
    {
        if (width == 0 || dy == 0) return;

        int x0 = Math.Max(0, rect.X), x1 = Math.Min(width, rect.X + rect.Width);
        int y0 = Math.Max(0, rect.Y), y1 = Math.Min(height, rect.Y + rect.Height);
        int total = (x1 - x0) * 4;
        // An empty span or a slide of the full height or more leaves no line to copy, so nothing
        // is moved or marked.
        if (total <= 0 || y1 - dy <= y0 || y0 - dy >= y1) return;

        // Destination lines are those whose source, dy away, is still inside the span; with y0 =
        // 0, y1 = 100 and dy = 10 lines 10 to 99 are written from 0 to 89.
        int fromY0 = Math.Max(y0, y0 + dy), fromY1 = Math.Min(y1, y1 + dy);
        if (dy > 0)
            for (int y = fromY1 - 1; y >= fromY0; y--)
                Buffer.BlockCopy(back, (y - dy) * Stride + x0 * 4, back, y * Stride + x0 * 4, total);
        else
            for (int y = fromY0; y < fromY1; y++)
                Buffer.BlockCopy(back, (y - dy) * Stride + x0 * 4, back, y * Stride + x0 * 4, total);

        // The whole span is marked, because lines at the uncovered edge keep their old pixels
        // until something else draws them.
        changed.Add(new System.Windows.Int32Rect(x0, y0, x1 - x0, y1 - y0));
    }

    //  A square of the canvas, kept under this number for later reuse.
    public void KeepTile(int id, int x, int y)
    {
        // Only squares lying wholly on the screen are kept; reusing an id overwrites its square.
        if (id is < 0 or >= TileCount || x < 0 || y < 0 || x + TileSize > width || y + TileSize > height)
            return;
        var piece = new byte[TileSize * TileSize * 4];
        for (int row = 0; row < TileSize; row++)
            Buffer.BlockCopy(back, (y + row) * Stride + x * 4, piece, row * TileSize * 4,
                             TileSize * 4);
        tiles[id] = piece;
    }

    //  A kept square again, at its new place. Nothing to decode - the copy
    //  is already held here.
    public void DrawTile(int id, int x, int y)
    {
        if (!tiles.TryGetValue(id, out var piece)) return;
        // A square is drawn only where it fits wholly; partial placements are skipped, not
        // clipped.
        if (x < 0 || y < 0 || x + TileSize > width || y + TileSize > height) return;
        for (int row = 0; row < TileSize; row++)
            Buffer.BlockCopy(piece, row * TileSize * 4, back, (y + row) * Stride + x * 4,
                             TileSize * 4);
        changed.Add(new System.Windows.Int32Rect(x, y, TileSize, TileSize));
    }

    //  The part of the rectangle that is on the screen, drawn at (x, y).
    private System.Windows.Int32Rect? Draw(System.Windows.Media.Imaging.BitmapSource image,
                                           System.Windows.Int32Rect from, int x, int y)
    {
        if (x < 0 || y < 0 || from.X < 0 || from.Y < 0) return null;
        // The copy is clipped three ways: by the asked width, by what the image holds past from.X,
        // and by the screen's room past x.
        int w = Math.Min(Math.Min(from.Width, image.PixelWidth - from.X), width - x);
        int h = Math.Min(Math.Min(from.Height, image.PixelHeight - from.Y), height - y);
        if (w <= 0 || h <= 0) return null;
        try
        {
            image.CopyPixels(new System.Windows.Int32Rect(from.X, from.Y, w, h),
                             back, Stride, y * Stride + x * 4);
        }
        catch (ArgumentException)              //  pixel format not 32-bit
        { return null; }
        return new System.Windows.Int32Rect(x, y, w, h);
    }

    private static System.Windows.Media.Imaging.BitmapSource? Decode(byte[] bytes)
    {
        try
        {
            using var stream = new System.IO.MemoryStream(bytes, writable: false);
            var image = System.Windows.Media.Imaging.BitmapDecoder.Create(
                        stream,
                        System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat |
                        System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreColorProfile,
                        System.Windows.Media.Imaging.BitmapCacheOption.OnLoad).Frames[0];
            // Bgr32, Bgra32 and Pbgra32 already have the 4-byte layout of back, and any other
            // format is converted to Bgr32.
            return image.Format == System.Windows.Media.PixelFormats.Bgr32 ||
                   image.Format == System.Windows.Media.PixelFormats.Bgra32 ||
                   image.Format == System.Windows.Media.PixelFormats.Pbgra32
                   ? image
                   : new System.Windows.Media.Imaging.FormatConvertedBitmap(
                         image, System.Windows.Media.PixelFormats.Bgr32, null, 0);
        }
        //  A corrupt or oddly-formatted picture, leave it out.
        catch (Exception ex) when (ex is NotSupportedException
                                        or System.IO.FileFormatException
                                        or ArgumentException
                                        or InvalidOperationException
                                        or System.IO.IOException
                                        or System.Runtime.InteropServices.COMException)
        { return null; }
    }

    //  Puts what changed in the back buffer onto the window's canvas, so it can
    //  be read without waiting on the worker that is writing the back buffer.
    //  Changes that hadn't reached the window yet are remembered.
    public bool HandOn()
    {
        // With no size yet there is nothing to hand on and the window is left as it was.
        if (width == 0) return false;
        lock (sync)
        {
            //  A whole new picture (a different size): a changes-shaped list
            //  can't describe it.
            if (frontWidth != width || frontHeight != height)
            {
                // The new canvas is sized like the back buffer, so the row offsets used below fit
                // both.
                front = new byte[back.Length];
                frontWidth = width;
                frontHeight = height;
                pendingWhole = true;
                pending.Clear();
            }
            long area = changed.Sum(rect => (long)rect.Width * rect.Height);
            // If the marked rectangles cover half the screen or more, or number more than
            // TileSize, one full copy costs less than copying them one by one; overlapping
            // rectangles count twice in the area.
            if (pendingWhole || area * 2 >= (long)width * height || changed.Count > TileSize)
            {             //  a whole screen's worth - just hand that
                Buffer.BlockCopy(back, 0, front, 0, back.Length);
                pendingWhole = true;
                pending.Clear();
            }
            else
            {
                foreach (var rect in changed)
                    for (int y = rect.Y; y < rect.Y + rect.Height; y++)
                        Buffer.BlockCopy(back, y * Stride + rect.X * 4,
                                         front, y * Stride + rect.X * 4, rect.Width * 4);
                pending.AddRange(changed);
                // Past 256 waiting rectangles the list is dropped for a full redraw, so a window
                // that seldom calls Show keeps a bounded list.
                if (pending.Count > 256)
                { pending.Clear(); pendingWhole = true; }
            }
        }
        // Cleared outside the lock; changed and back belong to the worker alone, and only front
        // and pending are shared with the window.
        changed.Clear();
        return true;
    }

    //  Shows what HandOn copied across onto the window.
    //  `null` rectangles if everything is to be redrawn, otherwise the
    //  rectangles changed since the last Show.
    public void Show(Action<int, int, byte[],
                            IReadOnlyList<System.Windows.Int32Rect>?> draw)
    {
        lock (sync)
        {
            // Nothing is drawn while the window's canvas is empty or nothing waits.
            if (frontWidth == 0 || (!pendingWhole && pending.Count == 0)) return;
            draw(frontWidth, frontHeight, front,
                 pendingWhole ? null : pending);
            // Cleared after draw returns, so draw must finish with front and pending before
            // returning, as both change on the next HandOn.
            pending.Clear();
            pendingWhole = false;
        }
    }

    //  The size of what the window is showing, or `null` while there is
    //  nothing yet.
    public (int Width, int Height)? Size
    {
        get { lock (sync) return frontWidth == 0 ? null : (frontWidth, frontHeight); }
    }

    //  Marks everything to be redrawn on the next Show.
    public void ShowAllAgain()
    {
        // Stays false until the window's canvas has a size, so Show does not draw an empty
        // picture.
        lock (sync) pendingWhole = frontWidth > 0;
    }
}
