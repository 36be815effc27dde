using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Threading;
using DrataFen.Source.Models;
using DrataFen.Source.Remote.Ssh;
using DrataFen.Source.Service;

namespace DrataFen.Source.Remote.Computers;

/// The link to one computer: its phase, its picture, and the input, clipboard
/// and pings that travel over it. Once the picture has shown, a computer that
/// goes away is tried again on a growing delay for a few minutes before the
/// session gives up.
internal sealed partial class ComputerSession : IDisposable
{
    /// A machine that stops answering for this many seconds is a machine we
    /// have lost, not one that is thinking.
    private const double PongsLost = 6;

    /// How long to wait before each new try at a computer that has gone away.
    private static readonly int[] RetrySeconds = [1, 2, 4, 8, 15, 30];

    /// How long a computer may stay away and still be tried again on its own.
    private static readonly TimeSpan RetryFor = TimeSpan.FromMinutes(5);

    private readonly ComputerStore store;
    private readonly Dispatcher dispatcher;
    private int attempt;
    private ComputerLink? link;
    private LinkChannel? control, screen, input;
    private DispatcherTimer? pingTimer;
    private DispatcherTimer? retryTimer;
    private long lastPong;
    private DateTime? droppedAt;
    private int retries;
    private bool takesAwake;
    private bool sharesClipboard;
    private readonly object clipboardGate = new();
    private LinkChannel? bulk;
    private bool closed;

    public ComputerSession(ComputerStore store, Guid id)
    {
        this.store = store;
        Id = id;
        dispatcher = Dispatcher.CurrentDispatcher;
    }

    public Guid Id { get; }

    /// The computer as it is saved, so its details follow a rename.
    public Computer? Computer => store.Find(Id);

    public Phases Phase { get; private set; }
    public string? Message { get; private set; }
    public ScreenPicture Picture { get; } = new();

    /// What the computer's picture is made of, once the first one has come.
    public (double Width, double Height)? Display { get; private set; }

    /// The host key waiting for the person to trust it.
    public string? HostKeyToTrust { get; private set; }

    /// Whether the last failure was a host key that differs from the one
    /// kept for this address, which is fixed by an update rather than a
    /// sign-in and must be offered as one.
    public bool HostKeyRefused { get; private set; }

    /// Whether the picture has ever shown: the window uses it to keep the
    /// last picture up while it retries.
    public bool HasShown { get; private set; }

    /// Why this computer may not be driven, once the picture is there:
    /// the policy turned it away, or there is no mouse or keyboard for it in
    /// that session.
    public string? InputProblem { get; private set; }

    /// How long the last ping took to come back, in seconds.
    public double? Delay { get; private set; }

    /// Whether the mouse and keyboard go to work right now.
    public bool TakesInput => Phase == Phases.Connected && input is not null && InputProblem is null;

    public event Action? Changed;
    public event Action<string>? Guarded;
    public event Action? PictureReady;
    public event Action<ScreenEvent.Pointer>? PointerChanged;

    private (int Width, int Height) watch = (1280, 800);

