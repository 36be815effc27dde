using System.Runtime.InteropServices;

namespace DrataFen.Source.Remote;

/// <summary>
/// Windows that a computer on the link must neither see nor click: the ones that let it in and that
/// change remote control. Screen capture leaves them out, and input that lands on one is refused.
/// </summary>
internal static class RemoteGuard
{
    private const uint ExcludeFromCapture = 0x11;
    private const uint RootOwner = 3;

    private static readonly object Sync = new();
    private static readonly HashSet<IntPtr> Windows = [];

    public static void Add(IntPtr window)
    {
        lock (Sync) Windows.Add(window);
        SetWindowDisplayAffinity(window, ExcludeFromCapture);
    }

    public static void Remove(IntPtr window)
    {
        lock (Sync) Windows.Remove(window);
    }

    /// <summary>Whether the screen point (in pixels) is on a guarded window.</summary>
    public static bool Guards(int x, int y)
    {
        lock (Sync)
            if (Windows.Count == 0) return false;
        var window = GetAncestor(WindowFromPoint(new Point { X = x, Y = y }), RootOwner);
        lock (Sync) return Windows.Contains(window);
    }

    /// <summary>Whether a guarded window has the keyboard.</summary>
    public static bool HasFocus()
    {
        var window = GetAncestor(GetForegroundWindow(), RootOwner);
        lock (Sync) return Windows.Contains(window);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Point { public int X, Y; }

    [DllImport("user32.dll")]
    private static extern bool SetWindowDisplayAffinity(IntPtr window, uint affinity);

    [DllImport("user32.dll")]
    private static extern IntPtr WindowFromPoint(Point point);

    [DllImport("user32.dll")]
    private static extern IntPtr GetAncestor(IntPtr window, uint flags);

    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();
}
