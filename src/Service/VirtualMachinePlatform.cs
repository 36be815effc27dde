using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace DrataFen.Source.Service {
    /// <summary>
    /// The Windows feature Virtual Machine Platform, which the containers' VM needs. TurnOn
    /// relaunches the app elevated with <c>--turn-on-platform</c>, and HandleIfAsked turns the
    /// feature on in that elevated process, through DISM.
    /// </summary>
    internal static class VirtualMachinePlatform {
        private const string Argument = "--turn-on-platform";

        private const string Feature = "VirtualMachinePlatform";

        /// <summary>What DISM answers when the feature is on but Windows must restart first.</summary>
        private const int RestartRequired = 3010;

        /// <summary>
        /// How turning it on went: Declined when the elevation prompt was refused; otherwise Done
        /// when DISM succeeded, Code its exit code, and Restart when Windows must restart first.
        /// </summary>
        public readonly record struct Result(bool Declined, bool Done, int Code, bool Restart);

        /// <summary>Whether the feature is installed, as Windows' optional features list says.</summary>
        public static bool IsOn {
            get {
                try {
                    dynamic locator = Activator.CreateInstance(Type.GetTypeFromProgID("WbemScripting.SWbemLocator")!)!;
                    dynamic service = locator.ConnectServer(".", @"root\cimv2");
                    // InstallState 1 is "enabled".
                    foreach (dynamic feature in service.ExecQuery($"SELECT InstallState FROM Win32_OptionalFeature WHERE Name = '{Feature}'"))
                        return (int)feature.InstallState == 1;
                    return false;
                } catch (Exception error) when (error is COMException or ArgumentNullException) {
                    return false;
                }
            }
        }

        /// <summary>Turns the feature on in an elevated copy of the app, waiting for it to finish.</summary>
        public static Result TurnOn() {
            var program = Environment.ProcessPath;
            if (program is null) return new(false, false, -1, false);
            try {
                using var process = Process.Start(new ProcessStartInfo(program, Argument) {
                    UseShellExecute = true,
                    Verb = "runas",
                });
                if (process is null) return new(false, false, -1, false);
                process.WaitForExit();
                var code = process.ExitCode;
                return new(false, code is 0 or RestartRequired, code, code == RestartRequired);
            } catch (Win32Exception) {
                // The prompt was cancelled.
                return new(true, false, 0, false);
            }
        }

        /// <summary>
        /// Runs when the app is launched with the argument TurnOn passes (first, as it does).
        /// Returns whether it was; <paramref name="code"/> is DISM's exit code, the process's own.
        /// </summary>
        public static bool HandleIfAsked(string[] arguments, out int code) {
            code = 0;
            if (arguments is not { Length: >= 1 } || arguments[0] != Argument) return false;
            try {
                using var dism = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "dism.exe"),
                    $"/online /enable-feature /featurename:{Feature} /all /norestart /quiet") {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                })!;
                dism.WaitForExit();
                code = dism.ExitCode;
            } catch (Win32Exception error) {
                code = error.NativeErrorCode;
            }
            return true;
        }
    }
}
