using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using DrataFen.Source.Service;
using DrataFen.Source.Remote.Ssh;

namespace DrataFen.Source.Remote;

/// <summary>
/// Holds one <see cref="SshServer"/> open for as long as DrataFen runs. The server is the
/// whole of remote control: the account a computer signs into grants the channels.
/// </summary>
public sealed class RemoteControl : INotifyPropertyChanged, ISshHost
{
    /// <summary>One of these for the whole app.</summary>
    public static RemoteControl Shared { get; } = new();

    /// <summary>The authorized_keys files a key may sign in from, one key per line.</summary>
    public static IReadOnlyList<string> KeyFiles { get; } = new[]
    {
        Path.Combine(FilePaths.AppData, "Remote", "authorized_keys"),
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh", "authorized_keys"),
    };

    readonly object sync = new();
    RemoteSettings settings = RemoteSettings.Load();
    SshServer? server;
    SshHostKey? hostKey;
    volatile bool quitting;

    /// <summary>The channels each computer has open, by its id.</summary>
    readonly Dictionary<string, HashSet<SshChannel>> sessions = new();
    readonly Dictionary<string, int> controls = new();
    readonly HashSet<SshChannel> bulk = new();

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Asks whether a new computer may reach this one, on the UI's own thread.</summary>
    internal Func<LinkRequest, Task<bool>>? Ask { get; set; }

    public RemoteSettings Settings { get { lock (sync) return settings; } }
    /// <summary>Whether anyone may connect at all.</summary>
    public bool IsOn => Settings.IsOn;
    public int? ListeningPort { get { lock (sync) return server?.Port; } }
    /// <summary>Why the server is not running, when it is meant to be.</summary>
    public string? Problem { get; private set; }
    /// <summary>The key's fingerprint, for the settings page to show.</summary>
    public string HostKeyFingerprint => LoadHostKey().Fingerprint;

    /// <summary>The computers with a control channel open at the moment, by name.</summary>
    public IReadOnlyList<string> Connected { get { lock (sync) return
        [.. controls.Where(c => c.Value > 0)
            .Select(c => settings.Allowed.FirstOrDefault(a => a.Id == c.Key)?.Name ?? c.Key)]; } }

    /// <summary>Follows licence changes and starts the server when remote control is on.</summary>
    public void Resume()
    {
        LicenseStore.Shared.PolicyChanged += FollowPolicy;
        // Unattended mode is applied before Start, so it is in force even if the port cannot be
        // bound.
        KeepAwake.Unattended(IsUnattended);
        if (IsOn) Start();
        else ApplyTunnels();
    }

    /// <summary>
    /// Switches remote control on or off, together with signing in at startup. Switching
    /// it off also switches unattended mode off.
    /// </summary>
    public void SetOn(bool on)
    {
        // Unattended is kept only while the switch stays on; turning remote control off clears it
        // in the same save, so IsUnattended can never outlive IsOn.
        Update(settings => settings with { IsOn = on, Unattended = on && settings.Unattended });
        SignInStart.Set(on);
        KeepAwake.Unattended(IsUnattended);
        if (on) Start();
        else { Stop(); ActivityLog.Append(ActivityKind.Stopped, "", Locale.Localized("ActivityRemoteOff")); }
    }

    /// <summary>On only with remote control on.</summary>
    public bool IsUnattended { get { var s = Settings; return s is not null && s.IsOn && s.Unattended; } }

    /// <summary>Cannot be switched on while remote control is off.</summary>
    public void SetUnattended(bool on)
    {
        // Turning it on while remote control is off does nothing, and nothing is logged.
        if (on && !IsOn) return;
        Update(settings => settings with { Unattended = on });
        KeepAwake.Unattended(IsUnattended);
        ActivityLog.Append(on ? ActivityKind.Allowed : ActivityKind.Removed,
            "", Locale.Localized(on ? "ActivityUnattendedOn" : "ActivityUnattendedOff"));
    }

