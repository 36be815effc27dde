/*
 * Drives in-app updates through the WinSparkle native library while the app shows its own update
 * window. Configure stores the settings, the license-derived HTTP headers and a set of callbacks
 * once. Each native callback copies its data and posts work to the WPF dispatcher, where Found,
 * NothingNew, Downloaded, Install and Failed move the shared static flags and the current offer
 * through the check, offer, download, install and failure stages. Show keeps a single UpdateWindow
 * and reuses it for every stage. CheckNow calls Start itself, so init always precedes the first
 * check.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using DrataFen.Source.Containers;
using DrataFen.Source.Windows.Layout;
using DrataFen.Source.Windows.Settings;

namespace DrataFen.Source.Service;

internal static class Updates
{
    private const string Library = "WinSparkle.dll";
    /// <summary>
    /// Registry key under the current user where WinSparkle keeps its settings; Configure also
    /// reads the CheckForUpdates value from this same key.
    /// </summary>
    private const string RegistryPath = @"Software\DrataFen\Updates";
    /// <summary>
    /// Launch appends /CURRENTUSER or /ALLUSERS to these arguments.
    /// </summary>
    private const string InstallerArguments = "/SILENT /SUPPRESSMSGBOXES /NORESTART /FORCECLOSEAPPLICATIONS /LOG /update=1";

    /// <summary>
    /// Set only after every Configure step succeeded, so a failed load is tried again on the next
    /// call.
    /// </summary>
    private static bool configured;
    private static bool started;
    /// <summary>
    /// True while a check the user started is pending. It makes NothingNew report up-to-date, while
    /// automatic checks leave it false and stay silent.
    /// </summary>
    private static bool userAsked;
    /// <summary>
    /// While downloading or installing is set, new offers are ignored and CheckNow only brings the
    /// window forward.
    /// </summary>
    private static bool downloading;
    private static bool installing;
    /// <summary>
    /// Incremented for each user check and each download, so FailedWithoutDetails can tell whether
    /// a detailed failure already arrived for the current attempt.
    /// </summary>
    private static int attempt;
    /// <summary>
    /// Filled by Launch when the installer process can't start, and read by Install after the
    /// native install call returns.
    /// </summary>
    private static string? launchProblem;
    /// <summary>
    /// The offer being shown or downloaded; it is cleared on Later, cancel and failure, so late
    /// progress or install events are ignored.
    /// </summary>
    private static Offer? offer;
    /// <summary>
    /// The single update window on screen, or null once it has closed.
    /// </summary>
    private static UpdateWindow? window;

    /// <summary>
    /// ReadOffer puts the short display version in Version, falling back to the full version, and
    /// puts the full version in Build.
    /// </summary>
    public sealed record Offer(string Version, string Build);

    private sealed record Failure(
        int Code,
        string Stage,
        string Message,
        uint Win32Error,
        int HttpStatus)
    {
        /// <summary>
        /// Empty parts are dropped. For example, stage "download", HTTP 404, Win32 error 0 and
        /// message " timeout " give "download · HTTP 404 · timeout".
        /// </summary>
        public string Diagnostic
        {
            get
            {
                return string.Join(" · ", new[]
                {
                    Stage,
                    HttpStatus > 0 ? $"HTTP {HttpStatus}" : "",
                    Win32Error > 0 ? $"Win32 {Win32Error}" : "",
                    Message.Trim()
                }.Where(part => part.Length > 0));
            }
        }
    }

    public static string Version => $"{AppVersion.Major}.{AppVersion.Minor}.{AppVersion.Build}";
    private static string BuildNumber => AppVersion.Revision.ToString(CultureInfo.InvariantCulture);
    private static string Feed => "https://appcast.example/win/version.xml";

    /// <summary>
    /// When the library can't load, this reports false and ignores writes; otherwise it reads and
    /// writes the native setting directly.
    /// </summary>
    public static bool ChecksAutomatically
    {
        get { return Configure() && win_sparkle_get_automatic_check_for_updates() == 1; }
        set { if (Configure()) win_sparkle_set_automatic_check_for_updates(value ? 1 : 0); }
    }

    public static void Start()
    {
        // The started guard limits init to one call, even when CheckNow runs Start repeatedly.
        if (started || !Configure()) return;
        started = true;
        win_sparkle_init();
    }

    public static void Stop()
    {
        // Cleanup only pairs with an init that actually ran.
        if (started) win_sparkle_cleanup();
    }

    public static void CheckNow()
    {
        if (!Configure())
        {
            // The library failed to load, so the user gets an error instead of a check.
            AlertWindow.ShowError(Owner, Locale.Localized("UpdateError"), Locale.Localized("UpdateMissing"));
            return;
        }
        // A running download or install is left alone, and the existing window is just brought
        // forward.
        if (downloading || installing) { window?.Activate(); return; }
        attempt++;
        userAsked = true;
        // The window shows the checking state first. Its cancel action only clears userAsked, so a
        // later no-update answer stays silent.
        Show(shown => shown.ShowChecking(() => userAsked = false));
        Start();
        // Results come back through the host callbacks registered in Configure.
        win_sparkle_check_update_with_host_ui();
    }

    private static bool Configure()
    {
        if (configured) return true;
        try
        {
            // Identity, feed and callbacks are all set here before Start can call init, because
            // Start only proceeds once this returns true.
            win_sparkle_set_registry_path(RegistryPath);
            win_sparkle_set_appcast_url(Feed);
            win_sparkle_set_app_details("MelsaVel, Inc", "DrataFen", Version);
            win_sparkle_set_app_build_version(BuildNumber);
            SendServerHeaders();
            // Headers are sent again whenever the license changes, so later requests carry the
            // current license headers.
            LicenseStore.Shared.LicenseChanged += SendServerHeaders;
            win_sparkle_set_can_shutdown_callback(CanShutdown);
            win_sparkle_set_shutdown_request_callback(ShutdownRequested);
            win_sparkle_set_host_update_available_callback(UpdateAvailable);
            win_sparkle_set_host_no_update_callback(NoUpdate);
            win_sparkle_set_host_download_progress_callback(DownloadProgress);
            win_sparkle_set_host_update_downloaded_callback(UpdateDownloaded);
            win_sparkle_set_host_update_error_callback(UpdateError);
            win_sparkle_set_host_update_error_details_callback(UpdateErrorDetails);
            win_sparkle_set_user_run_installer_callback(RunInstaller);
            // Automatic checks default to on only when no CheckForUpdates value is stored yet; a
            // stored choice is left as is.
            using (var settings = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryPath))
            {
                if (settings?.GetValue("CheckForUpdates") == null)
                    win_sparkle_set_automatic_check_for_updates(1);
            }
            configured = true;
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            Log("WinSparkle didn't load: " + exception.Message);
        }
        return configured;
    }

    private static void SendServerHeaders()
    {
        // Clearing first means headers that the license no longer lists are not sent again.
        win_sparkle_clear_http_headers();
        foreach (var (name, value) in LicenseStore.Shared.ServerHeaders)
            win_sparkle_set_http_header(name, value);
    }

    private static void Found(Offer found)
    {
        userAsked = false;
        // An offer arriving during a download or install is ignored, so the running stage keeps
        // its own offer.
        if (downloading || installing) return;
        offer = found;
        // Read now so the offer can say whether accepting it will stop containers.
        var stopsContainers = ContainerService.Shared.StopsForUpdate;
        Show(shown => shown.ShowOffer(found, stopsContainers, () => Download(found), Later));
    }

    private static void NothingNew()
    {
        // A check that the user didn't ask for shows nothing when there is no update.
        if (!userAsked) return;
        userAsked = false;
        window?.ShowUpToDate(Version);
    }

    private static void Later()
    {
        offer = null;
        win_sparkle_postpone_current_update();
    }

    private static void Download(Offer chosen)
    {
        // A new attempt number keeps a failure recorded during the check from suppressing a
        // generic failure for this download.
        attempt++;
        // Any result other than 1 means the download didn't start; the failure screen then offers
        // a fresh check.
        if (win_sparkle_download_update() != 1)
        {
            Show(shown => shown.ShowFailure(Locale.Localized("UpdateDownloadFailed"), "", CheckNow));
            return;
        }
        downloading = true;
        // Progress shows 0 of 0 until the first progress callback arrives.
        Show(shown => shown.ShowDownloading(chosen, 0, 0, CancelDownload));
    }

    private static void CancelDownload()
    {
        if (!downloading) return;
        downloading = false;
        offer = null;
        win_sparkle_cancel_update_download();
    }

    private static void Downloaded(ulong received, ulong total)
    {
        // Progress arriving after a cancel or a failure is dropped, because downloading is already
        // false by then.
        if (!downloading) return;
        if (offer is { } current) window?.ShowDownloading(current, received, total, CancelDownload);
    }

    private static async Task Install()
    {
        // Runs once per download: downloading is cleared just below, so a repeated downloaded
        // event returns early.
        if (!downloading || offer is not { } ready) return;
        downloading = false;
        installing = true;
        Show(shown => shown.ShowInstalling(ready));
        var containers = ContainerService.Shared;
        // Containers are stopped before the installer is launched, and they are resumed only if it
        // fails to start.
        await containers.StopForUpdate();
        // Cleared so that a message left from an earlier launch doesn't appear in this failure.
        launchProblem = null;
        // The native call runs on the thread pool, which keeps the UI thread free. A result of 1
        // leaves installing set and the window on the installing screen; launchProblem is set only
        // by Launch, the registered run-installer callback.
        if (await Task.Run(() => win_sparkle_install_downloaded_update()) == 1)
            return;
        installing = false;
        containers.ResumeAfterUpdate();
        Log("The installer didn't start: " + (launchProblem ?? "WinSparkle refused"));
        Show(shown => shown.ShowFailure(string.Format(Locale.Localized("UpdateInstallerFailed"), launchProblem ?? ""), "", CheckNow));
    }

    private static int Launch(string file)
    {
        try
        {
            // A matching per-user uninstall entry selects /CURRENTUSER. Anything else, including a
            // missing entry, selects /ALLUSERS.
            var scope = IsPerUserInstall ? "/CURRENTUSER" : "/ALLUSERS";
            // The process handle is disposed at once; only a successful start matters here.
            using var launched = Process.Start(new ProcessStartInfo(
                file,
                InstallerArguments + " " + scope)
            { UseShellExecute = true });
            // These are the values handed back to the native caller: 1 for started, and -1 for
            // failed with the reason kept in launchProblem.
            return 1;
        }
        catch (Exception exception) when (
            exception is System.ComponentModel.Win32Exception or InvalidOperationException
            or IOException or UnauthorizedAccessException or SecurityException)
        {
            launchProblem = exception.Message;
            return -1;
        }
    }

    private static bool IsPerUserInstall
    {
        get
        {
            using var uninstall = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall\DrataFen_is1");
            // Trailing backslashes are trimmed and case is ignored. For example, "C:\Apps\DrataFen\"
            // matches "c:\apps\dratafen", so only a per-user uninstall entry that points at this very
            // folder counts.
            return uninstall?.GetValue("Inno Setup: App Path") is string location
                && string.Equals(location.TrimEnd('\\'),
                    AppContext.BaseDirectory.TrimEnd('\\'),
                    StringComparison.OrdinalIgnoreCase);
        }
    }

    private static async Task FailedWithoutDetails(int code)
    {
        // Waits briefly for a detailed error and drops this code-only failure if Failed already
        // ran for the same attempt. For example, attempt 3 fails, details arrive after 100 ms and
        // set failedAttempt to 3, so nothing more happens at 300 ms.
        var failing = attempt;
        await Task.Delay(300);
        if (failedAttempt != failing) Failed(new Failure(code, "", "", 0, 0));
    }

    /// <summary>
    /// Attempt number of the last reported failure, or -1 before any failure.
    /// </summary>
    private static int failedAttempt = -1;

    private static void Failed(Failure failure)
    {
        failedAttempt = attempt;
        Log("update error " + failure.Code + (failure.Diagnostic.Length > 0 ? ": " + failure.Diagnostic : ""));
        // Captured before the flags are reset, so the message names a download or a check
        // correctly.
        var failedDownload = downloading;
        // A failure the user can't see, such as one from an automatic check with no window open,
        // is only logged.
        var visible = userAsked || downloading || installing || window is not null;
        userAsked = false;
        downloading = false;
        installing = false;
        offer = null;
        if (!visible) return;
        var message = Locale.Localized(failedDownload ? "UpdateDownloadFailed" : "UpdateCheckFailed");
        Show(shown => shown.ShowFailure(message, failure.Diagnostic, CheckNow));
    }

    private static Window? Owner
    {
        get
        {
            var main = Application.Current?.MainWindow;
            // A hidden main window is not used as owner; Show then centers the update window on
            // screen.
            return main is { IsVisible: true } ? main : null;
        }
    }

    private static void Show(Action<UpdateWindow> present)
    {
        // One window is reused across stages. present rewrites its content, a minimized window is
        // restored, and the window is activated.
        var shown = window;
        if (shown is not null)
        {
            present(shown);
            if (shown.WindowState == WindowState.Minimized) shown.WindowState = WindowState.Normal;
            shown.Activate();
            return;
        }
        shown = new UpdateWindow();
        var owner = Owner;
        if (owner is not null) shown.Owner = owner;
        else shown.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        present(shown);
        // The identity check keeps an older window that closes late from clearing a newer one.
        shown.Closed += (_, _) => { if (window == shown) window = null; };
        window = shown;
        shown.Show();
        shown.Activate();
    }

    /// <summary>
    /// Posts the action without waiting for it, and does nothing when no WPF application exists.
    /// </summary>
    private static void OnUi(Action action)
    {
        (Application.Current as DispatcherObject)?.Dispatcher.BeginInvoke(action);
    }

    /// <summary>
    /// Serializes rotation and appending, so that two writers can't interleave.
    /// </summary>
    private static readonly object LogGate = new();

    private static Offer ReadOffer(nint info)
    {
        var update = Marshal.PtrToStructure<UpdateInfo>(info);
        var version = Marshal.PtrToStringUTF8(update.Version) ?? "";
        var shortVersion = Marshal.PtrToStringUTF8(update.ShortVersion);
        return new Offer(string.IsNullOrWhiteSpace(shortVersion) ? version : shortVersion!, version);
    }

    /// <summary>
    /// Missing stage or message pointers become empty strings, which Diagnostic then leaves out.
    /// </summary>
    private static Failure ReadFailure(nint info)
    {
        var error = Marshal.PtrToStructure<ErrorInfo>(info);
        return new Failure(
            error.ErrorCode,
            Marshal.PtrToStringUTF8(error.Stage) ?? "",
            Marshal.PtrToStringUTF8(error.Message) ?? "",
            error.Win32Error,
            error.HttpStatus);
    }

    private static void Log(string line)
    {
        lock (LogGate)
        {
            try
            {
                var directory = Path.Combine(FilePaths.AppData, "Logs");
                Directory.CreateDirectory(directory);
                var file = Path.Combine(directory, "Updates.log");
                var current = new FileInfo(file);
                // Past 262144 bytes the log is moved to Updates.1.log, overwriting any older copy,
                // so at most two log files exist.
                if (current is { Exists: true, Length: > 256 * 1024 })
                    File.Move(file, Path.Combine(directory, "Updates.1.log"), true);
                File.AppendAllText(file, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}{Environment.NewLine}");
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Losing an update log must never disturb the product itself.
            }
        }
    }

    /// <summary>
    /// Every callback delegate is marshalled as a cdecl function pointer.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ShutdownCallback();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int CanShutdownCallback();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void UpdateErrorCallback(int code);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void UpdateAvailableCallback(nint info);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void NoUpdateCallback();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void DownloadProgressCallback(ulong received, ulong total);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void UpdateDownloadedCallback(nint file);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I4)]
    private delegate int RunInstallerCallback([MarshalAs(UnmanagedType.LPWStr)] string file);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void UpdateErrorDetailsCallback(nint info);

    /// <summary>
    /// Field order and types mirror the native struct that PtrToStructure reads sequentially, with
    /// StructSize first; UpdateInfo follows the same rule.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ErrorInfo
    {
        public int StructSize;
        public int ErrorCode;
        public nint Stage;
        public nint Message;
        public nint Url;
        public uint Win32Error;
        public int HttpStatus;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct UpdateInfo
    {
        public int StructSize;
        public nint Version;
        public nint ShortVersion;
        public nint Title;
        public nint Description;
        public nint ReleaseNotesUrl;
        public nint DownloadUrl;
        public nint WebBrowserUrl;
        public nint InstallerArguments;
        public int CriticalUpdate;
    }

    private static readonly Version AppVersion = typeof(Updates).Assembly.GetName().Version ?? new Version(0, 0, 0, 0);
    /// <summary>
    /// Shutdown is always allowed.
    /// </summary>
    private static readonly CanShutdownCallback CanShutdown = () => 1;
    /// <summary>
    /// Quit runs on the UI thread, through OnUi.
    /// </summary>
    private static readonly ShutdownCallback ShutdownRequested = () => OnUi(() => (Application.Current as App)?.Quit());
    /// <summary>
    /// Delegates are kept in static fields so they stay reachable for as long as the native library
    /// holds their function pointers.
    /// </summary>
    private static readonly UpdateAvailableCallback UpdateAvailable = info =>
    {
        var found = ReadOffer(info);
        OnUi(() => Found(found));
    };
    private static readonly NoUpdateCallback NoUpdate = () => OnUi(NothingNew);
    private static readonly DownloadProgressCallback DownloadProgress = (received, total) => OnUi(() => Downloaded(received, total));
    private static readonly UpdateDownloadedCallback UpdateDownloaded = file => OnUi(() => _ = Install());
    /// <summary>
    /// Code-only errors go through FailedWithoutDetails, so a detailed report for the same attempt
    /// takes precedence.
    /// </summary>
    private static readonly UpdateErrorCallback UpdateError = code => OnUi(() => _ = FailedWithoutDetails(code));
    private static readonly UpdateErrorDetailsCallback UpdateErrorDetails = info =>
    {
        var failure = ReadFailure(info);
        OnUi(() => Failed(failure));
    };
    /// <summary>
    /// Launch serves as the run-installer callback, and its int result travels back through the I4
    /// return marshalling.
    /// </summary>
    private static readonly RunInstallerCallback RunInstaller = Launch;

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_init();

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_cleanup();

    /// <summary>
    /// The URL, the registry path and the headers are passed as ANSI strings, while app details and
    /// the build use UTF-16; each CharSet has to match its native signature.
    /// </summary>
    [DllImport(Library, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_set_appcast_url(string url);

    [DllImport(Library, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_set_registry_path(string path);

    [DllImport(Library, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_set_http_header(string name, string value);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_clear_http_headers();

    [DllImport(Library, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_set_app_details(string company, string app, string version);

    [DllImport(Library, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_set_app_build_version(string build);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_set_automatic_check_for_updates(int state);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern int win_sparkle_get_automatic_check_for_updates();

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_check_update_with_host_ui();

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern int win_sparkle_download_update();

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern int win_sparkle_install_downloaded_update();

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_postpone_current_update();

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_cancel_update_download();

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_set_can_shutdown_callback(CanShutdownCallback callback);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_set_shutdown_request_callback(ShutdownCallback callback);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_set_host_update_available_callback(UpdateAvailableCallback callback);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_set_host_no_update_callback(NoUpdateCallback callback);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_set_host_download_progress_callback(DownloadProgressCallback callback);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_set_host_update_downloaded_callback(UpdateDownloadedCallback callback);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_set_host_update_error_callback(UpdateErrorCallback callback);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_set_host_update_error_details_callback(UpdateErrorDetailsCallback callback);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_set_user_run_installer_callback(RunInstallerCallback callback);
}