    /// (Re)open the link.
    public void Start((int Width, int Height) pixels)
    {
        if (closed || Computer is not { } computer) return;
        watch = WatchSize(pixels);
        CloseLink();
        // Each start takes a new number; work queued for an older number is dropped by OnUi and
        // Adopt, so a slow or dead link can't touch the session after a newer one has begun.
        var current = ++attempt;
        // During a reconnect the phase and its message stay as they are, so the window keeps
        // saying it is reconnecting rather than starting afresh.
        if (Phase != Phases.Reconnecting) Set(Phases.Connecting, null);
        HostKeyRefused = false;
        InputProblem = null;
        Delay = null;
        store.SetState(Id, new ComputerState(ComputerPhase.Connecting, null));
        Changed?.Invoke();
        var size = watch;
        var thread = new Thread(() => Connect(computer, current, size)) { IsBackground = true, Name = "DrataFen computer link" };
        // The connecting thread is made STA.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// The password or the keys that sign in: the password given or the one
    /// kept for the computer, or its key file, or else the agent's keys and
    /// the default key files.
    static internal SshCredential Credential(Computer computer, string? password = null, Func<string, string>? words = null)
    {
        words ??= Locale.Localized;
        if (computer.SignIn == ComputerSignIn.Password)
        {
            // A password passed in wins over the kept one.
            var kept = password ?? ComputerPasswords.Load(computer.Id);
            return kept is null
                ? throw new ComputerLinkException(ComputerLinkException.Kinds.SignIn, string.Format(words("LinkNoPasswordKept"), computer.Account, computer.DisplayName))
                : new SshCredential.Password(kept);
        }
        if (!string.IsNullOrWhiteSpace(computer.KeyFile))
            return new SshCredential.Keys([SshClientKey.Load(computer.KeyFile)]);
        var keys = new List<SshClientKey>(SshClientKey.FromAgent());
        foreach (var file in SshClientKey.DefaultFiles)
            try { keys.Add(SshClientKey.Load(file)); } catch (SshKeyFileException) { }
        // An agent key and a key file can hold the same key, and each is offered only once.
        var offered = keys.DistinctBy(key => Convert.ToBase64String(key.Blob)).ToList();
        return offered.Count == 0
            ? throw new ComputerLinkException(ComputerLinkException.Kinds.SignIn, string.Format(words("LinkNoKeys"), computer.DisplayName))
            : new SshCredential.Keys(offered);
    }

    /// <summary>
    /// This is a blocking call onto the UI thread, so the connecting thread learns at once whether
    /// its link is still wanted. A false answer means this attempt is stale or the session is
    /// closed.
    /// </summary>
    private bool Adopt(ComputerLink opened, int current) => dispatcher.Invoke(() =>
    {
        if (current != attempt || closed) return false;
        link = opened;
        return true;
    });

    private void Connected(
        ComputerHello hello,
        LinkChannel controlChannel,
        LinkChannel screenChannel,
        LinkChannel? inputChannel,
        string? inputProblem)
    {
        control = controlChannel;
        screen = screenChannel;
        input = inputChannel;
        InputProblem = inputProblem;
        // A successful link resets the retry state, so the next drop starts again at a one-second
        // delay with a fresh five minutes.
        droppedAt = null;
        retries = 0;
        retryTimer?.Stop();
        store.Learn(Id, hello.Name, hello.System, hello.Version);
        store.SetState(Id, new ComputerState(ComputerPhase.Connected, null));
        takesAwake = hello.TakesAwake;
        sharesClipboard = hello.SharesClipboard;
        SayAwake();
        if (hello.TakesPing) StartPings();
        Set(Phases.Connected, null);
    }

    /// Put this machine's clipboard in the other's, over a channel of its
    /// own. A machine that doesn't share one is asked nothing.
    public void ClipboardOut()
    {
        if (!sharesClipboard || LicensePolicy.IsOff(LicenseFeature.Clipboard)
            || link is not { } opened) return;
        ThreadPool.QueueUserWorkItem(_ => Exchange(opened, channel =>
        {
            var text = RemoteClipboard.Take();
            if (text is null) return;
            channel.Send($"clip-put {text.Length}", text);
            // Lines are read until one counts as an answer. A channel that ends first also stops
            // the loop.
            while (channel.ReadLine(16 * 1024) is { } answer)
                if (answer == "clip-ok" || answer.StartsWith("clip-no ", StringComparison.Ordinal)
                    || answer.StartsWith("no ", StringComparison.Ordinal)
                    || answer.StartsWith("refused ", StringComparison.Ordinal)) break;
        }));
    }

    /// Take the other machine's clipboard, on request.
    public void ClipboardIn()
    {
        if (!sharesClipboard || LicensePolicy.IsOff(LicenseFeature.Clipboard)
            || link is not { } opened) return;
        ThreadPool.QueueUserWorkItem(_ => Exchange(opened, channel =>
        {
            channel.Send("clip-get");
            while (channel.ReadLine(16 * 1024) is { } answer)
            {
                if (answer == "clip-none" || answer.StartsWith("clip-no ", StringComparison.Ordinal)
                    || answer.StartsWith("no ", StringComparison.Ordinal)
                    || answer.StartsWith("refused ", StringComparison.Ordinal)) return;
                // Lines that are not clip data, or whose length doesn't parse, are skipped while
                // waiting for a real answer.
                if (!answer.StartsWith("clip-data ", StringComparison.Ordinal)
                    || !int.TryParse(answer["clip-data ".Length..], out var length)) continue;
                // A length of zero or less, or one over 64 MiB, is treated as a broken exchange.
                // The throw ends up in Exchange, which resets the channel.
                if (length <= 0 || length > 64 * 1024 * 1024 || channel.Read(length) is not { } text)
                    throw new IOException("The computer's clipboard didn't come whole.");
                RemoteClipboard.Put(text);
                return;
            }
        }));
    }

    private void Exchange(ComputerLink opened, Action<LinkChannel> exchange)
    {
        // The lock lets one clipboard exchange use the shared bulk channel at a time. It is the
        // same lock CloseLink takes to clear that channel.
        lock (clipboardGate)
        {
            try
            {
                // The bulk channel is opened on first use and kept for later exchanges.
                bulk ??= opened.Open("bulk");
                exchange(bulk);
            }
            catch (Exception error) when (error is ComputerLinkException or IOException or ObjectDisposedException or InvalidOperationException)
            {
                // After an error the channel is dropped, so the next exchange opens a new one
                // instead of reusing a broken one.
                bulk = null;
            }
        }
    }

    private void AskTrust(string fingerprint)
    {
        HostKeyToTrust = fingerprint;
        // Clearing the stored state means a computer waiting on a trust question is shown as
        // neither connecting nor failed.
        store.SetState(Id, null);
        Set(Phases.AskingTrust, null);
    }

    /// Trust what the computer just offered this address, which is the same
    /// as being asked and having said so.
    public void Trust()
    {
        if (HostKeyToTrust is not { } key || Computer is not { } computer) return;
        store.Update(computer with { HostKey = key });
        HostKeyToTrust = null;
        // A new start follows, so the link is made again with the key now kept.
        Start(watch);
    }

    /// Drop what was kept for this address and trust whatever it is now:
    /// the cure for a computer that was set up again and kept the address.
    public void UpdateHostKey()
    {
        if (Computer is not { } computer) return;
        store.Update(computer with { HostKey = "" });
        Start(watch);
    }

    /// Ask for the picture at a new size, no smaller than 640 by 400, when
    /// that size differs from the one asked for before.
    public void Resize((int Width, int Height) pixels)
    {
        var size = WatchSize(pixels);
        // An unchanged size sends nothing. While no link is open, the new size is still kept for
        // the next start.
        if (watch.Width == size.Width && watch.Height == size.Height) return;
        watch = size;
        screen?.Send($"watch on {size.Width} {size.Height}");
    }

    public void Pointer(double x, double y, int buttons)
    {
        // The invariant culture keeps the decimal point a dot whatever the local settings are, as
        // in "ptr 12.5 40.0 1".
        if (TakesInput) input!.Send(string.Format(CultureInfo.InvariantCulture, "ptr {0:0.0} {1:0.0} {2}", x, y, buttons));
    }

    public void Wheel(int dx, int dy)
    {
        // A wheel event that moves neither way is not sent.
        if (TakesInput && (dx != 0 || dy != 0)) input!.Send($"wheel {dx} {dy}");
    }

    public void Key(int usage, bool down)
    {
        if (TakesInput) input!.Send($"key {usage} {(down ? "d" : "u")}");
    }

    // The computer is told whether its window is visible, only when that
    // changes and only if it said it takes it.

    private bool isVisible = true;

    public void SetVisible(bool visible)
    {
        if (isVisible == visible) return;
        isVisible = visible;
        SayAwake();
    }

    private void SayAwake()
    {
        if (takesAwake) control?.Send(isVisible ? "awake 1" : "awake 0");
    }

    private void StartPings()
    {
        lastPong = Environment.TickCount64;
        pingTimer = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = TimeSpan.FromSeconds(2) };
        pingTimer.Tick += (_, _) =>
        {
            control?.Send($"ping {Environment.TickCount64}");
            // Pings go out every two seconds, so losing the link takes about three unanswered
            // pings. A drop is only judged while the session is connected.
            if (Phase == Phases.Connected && (Environment.TickCount64 - lastPong) / 1000.0 > PongsLost)
                Fail(string.Format(Locale.Localized("LinkStoppedAnswering"), Computer?.DisplayName), network: true);
        };
        pingTimer.Start();
        control?.Send($"ping {Environment.TickCount64}");
    }

