using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;

namespace DrataFen.Source.Remote;

/// When a setting wants an outside route, dratafen-tunnels.exe runs and DrataFen talks to it over its
/// standard streams. Turning a setting off says so, and the helper ends what it started.
public sealed class Tunnels : INotifyPropertyChanged
{
    public static Tunnels Shared { get; } = new();

    private readonly object sync = new();
    private Process? process;
    private StreamWriter? input;
    private int nextId = 1;
    private readonly Dictionary<int, TaskCompletionSource<JsonNode?>> answers = new();
    private RemoteSettings settings = new();
    private bool remoteOn;
    private int sshPort = 22;
    private readonly HashSet<string> clientNeeds = new();
    private string? sentTailscale, sentCloudflare;
    private int signInAttempt;

    public TailscaleState Tailscale { get; private set; } = new(TunnelPhase.Off, null, null, null, null, null);
    public CloudflareState Cloudflare { get; private set; } = new(TunnelPhase.Off, null, 0, null, null);

    public string? HelperProblem { get; private set; }
    /// True from a sign-in request until Tailscale reports the sign-in page or the wait gives up;
    /// the page arrives later as an event, not as the command's answer.
    public bool WaitsForSignInPage { get; private set; }
    public string? SignInProblem { get; private set; }
    /// Where clients reach this PC through the helper and the token they need for it.
    public (string Address, string Token)? Dial { get; private set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    private static string Program => Path.Combine(AppContext.BaseDirectory, "tunnels", "dratafen-tunnels.exe");
    private static string StateFolder => Path.Combine(Source.Service.FilePaths.AppData, "Tunnels");

    public void Apply(RemoteSettings settings, bool remoteOn, int sshPort)
    {
        lock (sync) { this.settings = settings; this.remoteOn = remoteOn; this.sshPort = sshPort; }
        Reapply();
    }

    /// Marks whether a part of DrataFen needs the tailnet; Tailscale runs while any part does.
    public void NeedTailscale(string who, bool needed)
    {
        // A repeated claim or a release of one never made changes nothing and does not reapply.
        lock (sync) { var changed = needed ? clientNeeds.Add(who) : clientNeeds.Remove(who); if (!changed) return; }
        Reapply();
    }

    /// Keeps Tailscale running while any computer needs it and lets it go when none does; the
    /// computer behind each tunnel is the connection's business.
    public void Watch(Source.Service.ComputerStore store)
    {
        store.Computers.CollectionChanged += (_, _) =>
            NeedTailscale("library", store.Computers.Any(c => c.Route == Source.Models.ComputerRoute.Tailscale));
        // Run once now so computers already in the store count before any change to the
        // collection.
        NeedTailscale("library", store.Computers.Any(c => c.Route == Source.Models.ComputerRoute.Tailscale));
    }

    private void Reapply()
    {
        JsonObject tailscale, cloudflare;
        CloudflareState? tokenMissing = null;
        lock (sync)
        {
            // Tailscale runs when the setting asks for it or any part of DrataFen has claimed it with
            // NeedTailscale.
            var tunnel = settings.Tailscale || clientNeeds.Count > 0;
            tailscale = new() { ["do"] = "tailscale", ["on"] = tunnel };
            if (tunnel)
            {
                tailscale["hostname"] = DeviceName;
                // The serve block repeats on every apply; the helper only hears of it again when
                // the command as a whole changes.
                if (remoteOn && settings.Tailscale)
                    tailscale["serve"] = new JsonObject { ["port"] = 22, ["to"] = $"127.0.0.1:{sshPort}", ["members"] = settings.TailnetMembers };
            }
            var route = remoteOn && settings.Cloudflare != null;
            cloudflare = new() { ["do"] = "cloudflare", ["on"] = route };
            if (route)
            {
                cloudflare["to"] = $"ssh://localhost:{sshPort}";
                if (settings.Cloudflare == "own")
                {
                    var token = CloudflareToken.Load();
                    if (token != null) cloudflare["token"] = token;
                    else
                    {
                        // Connecting with nothing goes nowhere and looks like a network problem.
                        cloudflare = new() { ["do"] = "cloudflare", ["on"] = false };
                        // The shown failure tells the user to paste a token, while the helper is
                        // told to keep the route off.
                        Cloudflare = tokenMissing = new(TunnelPhase.Failed, null, 0, null, Locale.Localized("TunnelPasteToken"));
                    }
                }
            }
        }
        // With neither route wanted the helper is stopped rather than sent two "off" commands.
        if (!((bool)tailscale["on"]! || (bool)cloudflare["on"]!))
        {
            StopHelper();
            if (tokenMissing is { } failure) { Cloudflare = failure; Changed(); }
            return;
        }
        // When the helper is missing or fails to start, the problem is already shown and no
        // command is sent.
        if (!StartHelper()) return;
        // A command that changes nothing since the last one is not sent and leaves the shown
        // state as it was.
        Send(tailscale, ref sentTailscale, () =>
        {
            if (!(bool)tailscale["on"]!) { Tailscale = new(TunnelPhase.Off, null, null, null, null, null); EndSignInWait(TunnelPhase.Off, null); }
            else if (Tailscale.Phase == TunnelPhase.Off) Tailscale = new(TunnelPhase.Starting, null, null, null, null, null);
        });
        Send(cloudflare, ref sentCloudflare, () => Cloudflare = cloudflare["on"]!.GetValue<bool>()
            ? new(TunnelPhase.Starting, null, 0, null, null) : tokenMissing ?? new(TunnelPhase.Off, null, 0, null, null));
        Changed();
    }

    private void Send(JsonObject command, ref string? sent, Action before)
    {
        var json = command.ToJsonString();
        // The check and the update share the lock so two applies racing cannot both send the same
        // command, nor both skip a changed one.
        lock (sync) { if (sent == json) return; sent = json; }
        before();
        _ = Command(command);
    }

    private static string DeviceName
    {
        get
        {
            // Example: "My_PC.01" becomes "my-pc-01"; every non-ASCII letter or digit becomes a
            // hyphen.
            var letters = new string(System.Environment.MachineName.ToLowerInvariant().Select(c => char.IsAsciiLetterOrDigit(c) ? c : '-').ToArray());
            // Runs of hyphens collapse and leading or trailing ones go, so "--a__b-" gives "a-b".
            var name = string.Join('-', letters.Split('-', StringSplitOptions.RemoveEmptyEntries));
            // A name of no usable characters falls back to a fixed one; longer names are cut to 63
            // characters.
            return name.Length == 0 ? "dratafen-pc" : name[..Math.Min(name.Length, 63)];
        }
    }

    /// Opens the sign-in page Tailscale has reported, or asks the helper for one and opens that.
    public async Task SignIn()
    {
        if (Tailscale.AuthUrl is { } page) { Process.Start(new ProcessStartInfo(page) { UseShellExecute = true }); return; }
        int attempt;
        // Only one wait runs at a time; a second press while waiting does nothing. The attempt
        // number lets a later wait or an ended wait make this one's late result a no-op.
        lock (sync) { if (WaitsForSignInPage) return; attempt = ++signInAttempt; WaitsForSignInPage = true; SignInProblem = null; }
        Changed();
        try { await Command(new JsonObject { ["do"] = "login" }); }
        catch (Exception ex)
        {
            lock (sync) { if (attempt != signInAttempt) return; WaitsForSignInPage = false; SignInProblem = ex.Message; }
            Changed();
            return;
        }
        // The page comes as an event; when none has come after a while, the wait ends with a problem.
        await Task.Delay(TimeSpan.FromSeconds(20));
        lock (sync)
        {
            // The attempt check drops the timeout when a page arrived, the helper ended or a newer
            // attempt started during the 20 seconds.
            if (attempt != signInAttempt || !WaitsForSignInPage) return;
            WaitsForSignInPage = false; SignInProblem = Locale.Localized("TailscaleNoSignInPage");
        }
        Changed();
    }

    /// Ends a sign-in wait and returns the page to open when one was awaited; a "needsLogin"
    /// without a page, or one nobody asked for, leaves the wait as it is.
    private string? EndSignInWait(TunnelPhase phase, string? url)
    {
        lock (sync)
        {
            // A "needsLogin" without a page cannot end the wait, and one nobody asked for must not
            // clear a problem that is not there; only a page during a wait or after a failed wait
            // counts.
            if (phase == TunnelPhase.NeedsLogin && (url == null || (!WaitsForSignInPage && SignInProblem == null))) return null;
            var open = WaitsForSignInPage && phase == TunnelPhase.NeedsLogin ? url : null;
            // Bumping the attempt makes any pending timeout or failure of the old attempt return
            // without touching the state.
            signInAttempt++; WaitsForSignInPage = false; SignInProblem = null;
            return open;
        }
    }

    /// Asks the helper to sign out of Tailscale.
    public async Task SignOut()
    {
        try { await Command(new JsonObject { ["do"] = "logout" }); }
        catch (Exception ex) { Tailscale = Tailscale with { Problem = ex.Message }; Changed(); }
    }

    public async Task<IReadOnlyList<TailnetPeer>> Peers()
    {
        // Anything but an array answer gives an empty list; missing fields get empty strings or
        // false.
        if (await Command(new JsonObject { ["do"] = "peers" }) is not JsonArray list)
            return Array.Empty<TailnetPeer>();
        var peers = new List<TailnetPeer>();
        peers.AddRange(list.OfType<JsonObject>().Select(p => new TailnetPeer(
            (string?)p["name"] ?? "", (string?)p["dnsName"] ?? "", (string?)p["os"] ?? "",
            (bool?)p["online"] ?? false, (string?)p["account"], (bool?)p["mine"] ?? false)));
        return peers;
    }

    private bool StartHelper()
    {
        lock (sync) { if (process is { HasExited: false }) return true; }
        if (!File.Exists(Program)) { HelperProblem = Locale.Localized("TunnelsHelperMissing"); Changed(); return false; }
        Directory.CreateDirectory(StateFolder);
        var psi = new ProcessStartInfo(Program)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardInputEncoding = new UTF8Encoding(false),
        };
        psi.ArgumentList.Add("--state");
        psi.ArgumentList.Add(StateFolder);
        psi.ArgumentList.Add("--dial");
        // Port 0 lets the system pick a free port; the helper reports the chosen address in a
        // "dial" event.
        psi.ArgumentList.Add("tcp:127.0.0.1:0");
        Process started;
        try { started = Process.Start(psi)!; }
        catch (Exception ex) { HelperProblem = string.Format(Locale.Localized("TunnelsHelperDidNotStart"), ex.Message); Changed(); return false; }
        started.EnableRaisingEvents = true;
        // Stderr is drained so the helper never stalls on a pipe nobody reads.
        started.Exited += (_, _) => Ended(started);
        // The handler discards each line; BeginErrorReadLine needs it attached to keep reading.
        started.ErrorDataReceived += (_, _) => { };
        started.BeginErrorReadLine();
        lock (sync)
        {
            process = started;
            input = started.StandardInput;
            input.AutoFlush = true;
            // A fresh helper knows nothing, so the remembered commands are forgotten and the next
            // apply sends both again.
            sentTailscale = sentCloudflare = null;
        }
        HelperProblem = null;
        // A dedicated background thread blocks on stdout so the process can still exit while it
        // reads.
        var reading = new Thread(() => Read(started)) { IsBackground = true, Name = "dratafen-tunnels" };
        reading.Start();
        return true;
    }

