namespace DrataFen.Source.Remote;

using System;
using System.Runtime.InteropServices;

internal static partial class WindowsFirewall
{
    // The profiles (domain 1, private 2, public 4) on which a connection to `port` gets through: the
    // firewall is off there, or an enabled inbound TCP allow rule covers this program or the port.
    public static int OpenNetworks(int port)
    {
        var program = Environment.ProcessPath;
        var open = 0;
        try
        {
            dynamic policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"))!;
            foreach (var profile in new[] { 1, 2, 4 })
                if (!(bool)policy.FirewallEnabled[profile])
                    open |= profile;

            foreach (dynamic rule in policy.Rules)
            {
                // Protocol 256 is any protocol; a rule without a program or ports covers every one.
                if (!(bool)rule.Enabled || rule.Direction != 1 || rule.Action != 1 || (rule.Protocol != 6 && rule.Protocol != 256))
                    continue;
                var application = (string?)rule.ApplicationName;
                if (application is not null && !string.Equals(application, program, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!Covers((string?)rule.LocalPorts, port))
                    continue;
                open |= (int)rule.Profiles;
            }
        }
        catch (Exception error) when (error is COMException or UnauthorizedAccessException or InvalidCastException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            // No firewall to ask: nothing is known to be open.
        }

        return open;
    }

    // Whether a rule's ports ("*", "22", "80,443", "2000-3000") take `port`.
    private static bool Covers(string? ports, int port)
    {
        if (ports is null or "*")
            return true;
        foreach (var part in ports.Split(','))
        {
            var range = part.Trim().Split('-');
            if (int.TryParse(range[0], out var low) && int.TryParse(range[^1], out var high) && port >= low && port <= high)
                return true;
        }

        return false;
    }
}
