using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace DrataFen.Source.Remote.Computers;

/// <summary>
/// This computer as seen on a link: its name, and the identity its links carry.
/// </summary>
internal static class ThisPc
{
    /// <summary>
    /// This computer's name.
    /// </summary>
    public static string Name => ConnectionInfo.ComputerName;

    /// <summary>
    /// This computer's link identity — its machine id, hashed so the id itself isn't
    /// handed out.
    /// </summary>
    private static string MakeLinkId()
    {
        // The read needs no admin rights; when the key or value is absent, the machine name stands
        // in, so the id then changes if the computer is renamed.
        using var cryptography = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        var machineId = cryptography?.GetValue("MachineGuid") as string ?? Environment.MachineName;
        // The fixed prefix ties the hash to this use, so the same machine id hashed elsewhere
        // gives a different value.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("DrataFen link " + machineId));
        // Only the first 8 of the 32 hash bytes are kept, giving 16 uppercase hex characters.
        return Convert.ToHexString(hash.AsSpan(0, 8));
    }

    /// <summary>
    /// Worked out once per process and kept, so every link carries the same id and the registry is
    /// read only once.
    /// </summary>
    public static string LinkId { get; } = MakeLinkId();
}

/// <summary>
/// The command that starts DrataFen in link mode on the other end of a link.
/// </summary>
internal static class RemoteLinkCommand
{
    /// <summary>
    /// The shell line that starts the link: it finds the program where the remote's
    /// app-path file says it is, else in its usual places, and passes the name as
    /// base64 so no quoting gets in its way.
    /// </summary>
    public static string Command(string channel, string id, string name)
    {
        // Base64 uses only letters, digits, '+', '/' and '=', so the name can sit unquoted in the
        // shell line whatever it contains.
        var encodedName = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(name));
        // exec, not a child process, so the link ends together with the launch.
        return
            "p=$(cat \"$HOME/Library/Application Support/DrataFen Remote/app-path\" 2>/dev/null); " +
            "for x in \"$p/Contents/MacOS/DrataFen\" \"$p/Contents/MacOS/DrataFen Remote\" " +
            "/Applications/DrataFen.app/Contents/MacOS/DrataFen; do " +
                "[ -x \"$x\" ] && break; done; " +
            $"exec \"$x\" --link {channel} {id} {encodedName}";
    }
}
