using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Win32;
using DrataFen.Source.Remote.Ssh;

namespace DrataFen.Source.Remote;

/// <summary>
/// What the Mac learns about this machine (hello): its name, who it is signed in as, its
/// Windows version, and where it can be reached.
/// </summary>
internal static class ConnectionInfo
{
    /// <summary>Asks for the public address.</summary>
    private static readonly HttpClient Web = new() { Timeout = TimeSpan.FromSeconds(5) };

    /// <summary>This machine's computer name.</summary>
    public static string ComputerName => Dns.GetHostName();

    /// <summary>The Windows account signed in.</summary>
    public static string Account => WindowsAccount.Name;

    /// <summary>
    /// This machine's IPv4 addresses on network interfaces that are up, loopback and link-local ones
    /// left out.
    /// </summary>
    public static IReadOnlyList<string> Addresses
    {
        get
        {
            try
            {
                // Virtual interfaces can carry the same address, so duplicates are removed.
                // Link-local addresses are dropped by their 169.254. prefix as text.
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(i => i.OperationalStatus == OperationalStatus.Up
                                && i.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .SelectMany(i => i.GetIPProperties().UnicastAddresses)
                    .Select(a => a.Address)
                    .Where(a => a.AddressFamily == AddressFamily.InterNetwork
                                && !IPAddress.IsLoopback(a)
                                && !a.ToString().StartsWith("169.254.", StringComparison.Ordinal))
                    .Select(a => a.ToString())
                    .Distinct()
                    .ToList();
            }
            catch (NetworkInformationException)
            {
                // Interfaces that cannot be listed give an empty list rather than an error, so a
                // hello can still be built.
                return [];
            }
        }
    }

    /// <summary>
    /// The IPv4 address Cloudflare sees this machine from (its trace at https://1.1.1.1).
    /// Null when the internet cannot be reached.
    /// </summary>
    public static async Task<string?> InternetAddress()
    {
        try
        {
            var text = await Web.GetStringAsync("https://1.1.1.1/cdn-cgi/trace");
            // The trace body is key=value lines. Only the first "ip=" line is used, and [3..]
            // drops the "ip=" prefix.
            var line = text.Split('\n').FirstOrDefault(l => l.StartsWith("ip=", StringComparison.Ordinal));
            // An IPv6 answer or an unreadable value gives null, the same as no answer.
            return line != null && IPAddress.TryParse(line[3..].Trim(), out var address)
                                && address.AddressFamily == AddressFamily.InterNetwork
                ? address.ToString()
                : null;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // A request that runs past the 5-second timeout arrives here as a
            // TaskCanceledException.
            return null;
        }
    }

    /// <summary>This machine's Windows version and build, minor digits included ("Windows 11 Pro 25H2 (26100.8457)").</summary>
    public static string System
    {
        get
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            var name = key?.GetValue("ProductName") as string ?? "Windows";
            var build = key?.GetValue("CurrentBuildNumber") as string ?? Environment.OSVersion.Version.Build.ToString();
            // UBR is a registry DWORD, read as int. When it is absent, the build is shown without
            // a minor part.
            var minor = key?.GetValue("UBR") is int revision ? $".{revision}" : "";
            var version = key?.GetValue("DisplayVersion") as string;
            // Every Windows 11 build so far reports a ProductName of "Windows 10"; 22000 is Windows 11.
            if (int.TryParse(build, out var number) && number >= 22000)
                name = name.Replace("Windows 10", "Windows 11", StringComparison.Ordinal);
            // A ProductName of "Windows 10 Pro", build 26100, UBR 8457 and DisplayVersion "25H2"
            // give "Windows 11 Pro 25H2 (26100.8457)". Without a DisplayVersion it is "Windows 11
            // Pro (26100.8457)".
            return $"{name}{(version == null ? "" : " " + version)} ({build}{minor})";
        }
    }
}