    /// What the computer says on the control channel: the answers to pings
    /// while it lasts, and then the reason it ended.
    private void WatchEnd(LinkChannel channel, int current)
    {
        while (channel.ReadLine(16 * 1024) is { } line)
        {
            if (line.StartsWith("pong ", StringComparison.Ordinal))
                if (long.TryParse(line["pong ".Length..], out var sentAt))
                {
                    // The pong echoes the tick count that was sent. Sent at 1000 and read at 1045,
                    // the delay is 0.045 seconds.
                    var seconds = (Environment.TickCount64 - sentAt) / 1000.0;
                    OnUi(current, () => { lastPong = Environment.TickCount64; Delay = seconds; Changed?.Invoke(); });
                }
        }
        // Ended() is read only once the channel has stopped giving lines.
        var why = channel.Ended().Message;
        OnUi(current, () => Fail(why, network: true));
    }

    private void ReadRefusals(LinkChannel channel, int current)
    {
        while (channel.ReadLine(16 * 1024) is { } line)
        {
            if (line.StartsWith("guarded ", StringComparison.Ordinal))
            {
                var notice = line["guarded ".Length..];
                OnUi(current, () => Guarded?.Invoke(notice));
            }
            else if (line.StartsWith("refused ", StringComparison.Ordinal))
            {
                var why = line["refused ".Length..];
                OnUi(current, () => { InputProblem = why; Changed?.Invoke(); });
            }
        }
    }

