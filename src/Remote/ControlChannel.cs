using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;

namespace DrataFen.Source.Remote;

/// <summary>
/// The control channel: the Mac asks, the PC answers, a line each (hello, features, ping, locks, awake).
/// Once the Mac asks for locks, the PC checks every second and tells it when the desktop locks or
/// unlocks. The PC ends the sessions when the pings stop for longer than Silence seconds.
/// </summary>
internal sealed class ControlChannel(LinkLines lines, LinkRequest request, RemoteControl remote)
{
    /// <summary>
    /// Seconds. The beat compares it against TickCount64 milliseconds, so the limit is 20000 ms.
    /// </summary>
    private const int Silence = 20;

    public void Run()
    {
        // Written by the read loop and read on the timer's thread.
        var lastLine = Environment.TickCount64;
        // Stays false until the first ping, so a Mac that never pings is never ended for silence.
        var pings = false;
        // The setting is read once. This flag pairs Connection(true) here with Connection(false)
        // in finally, even if the setting changes meanwhile.
        var keepingAwake = remote.Settings.Allows(RemoteFeature.KeepAwake);
        var holding = false;
        if (keepingAwake)
            KeepAwake.Connection(true);
        try
        {
            var lockGate = new object();
            var watchLocks = false;   // guarded by lockGate
            bool? saidLocked = null;  // what the Mac was told; null until first asked
            // Runs on both the timer thread and the read loop. The lock makes each change send
            // exactly one line. Because saidLocked starts null, the first check always sends.
            void Locks()
            {
                lock (lockGate)
                {
                    if (!watchLocks)
                        return;
                    var locked = SessionLock.IsLocked();
                    if (locked == saidLocked)
                        return;
                    saidLocked = locked;
                    lines.Send(locked ? "locked 1" : "locked 0");
                }
            }
            // First beat after one second, then every second; disposed before the finally below
            // runs.
            using var beat = new Timer(_ =>
            {
                if (pings && Environment.TickCount64 - lastLine > Silence * 1000)
                    remote.EndSessions(request.MacId);
                Locks();
            }, null, 1000, 1000);
            while (lines.ReadLine(16384) is { } line)
            {
                lastLine = Environment.TickCount64;
                // Only the first word picks the case; the line itself is kept for the replies that
                // need the rest.
                switch (line.Split(' ', 2)[0])
                {
                    case "hello":
                        lines.Send("hello " + Hello());
                        break;
                    case "features":
                        lines.Send(string.Join(" ", ["features", ..On()]));
                        break;
                    // The reply echoes everything after "ping", space included: "ping 42" is
                    // answered "pong 42", and a bare "ping" with "pong".
                    case "ping":
                        // Once pings come, no ping for Silence seconds ends the sessions.
                        lines.Send("pong" + line["ping".Length..]);
                        pings = true;
                        break;
                    case "locks":
                        lock (lockGate)
                            watchLocks = true;
                        Locks();   // answer now, not at the next beat
                        break;
                    case "awake":
                        // Anything not ending in " 1", such as "awake 0" or a bare "awake", means
                        // let go.
                        var wanted = line.EndsWith(" 1", StringComparison.Ordinal);
                        // Watching is called only on a change, so holding always says whether a
                        // Watching(true) is still to be undone.
                        if (keepingAwake && wanted != holding)
                        {
                            holding = wanted;
                            KeepAwake.Watching(wanted);
                        }
                        break;
                    case "mask":
                        break;        // this PC makes no masks
                    default:
                        return;        // unknown words: the Mac speaks a newer protocol, close
                }
            }
        }
        finally
        {
            if (holding)
                KeepAwake.Watching(false);
            if (keepingAwake)
                KeepAwake.Connection(false);
        }
    }

    /// <summary>The features the user allows, by their raw names.</summary>
    private IEnumerable<string> On() =>
        Enum.GetValues<RemoteFeature>().Where(remote.Settings.Allows).Select(f => f.RawValue());

    private string Hello()
    {
        var settings = remote.Settings;
        // A sorted dictionary writes the keys in the same order every time. "clipboard" needs the
        // license as well as the user's setting, while "features" lists the settings alone.
        var reply = new SortedDictionary<string, object>
        {
            ["app"] = "DrataFen",
            ["version"] = RemoteControl.Version,
            ["protocol"] = 1,
            ["system"] = ConnectionInfo.System,
            ["name"] = ConnectionInfo.ComputerName,
            ["account"] = ConnectionInfo.Account,
            ["features"] = On().ToArray(),
            ["masks"] = false,
            ["ping"] = true,
            ["awake"] = settings.Allows(RemoteFeature.KeepAwake),
            ["clipboard"] = settings.Allows(RemoteFeature.Clipboard) && !Service.LicensePolicy.IsOff(Service.LicenseFeature.Clipboard),
            ["sound"] = false,
            ["commands"] = true,    // only whether this PC implements the feature, not whether the user will let a command run right now
            ["copies"] = true,      // the same, for copying files out of this PC
            ["adminCommands"] = true,
            ["files"] = true,
            ["locks"] = true,       // this PC reports whether its desktop is locked
            // This machine's computer name, its addresses, and which of screen and input the user
            // has switched off.
            ["hostName"] = ConnectionInfo.ComputerName,
            ["addresses"] = ConnectionInfo.Addresses.ToArray(),
            ["missing"] = ((RemoteFeature[])[RemoteFeature.SeeScreen, RemoteFeature.Input])
                .Where(f => !settings.Allows(f)).Select(f => f.RawValue()).ToArray()
        };
        return JsonSerializer.Serialize(reply);
    }
}
