namespace DrataFen.Source.Windows.Settings;

using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Shapes;
using DrataFen.Source.Remote;
using DrataFen.Source.Windows.Layout;

// The Remote settings window: on/off, what the connection needs, and the computers it has
// approved. There is one of these; dial it up again and the existing window comes forward.
public partial class RemoteSettingsWindow : ChromeWindow {

    static RemoteSettingsWindow? open;
    public static void ShowShared() {
        if (open == null) {
            open = new RemoteSettingsWindow();
            // Clearing the field on close lets the next call build a new window rather than
            // activate a closed one.
            open.Closed += (_, _) => open = null;
            open.Show();
        } else {
            // Activate alone doesn't bring back a minimized window.
            if (open.WindowState == WindowState.Minimized) open.WindowState = WindowState.Normal;
            open.Activate();
        }
    }

    readonly RemoteControl remote = RemoteControl.Shared;
    readonly Tunnels tunnels = Tunnels.Shared;
    nint handle;
    // What kind of tunnel the dropdown is offering, even before either one has been turned on.
    string cloudflareChoice = RemoteControl.Shared.Settings.Cloudflare ?? "quick";
    // "Quick" or "Own" as the menu shows it.
    internal static string TunnelKindName(string kind) => Locale.Localized(kind == "own" ? "YourTunnel" : "QuickTunnel");
    // A problem with the chosen Cloudflare tunnel right now (a token that isn't a tunnel), nothing saved wrong yet.
    string? tokenProblem;
    // Which one Refresh is for. RefreshState runs off the thread, and one that comes back late
    // must not put words up over ones that a later refresh has already put there.
    int refreshes;

    public RemoteSettingsWindow() {
        InitializeComponent();
        remote.PropertyChanged += RemoteChanged;
        tunnels.PropertyChanged += TunnelsChanged;
        // The window's handle exists only once its source is made, so it's handed to RemoteGuard
        // here rather than in the constructor.
        SourceInitialized += (_, _) => {
            handle = new WindowInteropHelper(this).Handle;
            RemoteGuard.Add(handle);
        };
        // Unhooked on close, since the shared objects would otherwise keep this window alive and
        // keep redrawing it.
        Closed += (_, _) => {
            remote.PropertyChanged -= RemoteChanged;
            tunnels.PropertyChanged -= TunnelsChanged;
            RemoteGuard.Remove(handle);
        };
        // Coming back to the window asks the firewall again, since a rule may have been changed
        // elsewhere in the meantime.
        Activated += (_, _) => RefreshState(remote.Settings);
        Refresh();
    }

    void RemoteChanged(object? sender, PropertyChangedEventArgs e) => Refresh();
    // Tunnels announces as it starts and while it's checking, and only the rows that show its words
    // need putting back; the firewall state behind RefreshState isn't asked about again for it.
    void TunnelsChanged(object? sender, PropertyChangedEventArgs e) {
        RemoteSettings settings = remote.Settings;
        ShowTailscale(settings);
        ShowCloudflare(settings);
    }

    void Refresh() {
        RemoteSettings settings = remote.Settings;
        OnSwitch.IsChecked = settings.IsOn;
        ShowConnectRows(settings);
        ShowTailscale(settings);
        ShowCloudflare(settings);
        ShowFeatures(settings);
        ShowApproved(settings);
        RefreshState(settings);
    }

