using System;
using System.Runtime.InteropServices;

namespace DrataFen.Source.Service {
    /// <summary>
    /// Whether Windows Error Reporting reports DrataFen's crashes (the reports Diagnostics packs
    /// beside its own crash files): not while the license locks crash reports, nor while the
    /// user turned them off in Settings.
    /// </summary>
    internal static class CrashReports {
        /// <summary>The license's policy turns crash reports off.</summary>
        public static bool IsLocked => LicensePolicy.IsOff(LicenseFeature.CrashReport);

        /// <summary>The user turned crash reports off in Settings.</summary>
        public static bool IsTurnedOff => AppDefaults.Flag("CrashReportsDisabled");

        /// <summary>In the window app, once the launch's license activation has settled the policy.</summary>
        public static void Start() => Apply();

        /// <summary>In the containers engine, which has no license store: the policy kept on disk applies.</summary>
        public static void StartInEngine() => Apply();

        private static void Apply() {
            if (Environment.ProcessPath is not { } program) return;
            try {
                // Only this user's list is changed; Windows reads it for each crash.
                if (IsLocked || IsTurnedOff) WerAddExcludedApplication(program, false);
                else WerRemoveExcludedApplication(program, false);
            } catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException) { }
        }

        [DllImport("wer.dll", CharSet = CharSet.Unicode)]
        private static extern int WerAddExcludedApplication(string exeName, bool allUsers);

        [DllImport("wer.dll", CharSet = CharSet.Unicode)]
        private static extern int WerRemoveExcludedApplication(string exeName, bool allUsers);
    }
}