    /// <summary>Whether a known computer is asked for again on every control connection.</summary>
    public void SetAskEachConnection(bool ask) => Update(settings => settings with { AskEachConnection = ask });

    public void SetFeature(RemoteFeature feature, bool on)
        => Update(settings => settings with
        {
            Features = new Dictionary<string, bool>(settings.Features) { [feature.RawValue()] = on },
        });

    public void SetTailscale(bool on)
    {
        Update(settings => settings with { Tailscale = on });
        RemoteLog.Write(on ? "Tailscale turned on" : "Tailscale turned off");
        ActivityLog.Append(on ? ActivityKind.Allowed : ActivityKind.Removed,
            "", Locale.Localized(on ? "ActivityTailscaleOn" : "ActivityTailscaleOff"));
    }

    /// <summary>Whether other members of the tailnet may ask.</summary>
    public void SetTailnetMembers(bool on) => Update(settings => settings with { TailnetMembers = on });

    public void SetCloudflare(string? tunnel)
    {
        // Setting the same tunnel name again first clears it and then sets it back, so the second
        // save is a real change and the tunnel is applied afresh.
        if (tunnel is not null && tunnel == Settings.Cloudflare) Update(settings => settings with { Cloudflare = null });
        Update(settings => settings with { Cloudflare = tunnel });
        RemoteLog.Write(tunnel is null ? "Cloudflare Tunnel turned off" : $"Cloudflare Tunnel turned on ({tunnel})");
        ActivityLog.Append(tunnel is null ? ActivityKind.Removed : ActivityKind.Allowed,
            "", Locale.Localized(tunnel is null ? "ActivityCloudflareOff" : "ActivityCloudflareOn"));
    }

    public void Remove(string id)
    {
        // Named before it leaves the list, for the activity log. Its open channels end too.
        var name = Settings.Allowed.FirstOrDefault(a => a.Id == id)?.Name ?? "";
        // Channels that are open stay open until EndSessions below; removal from the list alone
        // does not drop anyone who is connected.
        Update(settings => settings with { Allowed = [.. settings.Allowed.Where(a => a.Id != id)] });
        EndSessions(id);
        ActivityLog.Append(ActivityKind.Removed, name, Locale.Localized("ActivityRemovedHere"));
    }

    /// <summary>Creates the connection key and redraws the page.</summary>
    internal RemoteKey.Key CreateKey()
    {
        var key = RemoteKey.Create();
        ActivityLog.Append(ActivityKind.Allowed, "", Locale.Localized("ActivityKeyCreated"));
        Changed();
        return key;
    }

    /// <summary>
    /// Deletes the connection key and forgets the computers that signed in with it,
    /// ending whatever they have open.
    /// </summary>
    internal void DeleteKey()
    {
        RemoteKey.Delete();
        // The ids are collected before the update removes them, since the sessions still have to
        // be ended afterwards.
        var signedIn = Settings.Allowed.Where(a => a.SignIn == "dratafenKey").Select(a => a.Id).ToList();
        Update(settings => settings with { Allowed = [.. settings.Allowed.Where(a => a.SignIn != "dratafenKey")] });
        foreach (var id in signedIn) EndSessions(id);
        ActivityLog.Append(ActivityKind.Removed, "", Locale.Localized("ActivityKeyDeleted"));
    }

    void Start()
    {
        lock (sync)
        {
            if (server is not null) return;
            Problem = null;
            try
            {
                // Only a SocketException from the first port is caught here; anything else from
                // SshServer.Start or loading the host key goes to the caller with server still
                // null.
                server = SshServer.Start(settings.Port, LoadHostKey(), this);
            }
            catch (SocketException) when (settings.Port == 22)
            {
                // 22 is taken already, so remote control moves to 2222 instead of giving up,
                // and the page says which port it is on.
                try
                {
                    server = SshServer.Start(2222, LoadHostKey(), this);
                    // The new port is written back only after 2222 actually binds, so a failed
                    // fallback leaves the saved port at 22 and the next Start tries 22 again.
                    settings = settings with { Port = 2222 };
                    settings.Save();
                }
                catch (SocketException) { Problem = string.Format(Locale.Localized("PortInUse"), 2222); }
            }
            catch (SocketException) { Problem = string.Format(Locale.Localized("PortInUse"), settings.Port); }
        }
        ApplyTunnels();
        Changed();
    }

