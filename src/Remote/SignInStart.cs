using System.IO;
using System.Threading;
using DrataFen.Source.Machines;
using DrataFen.Source.Windows.Library.Machines;
using DrataFen.Source.Windows.Machine;
using Microsoft.Win32;

namespace DrataFen.Source.Remote;

/// <summary>
/// DrataFen's start in the background when the user signs in to Windows: wanted while remote control
/// is on or a VM is marked to start then. The start is a value of the user's Run key.
/// </summary>
internal static class SignInStart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
    private const string ValueName = "DrataFen";

    /// <summary>Remote control switched on or off: the start follows it, and the VMs that want it.</summary>
    public static void Set(bool remoteOn) => Write(remoteOn || MachinesAtSignIn().Count > 0);

    /// <summary>Sets the start again from the saved settings, after a VM's start at sign-in changed.</summary>
    public static void Update() => Set(RemoteSettings.Load().IsOn);

    /// <summary>Whether the user switched DrataFen off in Windows' Startup apps, which the Run value alone doesn't show.</summary>
    public static bool TurnedOffInStartupApps()
    {
        using var approved = Registry.CurrentUser.OpenSubKey(ApprovedKey);
        // The first byte is even while the entry is on, odd once the user turned it off.
        return approved?.GetValue(ValueName) is byte[] { Length: > 0 } state && (state[0] & 1) == 1;
    }

    /// <summary>The folders of the VMs marked to start at sign-in, in every VM location.</summary>
    public static IReadOnlyList<string> MachinesAtSignIn() =>
        [.. MachineFolders.Locations().Where(Directory.Exists)
            .SelectMany(Directory.GetDirectories)
            .Where(MachineOptions.StartsAtSignIn)];

    /// <summary>Starts the VMs marked to start at sign-in, one after another, off the UI's thread.</summary>
    public static void StartMachines()
    {
        var folders = MachinesAtSignIn();
        new Thread(() =>
        {
            foreach (var folder in folders)
            {
                // One VM that can't start doesn't keep the others from starting.
                try { MachineService.Start(folder, RemoteLog.Write); }
                catch (MachineServiceException e) { RemoteLog.Write($"{Path.GetFileName(folder)} didn't start at sign-in: {e.Message}"); }
            }
        }) { IsBackground = true, Name = "DrataFen sign-in start" }.Start();
    }

    private static void Write(bool on)
    {
        using var run = Registry.CurrentUser.CreateSubKey(RunKey);
        if (on && Environment.ProcessPath is { } program)
            run.SetValue(ValueName, $"\"{program}\" --background");
        else
            run.DeleteValue(ValueName, false);
    }
}
