/*
 * A closed set of sealed records for screen messages: size, readiness, pointer image, refusal or
 * end.
 */
namespace DrataFen.Source.Remote.Computers;

internal abstract record ScreenEvent
{
    public sealed record Display(double Width, double Height) : ScreenEvent;
    public sealed record Ready : ScreenEvent;
    /// <summary>
    /// Png holds the pointer image bytes; HotX and HotY mark its hot spot.
    /// </summary>
    public sealed record Pointer(byte[] Png, double Width, double Height,
                                 double HotX, double HotY) : ScreenEvent;
    public sealed record Refused(string Why) : ScreenEvent;
    public sealed record Ended(string Why) : ScreenEvent;
}
