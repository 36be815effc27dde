using System;
using System.Runtime.InteropServices;
using System.Text;

namespace DrataFen.Source.Remote;

/// <summary>
/// Whether this PC is locked (Windows+L) or a secure desktop is up (the UAC prompt,
/// Ctrl+Alt+Del): a desktop the normal screen grab cannot image.
/// </summary>
/// <remarks>
/// The input desktop is named "Default" only when the user's normal desktop is in front; anywhere
/// else counts as locked.
/// </remarks>
internal static class SessionLock
{
    /// <summary>
    /// DESKTOP_READOBJECTS, enough to read the desktop's name.
    /// </summary>
    private const uint ReadObjects = 0x0001;
    /// <summary>
    /// UOI_NAME: asks for the desktop's name.
    /// </summary>
    private const int ObjectName = 2;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint OpenInputDesktop(uint flags, bool inherit, uint access);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetUserObjectInformationW(
        nint handle, int index, byte[] information, int length, out int needed);

    [DllImport("user32.dll")]
    private static extern bool CloseDesktop(nint desktop);

    public static bool IsLocked()
    {
        // The secure desktops usually cannot be opened from a user process, so failing to open
        // counts as locked.
        var desktop = OpenInputDesktop(0, false, ReadObjects);
        if (desktop == nint.Zero)
            return true; // no reachable desktop is no screen to speak of
        try
        {
            // 256 bytes hold 128 UTF-16 characters. The buffer starts zeroed, so the trim below
            // removes only padding.
            var information = new byte[256]; // the desktop's name, with room over
            if (!GetUserObjectInformationW(desktop, ObjectName, information, information.Length, out _))
                return false;
            return !Encoding.Unicode.GetString(information).TrimEnd('\0')
                .Equals("Default", StringComparison.OrdinalIgnoreCase);
        }
        finally
        {
            CloseDesktop(desktop);
        }
    }
}