    // The firewall is asked off the window's thread, since its service can answer late, and about
    // the port the listener is on while it's listening.
    async void RefreshState(RemoteSettings settings) {
        // Taken before the first await, so each call holds its own number; the ones that return
        // early still bump it and so cancel any firewall answer still on its way.
        int ticket = ++refreshes;
        PublicNetworksCheck.IsChecked = settings.AllowsPublicNetworks;
        // Off needs no firewall check, and the public-networks box is hidden with it.
        if (!settings.IsOn) { ShowState(Locale.Localized("StateOff"), "TertiaryTextBrush", false); PublicNetworksCheck.Visibility = Visibility.Collapsed; return; }
        // A problem from the remote side outranks anything the firewall could say, and the
        // firewall isn't asked at all.
        if (remote.Problem is {} trouble) { ShowState(trouble, "SystemRedBrush", false); return; }
        // The port the listener actually has wins over the saved one, so the firewall is asked
        // about the port that is in use.
        int port = remote.ListeningPort ?? settings.Port;
        bool publicToo = settings.AllowsPublicNetworks;
        (bool allowed, bool restrictsPublic, IReadOnlyList<string> publics) = await Task.Run(() => (
            WindowsFirewall.Matches(port, publicToo),
            WindowsFirewall.LetsInPublic(port),
            WindowsFirewall.PublicNetworks));
        // A refresh started after this one has already taken the label, so this late answer is
        // dropped rather than written over it.
        if (ticket != refreshes) return;
        // The public-networks box is kept visible while the choice is on, even on no public
        // network, so it can still be turned back off.
        PublicNetworksCheck.Visibility = publics.Count > 0 || publicToo ? Visibility.Visible : Visibility.Collapsed;
        // Not allowed, public networks not chosen, and a rule that lets the port in on public
        // networks: the button offers to change the rule rather than add one.
        if (!allowed && !publicToo && restrictsPublic) ShowState(Locale.Localized("StateFirewallPublic"), "SystemOrangeBrush", true, true);
        else if (!allowed) ShowState(Locale.Localized("StateFirewall"), "SystemOrangeBrush", true);
        else if (publics.Count > 0 && !publicToo) ShowState(string.Format(Locale.Localized("StatePublicNetwork"), string.Join(Locale.Localized("QuotedListSeparator"), publics)), "SystemOrangeBrush", false);
        else if (remote.Connected is { Count: > 0 } people) ShowState(string.Format(Locale.Localized("StateConnected"), string.Join(Locale.Localized("QuotedListSeparator"), people)), "SystemGreenBrush", false);
        else ShowState(Locale.Localized("StateReady"), "SystemGreenBrush", false);
    }

    void ShowState(string text, string dotBrush, bool firewall, bool change = false) {
        StateText.Text = text;
        StateDot.SetResourceReference(Shape.FillProperty, dotBrush);
        AllowFirewallButton.Visibility = firewall ? Visibility.Visible : Visibility.Collapsed;
        AllowFirewallButton.SetResourceReference(ContentProperty, change ? "ChangeInFirewall" : "AllowInFirewall");
    }

    // Turning it on is the one place the firewall is asked about first; turning it off needs nothing.
    async void ToggleOn(object sender, RoutedEventArgs e) {
        bool on = OnSwitch.IsChecked ?? false;
        if (on) {
            OnSwitch.IsEnabled = false;
            // The switch is disabled while the rule is asked for, so a second click can't start
            // another request; sharing is turned on only after the rule step is done.
            await AskForFirewallRule();
            OnSwitch.IsEnabled = true;
        }
        // Turning off takes effect at once, with no firewall step.
        remote.SetOn(on);
    }

    async void AllowInFirewall(object sender, RoutedEventArgs e) => await AskForFirewallRule();

    // Writes the firewall rule for the port when there isn't a matching one yet, then looks again.
    async Task AskForFirewallRule() {
        int port = remote.ListeningPort ?? remote.Settings.Port;
        bool publicToo = remote.Settings.AllowsPublicNetworks;
        AllowFirewallButton.IsEnabled = false;
        // The rule is written only when no matching one exists, so asking again doesn't add a
        // duplicate.
        if (!await Task.Run(() => WindowsFirewall.Matches(port, publicToo)))
            await Task.Run(() => WindowsFirewall.Allow(port, publicToo));
        AllowFirewallButton.IsEnabled = true;
        // Looks again from the window's thread, so the label and button show the rule as it now
        // is.
        RefreshState(remote.Settings);
    }

    void TogglePublicNetworks(object sender, RoutedEventArgs e) {
        bool on = PublicNetworksCheck.IsChecked ?? false;
        remote.SetAllowsPublicNetworks(on);
        if (remote.IsOn) AskForFirewallRule();   // the rule has to cover the new choice
    }