    private void Screen(ScreenEvent happened, int current)
    {
        switch (happened)
        {
            case ScreenEvent.Display display:
                OnUi(current, () => { Display = (display.Width, display.Height); Changed?.Invoke(); });
                break;
            case ScreenEvent.Ready:
                OnUi(current, () =>
                {
                    if (!HasShown) { HasShown = true; Changed?.Invoke(); }
                    PictureReady?.Invoke();
                }, DispatcherPriority.Render);
                break;
            case ScreenEvent.Pointer pointer:
                OnUi(current, () => PointerChanged?.Invoke(pointer));
                break;
            case ScreenEvent.Refused refused:
                // A refusal is not a network loss, so it fails without retrying.
                OnUi(current, () => Fail(refused.Why, network: false));
                break;
            case ScreenEvent.Ended ended:
                OnUi(current, () => Fail(ended.Why, network: true));
                break;
        }
    }

    private void Fail(string why, bool network, bool hostKey = false)
    {
        // A pending trust question or a failure already shown is not overwritten by the link
        // ending underneath it.
        if (closed || Phase is Phases.AskingTrust or Phases.Failed) return;
        // Raising the number here makes anything the old link still has queued land on a stale
        // attempt and be ignored.
        attempt++;
        CloseLink();
        // Retries happen only for a network loss after the picture has shown. droppedAt is set on
        // the first drop and cleared only on success or final failure, so the five minutes count
        // from the first drop and not from each try.
        if (network && HasShown && (droppedAt is null || DateTime.UtcNow - droppedAt < RetryFor))
        {
            // A computer that has gone away after showing its picture is
            // tried again on a growing delay, for as long as RetryFor allows.
            droppedAt ??= DateTime.UtcNow;
            // The delay grows with each try and then holds at the last entry. Tries 1 to 6 wait 1,
            // 2, 4, 8, 15 and 30 seconds, and every later try waits 30.
            var seconds = RetrySeconds[Math.Min(retries++, RetrySeconds.Length - 1)];
            store.SetState(Id, new ComputerState(ComputerPhase.Connecting, null));
            Set(Phases.Reconnecting, string.Format(Locale.Localized("Reconnecting"), Computer?.DisplayName, why));
            retryTimer?.Stop();
            retryTimer = new DispatcherTimer(DispatcherPriority.Normal, dispatcher) { Interval = TimeSpan.FromSeconds(seconds) };
            // The phase is checked again on the tick because TryAgain, Trust or Dispose may have
            // moved the session on while the timer waited.
            retryTimer.Tick += (_, _) => { retryTimer?.Stop(); if (!closed && Phase == Phases.Reconnecting) Start(watch); };
            retryTimer.Start();
            return;
        }
        // Out of retries, or never shown: the session stops here.
        droppedAt = null;
        retries = 0;
        HostKeyRefused = hostKey;
        store.SetState(Id, new ComputerState(ComputerPhase.Failed, why));
        Set(Phases.Failed, why);
    }

    public void TryAgain() => Start(watch);

    /// Send files dropped on the window, one drop each, onto the computer's desktop.
    public Task Drop(IReadOnlyList<string> paths) => link is not { } opened ? Task.CompletedTask : Task.Run(() =>
    {
        foreach (var path in paths) ComputerCopies.In(opened, path, null, false, (_, _) => { }, CancellationToken.None);
    });

    private void Set(Phases phase, string? message)
    {
        Phase = phase;
        Message = message;
        Changed?.Invoke();
    }

    private void CloseLink()
    {
        pingTimer?.Stop();
        pingTimer = null;
        var closing = link;
        link = null;
        // Dropping the channels here makes TakesInput false and makes later sends do nothing until
        // a new link connects.
        control = screen = input = null;
        takesAwake = false;
        sharesClipboard = false;
        // Closed off the UI thread, before the lock: a clipboard exchange blocked reading holds it
        // until the link's close ends that read.
        if (closing is not null) ThreadPool.QueueUserWorkItem(_ => closing.Close());
        lock (clipboardGate)
            bulk = null;
    }

    public void Dispose()
    {
        if (closed) return;
        closed = true;
        attempt++;
        retryTimer?.Stop();
        CloseLink();
        // A failed session keeps its failure in the store, so the reason stays visible after the
        // window goes. Any other phase is cleared.
        if (Phase != Phases.Failed) store.SetState(Id, null);
    }

    private void OnUi(int current, Action action, DispatcherPriority priority = DispatcherPriority.Normal) =>
        dispatcher.BeginInvoke(priority, () => { if (current == attempt && !closed) action(); });

    /// <summary>
    /// Each side has a floor, so (800, 300) becomes (800, 400).
    /// </summary>
    private static (int Width, int Height) WatchSize((int Width, int Height) pixels) =>
        (Math.Max(640, pixels.Width), Math.Max(400, pixels.Height));

    public enum Phases { Connecting, AskingTrust, Connected, Reconnecting, Failed }
}
