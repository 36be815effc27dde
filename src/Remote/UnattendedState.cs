using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace DrataFen.Source.Remote;

/// <summary>
/// What unattended access rests on, as the settings show it: whether this PC is plugged in (on battery
/// it may sleep), whether Windows signs this account in by itself after a restart, and whether sign-in
/// is limited to Windows Hello, which rules that out.
/// </summary>
internal sealed record UnattendedState(bool OnPower, bool SignsInAfterRestart, bool HelloOnlySignIn)
{
    private const string Winlogon = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";
    private const string PasswordLess = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\PasswordLess\Device";

    public static UnattendedState Read()
    {
        using var winlogon = Registry.LocalMachine.OpenSubKey(Winlogon);
        using var passwordLess = Registry.LocalMachine.OpenSubKey(PasswordLess);
        // A PC with no battery reports the line as online, and one that can't tell (255) counts as plugged in.
        var onPower = !GetSystemPowerStatus(out var power) || power.ACLineStatus != 0;
        // The automatic sign-in is set with netplwiz, which writes AutoAdminLogon and the account.
        var signsIn = winlogon?.GetValue("AutoAdminLogon") as string == "1"
            && string.Equals(winlogon.GetValue("DefaultUserName") as string, WindowsAccount.Name, StringComparison.OrdinalIgnoreCase);
        return new(onPower, signsIn, passwordLess?.GetValue("DevicePasswordLessBuildVersion") is int version && version != 0);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PowerStatus { public byte ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag; public int BatteryLifeTime, BatteryFullLifeTime; }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemPowerStatus(out PowerStatus status);
}