    /// <summary>Called when the app quits.</summary>
    public void Shutdown()
    {
        quitting = true;
        Stop();
        Tunnels.Shared.StopHelper();
    }

    void Stop()
    {
        SshServer? toClose;
        // The server is taken out under the lock and disposed outside it, because disposing ends
        // sessions whose Close needs the same lock.
        lock (sync) { toClose = server; server = null; }
        toClose?.Dispose(); // Dropping the connections is what refuses everyone who is already in.
        ApplyTunnels();
        Changed();
    }

    SshHostKey LoadHostKey()
    {
        // The host key is loaded once and then kept for the life of the app, so the fingerprint
        // and every server restart use the same key.
        lock (sync)
            return hostKey ??= SshHostKey.Load();
    }

    /// <summary>Changes the settings, saves them and redraws the page — every setter's last three lines.</summary>
    void Update(Func<RemoteSettings, RemoteSettings> change)
    {
        lock (sync)
        {
            settings = change(settings);
            settings.Save();
        }
        ApplyTunnels();
        Changed();
    }

    /// <summary>Hands the settings to the tunnels, with the port the server listens on; not while the app quits.</summary>
    void ApplyTunnels()
    {
        if (quitting) return;
        var port = ListeningPort;
        Tunnels.Shared.Apply(Settings, port is not null, port ?? Settings.Port);
    }