    private void Read(Process from)
    {
        try
        {
            while (from.StandardOutput.ReadLine() is { } line)
            {
                JsonObject? message;
                // Lines that are not JSON objects are skipped so one bad line does not end the
                // reading.
                try { message = JsonNode.Parse(line) as JsonObject; } catch (JsonException) { continue; }
                if (message != null) Received(message);
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException) { }
    }

    public void StopHelper()
    {
        Process stopping;
        lock (sync)
        {
            if (process == null) return;
            stopping = process;
            // Closing stdin is the stop request; a pipe already broken by a dead helper is
            // ignored.
            try { input?.Close(); } catch (IOException) { }
            process = null;
            input = null;
            sentTailscale = sentCloudflare = null;
            Dial = null;
        }
        Tailscale = new(TunnelPhase.Off, null, null, null, null, null);
        Cloudflare = new(TunnelPhase.Off, null, 0, null, null);
        EndSignInWait(TunnelPhase.Off, null);
        Changed();
        // Whatever the asked helper started must be gone too; this is the backstop for one that
        // ignores stdin.
        _ = Task.Delay(TimeSpan.FromSeconds(8)).ContinueWith(_ =>
        {
            try { if (!stopping.HasExited) stopping.Kill(true); }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        });
    }

    private void Ended(Process ended)
    {
        List<TaskCompletionSource<JsonNode?>> waiting;
        lock (sync)
        {
            // Only the current helper's exit counts; one already replaced by StopHelper and a new
            // start must not clear the new one's state.
            if (!ReferenceEquals(process, ended)) return;
            process = null;
            input = null;
            sentTailscale = sentCloudflare = null;
            Dial = null;
            // Pending commands are failed outside the lock, since their continuations may call
            // back into this class.
            waiting = answers.Values.ToList();
            answers.Clear();
        }
        // Each waiting caller gets an exception rather than hanging on an answer that can no
        // longer come.
        foreach (var answer in waiting)
            answer.TrySetException(new InvalidOperationException(Locale.Localized("TunnelsHelperEnded")));
        Tailscale = new(TunnelPhase.Off, null, null, null, null, null);
        Cloudflare = new(TunnelPhase.Off, null, 0, null, null);
        EndSignInWait(TunnelPhase.Off, null);
        HelperProblem = string.Format(Locale.Localized("TunnelsHelperEndedCode"), ended.ExitCode);
        Changed();
    }

    private Task<JsonNode?> Command(JsonObject command)
    {
        var answer = new TaskCompletionSource<JsonNode?>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (sync)
        {
            // Throws at once rather than returning a failed task, so callers awaiting it see the
            // same exception either way.
            if (input == null) throw new InvalidOperationException(Locale.Localized("TunnelsHelperNotRunning"));
            var id = nextId++;
            // The caller's object is cloned so adding the id never changes it, and Reapply's
            // remembered JSON stays without an id.
            var message = command.DeepClone().AsObject();
            message["id"] = id;
            answers[id] = answer;
            // A write that fails takes its entry back out so nothing waits on an id the helper
            // never saw.
            try { input.WriteLine(message.ToJsonString()); }
            catch (IOException ex) { answers.Remove(id); answer.TrySetException(ex); }
        }
        return answer.Task;
    }

    private void Received(JsonObject message)
    {
        // Only a numeric id that matches a pending command is an answer; any other message falls
        // through and is read as an event.
        if (message["id"] is { } id && id.GetValueKind() == JsonValueKind.Number)
        {
            TaskCompletionSource<JsonNode?>? answer;
            lock (sync) answers.Remove(id.GetValue<int>(), out answer);
            if (answer != null)
            {
                // The result is copied because the message's nodes belong to its parent and cannot
                // be handed on as they are.
                if ((bool?)message["ok"] == true) answer.TrySetResult(message["result"]?.DeepClone());
                else answer.TrySetException(new InvalidOperationException((string?)message["error"] ?? ""));
                return;
            }
        }
        switch ((string?)message["event"])
        {
            case "dial":
                if ((string?)message["address"] is { } address && (string?)message["token"] is { } token)
                    lock (sync) Dial = (address, token);
                break;
            case "tailscale":
                var phase = Phase((string?)message["state"]);
                // An "off" report while the last sent command asked for Tailscale is shown as
                // starting, so a helper still coming up does not flash the route as off.
                lock (sync) if (phase == TunnelPhase.Off && (sentTailscale?.Contains("\"on\":true") ?? false)) phase = TunnelPhase.Starting;
                var dns = (string?)message["dnsName"];
                Tailscale = new(phase, (string?)message["authURL"], (string?)message["name"],
                    string.IsNullOrEmpty(dns) ? null : dns,
                    (string?)message["account"], (string?)message["problem"]);
                // A page arriving while DrataFen waits for one is the same attempt as the button
                // press that asked for it, so the page is opened on the press even when Tailscale
                // only minted it after its preflight ran.
                if (EndSignInWait(phase, Tailscale.AuthUrl) is { } page)
                    Process.Start(new ProcessStartInfo(page) { UseShellExecute = true });
                Changed();
                break;
            case "cloudflare":
                var cloudflarePhase = Phase((string?)message["state"]);
                // The address comes from the message, then its first hostname; only in phases
                // without a fresh address is the last known one kept, so a restart or failure
                // never shows a stale one.
                var cloudflareAddress = (string?)message["address"] ?? (message["hostnames"] as JsonArray)?.FirstOrDefault()?.GetValue<string>()
                    ?? (cloudflarePhase is TunnelPhase.Starting or TunnelPhase.Running || cloudflarePhase == TunnelPhase.Failed ? null : Cloudflare.Address);
                // Off clears everything, including the version, while other phases keep the last
                // version when none is reported.
                Cloudflare = cloudflarePhase == TunnelPhase.Off ? new(TunnelPhase.Off, null, 0, null, null)
                    : new(cloudflarePhase, cloudflareAddress, (int?)message["connections"] ?? 0,
                        (string?)message["version"] ?? Cloudflare.Version, (string?)message["problem"]);
                Changed();
                break;
            case "connection":
                var who = (string?)message["from"] ?? "?";
                var account = message["account"];
                // A missing sender is logged as "?"; the account is added only when the message
                // has one.
                var label = account is null ? who : $"{who} ({account})";
                if ((bool?)message["allowed"] == true)
                    RemoteLog.Write(label + " connected over Tailscale");
                else
                    RemoteLog.Write($"{label} refused over Tailscale: {message["reason"]}");
                break;
        }
    }

    private static TunnelPhase Phase(string? state) => state switch
    {
        "off" => TunnelPhase.Off,
        "checking" => TunnelPhase.Checking,
        "downloading" => TunnelPhase.Downloading,
        "needsLogin" => TunnelPhase.NeedsLogin,
        "needsApproval" => TunnelPhase.NeedsApproval,
        "running" => TunnelPhase.Running,
        "stopped" => TunnelPhase.Stopped,
        "failed" => TunnelPhase.Failed,
        _ => TunnelPhase.Starting,
    };

    /// <summary>
    /// Every change is raised with an empty name, meaning all properties, on the UI thread; without
    /// a running application nothing is raised.
    /// </summary>
    private void Changed() => System.Windows.Application.Current?.Dispatcher.BeginInvoke(
        () => PropertyChanged?.Invoke(this, new(string.Empty)));
}

/// The token of the user's own Cloudflare tunnel, kept in the credential store.
internal static class CloudflareToken
{
    private const string Target = "DrataFen/CloudflareTunnel";

    public static string? Load() => Source.Service.Credentials.Load(Target)?.Password;

    public static void Save(string token) => Source.Service.Credentials.Save(Target, "token", token,
        "The token of your Cloudflare tunnel, which DrataFen runs for Remote Control.");

    public static void Delete() => Source.Service.Credentials.Delete(Target);

    /// The last word of what was pasted, when it looks like a tunnel token.
    public static string? From(string pasted) =>
        pasted.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).LastOrDefault() is { Length: >= 40 } token
        && token.All(c => char.IsAsciiLetterOrDigit(c) || "+/=_-".Contains(c)) ? token : null;
}

/// The Cloudflare Access service token for reaching a computer's tunnel, kept in the
/// credential store per computer.
internal static class ComputerAccessSecrets
{
    private static string Target(Guid computer) => $"DrataFen/Computer/{computer:D}/Access";

    public static void Save(Guid computer, string clientId, string secret) =>
        Source.Service.Credentials.Save(Target(computer), clientId, secret, "A Cloudflare Access service token DrataFen reaches this computer's tunnel with.");

    public static string? Load(Guid computer) => Source.Service.Credentials.Load(Target(computer))?.Password;

    public static void Delete(Guid computer) => Source.Service.Credentials.Delete(Target(computer));
}
