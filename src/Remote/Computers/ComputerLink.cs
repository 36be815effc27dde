/*
 * Holds one SSH line to a saved computer and the channels opened on it, and turns every line or
 * tunnel failure into a localized ComputerLinkException that is worded about that computer.
 * Connect checks the host key against the stored fingerprint and signs in with the credential
 * before it opens the first channel, named "control". Open then adds more channels on the same
 * line. The fields ssh, isClosed and channels are shared across threads under the sync lock. Close
 * cancels the closing token, closes the channels and then the line, and after that any further
 * Open fails as closed.
 */
using System.Net.Sockets;

using DrataFen.Source.Models;
using DrataFen.Source.Remote.Ssh;

namespace DrataFen.Source.Remote.Computers;

// A connection we hold to another computer.
internal sealed partial class ComputerLink(Models.Computer computer, SshCredential? credential) : IDisposable
{
    public Models.Computer Computer { get; } = computer;
    public Action<string>? Log { get; init; }

    // Cancelled when the link is closed.
    private readonly CancellationTokenSource closing = new();
    private readonly SshCredential? credential = credential;
    /// <summary>
    /// Guards ssh, isClosed and channels; every read of them in this class takes this lock, and the
    /// slow calls are made after it is released.
    /// </summary>
    private readonly object sync = new();
    private readonly List<LinkChannel> channels = [];

    private SshClient? ssh;
    private bool isClosed;

    /// <summary>
    /// Looks up the template for key through Words and fills it with values in order, so each key's
    /// placeholders must match the arguments given at each call.
    /// </summary>
    private ComputerLinkException Error(ComputerLinkException.Kinds kind, string key, params object[] values)
    {
        return new(kind, string.Format(this.Words(key), values));
    }

    // The localized text for a key.
    public Func<string, string> Words { get; init; } = key => Locale.Localized(key);

    /// <summary>
    /// Passed to the tailnet dial; ChannelTimeout below bounds each Exec in Open.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan ChannelTimeout = TimeSpan.FromSeconds(30);

    // The line to that computer, held to the fingerprint stored for it: so it cannot be another machine answering from that address.
    public LinkChannel Connect()
    {
        SshClient line = this.Reach();
        // The fingerprints are compared as plain strings, so a computer with no stored HostKey
        // never matches and cannot connect.
        if (line.HostKeyFingerprint != this.Computer.HostKey)
        {
            // The line is closed at once, so one with a changed key ends before anything else is
            // sent on it.
            line.Close();
            throw new ComputerLinkException(ComputerLinkException.Kinds.HostKeyChanged,
                string.Format(this.Words("LinkHostKeyDifferent"),
                    Address.Parse(this.Computer.Host).Host, this.Computer.DisplayName));
        }

        // A link made without a credential, as ReadHostKey makes one, can reach the host but can
        // only fail here as closed.
        if (this.credential == null)
        {
            throw this.Failure(new(SshClientFailure.Closed, ""));
        }

        try
        {
            line.SignIn(this.Computer.Account, this.credential, this.Log);
        }
        catch (SshClientException failure)
        {
            throw this.Failure(failure);
        }

        this.Log?.Invoke($"{this.Computer.Host}: signed in as {this.Computer.Account}, {line.Settled}");
        // The first channel is always named "control"; any more come from Open.
        return this.Open("control");
    }

