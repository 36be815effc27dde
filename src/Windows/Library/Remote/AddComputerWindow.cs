/*
 * A dialog for adding or editing a remote computer reached over SSH, either directly, through
 * Tailscale or through a Cloudflare tunnel. The route and sign-in choices decide which fields are
 * shown. Typed checks the boxes and builds a Computer record, putting the reason on screen when it
 * refuses. Save stores that record straight away, while Continue, used only when adding, reads the
 * host key, shows its fingerprint for trust, then connects once and stores the computer with the
 * details the remote reports. A Step field and a single CancellationTokenSource let only the
 * newest background task change the screen, and closing the window cancels that task and releases
 * the Tailscale need.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using DrataFen.Source.Models;
using DrataFen.Source.Remote;
using DrataFen.Source.Remote.Computers;
using DrataFen.Source.Remote.Ssh;
using DrataFen.Source.Service;
using DrataFen.Source.Windows.Layout;

namespace DrataFen.Source.Windows.Library.Remote;

public partial class AddComputerWindow : ChromeWindow
{
    /// <summary>
    /// Set only by ConnectOnce, so Add returns null after a cancel and also when a new computer is
    /// stored through the Save button.
    /// </summary>
    public Guid? Added { get; private set; }

    private readonly ComputerStore store;
    private readonly Computer? editing;
    /// <summary>
    /// The current sign-in choice, read by ShowSignIn, Typed and the save path.
    /// </summary>
    private ComputerSignIn signIn;
    /// <summary>
    /// Null means a direct network connection; the other values pick a tunnel.
    /// </summary>
    private ComputerRoute? route;

    private AddComputerWindow(ComputerStore store, Computer? editing)
    {
        InitializeComponent();
        this.store = store;
        this.editing = editing;
        // A new computer starts with password sign-in and a direct route.
        signIn = editing?.SignIn ?? ComputerSignIn.Password;
        route = editing?.Route;
        AccessIdBox.Text = editing?.AccessClientId ?? "";

        if (editing is null)
        {
            Heading.Text = Locale.Localized("AddComputer");
            // A new form starts on the usual SSH port.
            PortBox.Text = "22";
            AccountBox.Text = "";
        }
        else
        {
            Heading.Text = Locale.Localized("EditComputerTitle");
            Title = Heading.Text;
            Intro.Text = Locale.Localized("EditComputerIntro");
            // The stored host holds the name and port joined together, so it is split back into
            // the two boxes.
            var (name, port) = Source.Remote.Computers.Address.Parse(editing.Host);
            LabelBox.Text = editing.Label ?? "";
            HostBox.Text = name;
            PortBox.Text = port.ToString();
            AccountBox.Text = editing.Account;
            KeyFileBox.Text = editing.KeyFile ?? "";
            // When editing there is no connect step: Continue is hidden and Save becomes the
            // default button, so Enter saves without reconnecting.
            ContinueButton.Visibility = Visibility.Collapsed;
            SaveButton.Style = (Style)FindResource("DefaultPushButtonStyle");
            SaveButton.IsDefault = true;
        }
        ShowSignIn();
        ShowRoute();
        // Unsubscribed in the Closed handler so that the shared tunnel object does not keep this
        // window alive.
        Tunnels.Shared.PropertyChanged += TunnelsChanged;
        Loaded += (_, _) => (editing is null ? HostBox : LabelBox).Focus();
        Closed += (_, _) =>
        {
            work?.Cancel();
            Tunnels.Shared.PropertyChanged -= TunnelsChanged;
            // Releases the need registered under the same key by ShowRoute, whatever route was
            // last chosen.
            Tunnels.Shared.NeedTailscale("addComputer", false);
            // Continue can store an Access secret under the pending computer's Id before anything
            // is added; if that computer never reached the store, the secret is removed here.
            if (editing is null && pending is not null && store.Find(pending.Id) is null)
                ComputerAccessSecrets.Delete(pending.Id);
        };
    }

    // ── Network ──

    private void ChooseRoute(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu
        {
            PlacementTarget = RouteButton,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            MinWidth = RouteButton.ActualWidth
        };
        // Null comes first and stands for the direct network route.
        foreach (ComputerRoute? choice in new ComputerRoute?[] { null, ComputerRoute.Tailscale, ComputerRoute.Cloudflare })
        {
            var item = new MenuItem { Header = RouteTitle(choice), IsChecked = choice == route };
            item.Click += (_, _) =>
            {
                // Each handler captures its own loop variable, so every item sets the route it
                // shows.
                route = choice;
                ShowRoute();
            };
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    private static string RouteTitle(ComputerRoute? choice) => choice switch
    {
        ComputerRoute.Tailscale => "Tailscale",
        ComputerRoute.Cloudflare => "Cloudflare Tunnel",
        _ => Locale.Localized("RouteNetwork")
    };

    // Field names follow the choice: a tailnet name, a tunnel address or a host.
    // The network rows appear only when there is something to choose for.
    private void ShowRoute()
    {
        RouteButton.Content = RouteTitle(route);
        TailnetLabel.Visibility = TailnetRow.Visibility = route == ComputerRoute.Tailscale
            ? Visibility.Visible : Visibility.Collapsed;
        // The port box appears only for a direct route; for either tunnel, Typed forces the port
        // to 22.
        PortLabel.Visibility = PortBox.Visibility = route is null ? Visibility.Visible : Visibility.Collapsed;
        AccessRows.Visibility = route == ComputerRoute.Cloudflare ? Visibility.Visible : Visibility.Collapsed;
        HostLabel.Text = Locale.Localized(route switch
        {
            ComputerRoute.Tailscale => "TailscaleName",
            ComputerRoute.Cloudflare => "TunnelAddress",
            _ => "ConnectComputer"
        });
        HostBox.ToolTip = Locale.Localized(route switch
        {
            ComputerRoute.Tailscale => "TailscaleNameHint",
            ComputerRoute.Cloudflare => "TunnelAddressHint",
            _ => "ComputerHostHint"
        });
        RouteNote.Visibility = route is null ? Visibility.Collapsed : Visibility.Visible;
        RouteNote.Text = Locale.Localized(route == ComputerRoute.Cloudflare
            ? "RouteCloudflareNote" : "RouteTailscaleNote");
        // Runs on every route change, so moving away from Tailscale also withdraws this window's
        // need for it.
        Tunnels.Shared.NeedTailscale("addComputer", route == ComputerRoute.Tailscale);
        ShowTailnet();
    }

    private void TunnelsChanged(object? sender, EventArgs e) => ShowTailnet();

    private void ShowTailnet()
    {
        var state = Tunnels.Shared.Tailscale;
        // NeedsLogin text falls back in order: the sign-in page being opened, the shared sign-in
        // problem, the state's own problem, and finally a plain "not signed in".
        TailnetState.Text = state.Phase switch
        {
            TunnelPhase.Running => state.Account is { } account ? state.Name + " · " + account : state.Name ?? "",
            TunnelPhase.NeedsLogin => Tunnels.Shared.WaitsForSignInPage
                ? Locale.Localized("TailscaleOpeningSignInPage")
                : Tunnels.Shared.SignInProblem ?? state.Problem
                    ?? Locale.Localized("TailscaleNotSignedIn"),
            TunnelPhase.NeedsApproval => Locale.Localized("TailscaleWaitingApproval"),
            _ => Tunnels.Shared.HelperProblem ?? Locale.Localized("TunnelStartingShort")
        };
        TailnetSignIn.Visibility = state.Phase == TunnelPhase.NeedsLogin && !Tunnels.Shared.WaitsForSignInPage
            ? Visibility.Visible : Visibility.Collapsed;
        TailnetDevices.Visibility = state.Phase == TunnelPhase.Running ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SignInToTailscale(object sender, RoutedEventArgs e) => Tunnels.Shared.SignIn();

    // A device this computer can see, for when you cannot remember which it is called.
    // Devices that are off are shown too, greyed out rather than missing.
    private async void ChooseDevice(object sender, RoutedEventArgs e)
    {
        IReadOnlyList<TailnetPeer> peers;
        // A failure to list peers is treated as an empty list, so the menu shows a single disabled
        // "no devices" item.
        try { peers = await Tunnels.Shared.Peers(); }
        catch (Exception ex) when (ex is InvalidOperationException or IOException)
            { peers = Array.Empty<TailnetPeer>(); }
        var menu = new ContextMenu { PlacementTarget = TailnetDevices, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        if (peers.Count == 0)
            menu.Items.Add(new MenuItem { Header = Locale.Localized("NoDevicesYet"), IsEnabled = false });
        foreach (var peer in peers)
        {
            // The account is left out for one's own devices and empty parts are dropped, so a peer
            // may read as just its name and system joined by " · ".
            var details = new[] { peer.Name, peer.System, peer.Mine ? null : peer.Account }
                .Where(p => !string.IsNullOrEmpty(p));
            var item = new MenuItem { Header = string.Join(" · ", details), IsEnabled = peer.Online };
            // The DNS name is preferred; the short name is used when it is empty.
            item.Click += (_, _) => HostBox.Text = peer.DnsName.Length > 0 ? peer.DnsName : peer.Name;
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    /// <summary>
    /// Returns the new Id only when the dialog finished through the connect path.
    /// </summary>
    public static Guid? Add(Window owner, ComputerStore store)
    {
        var window = new AddComputerWindow(store, null) { Owner = owner };
        window.ShowDialog();
        return window.Added;
    }

    public static void Edit(Window owner, ComputerStore store, Computer computer)
    {
        new AddComputerWindow(store, computer) { Owner = owner }.ShowDialog();
    }

    // ── Sign-in ──

    private void ChooseSignIn(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu
        {
            PlacementTarget = SignInButton,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            MinWidth = SignInButton.ActualWidth
        };
        foreach (var choice in new[] { ComputerSignIn.Password, ComputerSignIn.Key })
        {
            var item = new MenuItem { Header = SignInTitle(choice), IsChecked = choice == signIn };
            item.Click += (_, _) =>
            {
                signIn = choice;
                ShowSignIn();
            };
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    private static string SignInTitle(ComputerSignIn choice) => Locale.Localized(
        choice == ComputerSignIn.Password ? "SignInPassword" : "SignInKey");

    // The fields follow the choice: a password box or a key-file line.
    private void ShowSignIn()
    {
        SignInButton.Content = SignInTitle(signIn);

        var password = signIn == ComputerSignIn.Password;
        SecretLabel.Text = Locale.Localized(password ? "SignInPassword" : "KeyFile");
        PasswordBox.Visibility = password ? Visibility.Visible : Visibility.Collapsed;
        KeyRow.Visibility = password ? Visibility.Collapsed : Visibility.Visible;
        // The "Unchanged" tooltip tells the user that leaving the box empty keeps the stored
        // password; Typed and KeepPassword honour that.
        PasswordBox.ToolTip = editing is not null && password && ComputerPasswords.Has(editing.Id)
            ? Locale.Localized("Unchanged") : null;
        SignInNote.Text = Locale.Localized(password
            ? "SignInPasswordNote" : "SignInKeyNote");
    }

    private void ChooseKeyFile(object sender, RoutedEventArgs e)
    {
        // The file dialog opens in the user's .ssh folder when that folder exists.
        var sshFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh");
        var dialog = new OpenFileDialog
        {
            Title = Locale.Localized("ChooseKeyFile"),
            InitialDirectory = Directory.Exists(sshFolder) ? sshFolder : null,
            Filter = Locale.Localized("AllFiles") + "|*.*"
        };
        if (dialog.ShowDialog(this) == true)
            KeyFileBox.Text = dialog.FileName;
    }

    // The address and account as typed, checked and put together. Null, with the
    // reason already on screen, if something is missing or wrong.
    private Computer? Typed()
    {
        Problem.Visibility = Visibility.Collapsed;
        // Cloudflare's address is a web address; paste it with the scheme and it is
        // read the way one would be written.
        var host = HostBox.Text.Trim();
        var account = AccountBox.Text.Trim();
        // "account@host" in the host box is accepted too, and fills the account box.
        var at = host.LastIndexOf('@');
        // LastIndexOf splits at the final '@', and a leading '@' is not treated as a split; an
        // account already typed in the account box wins, but the host part is still stripped from
        // the host box.
        if (at > 0)
        {
            if (account.Length == 0) account = host[..at];
            host = host[(at + 1)..];
        }
        if (route == ComputerRoute.Cloudflare)
        {
            foreach (var prefix in new[] { "https://", "wss://" })
                if (host.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    host = host[prefix.Length..];
            host = host.TrimEnd('/');
        }
        var (newHost, newPort) = Source.Remote.Computers.Address.Parse(host);
        host = newHost;
        // For a tunnel, the port box is overwritten with 22 before it is read.
        if (route is not null) PortBox.Text = "22";
        if (!int.TryParse(PortBox.Text.Trim(), out var port) || port is < 1 or > 65535)
            return Refuse("PortNumberProblem");
        // A port other than 22 written in the host text is used only when the port box still says
        // 22; for example, "pc:2222" with the box at 22 gives 2222, but with the box at 2200 it
        // stays 2200.
        if (newPort != 22 && port == 22)
            port = newPort;
        if (host.Length == 0 || host.Any(char.IsWhiteSpace))
            return Refuse("ComputerHostProblem");
        if (account.Length == 0 || account.Any(char.IsWhiteSpace))
            return Refuse("ComputerAccountProblem");

        var keyFile = KeyFileBox.Text.Trim();
        // Key sign-in with an empty path is allowed, and then no key file is stored; only a path
        // that was typed but does not exist is refused.
        if (signIn == ComputerSignIn.Key && keyFile.Length > 0 && !File.Exists(keyFile))
            return Refuse("KeyFileMissing", keyFile);
        // An empty password is refused unless the computer being edited already has a stored one.
        if (signIn == ComputerSignIn.Password && PasswordBox.Password.Length == 0
            && (editing is null || !ComputerPasswords.Has(editing.Id)))
            return Refuse("ComputerPasswordProblem", account);
        // A tunnel may be behind Cloudflare Access; its secret travels beside the
        // computer's, and is never written to the computer file.
        var accessClientId = route == ComputerRoute.Cloudflare && AccessIdBox.Text.Trim().Length > 0
            ? AccessIdBox.Text.Trim() : null;
        // A client id needs a secret, either typed now or already stored for the computer being
        // edited.
        if (accessClientId is not null && AccessSecretBox.Password.Length == 0
            && (editing is null || ComputerAccessSecrets.Load(editing.Id) is null))
            return Refuse("AccessSecretProblem");

        var address = Source.Remote.Computers.Address.Join(host, port);
        var label = Computer.LabelFrom(LabelBox.Text);
        var sshKeyFile = signIn == ComputerSignIn.Key && keyFile.Length > 0 ? keyFile : null;

        // A changed address or route must reach the same computer again: its stable
        // ID is kept and its pinned host key is set aside until the next check.
        if (editing is not null)
            return editing with
            {
                Label = label, Host = address, Account = account, SignIn = signIn,
                KeyFile = sshKeyFile, Route = route, AccessClientId = accessClientId,
                HostKey = address == editing.Host && route == editing.Route
                    ? editing.HostKey : ""
            };
        // Name starts as the bare host; ConnectOnce replaces it with the name the remote reports,
        // if that name is not blank. HostKey is left unset here for Continue to fill in.
        return new Computer
        {
            Name = host, Label = label, Host = address, Account = account, SignIn = signIn,
            KeyFile = sshKeyFile, Route = route, AccessClientId = accessClientId
        };
    }

    /// <summary>
    /// Formats the localized text with any values and shows it, then returns null so that callers
    /// can write "return Refuse(...)".
    /// </summary>
    private Computer? Refuse(string key, params object[] values)
    {
        Problem.Text = values.Length == 0 ? Locale.Localized(key) : string.Format(Locale.Localized(key), values);
        Problem.Visibility = Visibility.Visible;
        return null;
    }

    // A typed password is stored; nothing typed keeps what was stored before.
    // A key path is never a secret.
    private void KeepPassword(Computer computer)
    {
        // With password sign-in and an empty box, the stored password is left as it is; switching
        // to key sign-in deletes it.
        if (computer.SignIn == ComputerSignIn.Password && PasswordBox.Password.Length > 0)
            ComputerPasswords.Save(computer.Id, computer.Account, PasswordBox.Password);
        else if (computer.SignIn == ComputerSignIn.Key)
            ComputerPasswords.Delete(computer.Id);
        // The Access secret is handled on every save, whatever the sign-in choice.
        KeepAccess(computer);
    }

    private void KeepAccess(Computer computer)
    {
        // Clearing the client id deletes the stored secret; a client id with an empty secret box
        // keeps the secret already stored.
        if (computer.AccessClientId is null)
            ComputerAccessSecrets.Delete(computer.Id);
        else if (AccessSecretBox.Password.Length > 0)
            ComputerAccessSecrets.Save(computer.Id, computer.AccessClientId, AccessSecretBox.Password);
    }

    // ── Use ──

    private enum Step { Form, ReadingKey, Trusting, Connecting }

    /// <summary>
    /// Guards Save and Continue against re-entry; only ShowStep sets it.
    /// </summary>
    private Step step;
    /// <summary>
    /// The token source for the one background task now running; Restart cancels the old one before
    /// creating a new one.
    /// </summary>
    private CancellationTokenSource? work;
    /// <summary>
    /// The computer being added, kept across the key-reading, trusting and connecting steps.
    /// </summary>
    private Computer? pending;
    /// <summary>
    /// The host key read by ReadHostKey, shown for comparison and pinned once trusted.
    /// </summary>
    private string? fingerprint;

    private void Save(object sender, RoutedEventArgs e)
    {
        // Ignored while a background step is shown, since the form is disabled then.
        if (step != Step.Form) return;
        if (Typed() is not { } computer) return;
        KeepPassword(computer);
        if (editing is null) store.Add(computer);
        else store.Update(computer);
        // Setting DialogResult closes the modal dialog.
        DialogResult = true;
    }

    private void Cancel(object sender, RoutedEventArgs e)
    {
        // During a step this button acts as Back: it cancels the running task and returns to the
        // form without closing the window.
        if (step != Step.Form)
        {
            work?.Cancel();
            ShowStep(Step.Form);
            return;
        }
        DialogResult = false;
    }

    // Read the key, let someone compare it with the one the computer prints, and
    // then sign in.
    private async void Continue(object sender, RoutedEventArgs e)
    {
        switch (step)
        {
            case Step.Form:
                if (Typed() is not { } computer) return;
                pending = computer;
                // The Access secret is stored under the pending Id before any connection; the
                // Closed handler deletes it if the computer is never added.
                KeepAccess(computer);
                await ReadHostKey(computer);
                break;
            case Step.Trusting:
                // Pins the fingerprint the user just saw onto a copy of the pending computer
                // before it connects.
                if (pending is null || fingerprint is null) return;
                pending = pending with { HostKey = fingerprint };
                await ConnectOnce(pending);
                break;
        }
    }

    private async Task ReadHostKey(Computer computer)
    {
        ShowStep(Step.ReadingKey);
        var cancel = Restart();
        try
        {
            // The key is read on a worker thread so that the window stays responsive and can be
            // cancelled.
            fingerprint = await Task.Run(() => Source.Remote.Computers.ComputerLink.ReadHostKey(computer, cancel.Token));
            // Back, or a newer Restart, may have cancelled this read already, and then its result
            // is dropped without touching the screen.
            if (cancel.IsCancellationRequested) return;
            ShowStep(Step.Trusting);
        }
        catch (ComputerLinkException error) { if (!cancel.IsCancellationRequested) Fail(error.Message); }
    }

    private async Task ConnectOnce(Computer computer)
    {
        ShowStep(Step.Connecting);
        var cancel = Restart();
        // An empty box passes null to Credential instead of an empty password.
        var password = PasswordBox.Password.Length > 0 ? PasswordBox.Password : null;
        try
        {
            var hello = await Task.Run(() =>
            {
                using var link = new ComputerLink(computer, ComputerSession.Credential(computer, password)) { Log = RemoteLog.Write };
                // Cancelling closes the link, which is what unblocks a Connect that is waiting;
                // the registration is disposed before the link.
                using var stop = cancel.Token.Register(link.Close);
                var channel = link.Connect();
                // A missing hello is turned into the channel's ended exception, so it takes the
                // same failure path as a link error.
                return ComputerHello.Ask(channel) ?? throw channel.Ended();
            });
            if (cancel.IsCancellationRequested) return;
            // The remote's own name replaces the host-derived name only when it is not blank.
            var remote = computer with
            {
                Name = string.IsNullOrWhiteSpace(hello.Name) ? computer.Name : hello.Name,
                System = hello.System, RemoteVersion = hello.Version,
                LastConnected = DateTimeOffset.Now
            };
            // Stores the password and Access secret under the final Id before the computer is
            // added.
            KeepPassword(remote);
            store.Add(remote);
            Added = remote.Id;
            DialogResult = true;
        }
        catch (Exception ex) when (ex is ComputerLinkException or SshKeyFileException)
        {
            if (!cancel.IsCancellationRequested) Fail(ex.Message);
        }
    }

    /// <summary>
    /// Any earlier task is cancelled first, so that its late result is ignored by the
    /// IsCancellationRequested checks.
    /// </summary>
    private CancellationTokenSource Restart()
    {
        work?.Cancel();
        work = new CancellationTokenSource();
        return work;
    }

    /// <summary>
    /// ShowStep hides Problem, so the message must be set and shown after the step change.
    /// </summary>
    private void Fail(string why)
    {
        ShowStep(Step.Form);
        Problem.Text = why;
        Problem.Visibility = Visibility.Visible;
    }

    private void ShowStep(Step next)
    {
        step = next;
        // Only the host name, without its port, is shown in the progress texts.
        var name = pending is null ? "" : Source.Remote.Computers.Address.Parse(pending.Host).Item1;
        Form.IsEnabled = next == Step.Form;
        Progress.Visibility = next == Step.Form ? Visibility.Collapsed : Visibility.Visible;
        ProgressSpinner.Visibility = next is Step.ReadingKey or Step.Connecting
            ? Visibility.Visible : Visibility.Collapsed;
        ProgressTitle.Visibility = next == Step.Trusting ? Visibility.Visible : Visibility.Collapsed;
        Fingerprint.Visibility = next == Step.Trusting ? Visibility.Visible : Visibility.Collapsed;
        Problem.Visibility = Visibility.Collapsed;
        SaveButton.IsEnabled = next == Step.Form;
        CancelButton.Content = Locale.Localized(next == Step.Form ? "Cancel" : "Back");
        ContinueButton.Content = Locale.Localized(next == Step.Trusting ? "Trust" : "Continue");
        // Continue is disabled while the spinner steps run, so only the form and trusting steps
        // can advance.
        ContinueButton.IsEnabled = next is Step.Form or Step.Trusting;
        switch (next)
        {
            case Step.ReadingKey: ProgressText.Text = string.Format(Locale.Localized("ConnectingTo"), name); break;
            case Step.Trusting:
                ProgressTitle.Text = string.Format(Locale.Localized("TrustHostKeyTitle"), name);
                Fingerprint.Text = fingerprint;
                ProgressText.Text = string.Format(Locale.Localized("TrustHostKeyDetail"), name);
                break;
            case Step.Connecting:
                ProgressText.Text = string.Format(Locale.Localized("ConnectingFirstTime"), name);
                break;
        }
    }
}