    // The machine's own details, and then the one thing each way in has to type.
    void ShowConnectRows(RemoteSettings settings) {
        // Rebuilt from scratch each time, so rows are never doubled.
        ConnectRows.Children.Clear();
        IReadOnlyList<string> addresses = ConnectionInfo.Addresses;
        AddRow("ConnectComputer", ConnectionInfo.ComputerName);
        // A dash stands in when the machine has no address to give.
        AddRow("ConnectAddress", addresses.Count > 0 ? string.Join(", ", addresses) : "—");
        AddRow("ConnectPort", (remote.ListeningPort ?? settings.Port).ToString());
        AddRow("ConnectAccount", ConnectionInfo.Account);
        AddRow("ConnectHostKey", remote.HostKeyFingerprint);
        // The last of the key files, opened in Notepad; it is made first when it isn't there yet.
        string keys = RemoteControl.KeyFiles.Last();
        AddRow("ConnectKeys", keys, "EditKeys", () => {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(keys)!);   // the folder too, when it isn't there yet
            // Notepad is given a file that exists, so it opens the file rather than asking to make
            // one.
            if (!File.Exists(keys)) File.WriteAllText(keys, "");
            // The path is quoted so a folder with spaces reaches Notepad as one argument.
            Process.Start(new ProcessStartInfo("notepad.exe", "\"" + keys + "\"") { UseShellExecute = true });
        });
    }

    // A connection line and its button: what it's called, and the value to copy from here.
    void AddRow(string label, string value, string button = "CopyValue", Action? action = null) {
        Grid row = new() { Margin = new Thickness(0, 3, 0, 3) };
        // The fixed 96-wide label column lines up the labels of every row; ValueRow uses the same
        // width so the tunnel rows line up too.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        TextBlock name = new() { Text = Locale.Localized(label), VerticalAlignment = VerticalAlignment.Center, FontSize = 13 };
        name.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
        // A TextBox rather than a TextBlock, so the address can be selected as well as copied.
        TextBox content = new() { Text = value, Margin = new Thickness(0, 0, 12, 0) };
        content.SetResourceReference(StyleProperty, "SettingsValue");
        Grid.SetColumn(content, 1);
        Button copy = new() { Content = Locale.Localized(button) };
        copy.SetResourceReference(StyleProperty, "SmallPushButtonStyle");
        // With no action given, the button copies the value shown.
        copy.Click += (_, _) => { if (action != null) action(); else System.Windows.Clipboard.SetText(value); };
        Grid.SetColumn(copy, 2);
        row.Children.Add(name);
        row.Children.Add(content);
        row.Children.Add(copy);
        ConnectRows.Children.Add(row);
    }

    void ShowTailscale(RemoteSettings settings) {
        TailscaleRows.Children.Clear();
        TailscaleState state = tunnels.Tailscale;
        string detail = !settings.Tailscale
            ? Locale.Localized("TunnelOff")
            : !settings.IsOn
                ? Locale.Localized("TailscaleNeedsRemote")
                : state.Phase switch {
                    // On a tailnet one sign-in covers everyone already in it; otherwise each line is a person or a computer joined by hand.
                    TunnelPhase.Running => Locale.Localized(settings.TailnetMembers ? "TailscaleTailnetCanConnect" : "TailscaleDevicesCanConnect"),
                    TunnelPhase.NeedsLogin => Locale.Localized("TailscaleNotSignedIn"),
                    TunnelPhase.NeedsApproval => Locale.Localized("TailscaleWaitingApproval"),
                    _ => Locale.Localized("TunnelStartingShort")
                };
        TailscaleRows.Children.Add(SwitchRow("Tailscale", detail, settings.Tailscale, on => remote.SetTailscale(on)));
        TailscaleRows.Children.Add(Styled(new TextBlock { Text = Locale.Localized("TailscaleDetail"), Margin = new Thickness(0, 8, 0, 0) }, "SettingsDetail"));
        // With Tailscale off, only the switch and its description are shown.
        if (!settings.Tailscale) return;
        switch (state.Phase) {
            case TunnelPhase.NeedsLogin:
                // The sign-in page opens itself; only when it couldn't open does the button come out.
                if (tunnels.WaitsForSignInPage)
                    TailscaleRows.Children.Add(Styled(new TextBlock { Text = Locale.Localized("TailscaleOpeningSignInPage"), Margin = new Thickness(0, 8, 0, 0) }, "SettingsDetail"));
                else
                    TailscaleRows.Children.Add(ActionRow(Locale.Localized("TailscaleSignInDetail"), Locale.Localized("SignInEllipsis"), () => tunnels.SignIn()));
                break;
            case TunnelPhase.NeedsApproval:
                TailscaleRows.Children.Add(ActionRow(Locale.Localized("TailscaleApprovalDetail"), Locale.Localized("OpenAdminConsole"), () => Process.Start(new ProcessStartInfo("https://login.tailscale.com/admin/machines") { UseShellExecute = true })));
                break;
            case TunnelPhase.Running: {
                // The MagicDNS name when there is one, otherwise the machine's name.
                string name = state.DnsName ?? state.Name ?? "";
                TailscaleRows.Children.Add(ValueRow("TailscaleName", name, "CopyValue", () => System.Windows.Clipboard.SetText(name)));
                TailscaleRows.Children.Add(Styled(new TextBlock { Text = Locale.Localized("TailscaleNameDetail") }, "SettingsDetail"));
                // Sign-out is asked for first, since it goes through only on OK.
                if (state.Account is {} account) TailscaleRows.Children.Add(ValueRow("ConnectAccount", account, "SignOutEllipsis", () => {
                    if (MessageBox.Show(this, Locale.Localized("TailscaleSignOutDetail"), Locale.Localized("TailscaleSignOutTitle"),
                            MessageBoxButton.OKCancel) == MessageBoxResult.OK) tunnels.SignOut();
                }));
                CheckBox members = Styled(new CheckBox { Content = Locale.Localized("AnyoneInTailnet"), IsChecked = settings.TailnetMembers, Margin = new Thickness(0, 10, 0, 0) }, "CheckStyle");
                members.Click += (_, _) => remote.SetTailnetMembers(members.IsChecked ?? false);
                TailscaleRows.Children.Add(members);
                TailscaleRows.Children.Add(Styled(new TextBlock { Text = Locale.Localized("AnyoneInTailnetDetail"), Margin = new Thickness(19, 2, 0, 0) }, "SettingsDetail"));
                break;
            }
            default:
                TailscaleRows.Children.Add(Styled(new TextBlock { Text = Locale.Localized("TailscaleStarting"), Margin = new Thickness(0, 8, 0, 0) }, "SettingsDetail"));
                break;
        }
        // The tunnel's own problem first, then a sign-in that failed, then the helper's.
        if ((state.Problem ?? tunnels.SignInProblem ?? tunnels.HelperProblem) is {} problem) TailscaleRows.Children.Add(ProblemText(problem));
    }

    void ShowCloudflare(RemoteSettings settings) {
        CloudflareRows.Children.Clear();
        CloudflareState state = tunnels.Cloudflare;
        // Read once per redraw; the tooltip and whether Forget is shown both follow it.
        bool hasToken = CloudflareToken.Load() != null;
        string? current = settings.Cloudflare;
        string detail;
        if (current == null)
            detail = Locale.Localized("TunnelOff");
        else if (!settings.IsOn)
            detail = Locale.Localized("CloudflareNeedsRemote");
        else detail = state.Phase switch {
                TunnelPhase.Running => Locale.Localized("CloudflareConnected"),
                TunnelPhase.Failed => Locale.Localized("CloudflareNotConnected"),
                _ => Locale.Localized("TunnelStartingShort")
            };
        // Turning the switch on uses the kind chosen in the dropdown, not the kind last saved.
        CloudflareRows.Children.Add(SwitchRow("Cloudflare Tunnel", detail, current != null, on => {
            if (on == false) { remote.SetCloudflare(null); return; }
            // Own without a saved token can't start: say so instead of turning it on.
            if (cloudflareChoice == "own" && CloudflareToken.Load() == null) {
                tokenProblem = Locale.Localized("TunnelPasteTokenFirst");
                // The rows are redrawn by hand because no setting has changed, so no change event
                // would redraw them.
                ShowCloudflare(remote.Settings);
                return;
            }
            remote.SetCloudflare(cloudflareChoice);
        }));
        // The tunnel picks its own address, or uses one of yours that stays the same from one start to
        // the next; the dropdown is which, and Own needs a token below it.
        Button choice = Styled(new Button { Content = TunnelKindName(cloudflareChoice), Width = 180, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0) }, "Chooser");
        choice.Click += (_, _) => {
            ContextMenu menu = new() { PlacementTarget = choice, Placement = PlacementMode.Bottom, MinWidth = choice.ActualWidth };
            foreach (var kind in new[] { "quick", "own" }) {
                MenuItem item = new() { Header = TunnelKindName(kind), IsChecked = kind == cloudflareChoice };
                item.Click += (_, _) => {
                    cloudflareChoice = kind;
                    tokenProblem = null;
                    // While a tunnel is on, picking the other kind switches to it, as long as Own has a token to run on.
                    if (current != null && current != kind && (kind == "quick" || CloudflareToken.Load() != null)) remote.SetCloudflare(kind);
                    else ShowCloudflare(remote.Settings);
                };
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        };
        CloudflareRows.Children.Add(choice);
        if (cloudflareChoice == "own") {
            Grid tokenRow = new() { Margin = new Thickness(0, 10, 0, 0) };
            tokenRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            tokenRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            tokenRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Empty even when there's one saved: what's stored is never shown back, and saving here replaces it.
            PasswordBox token = new() { Height = 26, VerticalContentAlignment = VerticalAlignment.Center, ToolTip = Locale.Localized(hasToken ? "Saved" : "PasteFromCloudflare") };
            Button save = Styled(new Button { Content = Locale.Localized("Save"), Margin = new Thickness(8, 0, 0, 0) }, "SmallPushButtonStyle");
            save.Click += (_, _) => {
                // Pasted text that From can't turn into a token is refused, and nothing saved
                // before is changed.
                string? clean = CloudflareToken.From(token.Password);
                if (clean == null) { tokenProblem = Locale.Localized("TunnelNotAToken"); ShowCloudflare(remote.Settings); return; }
                tokenProblem = null;
                CloudflareToken.Save(clean);
                // Own already on: asked again so it restarts with the new token.
                if (remote.Settings.Cloudflare == "own") remote.SetCloudflare("own");
                else ShowCloudflare(remote.Settings);
            };
            Grid.SetColumn(save, 1);
            tokenRow.Children.Add(token);
            tokenRow.Children.Add(save);
            if (hasToken) {
                Button forget = Styled(new Button { Content = Locale.Localized("Forget"), Margin = new Thickness(8, 0, 0, 0) }, "SmallPushButtonStyle");
                forget.Click += (_, _) => {
                    CloudflareToken.Delete();
                    // Own can't run without it, so it's switched off.
                    if (remote.Settings.Cloudflare == "own") remote.SetCloudflare(null);
                    else ShowCloudflare(remote.Settings);
                };
                Grid.SetColumn(forget, 2);
                tokenRow.Children.Add(forget);
            }
            CloudflareRows.Children.Add(tokenRow);
            // The port goes into the sentence, the same one the connection rows show.
            CloudflareRows.Children.Add(Styled(new TextBlock { Text = string.Format(Locale.Localized("CloudflareTokenDetail"), remote.ListeningPort ?? settings.Port), Margin = new Thickness(0, 4, 0, 0) }, "SettingsDetail"));
        }
        // The token problem is shown whether or not a tunnel is on, since it comes from the
        // dropdown or the Save button.
        if (tokenProblem is {} tokenTrouble) CloudflareRows.Children.Add(ProblemText(tokenTrouble));
        if (current != null) {
            if (state.Address is {} address) {
                CloudflareRows.Children.Add(ValueRow("TunnelAddress", address, "CopyValue", () => System.Windows.Clipboard.SetText(address)));
                CloudflareRows.Children.Add(Styled(new TextBlock { Text = Locale.Localized(current == "quick" ? "TunnelAddressQuickDetail" : "TunnelAddressOwnDetail") }, "SettingsDetail"));
            } else if (state.Phase != TunnelPhase.Failed) {
                string status = state.Phase switch {
                    TunnelPhase.Checking => Locale.Localized("CloudflareChecking"),
                    TunnelPhase.Downloading => string.Format(Locale.Localized("CloudflareDownloading"), state.Version ?? ""),
                    _ => Locale.Localized("CloudflareStarting")
                };
                CloudflareRows.Children.Add(Styled(new TextBlock { Text = status, Margin = new Thickness(0, 8, 0, 0) }, "SettingsDetail"));
            }
            // The tunnel's own problem first, then the helper's.
            if ((state.Problem ?? tunnels.HelperProblem) is {} trouble) CloudflareRows.Children.Add(ProblemText(trouble));
        }
        CloudflareRows.Children.Add(Styled(new TextBlock { Text = Locale.Localized(cloudflareChoice == "quick" ? "CloudflareQuickDetail" : "CloudflareOwnDetail"), Margin = new Thickness(0, 8, 0, 0) }, "SettingsDetail"));
    }

    // A title, its sentence, and a switch — the shape both tunnels' rows take.
    Grid SwitchRow(string title, string detail, bool on, Action<bool> change) {
        Grid row = new();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        StackPanel text = new() { Margin = new Thickness(0, 0, 16, 0) };
        text.Children.Add(Styled(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold }, "SettingsTitle"));
        text.Children.Add(Styled(new TextBlock { Text = detail }, "SettingsDetail"));
        CheckBox toggle = Styled(new CheckBox { IsChecked = on }, "SwitchStyle");
        // The switch has no label of its own, so screen readers are given the title.
        AutomationProperties.SetName(toggle, title);
        toggle.Click += (_, _) => change(toggle.IsChecked ?? false);
        Grid.SetColumn(toggle, 1);
        row.Children.Add(text);
        row.Children.Add(toggle);
        return row;
    }

    Grid ActionRow(string text, string button, Action action) {
        Grid row = new() { Margin = new Thickness(0, 10, 0, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(Styled(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) }, "SettingsDetail"));
        Button go = Styled(new Button { Content = button, VerticalAlignment = VerticalAlignment.Center }, "SmallPushButtonStyle");
        go.Click += (_, _) => action();
        Grid.SetColumn(go, 1);
        row.Children.Add(go);
        return row;
    }

    Grid ValueRow(string label, string value, string button, Action action) {
        Grid row = new() { Margin = new Thickness(0, 8, 0, 3) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        TextBlock name = new() { Text = Locale.Localized(label), VerticalAlignment = VerticalAlignment.Center, FontSize = 13 };
        name.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
        TextBox content = new() { Text = value, Margin = new Thickness(0, 0, 12, 0) };
        content.SetResourceReference(StyleProperty, "SettingsValue");
        Grid.SetColumn(content, 1);
        Button go = Styled(new Button { Content = Locale.Localized(button) }, "SmallPushButtonStyle");
        go.Click += (_, _) => action();
        Grid.SetColumn(go, 2);
        row.Children.Add(name);
        row.Children.Add(content);
        row.Children.Add(go);
        return row;
    }

    static TextBlock ProblemText(string text) {
        TextBlock line = new() { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), FontSize = 12 };
        line.SetResourceReference(TextBlock.ForegroundProperty, "SystemOrangeBrush");
        return line;
    }

    void ShowFeatures(RemoteSettings settings) {
        FeatureRows.Children.Clear();
        foreach (RemoteFeature feature in Enum.GetValues<RemoteFeature>()) {
            Grid row = new() { Margin = new Thickness(0, 4, 0, 4) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            StackPanel text = new() { Margin = new Thickness(0, 0, 16, 0) };
            text.Children.Add(Styled(new TextBlock { Text = feature.Title() }, "SettingsTitle"));
            text.Children.Add(Styled(new TextBlock { Text = feature.Detail() }, "SettingsDetail"));
            // On, but already off underneath while the service for Admin isn't installed, so it isn't said to be on until it is.
            bool on = settings.Allows(feature) && !(feature == RemoteFeature.AdminCommands && !AdminService.IsCurrent);
            CheckBox toggle = Styled(new CheckBox { IsChecked = on }, "SwitchStyle");
            AutomationProperties.SetName(toggle, feature.Title());
            // Admin goes through the service install; the other features only change the setting.
            if (feature == RemoteFeature.AdminCommands) toggle.Click += (_, _) => ToggleAdminCommands(toggle);
            else toggle.Click += (_, _) => remote.SetFeature(feature, toggle.IsChecked ?? false);
            Grid.SetColumn(toggle, 1);
            row.Children.Add(text);
            row.Children.Add(toggle);
            FeatureRows.Children.Add(row);
        }
    }

    // Installs the service the commands go to (or removes it) off the window's thread; the setting
    // follows what actually happened, not just what the switch asked for.
    async void ToggleAdminCommands(CheckBox toggle) {
        bool on = toggle.IsChecked ?? false;
        toggle.IsEnabled = false;
        // An Admin service that is already current counts as installed, and Install is never run
        // for it.
        bool took = await Task.Run(() => on ? AdminService.IsCurrent || AdminService.Install() : AdminService.Remove());
        // When the install or removal fails, the opposite of what was asked is stored, so the
        // setting stays with the state before the click. For example, asking on and the install
        // failing stores off.
        remote.SetFeature(RemoteFeature.AdminCommands, took ? on : !on);
    }

    void ShowApproved(RemoteSettings settings) {
        ApprovedRows.Children.Clear();
        // An empty list says so, instead of leaving the section blank.
        if (settings.Allowed.Count == 0) {
            ApprovedRows.Children.Add(Styled(new TextBlock { Text = Locale.Localized("NoApprovedComputers"), Margin = new Thickness(0) }, "SettingsDetail"));
            return;
        }
        // Sorted by name, so the list keeps one order however the settings store it.
        foreach (AllowedComputer computer in settings.Allowed.OrderBy(a => a.Name)) {
            Grid row = new() { Margin = new Thickness(0, 4, 0, 4) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            StackPanel text = new() { Margin = new Thickness(0, 0, 16, 0) };
            text.Children.Add(Styled(new TextBlock { Text = computer.Name, FontWeight = FontWeights.SemiBold }, "SettingsTitle"));
            string kind = Locale.Localized(computer.SignIn == "key" ? "SignedInWithKey" : "SignedInWithPassword");
            // "g" is the short date and time; a computer that has never connected shows Never.
            string last = computer.LastConnected?.ToLocalTime().ToString("g") ?? Locale.Localized("Never");
            text.Children.Add(Styled(new TextBlock { Text = string.Format(Locale.Localized("ApprovedDetail"), kind, computer.AllowedAt.ToLocalTime(), last) }, "SettingsDetail"));
            Button remove = Styled(new Button { Content = Locale.Localized("RemoveApproved"), VerticalAlignment = VerticalAlignment.Center }, "SmallPushButtonStyle");
            // Removal goes by Id, not name, so two computers with the same name stay apart.
            remove.Click += (_, _) => remote.Remove(computer.Id);
            Grid.SetColumn(remove, 1);
            row.Children.Add(text);
            row.Children.Add(remove);
            ApprovedRows.Children.Add(row);
        }
    }

    static T Styled<T>(T element, string style) where T : FrameworkElement {
        // A resource reference rather than a fixed style, so a theme change restyles the rows made
        // here.
        element.SetResourceReference(StyleProperty, style);
        return element;
    }
}
