using System.Globalization;
using System.Windows;

namespace DrataFen.Source.Remote.Computers;

/// Turns what a computer says about its screen into what the screen knows. The screen speaks lines, and
/// the bytes a line has sent come after it; so this reads a line, the bytes the line asks for, and then
/// the next line.
internal static class ScreenReader
{
    /// Reads the screen's lines until it says it has ended (or goes away), reporting what it knows as it goes.
    public static void Read(LinkChannel screen, ScreenPicture picture, Action<ScreenEvent> report)
    {
        // Stays false until the screen says "acks"; only after that does a "gen" line get an "ack"
        // sent back, so a screen that never asks is never answered.
        var asks = false;
        // A line longer than 16384 is left to ReadLine; a null answer ends the loop and falls
        // through to End below.
        while (screen.ReadLine(16384) is { } line)
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // A blank or all-space line splits into nothing and is skipped rather than read as a
            // command.
            if (words.Length == 0) continue;
            switch (words[0])
            {
                case "display" when words.Length == 3 && Number(words[1]) is { } width && Number(words[2]) is { } height:
                    report(new ScreenEvent.Display(width, height));
                    break;
                case "acks":
                    asks = true;
                    break;
                // Each of these offers is accepted by echoing the same word back; "tiles" and
                // "autoretina" get their own answers below.
                case "sheets" or "moves" or "frameparts" when words.Length == 1:
                    screen.Send(words[0]);
                    break;
                case "tiles" when words.Length == 1:
                    screen.Send($"tiles {ScreenPicture.TileCount} {ScreenPicture.TileSize}");
                    break;
                case "autoretina" when words.Length == 1:
                    screen.Send("autoretina");
                    break;
                // A frame of size 0 carries no bytes, so the picture is blanked to the given width
                // and height without reading from the stream.
                case "frame" when words.Length == 5 && int.TryParse(words[2], out var frameWidth) &&
                                  int.TryParse(words[3], out var frameHeight) && Length(words[4]) is { } size:
                    if (size == 0) { picture.Blank(frameWidth, frameHeight); break; }
                    // Once a line has named a byte count, those bytes must be read before the next
                    // line, or they would be taken for lines; a short read means the stream is
                    // gone.
                    if (screen.Read(size) is not { } frame) { End(screen, report); return; }
                    picture.Replace(frame);
                    break;
                case "patch" when words.Length == 7 && int.TryParse(words[2], out var patchX) &&
                                  int.TryParse(words[3], out var patchY) && Length(words[6]) is { } patchSize:
                    if (screen.Read(patchSize) is not { } patch) { End(screen, report); return; }
                    picture.Patch(patch, patchX, patchY);
                    break;
                case "sheet" when words.Length >= 4 && Length(words[2]) is { } sheetSize:
                    if (screen.Read(sheetSize) is not { } sheet) { End(screen, report); return; }
                    // The bytes are already read, so a sheet with bad places is dropped without
                    // losing step with the stream.
                    if (Places(words.Skip(3)) is not { } places) continue;
                    picture.Sheet(sheet, places);
                    break;
                case "move" when words.Length == 4 && Rect(words[2]) is { } from && int.TryParse(words[3], out var dy):
                    picture.Move(from, dy);
                    break;
                // Only the words from the third onward are triples; any that isn't exactly three
                // numbers is passed over while the rest are still applied.
                case "keep" or "tile" when words.Length >= 3:
                    foreach (var word in words.Skip(2))
                    {
                        if (Numbers(word) is not [var id, var x, var y]) continue;
                        if (words[0] == "keep") picture.KeepTile(id, x, y); else picture.DrawTile(id, x, y);
                    }
                    break;
                case "gen":
                    // HandOn decides whether this generation makes the picture ready; Ready is
                    // reported only when it says so.
                    if (picture.HandOn()) report(new ScreenEvent.Ready());
                    if (asks && words.Length == 2) screen.Send("ack " + words[1]);
                    break;
                case "cursor" when words.Length == 6 && Number(words[1]) is { } cursorX &&
                                   Number(words[2]) is { } cursorY && Number(words[3]) is { } imageWidth &&
                                   Number(words[4]) is { } imageHeight && Length(words[5]) is { } bytes:
                    if (screen.Read(bytes) is not { } image) { End(screen, report); return; }
                    report(new ScreenEvent.Pointer(image, imageWidth, imageHeight, cursorX, cursorY));
                    break;
                case "refused":
                    // The reason is everything after "refused ", spaces kept; a bare "refused"
                    // gives an empty reason. Reading stops here without reporting Ended.
                    report(new ScreenEvent.Refused(line.Length > "refused ".Length ? line["refused ".Length..] : ""));
                    return;
                case "video":
                    if (words.Length >= 3 && Length(words[2]) is { } videoSize)
                    {
                        // The video bytes are only read past to keep the stream in step, then a
                        // frame is asked for instead.
                        if (screen.Read(videoSize) is null) { End(screen, report); return; }
                        screen.Send("frame");
                    }

                    break;
            }
        }

        // Reached when the screen stops sending lines, so Ended is reported exactly once on every
        // path but "refused".
        End(screen, report);
    }

    /// The screen's own end of what brought it to an end, or none when it stopped saying anything for another reason.
    private static void End(LinkChannel screen, Action<ScreenEvent> report) => report(new ScreenEvent.Ended(screen.Ended().Message));

    // Everything below is about reading what came in, where a mistake is what is there: what came in isn't trusted.

    /// A number a line says, or none when it isn't one (including not one it's safe to hand on as one).
    private static double? Number(string word) =>
        double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && double.IsFinite(number) ? number : null;

    /// A byte count a line says, or none when it isn't one that's safe to read.
    private static int? Length(string word) => int.TryParse(word, out var bytes) && bytes is >= 0 and <= 64 * 1024 * 1024 ? bytes : null;

    /// Whole numbers separated by commas, or none.
    private static int[]? Numbers(string word)
    {
        // An empty word gives one empty part, which fails to parse, so the result is null rather
        // than an empty array.
        var parts = word.Split(',');
        var numbers = new int[parts.Length];
        // Any part that isn't a whole number rejects the whole word.
        for (var part = 0; part < parts.Length; part++) if (!int.TryParse(parts[part], out numbers[part])) return null;
        return numbers;
    }

    /// A window of pixels, written out as the four sides of one, or none when it isn't one whose width and
    /// height can give a window to write (one of them being nought or below cannot).
    private static Int32Rect? Rect(string word) =>
        Numbers(word) is [var x, var y, var width, var height] && width > 0 && height > 0 ? new Int32Rect(x, y, width, height) : null;

    /// The places a sheet says its pieces came from, each one a window of pixels and where it is kept to
    /// afterwards, or none when there are none or something isn't.
    private static List<(Int32Rect Rect, int CrossX, int CrossY)>? Places(IEnumerable<string> words)
    {
        // Every word must be a full six-number place with a positive width and height; one bad
        // word rejects the whole sheet.
        var places = new List<(Int32Rect Rect, int CrossX, int CrossY)>();
        foreach (var word in words)
        {
            if (Numbers(word) is not [var pieceX, var pieceY, var width, var height, var crossX, var crossY] ||
                width <= 0 || height <= 0) return null;
            places.Add((new Int32Rect(pieceX, pieceY, width, height), crossX, crossY));
        }
        return places.Count == 0 ? null : places;
    }
}
