/*
 * Turns the engine's start at sign-in on or off through a value under the current user's Run key,
 * which Windows reads at sign-in to run the command stored there; registry errors are swallowed,
 * so IsOn then reports false and Set does nothing.
 */
using System.IO;
using Microsoft.Win32;

namespace DrataFen.Source.Containers;

/// <summary>Whether the container engine starts when you sign in.</summary>
static class ContainerSignIn
{
    // --- Private members -----------------------------------------------------

    const string Key = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string Name = "DrataFen Containers";

    public static bool IsOn
    {
        get
        {
            try
            {
                using RegistryKey? key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Key);
                // Only a string value counts as on; a missing key, a missing value or a value of
                // another kind gives false.
                return key?.GetValue(Name) is string;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
            { return false; }
        }
    }

    public static void Set(bool on)
    {
        try
        {
            using RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Key);
            // The quotes keep an executable path with spaces as one argument; the arguments are
            // those of the default root, with no --root. Turning it off when it is already off
            // does nothing.
            if (on)
                key.SetValue(Name, $"\"{ContainerProcess.Executable}\" --containers --service");
            else
                key.DeleteValue(Name, throwOnMissingValue: false);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        { }
    }
}
