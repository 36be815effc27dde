using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DrataFen.Source.Remote;

/// <summary>The Windows account DrataFen runs in, and the check of a password a computer signs in with.</summary>
internal static class WindowsAccount
{
    private const int NetworkLogon = 3;
    private const int DefaultProvider = 0;

    /// <summary>This account's user name, as a computer signs in with it.</summary>
    public static string Name => Environment.UserName;

    /// <summary>
    /// Whether Windows takes the password for the user, as it would for a sign-in over the network.
    /// "name", "DOMAIN\name" and "name@domain" are understood.
    /// </summary>
    public static bool IsPassword(string user, string password)
    {
        string? domain = ".";
        var slash = user.IndexOf('\\');
        if (slash >= 0) { domain = user[..slash]; user = user[(slash + 1)..]; }
        else if (user.Contains('@')) domain = null;
        if (!LogonUser(user, domain, password, NetworkLogon, DefaultProvider, out var token)) return false;
        token.Dispose();
        return true;
    }

    [DllImport("advapi32.dll", EntryPoint = "LogonUserW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool LogonUser(string user, string? domain, string password, int logonType, int provider, out SafeAccessTokenHandle token);
}
