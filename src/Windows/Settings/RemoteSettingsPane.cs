/*
 * Builds the remote control settings pane and keeps it current. It covers the main switch,
 * unattended access, connection details, the Tailscale and Cloudflare tunnels, the SSH key,
 * per-feature switches, approved computers and an activity popup. While the pane is visible inside
 * a window, it listens to the shared RemoteControl, Tunnels, license store, activity log and the
 * window's activation, and each event redraws the affected sections by clearing and refilling
 * their row panels. Turning on the main switch, unattended access, a tunnel or a feature, or
 * turning off asking for each connection, first awaits an owner confirmation through Verified. A
 * declined confirmation redraws the section or resets the switch, so the controls match the saved
 * settings again. Slow checks run through Task.Run, and their results are applied back on the UI
 * thread after the await.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using DrataFen.Source.Service;
using DrataFen.Source.Windows.Layout;

using DrataFen.Source.Remote;

namespace DrataFen.Source.Windows.Settings;

// The Remote control pane: confirmations, visible automation names, and
// refreshes after setup actions finish.
public partial class RemoteSettingsPane : UserControl {
    /// <summary>
    /// Shared instances whose PropertyChanged events are subscribed in Follow and removed in
    /// StopFollowing.
    /// </summary>
    private readonly RemoteControl remote = RemoteControl.Shared;
    private readonly Tunnels tunnels = Tunnels.Shared;
    /// <summary>
    /// The tunnel kind picked in the chooser, which can differ from the saved kind until it is
    /// applied; it starts from the saved kind, or "quick" when the tunnel is off.
    /// </summary>
    private string cloudflareChoice = RemoteControl.Shared.Settings.Cloudflare ?? "quick";
    /// <summary>
    /// Non-null only while the pane is subscribed. Follow and StopFollowing test it as a flag, so
    /// handlers are added at most once and removed only if they were added.
    /// </summary>
    private Window? host;
    /// <summary>
    /// Counter behind the tickets in RefreshState. Only the newest firewall check may update the
    /// state line.
    /// </summary>
    private int refreshes = 0;
    /// <summary>
    /// Message shown under the Cloudflare rows; picking a kind in the chooser or saving a valid
    /// token clears it.
    /// </summary>
    private string? tokenProblem;
    /// <summary>
    /// Null until FindInternetAddress answers. ShowConnectRows then shows the localized "not found"
    /// text in its place.
    /// </summary>
    private string? internetAddress = null;

    /// <summary>
    /// Shared by the connect row labels, the indent of their notes, and the computer column of the
    /// activity rows, so these line up.
    /// </summary>
    private const double LabelWidth = 120;

    public RemoteSettingsPane() {
        InitializeComponent();

        // Visibility drives the subscriptions, so a hidden pane stops reacting to changes and
        // starts again, with a full redraw, when it is shown.
        IsVisibleChanged += (_, _) => {
            if (IsVisible) {
                Follow();
            } else {
                StopFollowing();
            }
        };

        // Unloading also ends the subscriptions, so events from the shared objects do not keep
        // calling into a pane that has left the tree.
        Unloaded += (_, _) => StopFollowing();
    }

    private void Follow() {
        // Already following: a second visible signal must not add the handlers twice.
        if (host != null) {
            return;
        }
        host = Window.GetWindow(this);
        // The pane is not in a window yet, so nothing is subscribed and host stays null. Follow
        // runs again the next time IsVisible turns true.
        if (host == null) {
            return;
        }
        remote.PropertyChanged += RemoteChanged;
        tunnels.PropertyChanged += TunnelsChanged;
        LicenseStore.Shared.PolicyChanged += Refresh;
        ActivityLog.Appended += ActivityAppended;
        host.Activated += HostActivated;
        // The events report only later changes, so every section is drawn once now.
        Refresh();
        // Started without waiting; the connect rows are drawn again when the address arrives.
        FindInternetAddress();
    }

    // The internet address takes a while to find. The address line shows
    // "not found" until this answers, then redraws the rows.
    private async void FindInternetAddress() {
        // The answer is kept even if the pane stopped following meanwhile. In that case the rows
        // are not redrawn now, and the address shows on the next ShowConnectRows.
        internetAddress = await ConnectionInfo.InternetAddress();
        if (host != null) {
            ShowConnectRows(remote.Settings);
        }
    }

    /// <summary>
    /// Formats the localized reason with the values (for example, a feature's title) and asks the
    /// owner through OwnerCheck for the pane's window. True means the owner confirmed.
    /// </summary>
    private Task<bool> Verified(string reason, params object[] values) =>
        OwnerCheck.Ask(Window.GetWindow(this), string.Format(Locale.Localized(reason), values));

    private void StopFollowing() {
        if (host == null) {
            return;
        }
        // Removes exactly the handlers Follow added, then clears host so Follow can subscribe
        // again later.
        remote.PropertyChanged -= RemoteChanged;
        tunnels.PropertyChanged -= TunnelsChanged;
        LicenseStore.Shared.PolicyChanged -= Refresh;
        ActivityLog.Appended -= ActivityAppended;
        host.Activated -= HostActivated;
        host = null;
        // The popup is closed so it does not stay open over a pane that no longer refreshes it.
        ActivityPopup.IsOpen = false;
    }

    // Coming back to the window checks the state line and unattended access again.
    private void HostActivated(object? sender, EventArgs e) {
        // These sections read system state (firewall, startup apps, sign-in and power) that raises
        // no event here, so the window's activation is the cue to read them again.
        RefreshState(remote.Settings);
        ShowUnattended(remote.Settings);
    }

    /// <summary>
    /// Any property change of RemoteControl redraws the whole pane.
    /// </summary>
    private void RemoteChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => Refresh();

    /// <summary>
    /// Tunnel changes redraw only the two tunnel sections, using the settings as they are now.
    /// </summary>
    private void TunnelsChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) {
        var settings = remote.Settings;
        ShowTailscale(settings);
        ShowCloudflare(settings);
    }

    private void Refresh() {
        var settings = remote.Settings;
        // When the license turns remote control off, the switch shows off and is disabled,
        // whatever settings.IsOn says, and the note explains why.
        var locked = LicensePolicy.IsOff(LicenseFeature.RemoteControl);
        OnSwitch.IsChecked = settings.IsOn && !locked;
        OnSwitch.IsEnabled = !locked;
        LockedNote.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;

        // Each Show method rebuilds its own panel from the same settings snapshot. RefreshState
        // runs last and may still be waiting on the firewall after Refresh returns.
        ShowUnattended(settings);
        ShowConnectRows(settings);
        ShowTailscale(settings);
        ShowCloudflare(settings);
        ShowKey();
        ShowFeatures(settings);
        ShowApproved(settings);
        RefreshState(settings);
    }

    // The state line is filled in once the firewall answers; the ticket keeps
    // a slow older check from changing the window after a newer one.
    private async void RefreshState(RemoteSettings settings) {
        // Every call takes a new ticket, even one that returns early. Example: calls get tickets 5
        // and 6; if the check for 5 finishes after 6 began, it sees refreshes equal to 6 and drops
        // its result.
        var ticket = ++this.refreshes;
        // The sign-in warning is rebuilt each time and appears only while remote control is on and
        // the app is turned off in the startup apps list.
        SignInRows.Children.Clear();
        if (settings.IsOn && SignInStart.TurnedOffInStartupApps()) {
            SignInRows.Children.Add(StatusRow(Locale.Localized("OpenAtSignIn"), false,
                Locale.Localized("OpenAtSignInOff"),
                Locale.Localized("OpenStartupApps"), () => Open("ms-settings:startupapps")));
        }
        // With remote control off, or with a problem reported, the state line is set at once and
        // the firewall is not checked.
        if (!settings.IsOn) {
            ShowState(Locale.Localized("EnableRemoteControl"), "TertiaryTextBrush", false);
            return;
        }
        var problem = remote.Problem;
        if (problem is not null) {
            ShowState(problem, "SystemRedBrush", false);
            return;
        }
        // The port actually listened on wins over the configured one. Example: settings say 22,
        // but the listener reports 2222, so 2222 is checked.
        var port = remote.ListeningPort ?? settings.Port;
        // The firewall query runs on the thread pool so the window stays responsive while it
        // answers.
        var open = await Task.Run(() => WindowsFirewall.IsOpen(port));
        // A newer RefreshState began while this one waited, so its result wins and this one stops.
        if (ticket != this.refreshes) {
            return;
        }
        if (!open) {
            ShowState(Locale.Localized("StateFirewall"), "SystemOrangeBrush", true);
        } else if (remote.Connected is { Count: > 0 } who) {
            ShowState(string.Format(Locale.Localized("StateConnected"),
                                    string.Join(Locale.Localized("QuotedListSeparator"), who)), "SystemGreenBrush", false);
        } else {
            ShowState(Locale.Localized("StateReady"), "SystemGreenBrush", false);
        }
    }

    /// <summary>
    /// Sets the text and the dot colour by resource reference. The allow button shows only when
    /// firewall is true, which only the firewall state passes.
    /// </summary>
    private void ShowState(string text, string dotBrush, bool firewall) {
        StateText.Text = text;
        StateDot.SetResourceReference(Shape.FillProperty, dotBrush);
        AllowFirewallButton.Visibility = firewall ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Turning on disables the switch while the owner confirms and the firewall rule is requested.
    /// The switch is then re-enabled unless the license forbids it. A declined confirmation puts
    /// the switch back to remote.IsOn and skips SetOn. Turning off needs no confirmation.
    /// </summary>
    private async void ToggleOn(object sender, RoutedEventArgs e) {
        var on = OnSwitch.IsChecked == true;
        if (on) {
            OnSwitch.IsEnabled = false;
            var verified = await Verified("OwnerTurnOnRemote");
            if (verified) {
                // The firewall rule is requested before SetOn, so the listener starts with the
                // port already allowed when that worked.
                await AskForFirewallRule();
            }
            OnSwitch.IsEnabled = !LicensePolicy.IsOff(LicenseFeature.RemoteControl);
            if (!verified) {
                OnSwitch.IsChecked = remote.IsOn;
                return;
            }
        }
        remote.SetOn(on);
    }

    /// <summary>
    /// The switch row is rebuilt on every call. The status rows below it exist only while
    /// unattended access is on.
    /// </summary>
    private void ShowUnattended(RemoteSettings settings) {
        UnattendedRows.Children.Clear();

        // True when the license turns remote control off.
        var state = LicensePolicy.IsOff(LicenseFeature.RemoteControl);
        var row = SwitchRow(Locale.Localized("UnattendedAccess"), null, remote.IsUnattended, async on =>
        {
            // Only turning on asks the owner. A decline rebuilds the rows so the switch shows
            // remote.IsUnattended again.
            if (on && !await Verified("OwnerUnattended")) {
                ShowUnattended(remote.Settings);
                return;
            }
            remote.SetUnattended(on);
        });
        // The switch is greyed while remote control is off or not licensed.
        row.IsEnabled = settings.IsOn && !state;
        UnattendedRows.Children.Add(row);
        if (!remote.IsUnattended) {
            return;
        }
        // Exactly one power row and one restart row follow. The restart row is chosen by the first
        // case that holds: automatic sign-in, then HelloOnlySignIn, then waiting.
        var facts = UnattendedState.Read();
        // Green on mains power, orange on battery.
        UnattendedRows.Children.Add(StatusRow(Locale.Localized("UnattendedAwake"), facts.OnPower,
            Locale.Localized(facts.OnPower ? "UnattendedAwakeOnPower" : "UnattendedAwakeOnBattery")));
        var account = ConnectionInfo.Account;
        // Signing in by itself after a restart is the finished case, so this row has no button.
        if (facts.SignsInAfterRestart) {
            UnattendedRows.Children.Add(StatusRow(Locale.Localized("UnattendedRestart"), true,
                string.Format(Locale.Localized("UnattendedSignsIn"), account)));
            return;
        }
        // With HelloOnlySignIn, the row offers the sign-in options page.
        if (facts.HelloOnlySignIn) {
            UnattendedRows.Children.Add(StatusRow(Locale.Localized("UnattendedRestart"), false,
                string.Format(Locale.Localized("UnattendedHelloOnly"), account),
                Locale.Localized("OpenSignInOptions"), () => Open("ms-settings:signinoptions")));
            return;
        }
        // Otherwise the restart waits at the sign-in screen, and the row offers the user accounts
        // program.
        UnattendedRows.Children.Add(StatusRow(Locale.Localized("UnattendedRestart"), false,
            string.Format(Locale.Localized("UnattendedWaits"), account),
            Locale.Localized("OpenUserAccounts"), () => Open("netplwiz.exe")));
    }

    // Opens a Settings page or a program through the shell; one that cannot
    // open does nothing.
    private static void Open(string target) {
        try {
            // UseShellExecute lets the shell open a settings URI or a bare program name, which are
            // not paths to an executable.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        } catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) {
        }
    }

    /// <summary>
    /// Three columns: a dot, the title over the detail, and an optional button. The button appears
    /// only when both its text and its action are given.
    /// </summary>
    private static Grid StatusRow(string title, bool isDone, string detail,
                                  string? button = null, Action? action = null) {
        var row = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var dot = new System.Windows.Shapes.Ellipse {
            Width = 9,
            Height = 9,
            Margin = new Thickness(0, 5, 10, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        // A resource reference, so the colour follows a theme change without a redraw.
        dot.SetResourceReference(Shape.FillProperty, isDone ? "SystemGreenBrush" : "SystemOrangeBrush");
        var text = new StackPanel();
        text.Children.Add(Styled(new TextBlock { Text = title, FontSize = 13 }, "SettingsTitle"));
        text.Children.Add(Styled(new TextBlock { Text = detail }, "SettingsDetail"));
        Grid.SetColumn(text, 1);
        row.Children.Add(dot);
        row.Children.Add(text);
        if (button is not null && action is not null) {
            var fix = Styled(new Button { Content = button, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center }, "SmallPushButtonStyle");
            fix.Click += (_, _) => action();
            Grid.SetColumn(fix, 2);
            row.Children.Add(fix);
        }
        return row;
    }

    /// <summary>
    /// Handler for the allow button that appears with the firewall state.
    /// </summary>
    private async void AllowInFirewall(object sender, RoutedEventArgs e) {
        await AskForFirewallRule();
    }

    /// <summary>
    /// Checks the port again before asking, so Allow runs only while the port is still closed. The
    /// button stays disabled during both calls, and RefreshState then shows the outcome.
    /// </summary>
    private async Task AskForFirewallRule() {
        var port = remote.ListeningPort ?? remote.Settings.Port;
        AllowFirewallButton.IsEnabled = false;
        if (!await Task.Run(() => WindowsFirewall.IsOpen(port))) {
            await Task.Run(WindowsFirewall.Allow);
        }
        AllowFirewallButton.IsEnabled = true;
        RefreshState(remote.Settings);
    }

    /// <summary>
    /// Draws, in order: the computer name, one row per local address (none if the list is empty),
    /// the internet address with a note naming the port, the port, the account, the host key with a
    /// note, and the keys file with an edit button.
    /// </summary>
    private void ShowConnectRows(RemoteSettings settings) {
        ConnectRows.Children.Clear();

        var all = ConnectionInfo.Addresses;
        AddRow("ConnectComputer", ConnectionInfo.ComputerName);
        foreach (var address in all) {
            AddRow("ConnectAddress", address);
        }
        // Same port choice as RefreshState, so the note and the port row agree with the firewall
        // check.
        var port = remote.ListeningPort ?? settings.Port;
        AddRow("ConnectInternetAddress", internetAddress ?? Locale.Localized("NotFound"),
               note: string.Format(Locale.Localized("ConnectInternetAddressDetail"), port));
        AddRow("ConnectPort", port.ToString());
        AddRow("ConnectAccount", ConnectionInfo.Account);
        AddRow("ConnectHostKey", remote.HostKeyFingerprint,
               note: Locale.Localized("ConnectHostKeyDetail"));
        // The last entry of KeyFiles is the file shown and edited.
        var keys = RemoteControl.KeyFiles.Last();
        AddRow("ConnectKeys", keys, button: "EditKeys", action: () => {
            // Creates the folder and an empty file when they are missing, so the editor opens an
            // existing file. The path is quoted so spaces in it survive.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(keys)!);
            if (!File.Exists(keys)) {
                File.WriteAllText(keys, "");
            }
            Process.Start(new ProcessStartInfo("notepad.exe", $"\"{keys}\"") { UseShellExecute = true });
        });
    }

    /// <summary>
    /// Adds one row to ConnectRows: the localized label, the value, and either a copy icon or the
    /// named button. A note, when given, goes below it, indented by LabelWidth to sit under the
    /// value.
    /// </summary>
    private void AddRow(string label, string value, string? button = null, Action? action = null,
                        string? note = null) {
        var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(LabelWidth) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var name = new TextBlock { Text = Locale.Localized(label), VerticalAlignment = VerticalAlignment.Center, FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,0,8,0) };
        name.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
        row.Children.Add(name);
        // A row without a button gets a copy icon, and the value's margin is narrowed to match.
        row.Children.Add(ValueText(value, copyIcon: button is null));
        row.Children.Add(RowButton(value, button, action));
        ConnectRows.Children.Add(row);
        if (note is not null) {
            ConnectRows.Children.Add(Styled(new TextBlock {
                Text = note,
                Margin = new Thickness(LabelWidth, 0, 0, 4)
            }, "SettingsDetail"));
        }
    }

    // The Tailscale switch and, once it is on, signing in, approval, or the
    // name and who may connect.
    private void ShowTailscale(RemoteSettings settings) {
        // Rebuilds the section. The switch row is always present, and the rows below it only while
        // the Tailscale setting is on.
        TailscaleRows.Children.Clear();
        var t = tunnels.Tailscale;
        // The first test that holds picks the text. Example: Tailscale on, remote on, phase
        // NeedsApproval gives the waiting-for-approval text. Any unlisted phase reads as starting.
        var detail = !settings.Tailscale ? Locale.Localized("TunnelOff") :
            !settings.IsOn ? Locale.Localized("TailscaleNeedsRemote") :
            t.Phase switch {
                TunnelPhase.Running => Locale.Localized(settings.TailnetMembers ? "TailscaleTailnetCanConnect" : "TailscaleDevicesCanConnect"),
                TunnelPhase.NeedsLogin => Locale.Localized("TailscaleNotSignedIn"),
                TunnelPhase.NeedsApproval => Locale.Localized("TailscaleWaitingApproval"),
                _ => Locale.Localized("TunnelStartingShort"),
            };
        // Turning on asks the owner, and a decline redraws so the switch is off again. Turning off
        // applies at once.
        TailscaleRows.Children.Add(SwitchRow("Tailscale", detail, settings.Tailscale,
            async on =>
            {
                if (on && !await Verified("OwnerTailscale")) {
                    ShowTailscale(remote.Settings);
                    return;
                }
                remote.SetTailscale(on);
            }));
        if (!settings.Tailscale) {
            return;
        }

        switch (t.Phase) {
        case TunnelPhase.NeedsLogin:
            // While a sign-in page is awaited, a waiting line takes the place of the sign-in
            // button.
            TailscaleRows.Children.Add(tunnels.WaitsForSignInPage ?
                Styled(new TextBlock { Text = Locale.Localized("TailscaleOpeningSignInPage"), Margin = new Thickness(0, 8, 0, 0) }, "SettingsDetail") :
                ActionRow(Locale.Localized("TailscaleSignIn"), Locale.Localized("TailscaleSignInDetail"),
                          Locale.Localized("SignInEllipsis"), () => tunnels.SignIn()));
            break;
        case TunnelPhase.NeedsApproval:
            TailscaleRows.Children.Add(ActionRow(Locale.Localized("TailscaleApprovalDetail"), null,
                                  Locale.Localized("OpenAdminConsole"),
                                  () => Process.Start(new ProcessStartInfo("https://login.tailscale.com/admin/machines") { UseShellExecute = true })));
            break;
        case TunnelPhase.Running:
            // The DNS name is preferred, then the plain name, then an empty value.
            var hostName = t.DnsName ?? t.Name ?? "";
            TailscaleRows.Children.Add(ValueRow("TailscaleName", hostName));
            TailscaleRows.Children.Add(Styled(new TextBlock { Text = Locale.Localized("TailscaleNameDetail") }, "SettingsDetail"));
            // The account row appears only when the account is known. Its sign-out goes through an
            // alert with a cancel button.
            if (t.Account is { } account) {
                TailscaleRows.Children.Add(ValueRow("ConnectAccount", account, button: "SignOutEllipsis", action: () => AlertWindow.Show(Window.GetWindow(this),
                    Locale.Localized("TailscaleSignOutTitle"),
                    Locale.Localized("TailscaleSignOutDetail"),
                    new AlertButton(Locale.Localized("SignOut"), () => tunnels.SignOut()),
                    new AlertButton(Locale.Localized("Cancel"), IsCancel: true))));
            }
            var members = Styled(new CheckBox { Content = Locale.Localized("AnyoneInTailnet"), IsChecked = settings.TailnetMembers, Margin = new Thickness(0, 10, 0, 0) }, "CheckStyle");
            // Turning the tailnet option on asks the owner, and a decline redraws so the box is
            // unchecked. Unchecking applies at once.
            members.Click += async (_, _) => {
                var on = members.IsChecked == true;
                if (on && !await Verified("OwnerTailnet")) {
                    ShowTailscale(remote.Settings);
                    return;
                }
                remote.SetTailnetMembers(on);
            };
            TailscaleRows.Children.Add(members);
            TailscaleRows.Children.Add(Styled(new TextBlock {
                Text = Locale.Localized("AnyoneInTailnetDetail"),
                Margin = new Thickness(19, 2, 0, 0)
            }, "SettingsDetail"));
            break;
        default:
            TailscaleRows.Children.Add(Styled(new TextBlock { Text = Locale.Localized("TailscaleStarting"), Margin = new Thickness(0, 8, 0, 0) }, "SettingsDetail"));
            break;
        }
        // At most one problem line: the tunnel's own problem first, then a sign-in problem, then a
        // helper problem.
        var problem = t.Problem ?? tunnels.SignInProblem ?? tunnels.HelperProblem;
        if (problem is not null) {
            TailscaleRows.Children.Add(ProblemText(problem));
        }
    }

    // The Cloudflare Tunnel switch, the kind of tunnel, the token for one's
    // own tunnel, and the address it answered with.
    private void ShowCloudflare(RemoteSettings settings) {
        // Rebuilds the switch, the kind chooser, the token box for "own", any token problem, and,
        // while the tunnel is on, its address or progress and problem.
        CloudflareRows.Children.Clear();
        var t = tunnels.Cloudflare;
        // The saved kind, or null while the tunnel is off.
        var current = settings.Cloudflare;
        var hasToken = CloudflareToken.Load() is not null;
        // Off gives the off text, remote control off gives its note, and otherwise the phase
        // decides. Any phase other than running or failed reads as starting.
        var detail = current is null ? Locale.Localized("TunnelOff") :
            !settings.IsOn ? Locale.Localized("CloudflareNeedsRemote") :
            t.Phase switch {
                TunnelPhase.Running => Locale.Localized("CloudflareConnected"),
                TunnelPhase.Failed => Locale.Localized("CloudflareNotConnected"),
                _ => Locale.Localized("TunnelStartingShort"),
            };
        CloudflareRows.Children.Add(SwitchRow("Cloudflare Tunnel", detail, current is not null,
            async on =>
            {
                // Turning off applies at once without a confirmation.
                if (!on) {
                    remote.SetCloudflare(null);
                } else if (cloudflareChoice == "own" && CloudflareToken.Load() is null) {
                    // Your own tunnel needs a pasted token before it can turn on.
                    tokenProblem = Locale.Localized("TunnelPasteTokenFirst");
                    // The setting stays unchanged, so the redraw shows the switch off again with
                    // the problem below.
                    ShowCloudflare(remote.Settings);
                } else {
                    await SetCloudflare(cloudflareChoice);
                }
            }));

        // The chooser shows the picked kind, not necessarily the saved one.
        var choice = Styled(new Button { Content = TunnelKindName(cloudflareChoice), Width = 180 }, "Chooser");
        choice.Click += (_, _) => {
            // The menu is built on each click and matches the chooser's width.
            var menu = new ContextMenu { PlacementTarget = choice, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
                                         MinWidth = choice.ActualWidth };
            foreach (var kind in new[] { "quick", "own" }) {
                var item = new MenuItem { Header = TunnelKindName(kind), IsChecked = kind == cloudflareChoice };
                item.Click += (_, _) => {
                    cloudflareChoice = kind;
                    tokenProblem = null;
                    // Applies at once only when the tunnel is on, the kind differs, and the kind
                    // is quick or a token exists. Example: on as quick, the user picks own without
                    // a token. Only cloudflareChoice changes, and the token box appears.
                    if (current is not null && current != kind &&
                        (kind == "quick" || CloudflareToken.Load() is not null)) {
                        SetCloudflare(kind);
                    } else {
                        ShowCloudflare(remote.Settings);
                    }
                };
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        };
        var kindRow = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        kindRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        kindRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        kindRow.Children.Add(Styled(new TextBlock {
            Text = Locale.Localized("CloudflareTunnelKind"),
            VerticalAlignment = VerticalAlignment.Center
        }, "SettingsTitle"));
        // The chooser is named after its label for screen readers.
        AutomationProperties.SetName(choice, Locale.Localized("CloudflareTunnelKind"));
        Grid.SetColumn(choice, 1);
        kindRow.Children.Add(choice);
        CloudflareRows.Children.Add(kindRow);
        // The token section is shown for the picked kind, so a token can be saved before the own
        // tunnel is turned on.
        if (cloudflareChoice == "own") {
            CloudflareRows.Children.Add(Styled(new TextBlock { Text = Locale.Localized("CloudflareToken"), Margin = new Thickness(0, 12, 0, 0) }, "SettingsTitle"));
            // The detail text names the port the tunnel is to forward to, using the same port
            // choice as elsewhere.
            CloudflareRows.Children.Add(Styled(new TextBlock {
                Text = string.Format(Locale.Localized("CloudflareTokenDetail"),
                                     remote.ListeningPort ?? settings.Port)
            }, "SettingsDetail"));
            var tokenRow = new Grid { Margin = new Thickness(0, 6, 0, 0) };
            tokenRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            tokenRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            tokenRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The box never shows the saved token; it always starts empty.
            var token = new PasswordBox { Height = 26, VerticalContentAlignment = VerticalAlignment.Center };
            // The box starts empty, so a prompt behind it says whether a token
            // is already saved.
            AutomationProperties.SetName(token, Locale.Localized("CloudflareToken"));
            var prompt = Styled(new TextBlock {
                Text = Locale.Localized(hasToken ? "Saved" : "PasteFromCloudflare"),
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false,
                FontSize = 13
            }, "SettingsDetail");
            // The prompt shows only while the box is empty.
            token.PasswordChanged += (_, _) => prompt.Visibility = token.Password.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            var save = Styled(new Button { Content = Locale.Localized("Save"), Margin = new Thickness(8, 0, 0, 0) }, "SmallPushButtonStyle");
            save.Click += (_, _) => {
                // A value that does not parse sets a problem and leaves any saved token in place.
                var parsed = CloudflareToken.From(token.Password);
                if (parsed is null) {
                    tokenProblem = Locale.Localized("TunnelNotAToken");
                    ShowCloudflare(remote.Settings);
                    return;
                }
                tokenProblem = null;
                CloudflareToken.Save(parsed);
                // If own is already the saved kind, it is applied again through the confirmation.
                // Otherwise the token is only saved, and the tunnel is not turned on.
                if (remote.Settings.Cloudflare == "own") {
                    SetCloudflare("own");
                } else {
                    ShowCloudflare(remote.Settings);
                }
            };
            Grid.SetColumn(save, 1);
            tokenRow.Children.Add(token);
            tokenRow.Children.Add(prompt);
            tokenRow.Children.Add(save);
            if (hasToken) {
                var forget = Styled(new Button { Content = Locale.Localized("Forget"), Margin = new Thickness(8, 0, 0, 0) }, "SmallPushButtonStyle");
                forget.Click += (_, _) => {
                    // Without a token the own tunnel cannot run, so an own tunnel is turned off.
                    // Otherwise the section only redraws.
                    CloudflareToken.Delete();
                    if (remote.Settings.Cloudflare == "own") {
                        remote.SetCloudflare(null);
                    } else {
                        ShowCloudflare(remote.Settings);
                    }
                };
                Grid.SetColumn(forget, 2);
                tokenRow.Children.Add(forget);
            }
            CloudflareRows.Children.Add(tokenRow);
        }
        // The token problem shows whether the tunnel is on or off.
        if (tokenProblem is not null) {
            CloudflareRows.Children.Add(ProblemText(tokenProblem));
        }
        if (current is not null) {
            // The address wins. Without an address and without failure, a progress line shows the
            // phase, and a download names its version or nothing.
            if (t.Address is { } address) {
                CloudflareRows.Children.Add(ValueRow("TunnelAddress", address));
                CloudflareRows.Children.Add(Styled(new TextBlock { Text = Locale.Localized(current == "quick" ?
                    "TunnelAddressQuickDetail" : "TunnelAddressOwnDetail") }, "SettingsDetail"));
            } else if (t.Phase != TunnelPhase.Failed) {
                var what = t.Phase switch {
                    TunnelPhase.Checking => Locale.Localized("CloudflareChecking"),
                    TunnelPhase.Downloading => string.Format(Locale.Localized("CloudflareDownloading"), t.Version ?? ""),
                    _ => Locale.Localized("CloudflareStarting"),
                };
                CloudflareRows.Children.Add(Styled(new TextBlock { Text = what, Margin = new Thickness(0, 8, 0, 0) }, "SettingsDetail"));
            }
            var problem = t.Problem ?? tunnels.HelperProblem;
            if (problem is not null) {
                CloudflareRows.Children.Add(ProblemText(problem));
            }
        }
        // The footer follows the picked kind, not the saved one.
        CloudflareFooter.Text = Locale.Localized(cloudflareChoice == "quick" ? "CloudflareQuickDetail" : "CloudflareOwnDetail");
    }

    /// <summary>
    /// The confirmation text depends on the kind. A decline redraws, so the switch shows the saved
    /// state again; cloudflareChoice keeps the pick.
    /// </summary>
    private async Task SetCloudflare(string kind) {
        if (!await Verified(kind == "own" ? "OwnerCloudflareOwn" : "OwnerCloudflareQuick")) {
            ShowCloudflare(remote.Settings);
            return;
        }
        remote.SetCloudflare(kind);
    }

    // The SSH key: when it was created, copying its private part, and
    // deleting it after a confirmation.
    private void ShowKey() {
        KeyRows.Children.Clear();
        // With no key, the section offers to create one. With a key, it shows the creation time
        // and offers copy and delete.
        var key = RemoteKey.Current();

        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var text = new StackPanel { Margin = new Thickness(0, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Styled(new TextBlock { Text = Locale.Localized("SshKey"), FontWeight = FontWeights.SemiBold }, "SettingsTitle"));
        if (key is not null) {
            text.Children.Add(Styled(new TextBlock {
                Text = string.Format(Locale.Localized("SshKeyCreated"), key.Created.ToLocalTime().ToString("g"))
            }, "SettingsDetail"));
        }
        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        if (key is null) {
            var create = Styled(new Button { Content = Locale.Localized("CreateKey") }, "SmallPushButtonStyle");
            create.Click += async (_, _) => {
                // The button is disabled while the owner confirms. ShowKey redraws whether
                // creation worked, failed with a shown error, or was declined, which restores the
                // button.
                create.IsEnabled = false;
                if (await Verified("OwnerCreateKey")) {
                    try {
                        remote.CreateKey();
                    } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception) {
                        AlertWindow.ShowError(Window.GetWindow(this), Locale.Localized("SshKeyNotCreated"), ex.Message);
                    }
                }
                ShowKey();
            };
            actions.Children.Add(create);
        } else {
            var glyph = new CopyGlyph("PrimaryTextBrush", 14) { Margin = new Thickness(0, 0, 6, 0) };
            var copyContent = new StackPanel { Orientation = Orientation.Horizontal };
            copyContent.Children.Add(glyph);
            copyContent.Children.Add(new TextBlock { Text = Locale.Localized("CopyPrivateKey"), VerticalAlignment = VerticalAlignment.Center });
            var copy = Styled(new Button { Content = copyContent }, "SmallPushButtonStyle");
            copy.Click += (_, _) => {
                // With no private key text, nothing is copied and the glyph does not change.
                var privateKey = RemoteKey.PrivateKeyText();
                if (privateKey is null) {
                    return;
                }
                try {
                    // A clipboard failure returns before the glyph shows the copied mark.
                    CopyIconButton.CopyHidden(privateKey);
                } catch (System.Runtime.InteropServices.ExternalException) {
                    return;
                }
                glyph.Copied();
            };
            var delete = Styled(new Button { Content = Locale.Localized("DeleteEllipsis"), Margin = new Thickness(8, 0, 0, 0) }, "SmallPushButtonStyle");
            // Delete runs only from the alert's Delete button, then redraws to the no-key state.
            delete.Click += (_, _) => AlertWindow.Show(Window.GetWindow(this),
                Locale.Localized("DeleteKeyTitle"),
                Locale.Localized("DeleteKeyMessage"),
                new AlertButton(Locale.Localized("Delete"), () => {
                    remote.DeleteKey();
                    ShowKey();
                }),
                new AlertButton(Locale.Localized("Cancel"), IsCancel: true));
            actions.Children.Add(copy);
            actions.Children.Add(delete);
        }
        Grid.SetColumn(actions, 1);
        row.Children.Add(text);
        row.Children.Add(actions);
        KeyRows.Children.Add(row);
        KeyFooter.Text = Locale.Localized(key is null ? "SshKeyNoneDetail" : "SshKeyDetail");
    }

    // Labels on the left, switch on the side.
    private Grid SwitchRow(string title, string? detail, bool on, Action<bool> change) {
        // Builds a row with the title and optional detail on the left and a switch on the right,
        // named after the title for screen readers.
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var text = new StackPanel { Margin = new Thickness(0, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Styled(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold }, "SettingsTitle"));
        if (detail is not null) {
            text.Children.Add(Styled(new TextBlock { Text = detail }, "SettingsDetail"));
        }
        var toggle = Styled(new CheckBox { IsChecked = on, VerticalAlignment = VerticalAlignment.Center }, "SwitchStyle");
        AutomationProperties.SetName(toggle, title);
        // Click fires only on user input, not when code sets IsChecked, so redraws and resets
        // never call change.
        toggle.Click += (_, _) => change(toggle.IsChecked == true);
        Grid.SetColumn(toggle, 1);
        row.Children.Add(text);
        row.Children.Add(toggle);
        return row;
    }

    /// <summary>
    /// Title and optional detail on the left, and a button on the right that runs the action.
    /// </summary>
    private Grid ActionRow(string title, string? detail, string button, Action action) {
        var row = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var text = new StackPanel { Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Styled(new TextBlock { Text = title, FontSize = 13 }, "SettingsTitle"));
        if (detail is not null) {
            text.Children.Add(Styled(new TextBlock { Text = detail }, "SettingsDetail"));
        }
        row.Children.Add(text);
        var control = Styled(new Button { Content = button, VerticalAlignment = VerticalAlignment.Center }, "SmallPushButtonStyle");
        control.Click += (_, _) => action();
        Grid.SetColumn(control, 1);
        row.Children.Add(control);
        return row;
    }

    /// <summary>
    /// Like AddRow, but with a 96-wide label column and no note. It returns the row for the caller
    /// to place instead of adding it to ConnectRows.
    /// </summary>
    private Grid ValueRow(string label, string value, string? button = null, Action? action = null) {
        var row = new Grid { Margin = new Thickness(0, 8, 0, 3) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var name = new TextBlock { Text = Locale.Localized(label), VerticalAlignment = VerticalAlignment.Center, FontSize = 13 };
        name.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
        row.Children.Add(name);
        row.Children.Add(ValueText(value, copyIcon: button is null));
        row.Children.Add(RowButton(value, button, action));
        return row;
    }

    // The value in the middle column; the margin leaves room for the copy
    // icon or the row's button.
    private static TextBox ValueText(string value, bool copyIcon) {
        // Right margin of 4 next to a copy icon, 12 next to a button.
        var box = Styled(new TextBox {
            Text = value,
            Margin = new Thickness(0, 0, copyIcon ? 4 : 12, 0)
        }, "SettingsValue");
        Grid.SetColumn(box, 1);
        return box;
    }

    /// <summary>
    /// Without a button name, a copy icon puts the value on the clipboard. Otherwise a localized
    /// button runs the action, and a null action does nothing.
    /// </summary>
    private static Button RowButton(string value, string? button, Action? action) {
        Button control;
        if (button is null) {
            control = new CopyIconButton(() => Clipboard.SetText(value));
        } else {
            control = Styled(new Button { Content = Locale.Localized(button) }, "SmallPushButtonStyle");
            control.Click += (_, _) => action?.Invoke();
        }
        Grid.SetColumn(control, 2);
        return control;
    }

    /// <summary>
    /// A wrapping orange line under a section, used for tunnel and token problems.
    /// </summary>
    private static TextBlock ProblemText(string text) {
        var line = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,8,0,0), FontSize = 12 };
        line.SetResourceReference(TextBlock.ForegroundProperty, "SystemOrangeBrush");
        return line;
    }

    // The features in the order they are listed, each with its icon.
    private static readonly (RemoteFeature Feature, string Icon)[] FeatureOrder = {
        (RemoteFeature.SeeScreen, "SeeScreenIcon"),
        (RemoteFeature.Input, "InputIcon"),
        (RemoteFeature.Clipboard, "ClipboardIcon"),
        (RemoteFeature.Commands, "CommandsIcon"),
        (RemoteFeature.ReceiveFiles, "ReceiveFilesIcon"),
        (RemoteFeature.AdminCommands, "AdminCommandsIcon"),
        (RemoteFeature.Restart, "RestartIcon"),
        (RemoteFeature.KeepAwake, "KeepAwakeIcon"),
    };

    /// <summary>
    /// One row per FeatureOrder entry: icon, title over detail, and a switch.
    /// </summary>
    private void ShowFeatures(RemoteSettings settings) {
        FeatureRows.Children.Clear();
        foreach (var (feature, icon) in FeatureOrder) {
            var row = new Grid { Margin = new Thickness(0, 4, 0, 4) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(Icon(icon));
            var text = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
            Grid.SetColumn(text, 1);
            text.Children.Add(Styled(new TextBlock { Text = feature.Title() }, "SettingsTitle"));
            text.Children.Add(Styled(new TextBlock { Text = feature.Detail() }, "SettingsDetail"));
            // Admin commands only show as on while the system service is current.
            var on = settings.Allows(feature) && (feature != RemoteFeature.AdminCommands || AdminService.IsCurrent);
            var toggle = Styled(new CheckBox { IsChecked = on }, "SwitchStyle");
            AutomationProperties.SetName(toggle, feature.Title());
            // Only turning on asks the owner, with the switch disabled meanwhile, and a decline
            // unchecks it. Admin commands go through the service installer, and every other
            // feature is saved at once.
            toggle.Click += async (_, _) => {
                var turnsOn = toggle.IsChecked == true;
                if (turnsOn) {
                    toggle.IsEnabled = false;
                    var verified = await Verified("OwnerTurnOnFeature", feature.Title());
                    toggle.IsEnabled = true;
                    if (!verified) {
                        toggle.IsChecked = false;
                        return;
                    }
                }
                if (feature == RemoteFeature.AdminCommands) {
                    ToggleAdminCommands(toggle, turnsOn);
                } else {
                    remote.SetFeature(feature, turnsOn);
                }
            };
            Grid.SetColumn(toggle, 2);
            row.Children.Add(text);
            row.Children.Add(toggle);
            FeatureRows.Children.Add(row);
        }
    }

    /// <summary>
    /// An 18 by 18 image from the named resource, dimmed to 0.6 opacity.
    /// </summary>
    private static System.Windows.Controls.Image Icon(string name) {
        var image = new System.Windows.Controls.Image {
            Width = 18,
            Height = 18,
            Opacity = 0.6,
            Margin = new Thickness(0, 1, 12, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        image.SetResourceReference(System.Windows.Controls.Image.SourceProperty, name);
        return image;
    }

    // Installing or removing the system service runs off the window's thread;
    // the setting saved afterwards follows whether that worked.
    private async void ToggleAdminCommands(CheckBox toggle, bool on) {
        // The switch is disabled while the service work runs. This method does not re-enable it.
        toggle.IsEnabled = false;
        // Turning on counts as success without installing when the service is already current, and
        // turning off removes it. Example: Install returns false, so the feature is saved off.
        var ok = await Task.Run(() => on ? AdminService.IsCurrent || AdminService.Install() : AdminService.Remove());
        remote.SetFeature(RemoteFeature.AdminCommands, ok ? on : !on);
    }

    /// <summary>
    /// Turning asking off needs the owner's confirmation, and a decline puts the switch back to the
    /// saved value. Turning it on applies at once.
    /// </summary>
    private async void ToggleAskEach(object sender, RoutedEventArgs e) {
        var ask = AskEachSwitch.IsChecked == true;
        if (!ask) {
            AskEachSwitch.IsEnabled = false;
            var verified = await Verified("OwnerStopAsking");
            AskEachSwitch.IsEnabled = true;
            if (!verified) {
                AskEachSwitch.IsChecked = remote.Settings.AskEachConnection;
                return;
            }
        }
        remote.SetAskEachConnection(ask);
    }

    private void ShowApproved(RemoteSettings settings) {
        // The switch is set from settings on every refresh.
        AskEachSwitch.IsChecked = settings.AskEachConnection;
        ApprovedRows.Children.Clear();
        // An empty list shows a single note instead of rows.
        if (settings.Allowed.Count == 0) {
            ApprovedRows.Children.Add(Styled(new TextBlock { Text = Locale.Localized("NoApprovedComputers"), Margin = new Thickness(0) }, "SettingsDetail"));
            return;
        }
        // Sorted by name so the order is stable across redraws.
        foreach (var computer in settings.Allowed.OrderBy(a => a.Name)) {
            var row = new Grid { Margin = new Thickness(0, 4, 0, 4) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(Icon("LaptopIcon"));
            var line = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
            Grid.SetColumn(line, 1);
            line.Children.Add(Styled(new TextBlock { Text = computer.Name }, "SettingsTitle"));
            // Only the sign-in value "dratafenKey" reads as an SSH key; every other value reads as
            // the account.
            var whom = computer.SignIn == "dratafenKey"
                ? Locale.Localized("SignInWithSshKey")
                : string.Format(Locale.Localized("SignInWithAccount"), ConnectionInfo.Account);
            line.Children.Add(Styled(new TextBlock { Text = whom }, "SettingsDetail"));
            var allowed = computer.AllowedAt.ToLocalTime().ToString("g");
            // The detail names the last connection only when one is recorded.
            var details = computer.LastConnected is { } last
                ? string.Format(Locale.Localized("ApprovedAllowedLast"), allowed, last.ToLocalTime().ToString("g"))
                : string.Format(Locale.Localized("ApprovedAllowed"), allowed);
            line.Children.Add(Styled(new TextBlock {
                Text = details,
                Margin = new Thickness(0)
            }, "SettingsDetail"));
            var remove = Styled(new Button { Content = Locale.Localized("RemoveApproved"), VerticalAlignment = VerticalAlignment.Top }, "SmallPushButtonStyle");
            // Removal acts at once, by Id, without a confirmation.
            remove.Click += (_, _) => remote.Remove(computer.Id);
            Grid.SetColumn(remove, 2);
            row.Children.Add(line);
            row.Children.Add(remove);
            ApprovedRows.Children.Add(row);
        }
    }

    // The activity popup fills fresh each time it opens, and again for each
    // new entry while it stays open.
    private void ShowActivity(object sender, RoutedEventArgs e) {
        FillActivity();
        ActivityPopup.IsOpen = true;
    }

    /// <summary>
    /// BeginInvoke runs the update on the pane's UI thread, whatever thread raised the event. A
    /// closed popup is left alone until ShowActivity fills it.
    /// </summary>
    private void ActivityAppended(ActivityEntry entry) => Dispatcher.BeginInvoke(new Action(() => {
        if (ActivityPopup.IsOpen) {
            FillActivity();
        }
    }));

    /// <summary>
    /// A heading row, then one row per entry in the order Recent returns. An empty log shows a
    /// single note instead.
    /// </summary>
    private void FillActivity() {
        ActivityRows.Children.Clear();
        var recent = ActivityLog.Recent();
        if (recent.Count == 0) {
            ActivityRows.Children.Add(Styled(new TextBlock {
                Text = Locale.Localized("NoActivity"),
                Margin = new Thickness(6, 10, 6, 10),
                FontSize = 13
            }, "SettingsDetail"));
            return;
        }
        ActivityRows.Children.Add(ActivityRow(Locale.Localized("ActivityTime"), Locale.Localized("ActivityComputer"), Locale.Localized("ActivityWhat"),
                                              isHeading: true));
        foreach (var entry in recent) {
            ActivityRows.Children.Add(ActivityRow(entry.Date.ToLocalTime().ToString("G"),
                entry.Computer, entry.Text, isHeading: false));
        }
    }

    /// <summary>
    /// Columns are 150 wide for time, LabelWidth for the computer, and the rest for the text.
    /// Headings are semibold, and the text column and headings use the primary colour.
    /// </summary>
    private static Grid ActivityRow(string time, string computer, string text, bool isHeading) {
        var row = new Grid {
            Margin = new Thickness(0, 3, 0, 3)
        };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(LabelWidth) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var column = 0;
        foreach (var cell in new[] { time, computer, text }) {
            var block = new TextBlock { Text = cell, FontSize = 12, Margin = new Thickness(0,0,10,0), TextWrapping = TextWrapping.Wrap };
            if (isHeading) {
                block.FontWeight = FontWeights.SemiBold;
            }
            block.SetResourceReference(TextBlock.ForegroundProperty,
                                       isHeading || column == 2 ? "PrimaryTextBrush" : "SecondaryTextBrush");
            Grid.SetColumn(block, column++);
            row.Children.Add(block);
        }
        return row;
    }

    /// <summary>
    /// Applies the style by resource reference, so it follows theme changes. It returns the element
    /// so it can be built inline.
    /// </summary>
    private static T Styled<T>(T element, string style) where T : FrameworkElement {
        element.SetResourceReference(FrameworkElement.StyleProperty, style);
        return element;
    }

    // The shown name of a kind of Cloudflare tunnel.
    internal static string TunnelKindName(string kind) => Locale.Localized(kind == "own" ? "YourTunnel" : "QuickTunnel");
}