    // Through the tailnet to the computer's SSH: waits up to 20 seconds for Tailscale to be running, and fails with the tunnel's state
    // at once on a phase it cannot get past, or when the wait runs out or the link is closed.
    private SshClient ThroughTailnet(string host, int port)
    {
        // The deadline is fixed once, so the wait lasts at most about 20 seconds plus one 250 ms
        // poll, whatever phases pass meanwhile.
        DateTime deadline = DateTime.UtcNow + TimeSpan.FromSeconds(20);
        while (true)
        {
            TunnelPhase phase = DrataFen.Source.Remote.Tunnels.Shared.Tailscale.Phase;
            if (phase == TunnelPhase.Running && DrataFen.Source.Remote.Tunnels.Shared.Dial is { } dial)
            {
                return SshClient.StartThroughTailnet(dial.Item1, dial.Item2, host, port, ConnectTimeout,
                    this.closing.Token);
            }

            // NeedsApproval and Off are not failed at once; they are waited on until the deadline,
            // and only then reported with their own code.
            if (phase is TunnelPhase.NeedsLogin or TunnelPhase.Failed || DateTime.UtcNow > deadline ||
                this.closing.IsCancellationRequested)
            {
                throw new SshClientException(SshClientFailure.Tunnel, phase.ToString(), null, null,
                    phase switch
                    {
                        TunnelPhase.NeedsLogin => "signedOut", TunnelPhase.NeedsApproval => "approval",
                        TunnelPhase.Off => "off", _ => "starting",
                    });
            }

            Thread.Sleep(250);
        }
    }

    // Cloudflare Access service-token headers: the id without its secret is not sent.
    private Dictionary<string, string> AccessHeaders()
    {
        string? client = this.Computer.AccessClientId;
        // The secret store is not read at all when there is no client id.
        string? secret = client == null ? null : ComputerAccessSecrets.Load(this.Computer.Id);
        return client == null || secret == null
            ? new()
            : new Dictionary<string, string> { ["CF-Access-Client-Id"] = client, ["CF-Access-Client-Secret"] = secret };
    }

    // The host key fingerprint of a computer, read without signing in. 'cancel' cuts the read off.
    public static string ReadHostKey(Models.Computer computer, CancellationToken cancel = default)
    {
        using var line = new ComputerLink(computer, null);
        using CancellationTokenRegistration registration = cancel.Register(line.Close);
        return line.Reach().HostKeyFingerprint;
    }

    // A channel in the link for `name`, running the command RemoteLinkCommand makes for it.
    public LinkChannel Open(string name)
    {
        SshClient line;
        lock (this.sync)
        {
            // A link that is closed or has no line yet fails here as closed, before any command is
            // sent.
            if (this.isClosed || this.ssh == null)
            {
                throw this.Failure(new(SshClientFailure.Closed, ""));
            }

            // The line is copied out so that the slow Exec runs without holding the lock.
            line = this.ssh;
        }

        SshChannel raw;
        try
        {
            raw = line.Exec(RemoteLinkCommand.Command(name, ThisPc.LinkId, ThisPc.Name), ChannelTimeout);
        }
        catch (SshClientException failure)
        {
            throw this.Failure(failure);
        }

        var channel = new LinkChannel(name, raw, this);
        bool wasClosed;
        // Close may have run while Exec was waiting. If it did, its snapshot of channels missed
        // this one, so the channel is closed here instead of being left open.
        lock (this.sync)
        {
            wasClosed = this.isClosed;
            if (!wasClosed)
            {
                this.channels.Add(channel);
            }
        }

        if (wasClosed)
        {
            channel.Close();
            throw this.Failure(new(SshClientFailure.Closed, ""));
        }

        // The channel is only returned once the far end has answered on it.
        channel.WaitForAnswer();
        return channel;
    }

    internal void CloseChannel(SshChannel channel)
    {
        // The line is read under the lock but closed outside it; when there is no line, nothing
        // happens.
        SshClient? line;
        lock (this.sync)
        {
            line = this.ssh;
        }

        line?.CloseChannel(channel);
    }

    // Why the line ended, if it did. Mapped each time asked for: the language in use can have changed meanwhile.
    public ComputerLinkException? Ended
    {
        get
        {
            SshClient? line;
            lock (this.sync)
            {
                line = this.ssh;
            }

            SshClientException? because = line?.EndedBecause;
            // Null while the line runs or before there is one; otherwise the cause is put through
            // Failure.
            return because == null ? null : this.Failure(because);
        }
    }