    void Changed()
    {
        // With no Application, as during shutdown or outside the UI, no change is raised at all.
        // An empty property name tells bindings that everything changed.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null) return;
        dispatcher.BeginInvoke(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty)));
    }

    // ISshHost — the only door in, and this decides whether one opens

    bool ISshHost.CheckPassword(string user, string password) => WindowsAccount.IsPassword(user, password);

    void ISshHost.Note(string line) => RemoteLog.Write(line);

    string? ISshHost.KeySignIn(string user, byte[] blob)
    {
        // A key only ever signs in to this computer's own account.
        if (!user.Equals(WindowsAccount.Name, StringComparison.OrdinalIgnoreCase)) return null;
        var wanted = Convert.ToBase64String(blob);
        foreach (var file in KeyFiles)
        {
            string[] lines;
            // A file that is missing or cannot be read is skipped, so either file alone is enough.
            try { lines = File.ReadAllLines(file); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
            foreach (var raw in lines)
            {
                var parts = raw.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Only these three key types are matched. Options written before the type make the
                // line skip, and the key is compared by its base64 text exactly as written.
                if (parts.Length < 2 || parts[0] is not ("ssh-ed25519" or "ecdsa-sha2-nistp256" or "ssh-rsa")) continue;
                if (parts[1] != wanted) continue;
                // The app's own key, in the app's own file, is told apart by its comment.
                return file == KeyFiles[0] && parts.Length == 3
                       && parts[2].StartsWith("DrataFen-Remote-key-", StringComparison.Ordinal)
                    ? "dratafenKey"
                    : "key";
            }
        }
        return null;
    }

    void ISshHost.Run(SshSession session, string command, SshChannel channel)
    {
        var lines = new LinkLines(channel);
        lines.Send("DRATAFEN-REMOTE-LINK 1");
        var name = ConnectionInfo.ComputerName;
        var request = LinkRequest.Parse(command, session.SignIn);
        // A command that does not parse has no computer name to log against, so it is logged under
        // the remote address, and nothing is sent to Refuse's own note.
        if (request is null) { Refuse(string.Format(Locale.Localized("NotALink"), name), noted: false); ActivityLog.Append(ActivityKind.Refused, "", string.Format(Locale.Localized("ActivityNotALink"), session.Remote)); return; }

        // The licence first, before the switch, so the reason given is the right one. These
        // two are only noted for the control channel.
        if (LicensePolicy.IsOff(LicenseFeature.RemoteControl)) { Refuse(string.Format(Locale.Localized("LicenseRemoteControlOff"), name), noted: request.Channel == "control"); return; }
        if (!IsOn) { Refuse(string.Format(Locale.Localized("RemoteIsOffHere"), name), noted: request.Channel == "control"); return; }
        // A computer that is turned down is already logged as Denied in Admit, so the refusal is
        // not noted a second time.
        if (!Admit(request)) { Refuse(string.Format(Locale.Localized("Declined"), name), noted: false); return; }
        if (request.Channel == "input" && !Settings.Allows(RemoteFeature.Input)) { Refuse(RemoteFeature.Input.Refusal(name)); return; }
        if (request.Channel == "tools" && !Settings.Allows(RemoteFeature.Commands)) { Refuse(RemoteFeature.Commands.Refusal(name)); return; }
        if (request.Channel == "bulk" && LicensePolicy.IsOff(LicenseFeature.Clipboard)) { Refuse(string.Format(Locale.Localized("LicenseDragAndDropOff"), name)); return; }

        // A channel this version does not know is refused with this version's number.
        if (request.Channel is not ("control" or "screen" or "input" or "tools" or "bulk"))
        { lines.Send($"refused {string.Format(Locale.Localized("ChannelLater"), Version, request.Channel)}"); return; }
        // Only once every check has passed does the client get "ok"; every earlier return has sent
        // a "refused" line instead.
        lines.Send("ok");
        Open(request, channel);
        RemoteLog.Write($"{session.Remote}: {request.MacName} ({request.MacId}) opened {request.Channel}, channel {channel.Id}");
        try
        {
            switch (request.Channel)
            {
                case "control":
                    ActivityLog.Append(ActivityKind.Connected, request.MacName, Locale.Localized("ActivityConnected"));
                    new ControlChannel(lines, request, this).Run();
                    break;
                case "screen":
                    ActivityLog.Append(ActivityKind.Connected, request.MacName, Locale.Localized("ActivityScreen"));
                    new ScreenChannel(lines, this).Run();
                    break;
                case "input":
                    ActivityLog.Append(ActivityKind.Connected, request.MacName, Locale.Localized("ActivityInput"));
                    new InputChannel(lines, this).Run();
                    break;
                case "tools":
                    new CommandChannel(lines, request, this).Run();
                    break;
                case "bulk":
                    new FilesChannel(lines, request, this).Run();
                    break;
            }
        }
        finally
        {
            // Close runs even when a channel throws, so the session and control counts stay in
            // step with what is really open.
            Close(request, channel);
            RemoteLog.Write($"{session.Remote}: {request.Channel}, channel {channel.Id}, ended ({channel.State})");
        }

        void Refuse(string why, bool noted = true)
        {
            lines.Send($"refused {why}");
            if (noted) ActivityLog.Append(ActivityKind.Refused, request!.MacName, why);
        }
    }

    /// <summary>This build's version, as a refusal states it.</summary>
    public static string Version => typeof(RemoteControl).Assembly.GetName().Version?.ToString(3) ?? "0";

    /// <summary>A known computer on its own account is admitted; otherwise it is asked.</summary>
    bool Admit(LinkRequest request)
    {
        var settings = Settings;
        // A match needs both id and sign-in kind, so a computer allowed by password is asked again
        // when it comes with a key, and the other way round.
        if (settings.Allowed.Any(a => a.Id == request.MacId && a.SignIn == request.SignIn))
        {
            // With "ask on every connection" on, the control channel is asked for again.
            if (!settings.AskEachConnection || request.Channel != "control") return true;
        }

        // Only the control channel is ever asked about.
        Func<LinkRequest, Task<bool>>? ask;
        System.Windows.Threading.Dispatcher? dispatcher;
        // Assignments inside the condition run only as far as needed. With no Ask handler, or no
        // Application, a control channel is refused without asking.
        if (request.Channel != "control" || (ask = Ask) is null
            || (dispatcher = System.Windows.Application.Current?.Dispatcher) is null) return false;

        bool allowed;
        // This SSH thread blocks until the UI answers, so Ask must never wait on this thread.
        // Invoke runs ask on the UI thread and returns its task, which is then waited on here.
        try { allowed = dispatcher.Invoke(() => ask(request)).GetAwaiter().GetResult(); }
        catch (TaskCanceledException) { allowed = false; } // The app is quitting.
        ActivityLog.Append(allowed ? ActivityKind.Allowed : ActivityKind.Denied, request.MacName,
            Locale.Localized(allowed ? "ActivityAllowedHere" : "ActivityDeniedHere"));
        if (!allowed) return false;

        // Trusted under the account the link came in with, and only that account — signing
        // in elsewhere is a different computer until that account is allowed too.
        var computer = new AllowedComputer(request.MacId, request.MacName, request.SignIn,
            DateTimeOffset.Now, DateTimeOffset.Now);
        // Any older entry for this id is dropped first, so the computer stays listed once, now
        // under the account it just used. An entry under another account is replaced, not added
        // beside it.
        Update(s => s with
        {
            Allowed = [.. s.Allowed.Where(a => a.Id != request.MacId), computer],
        });
        return true;
    }

    void Open(LinkRequest request, SshChannel channel)
    {
        lock (sync)
        {
            if (!sessions.TryGetValue(request.MacId, out var open)) sessions[request.MacId] = open = [];
            open.Add(channel);
            if (request.Channel == "bulk") bulk.Add(channel);
            // The count goes up once per control channel, so one computer with two control
            // channels stays in Connected until both close.
            if (request.Channel == "control") controls[request.MacId] = controls.GetValueOrDefault(request.MacId) + 1;
            // So a computer shows when it was last here; saved when the channel closes.
            if (request.Channel == "control")
                settings = settings with
                {
                    Allowed = [.. settings.Allowed.Select(a => a.Id == request.MacId
                        ? a with { LastConnected = DateTimeOffset.Now } : a)],
                };
        }
        Changed();
    }

    void Close(LinkRequest request, SshChannel channel)
    {
        lock (sync)
        {
            if (sessions.TryGetValue(request.MacId, out var open))
            {
                open.Remove(channel);
                // The entry goes once its last channel closes, so EndSessions and FollowPolicy
                // never walk empty sets.
                if (open.Count == 0) sessions.Remove(request.MacId);
            }
            bulk.Remove(channel);
            if (request.Channel == "control")
                controls[request.MacId] = Math.Max(0, controls.GetValueOrDefault(request.MacId) - 1);
            // LastConnected was set only in memory in Open; it is saved here so that a computer
            // which is never seen to close keeps no unsaved time.
            if (request.Channel == "control") settings.Save();
        }
        Changed();
    }

    /// <summary>
    /// Closes what the licence no longer covers, the moment the cached policy says so. The
    /// sessions are collected under the lock and closed outside it.
    /// </summary>
    void FollowPolicy()
    {
        List<SshChannel> gone;
        lock (sync)
        {
            // Losing remote control ends every channel of every computer. Losing only the
            // clipboard ends just the bulk channels, which carry drag and drop.
            if (LicensePolicy.IsOff(LicenseFeature.RemoteControl))
                gone = [.. sessions.Values.SelectMany(open => open)];
            else if (LicensePolicy.IsOff(LicenseFeature.Clipboard))
                gone = [.. bulk];
            else return;
        }
        // End runs outside the lock, as each ended channel reaches Close and takes the lock
        // itself.
        foreach (var session in gone) session.End();
    }

    /// <summary>Ends every channel a computer has open.</summary>
    internal void EndSessions(string macId)
    {
        List<SshChannel> ended;
        // The set is copied under the lock because ending a channel removes it from that same set
        // through Close.
        lock (sync) ended = sessions.TryGetValue(macId, out var open) ? [.. open] : [];
        foreach (var session in ended) session.End();
    }
}
