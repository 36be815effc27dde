using System.Runtime.InteropServices;

namespace DrataFen.Source.Remote;

/// <summary>
/// Keeps this PC from sleeping while it is reachable unattended or a computer is connected, and its
/// display on while a computer watches the screen. Each part holds its own Windows power request.
/// </summary>
internal static class KeepAwake
{
    private const int DisplayRequired = 0;
    private const int SystemRequired = 1;

    private static readonly object Sync = new();
    private static bool unattended;
    private static int connections, watching;
    private static IntPtr request;
    private static bool heldSystem, heldDisplay;

    /// <summary>Unattended access keeps the PC awake for as long as it is on.</summary>
    public static void Unattended(bool on)
    {
        lock (Sync) { unattended = on; Apply(); }
    }

    /// <summary>A control channel opened (true) or closed (false).</summary>
    public static void Connection(bool open)
    {
        lock (Sync) { connections = Math.Max(0, connections + (open ? 1 : -1)); Apply(); }
    }

    /// <summary>A computer started (true) or stopped (false) watching this PC's screen.</summary>
    public static void Watching(bool on)
    {
        lock (Sync) { watching = Math.Max(0, watching + (on ? 1 : -1)); Apply(); }
    }

    private static void Apply()
    {
        if (request == IntPtr.Zero)
        {
            var reason = new ReasonContext { Version = 0, Flags = 1, Text = "DrataFen Remote Control is on" };
            request = PowerCreateRequest(ref reason);
        }
        Hold(SystemRequired, unattended || connections > 0, ref heldSystem);
        Hold(DisplayRequired, watching > 0, ref heldDisplay);
    }

    private static void Hold(int kind, bool wanted, ref bool held)
    {
        if (wanted == held) return;
        held = wanted ? PowerSetRequest(request, kind) : !PowerClearRequest(request, kind);
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ReasonContext
    {
        public uint Version;
        public uint Flags; // POWER_REQUEST_CONTEXT_SIMPLE_STRING
        public string Text;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr PowerCreateRequest(ref ReasonContext context);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool PowerSetRequest(IntPtr request, int type);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool PowerClearRequest(IntPtr request, int type);
}