    // Closes the channels, newest first, then the line.
    public void Close()
    {
        SshClient? line;
        List<LinkChannel> toClose;
        lock (this.sync)
        {
            // A second Close returns here, so closing twice does nothing more.
            if (this.isClosed)
            {
                return;
            }

            this.isClosed = true;
            line = this.ssh;
            // The list is copied and then cleared under the lock, so the channels are closed after
            // the lock is released and none is closed twice.
            toClose = [.. this.channels];
            this.channels.Clear();
        }

        // Cancelling comes first so that a tailnet wait or a ReadHostKey read stops before the
        // line goes.
        this.closing.Cancel();
        foreach (LinkChannel channel in toClose.AsEnumerable().Reverse())
        {
            channel.Close();
        }

        line?.Close();
    }

    public void Dispose()
    {
        this.Close();
    }

    // One line's failing as ours says it: said about this computer (DisplayName read now, in the language in use now).
    public ComputerLinkException Failure(SshClientException failure)
    {
        // Host is the address without its port, so both "box:2222" and "[2001:db8::1]:22" are
        // reported by their host alone.
        string host = Address.Parse(this.Computer.Host).Host;
        string name = this.Computer.DisplayName;

        // A tunnel failing is not a line failing: says which tunnel and what would let it through.
        if (failure.Kind == SshClientFailure.Tunnel)
        {
            switch (failure.Code)
            {
                case "signedOut":
                    return this.Error(ComputerLinkException.Kinds.SignIn, "TunnelSignedOut");
                case "approval":
                    return this.Error(ComputerLinkException.Kinds.Unreachable, "TunnelApproval");
                case "starting":
                case "off":
                    return this.Error(ComputerLinkException.Kinds.Unreachable, "TunnelStarting");
                case "notFound":
                    return this.Error(ComputerLinkException.Kinds.Unreachable, "TunnelNotFound", host);
                case "refused":
                    return this.Error(ComputerLinkException.Kinds.Unreachable, "TunnelRefused", host);
                case "timeout":
                    return this.Error(ComputerLinkException.Kinds.Unreachable, "TunnelTimeout", host);
                case "http-302" or "http-401" or "http-403":
                    return this.Error(ComputerLinkException.Kinds.Unreachable, "CloudflareAccessGuards", host);
                case "http-502" or "http-404" or "http-530":
                    return this.Error(ComputerLinkException.Kinds.Unreachable, "CloudflareNoTunnel", host);
            }

            // Any other HTTP answer keeps its status: "http-418" gives CloudflareAnswered with
            // "418" and the host.
            if (failure.Code?.StartsWith("http-") == true)
            {
                return this.Error(ComputerLinkException.Kinds.Unreachable, "CloudflareAnswered", failure.Code[5..], host);
            }

            return this.Error(ComputerLinkException.Kinds.Unreachable, "TunnelOther", host, failure.Detail);
        }

        // Through Cloudflare, a name that does not resolve means there is no tunnel for it.
        if (this.Computer.Route == ComputerRoute.Cloudflare && failure.Kind == SshClientFailure.Unreachable)
        {
            // Name-resolution errors mean no tunnel; any other unreachable socket error is
            // reported with its detail.
            return failure.SocketError is SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData
                ? this.Error(ComputerLinkException.Kinds.Unreachable, "CloudflareNoTunnel", host)
                : this.Error(ComputerLinkException.Kinds.Unreachable, "CloudflareUnreachable", host, failure.Detail);
        }

        switch (failure.Kind)
        {
            case SshClientFailure.Unreachable:
                if (failure.SocketError == SocketError.ConnectionRefused)
                {
                    // The port is read again from the stored address, so "box" reports 22 and
                    // "box:2222" reports 2222.
                    return this.Error(ComputerLinkException.Kinds.Unreachable, "LinkRefused", host,
                        Address.Parse(this.Computer.Host).Port);
                }

                if (failure.SocketError is SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData)
                {
                    return this.Error(ComputerLinkException.Kinds.Unreachable, "LinkNotFound", host);
                }

                // A public IPv4 host gets the Internet wording; names, IPv6 and private addresses
                // get the plain one.
                return IsInternetAddress(host)
                    ? this.Error(ComputerLinkException.Kinds.Unreachable, "LinkUnansweredInternet", host)
                    : this.Error(ComputerLinkException.Kinds.Unreachable, "LinkUnanswered", host);

            case SshClientFailure.TimedOut:
                return IsInternetAddress(host)
                    ? this.Error(ComputerLinkException.Kinds.Unreachable, "LinkUnansweredInternet", host)
                    : this.Error(ComputerLinkException.Kinds.Unreachable, "LinkUnanswered", host);

            case SshClientFailure.Dropped:
                return this.Error(ComputerLinkException.Kinds.Ended, "LinkDropped", name);

            case SshClientFailure.Closed:
                return this.Error(ComputerLinkException.Kinds.Ended, "LinkClosed", name);

            case SshClientFailure.Disconnected:
                return failure.Detail.Length > 0
                    ? this.Error(ComputerLinkException.Kinds.Ended, "LinkEndedBecause", name, failure.Detail)
                    : this.Error(ComputerLinkException.Kinds.Ended, "LinkEndedThere", name);

            case SshClientFailure.NotSsh:
                return this.Error(ComputerLinkException.Kinds.Other, "LinkNotSsh", host);

            case SshClientFailure.NoCommonAlgorithm:
                return this.Error(ComputerLinkException.Kinds.Other, "LinkNoCommon", host, failure.Detail);

            case SshClientFailure.BadHostKey:
                return this.Error(ComputerLinkException.Kinds.Other, "LinkBadHostKey", host);

            case SshClientFailure.HostKeyChanged:
                return this.Error(ComputerLinkException.Kinds.HostKeyChanged, "LinkHostKeyChangedDuring", host);

            case SshClientFailure.SignIn:
            {
                IReadOnlyList<string> offered = failure.Methods;
                // Only when the server listed methods and neither password nor
                // keyboard-interactive is among them; an empty list falls through to the
                // wrong-password text.
                if (this.Computer.SignIn == ComputerSignIn.Password && offered.Count > 0 &&
                    !offered.Contains("password") && !offered.Contains("keyboard-interactive"))
                {
                    return this.Error(ComputerLinkException.Kinds.SignIn, "LinkNoPasswords", name);
                }

                return this.Computer.SignIn == ComputerSignIn.Password
                    ? this.Error(ComputerLinkException.Kinds.SignIn, "LinkWrongPassword", this.Computer.Account, name)
                    : this.Error(ComputerLinkException.Kinds.SignIn, "LinkKeyRefused", name, this.Computer.Account);
            }

            default:
                // TrimEnd then appending gives exactly one final period: "bad packet..." and "bad
                // packet" both become "bad packet.".
                return this.Error(ComputerLinkException.Kinds.Other, "LinkProtocol", name, failure.Detail.TrimEnd('.') + ".");
        }
    }

    // Whether an address is a public IPv4 one: not private, loopback, link-local or carrier-grade NAT.
    private static bool IsInternetAddress(string host)
    {
        // Host names and IPv6 addresses are never treated as Internet addresses.
        if (!System.Net.IPAddress.TryParse(host, out System.Net.IPAddress? address) ||
            address.AddressFamily != AddressFamily.InterNetwork)
        {
            return false;
        }

        byte[] b = address.GetAddressBytes();
        return b[0] switch
        {
            10 or 127 => false,
            172 => b[1] is >= 16 and <= 31 ? false : true,
            192 => b[1] == 168 ? false : true,
            169 => b[1] == 254 ? false : true,
            100 => b[1] is >= 64 and <= 127 ? false : true,
            _ => true,
        };
    }
}
