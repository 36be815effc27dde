/*
 * Shows a prompt asking the local user whether a requesting computer may connect, and returns a
 * task that resolves to the answer. Ask allows only one prompt at a time, and a second call while
 * one is open resolves to false at once. The window closes itself after 60 seconds. Closing by any
 * path settles the answer as false unless Allow has already set it.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using DrataFen.Source.Remote;
using DrataFen.Source.Windows.Layout;

namespace DrataFen.Source.Windows.Settings;

public partial class AllowComputerWindow : ChromeWindow {
  /// <summary>
  /// Static, so it is shared across every instance; the Closed handler added in Ask clears it.
  /// </summary>
  static bool asking = false;
  readonly LinkRequest request;

  /// <summary>
  /// Every path settles this with TrySetResult, so the first result wins and any later one is
  /// ignored.
  /// </summary>
  readonly TaskCompletionSource<bool> answer = new();
  readonly DispatcherTimer timeout = new() { Interval = TimeSpan.FromSeconds(60) };

  IntPtr handle;
  bool closed;

  [DllImport("user32.dll")]
  private static extern bool FlashWindowEx(ref FlashInfo info);

  struct FlashInfo {
    public uint Size;
    public IntPtr Window;
    public uint Flags, Count, Timeout;
  }

  internal static Task<bool> Ask(LinkRequest request) {
    // Only one of these at a time
    if(asking) return Task.FromResult(false);
    asking = true;

    var window = new AllowComputerWindow(request);
    window.Closed += (_, _) => asking = false;
    window.Show();
    window.Activate();
    window.Flash();
    return window.answer.Task;
  }

  AllowComputerWindow(LinkRequest request) {
    InitializeComponent();
    this.request = request;
    Heading.Text = string.Format(Locale.Localized("WantsToUse"), request.MacName);
    FeatureList.ItemsSource = Enum.GetValues<RemoteFeature>().Where(RemoteControl.Shared.Settings.Allows).Select(f => f.Title()).ToList();

    Claim.Text = string.Format(Locale.Localized("WantsToUseClaim"), ConnectionInfo.Account);
    if(request.SignIn == "dratafenKey") Claim.Visibility = Visibility.Collapsed;

    SourceInitialized += (_, _) => {
      handle = new WindowInteropHelper(this).Handle;
      // The handle exists only once the native window is created, which is why it is registered
      // here rather than in the constructor.
      RemoteGuard.Add(handle);
    };

    timeout.Tick += (_, _) => Close(); // Defaults to "no"
    timeout.Start();

    Closed += (_, _) => {
      closed = true;
      timeout.Stop();
      RemoteGuard.Remove(handle);
      answer.TrySetResult(false);
    };
  }

  async void Allow(object sender, RoutedEventArgs e) {
    timeout.Stop();
    DontAllowButton.IsEnabled = AllowButton.IsEnabled = false;
    // The timer is stopped and both buttons disabled before awaiting, so neither a timeout nor a
    // second click can close the window during the owner check.
    answer.TrySetResult(await OwnerCheck.Ask(this, string.Format(Locale.Localized("OwnerAllow"), request.MacName)));
    if(!closed) Close();
  }

  void DontAllow(object sender, RoutedEventArgs e) => Close();

  void Flash() { // Flash the title bar/taskbar
    var info = new FlashInfo {
      Size = (uint)Marshal.SizeOf<FlashInfo>(),
      Window = new WindowInteropHelper(this).Handle,
      Flags = 0x00000003 | 0x0000000c, // FLASHW_ALL | FLASHW_TIMERNOFG
      Count = 0,
    };
    FlashWindowEx(ref info);
  }
}
