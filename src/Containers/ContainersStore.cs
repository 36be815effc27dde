using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace DrataFen.Source.Containers;

/// <summary>
/// The app's one live mirror of the VM's containers, kept fresh by the engine's event stream:
///  everything that looks at containers — the Containers window, or any number of menus — reads
///  this, and the events keep it current instead of each asking again.
/// </summary>
/// <remarks>
/// It only runs while someone is looking (between <see cref="BeginShowing"/> and
///  <see cref="EndShowing"/>): hidden, there is no connection at all, however long the containers
///  run. While it runs, the list refreshes shortly after an event arrives, and the stream
///  reconnects on its own when it ends. Removals happen only at the user's request.
/// </remarks>
internal sealed class ContainersStore
{
    public static ContainersStore Shared { get; } = new();
    readonly ContainerService service = ContainerService.Shared;
    readonly Dispatcher dispatcher = Application.Current.Dispatcher;

    // What the engine answered last. Replaced only when a new answer differs, so a viewer's list
    //  is marked dirty only on a real change.
    List<Container> containers = new();
    List<Image> images = new();
    List<Volume> volumes = new();

    readonly Dictionary<string, Busy> busy = new();
    // Per-container counts of events and actions, so a viewer can tell which rows changed.
    readonly Dictionary<string, int> changes = new();
    // Ids whose start a Stop or a forced Remove interrupted: the start's failure is then the
    //  user's own doing, not an error to show.
    readonly HashSet<string> interruptedStarts = new();

    // Ids the engine's event stream carried an event for, with how many.
    public IReadOnlyDictionary<string, int> Changes => changes;

    // Whether the viewer wants events. Any number of menus can stand behind one window, so this is a count.
    int showing;

    // Whether ServiceChanged is wired up (BeginShowing, once).
    bool followsPhase;
    // The open event stream, if any.
    DockerStreamHandle? events;
    // The countdown until an ended event stream is reconnected.
    CancellationTokenSource? reconnect;
    int failedConnections;
    DispatcherTimer? pendingRefresh;
    bool reading;
    bool readsAgain;
    // So an answer fetched long ago never overwrites one that came back after it: only a newer
    //  answer than the newest shown replaces it.
    int readNumber;
    int shownNumber;

    ContainersStore() { }

    /// The list changed somewhere.
    public event Action? Changed;
    public IReadOnlyList<Container> Containers => containers;
    public IReadOnlyList<Image> Images => images;
    public IReadOnlyList<Volume> Volumes => volumes;
    /// Per-container actions in flight (starting, stopping, restarting, removing).
    public IReadOnlyDictionary<string, Busy> BusyStates => busy;
    public ContainerPhase Phase => service.Phase;
    public bool IsLoaded { get; private set; }
    public string? LastError { get; private set; }

    string Pipe => service.Paths.PipeName;

    public enum Busy
    {
        Starting,
        Stopping,
        Restarting,
        Removing
    }

    public enum ContainerState
    {
        Created,
        Running,
        Paused,
        Restarting,
        Removing,
        Exited,
        Dead
    }

    void Notify() => Changed?.Invoke();

    /// <summary>
    /// A viewer opened: connect while the VM is there to ask, and keep going while anyone still views.
    /// <para>The first viewer also wires the store to ContainerService's changes, for good: the
    /// service lives for the whole session.</para>
    /// </summary>
    public void BeginShowing()
    {
        showing++;
        // A later viewer finds the stream already open, so it only asks for fresh lists to show.
        if (showing > 1) { Refresh(); return; }
        if (!followsPhase)
        {
            followsPhase = true;
            service.PropertyChanged += ServiceChanged;
        }
        FollowPhase();
    }

    /// A viewer closed: when none are left, let go — the event stream closes and a pending
    ///  refresh is dropped. The list and its last error stay, so the next viewer to open shows
    ///  them at once while the stream connects and the list refreshes.
    public void EndShowing()
    {
        // An EndShowing without a matching BeginShowing is ignored, so the count never goes below
        // zero.
        if (showing == 0) { return; }
        showing--;
        if (showing > 0) { return; }
        // The lists, IsLoaded and LastError are kept on purpose; only the connection and a pending
        // refresh are dropped.
        StopEvents();
        pendingRefresh?.Stop();
        pendingRefresh = null;
    }

    void ServiceChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The service may raise PropertyChanged from any thread, while the store's state is only
        // touched on the dispatcher's thread, so the call is re-posted there.
        if (!dispatcher.CheckAccess())
        {
            dispatcher.InvokeAsync(() => ServiceChanged(sender, e));
            return;
        }
        // A null or empty property name means every property changed, so it is followed like a
        // phase change.
        if (e.PropertyName is null or "" or nameof(ContainerService.Phase) or nameof(ContainerService.WaitsForNetwork))
        {
            FollowPhase();
        }
    }

    void FollowPhase()
    {
        // Outside Running the engine cannot be asked, so everything shown is cleared; a stale list
        // would be worse than an empty one.
        if (service.Phase is not ContainerPhase.Running)
        {
            StopEvents();
            IsLoaded = false;
            LastError = null;
            containers = new();
            images = new();
            volumes = new();
            changes.Clear();
            Notify();
            return;
        }
        // Nobody is viewing, so no stream is opened; the next BeginShowing connects.
        if (showing == 0) { Notify(); return; }   // nobody looking: no engine to ask until someone is
        ConnectEvents();
        Refresh();
        Notify();
    }

    // ---- Reading -------------------------------------------------------------

    public void Refresh()
    {
        if (service.Phase is not ContainerPhase.Running) { return; }
        // Reads never overlap: a refresh asked during one only sets readsAgain, and ReadAll runs
        // one more read when the current one ends.
        if (reading) { readsAgain = true; return; }
        reading = true;
        _ = ReadAll();
    }

    /// One read after another until one ends with nothing asked meanwhile — a refresh asked
    ///  *while* one is in flight starts a fresh read when it ends.
    async Task ReadAll()
    {
        try
        {
            do
            {
                readsAgain = false;
                await Read();
            } while (readsAgain && service.Phase is ContainerPhase.Running);
        }
        finally { reading = false; }
    }

    void RefreshSoon()
    {
        // A burst of container events re-reads the list once, a beat after it settles.
        if (pendingRefresh is not null) { return; }
        var timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(150)
        };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            // EndShowing may have dropped this timer and RefreshSoon may have made a new one, so
            // only this timer's own slot is cleared.
            if (ReferenceEquals(pendingRefresh, timer)) { pendingRefresh = null; }
            Refresh();
        };
        pendingRefresh = timer;
        timer.Start();
    }

    async Task Read()
    {
        var pipe = Pipe;
        // Reads are numbered in the order they start, for example 5 and then 6. If 6 is shown
        // first, 5's answer is dropped when it arrives.
        var number = ++readNumber;
        try
        {
            var lists = await Background(() => ReadLists(pipe));
            // The VM left Running meanwhile, or a newer answer is shown already: leave it.
            if (service.Phase is not ContainerPhase.Running || number <= shownNumber) { return; }
            shownNumber = number;
            Show(lists);
            IsLoaded = true;
            LastError = null;
        }
        catch (DockerClientError.NotRunning)
        {
            // The engine was gone: have the service look again, and let its own phase change
            //  show what happens next.
            await service.Refresh();
            return;
        }
        catch (Exception error) when (IsEngineError(error))
        {
            // An error from an older read must not replace a newer answer that is already shown.
            if (number <= shownNumber) { return; }
            shownNumber = number;
            LastError = FailureOf(error).Message;
            IsLoaded = true;
        }
        Notify();
    }

    static Lists ReadLists(string pipe)
    {
        // "all=1" also lists stopped containers, not only running ones.
        var containerSummaries = DockerClient.Request("GET", "/containers/json", pipe, query: [("all", "1")], timeout: 10.0).Check(false).Decode<List<DockerContainerSummary>>();
        var imageSummaries = DockerClient.Request("GET", "/images/json", pipe, timeout: 10.0).Check(false).Decode<List<DockerImageSummary>>();
        var volumeSummaries = DockerClient.Request("GET", "/volumes", pipe, timeout: 10.0).Check(false).Decode<DockerVolumeList>().Volumes ?? Array.Empty<DockerVolumeSummary>();
        return new Lists(containerSummaries, imageSummaries, volumeSummaries);
    }

    sealed record Lists(List<DockerContainerSummary> Containers, List<DockerImageSummary> Images, IReadOnlyList<DockerVolumeSummary> Volumes);

    void Show(Lists lists)
    {
        // Newest first. Items without a creation date sort last as DateTime.MinValue, and entries
        // without an id are skipped.
        var nextContainers = lists.Containers.Where(summary => summary.Id is not null).Select(summary => new Container(summary)).OrderByDescending(container => container.Created ?? DateTime.MinValue).ToList();
        var nextImages = lists.Images.Where(summary => summary.Id is not null).Select(summary => new Image(summary.Id!, DockerText.Tags(summary.RepoTags), summary.Name, summary.Title, summary.Size ?? 0, summary.CreatedDate)).OrderByDescending(image => image.Created ?? DateTime.MinValue).ToList();
        var nextVolumes = lists.Volumes.Where(summary => summary.Name is not null).Select(summary => new Volume(summary.Name!, summary.ShortName, summary.Driver ?? "local", summary.CreatedDate)).OrderBy(volume => volume.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        // The old list instance is kept when it is equal, so a viewer can compare by reference to
        // tell whether anything changed.
        if (!nextContainers.SequenceEqual(containers)) { containers = nextContainers; }
        if (!nextImages.SequenceEqual(images)) { images = nextImages; }
        if (!nextVolumes.SequenceEqual(volumes)) { volumes = nextVolumes; }
        // Change counts for containers that are gone are dropped, so the dictionary only holds ids
        // that are still listed.
        var ids = containers.Select(container => container.Id).ToHashSet();
        foreach (var id in changes.Keys.Where(id => !ids.Contains(id)).ToList()) { changes.Remove(id); }
    }

    // ---- Lookups -------------------------------------------------------------

    public Container? Find(string id) => containers.FirstOrDefault(container => container.Id == id);
    public IEnumerable<Container> UsersOfImage(string id) => containers.Where(container => container.ImageID == id);
    public IEnumerable<Container> UsersOfVolume(string name) => containers.Where(container => container.Mounts.Any(mount => mount.Type == "volume" && mount.Name == name));

    // ---- Events --------------------------------------------------------------

    void ConnectEvents()
    {
        // Only one stream is open at a time, and only while someone is viewing and the VM is
        // running.
        if (showing == 0 || events is not null || service.Phase is not ContainerPhase.Running) { return; }
        // A connection made now makes any pending reconnect countdown unnecessary.
        reconnect?.Cancel();
        reconnect = null;
        var handle = new DockerStreamHandle();
        events = handle;
        var pipe = Pipe;
        new System.Threading.Thread(() => Listen(pipe, handle,
            () => dispatcher.InvokeAsync(() => EventsConnected(handle)),
            ids => dispatcher.InvokeAsync(() => EventsChanged(handle, ids)),
            () => dispatcher.InvokeAsync(() => EventsEnded(handle))))
        {
            IsBackground = true,
            Name = "DrataFen containers' events"
        }.Start();
    }

    void StopEvents()
    {
        events?.Cancel();
        events = null;
        reconnect?.Cancel();
        reconnect = null;
        failedConnections = 0;
    }

    void EventsConnected(DockerStreamHandle handle)
    {
        // Callbacks from a stream that has since been cancelled or replaced are posted late;
        // comparing the handle ignores them.
        if (!ReferenceEquals(handle, events)) { return; }
        failedConnections = 0;
        // Events that happened before the stream connected are missed, so the lists are read once
        // it is up.
        Refresh();
    }

    void EventsChanged(DockerStreamHandle handle, List<string> ids)
    {
        if (!ReferenceEquals(handle, events)) { return; }
        foreach (var id in ids)
        {
            // Each container id carried by an event raises that container's count by one.
            changes[id] = changes.GetValueOrDefault(id) + 1;
        }
        // Image and volume events arrive here with an empty id list, but they still trigger the
        // refresh.
        RefreshSoon();
    }

    void EventsEnded(DockerStreamHandle handle)
    {
        if (!ReferenceEquals(handle, events)) { return; }
        events = null;
        // Waits of 1, 2, then 5 seconds between attempts.
        var wait = new[] { 1, 2, 5 }[Math.Min(failedConnections, 2)];
        failedConnections++;
        var cancellation = new CancellationTokenSource();
        reconnect = cancellation;
        _ = Reconnect(wait, cancellation.Token);
    }

    async Task Reconnect(int wait, CancellationToken cancel)
    {
        // The service checks the engine first. If the VM left Running, FollowPhase calls
        // StopEvents, which cancels this countdown before it reconnects.
        await service.Refresh();
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(wait), cancel);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        // Cleared before ConnectEvents, which would otherwise cancel this same countdown.
        reconnect = null;
        ConnectEvents();
    }

    /// The body of the events thread: reports the connection, the ids of containers whose events
    ///  change the lists, and the stream's end unless it was cancelled.
    static void Listen(string pipe, DockerStreamHandle handle, Action connected, Action<List<string>> changed, Action ended)
    {
        var lines = new DockerLines();
        // Only container, image and volume events are asked for; the engine's other event types
        // are never received.
        var filters = DockerClient.Filters(new Dictionary<string, string[]> { ["type"] = ["container", "image", "volume"] });
        try
        {
            DockerClient.Stream("GET", "/events", pipe,
                query: [("filters", filters)],
                handle: handle,
                timeout: 10.0,
                onHead: _ => connected(),
                onData: data =>
                {
                    // The lines buffer holds a JSON message that is split across chunks until it
                    // is complete.
                    var messages = lines.Append<DockerEventMessage>(data).Where(ChangesLists).ToList();
                    if (messages.Count > 0)
                    {
                        // Only container events carry ids for the change counts; other kinds only
                        // cause a refresh.
                        changed(messages.Where(message => message.Type == "container").Select(message => message.Actor?.Id).OfType<string>().ToList());
                    }
                    return true;
                });
        }
        catch (Exception)
        {
            // However the stream ended, it is reported below.
        }
        // A cancelled stream reports no end, so StopEvents and EndShowing never lead to a
        // reconnect.
        if (handle.IsCancelled) { return; }
        ended();
    }

    /// Whether an event can change what the lists show: not the engine's chatter about execs,
    ///  attaches, copies and the like.
    static bool ChangesLists(DockerEventMessage message)
    {
        var action = message.Action;
        if (action is null) { return false; }
        // These are prefix matches, so "exec_start" and "exec_die" are both ignored.
        return !new[] { "exec_", "attach", "detach", "resize", "top", "export", "copy", "archive-path", "extract-to-dir", "push", "mount", "unmount" }
            .Any(prefix => action.StartsWith(prefix, StringComparison.Ordinal));
    }

    // ---- Changes: the VM must be running for every one of them --------------------

    /// <summary>
    /// Starts a container. False when a Stop or a forced Remove interrupted the start: its failure
    /// is then expected, and the list is read again instead.
    /// </summary>
    public async Task<bool> Start(string id)
    {
        try
        {
            // Starting can take long, for example while the engine prepares the container, so the
            // call is allowed five minutes.
            await Act(id, Busy.Starting, pipe => DockerClient.Request("POST", $"/containers/{Segment(id)}/start", pipe, timeout: 300).Check());
            return true;
        }
        catch (Failure) when (interruptedStarts.Contains(id))
        {
            // The failure came from the user's own Stop or Remove, so the list is read again and
            // nothing is thrown.
            await Read();
            return false;
        }
        finally { interruptedStarts.Remove(id); }
    }

    /// Stops a container, allowing it ten seconds; a stop that interrupts a start waits longer.
    public Task Stop(string id)
    {
        var interrupts = InterruptStart(id);
        // "t=10" gives the container ten seconds before it is killed. The request waits 45 s, or
        // 300 s when it must first outlast the start it interrupts.
        return Act(id, Busy.Stopping, pipe => DockerClient.Request("POST", $"/containers/{Segment(id)}/stop", pipe, query: [("t", "10")], timeout: interrupts ? 300 : 45).Check());
    }

    /// Marks a start in progress under this id as interrupted. True when there was one.
    bool InterruptStart(string id)
    {
        // Only a start this store has in flight counts; any other busy state leaves nothing
        // interrupted.
        if (!busy.TryGetValue(id, out var current) || current != Busy.Starting) { return false; }   // no start running under this id
        interruptedStarts.Add(id);
        return true;
    }

    public Task Restart(string id) => Act(id, Busy.Restarting, pipe => DockerClient.Request("POST", $"/containers/{Segment(id)}/restart", pipe, query: [("t", "10")], timeout: 300).Check(false));

    /// Removes a container; `force` also removes a running one (interrupting its start), and
    ///  `volumes` removes its anonymous volumes with it.
    public Task Remove(string id, bool force, bool volumes = false)
    {
        // Without force, removal is refused for a running container, so it never interrupts a
        // start.
        var interrupts = force && InterruptStart(id);
        return Act(id, Busy.Removing, pipe => DockerClient.Request("DELETE", $"/containers/{Segment(id)}", pipe, query: [("force", force ? "1" : "0"), ("v", volumes ? "1" : "0")], timeout: interrupts ? 300 : 60).Check(false));
    }

    public Task RemoveImage(string id) => Act(null, null, pipe => DockerClient.Request("DELETE", $"/images/{Segment(id)}", pipe, timeout: 60).Check(false));
    public Task RemoveVolume(string name) => Act(null, null, pipe => DockerClient.Request("DELETE", $"/volumes/{Segment(name)}", pipe, timeout: 60).Check(false));

    /// One action, end to end: mark the container busy, ask the engine in the background, read
    /// the lists again, turn a failure into one the screens can say, and notify.
    async Task Act(string? id, Busy? kind, Func<string, DockerResponse> call)
    {
        // Images and volumes pass no id or kind, so they never appear in BusyStates.
        if (id is not null && kind is { } shown)
        {
            busy[id] = shown;
            Notify();
        }
        try
        {
            var pipe = Pipe;
            try
            {
                await Background(() => call(pipe));
            }
            catch (Exception error) when (IsEngineError(error))
            {
                // The refresh is not awaited; the failure is thrown at once as one the screens can
                // show.
                Refresh();   // the list may be out of date: read it again
                throw FailureOf(error);
            }
            await Read();
            // The count rises only if the container still exists after the action, so a removed
            // container leaves no entry.
            if (id is not null && containers.Any(container => container.Id == id))
            {
                changes[id] = changes.GetValueOrDefault(id) + 1;
            }
        }
        finally
        {
            // The busy mark is cleared only if it is still this action's own; a later action on
            // the same id, such as a Stop during a Start, keeps its own mark.
            if (id is not null && kind is { } ended && busy.TryGetValue(id, out var current) && current == ended)
            {
                busy.Remove(id);
            }
            Notify();
        }
    }

    // ---- Inspection ----------------------------------------------------------

    /// The engine's full answer for one container.
    public async Task<DockerContainerDetails?> Details(string id)
    {
        var pipe = Pipe;
        try
        {
            return await Background(() => DockerClient.Request("GET", $"/containers/{Segment(id)}/json", pipe, timeout: 10.0).Check(false).Decode<DockerContainerDetails>());
        }
        catch (Exception error) when (IsEngineError(error))
        {
            throw FailureOf(error);
        }
    }

    /// The engine's full answer for one image; null when it is gone.
    public async Task<DockerImageDetails?> ImageDetails(string id)
    {
        var pipe = Pipe;
        try
        {
            return await Background(() => DockerClient.Request("GET", $"/images/{Segment(id)}/json", pipe, timeout: 10.0).Check(false).Decode<DockerImageDetails>());
        }
        catch (DockerAPIError error) when (error.Status == 404)
        {
            // A 404 here means the image was removed after the list was read, so it is not an
            // error.
            return null;   // gone between the list and the view
        }
        catch (Exception error) when (IsEngineError(error))
        {
            throw FailureOf(error);
        }
    }

    // ---- Logs ----------------------------------------------------------------

    /// <summary>
    /// A container's log: the last `tail` lines, and then on while `follows`. Cancelling the
    /// returned handle stops reading. onEnd gets null after a clean end, the reason after a failure.
    /// </summary>
    public DockerStreamHandle Logs(string id, int tail, bool follows, Action<List<string>> onLines, Action<Failure?> onEnd)
    {
        var cancellation = new DockerStreamHandle();
        var pipe = Pipe;
        // The batch holds at least 500 lines and at most 1 MiB (1048576 bytes), whichever limit
        // applies.
        var batch = new LogBatch(Math.Max(tail, 500), 1048576);
        var thread = new System.Threading.Thread(() =>
        {
            var failure = ReadLogs(id, tail, follows, pipe, cancellation, lines =>
            {
                // Add decides whether a delivery needs scheduling; lines added before that
                // delivery runs are taken with it.
                if (!batch.Add(lines)) { return; }
                dispatcher.InvokeAsync(() =>
                {
                    // Checked again on the dispatcher's thread, since cancelling may happen after
                    // the post and before it runs.
                    if (!cancellation.IsCancelled) { onLines(batch.Take()); }
                });
            });
            // A cancelled reader reports no end; the caller chose to stop it.
            if (cancellation.IsCancelled) { return; }
            dispatcher.InvokeAsync(() =>
            {
                if (!cancellation.IsCancelled) { onEnd(failure is null ? null : FailureOf(failure)); }
            });
        })
        {
            IsBackground = true,
            Name = "DrataFen container's logs"
        };
        thread.Start();
        return cancellation;
    }

    /// The body of the log thread: decodes the engine's framing (multiplexed or not, as its
    ///  answer says) into lines and delivers them; returns the failure, if any.
    static Exception? ReadLogs(string id, int tail, bool follows, string pipe, DockerStreamHandle cancellation, Action<List<string>> deliver)
    {
        // This is only a placeholder until the handshake: the answer's content type tells whether
        // the stream is multiplexed.
        var decoder = new DockerLogDecoder(raw: true);
        var lines = new DockerLines();
        List<string>? Collect(ReadOnlySpan<byte> data)
        {
            var result = new List<string>();
            foreach (var piece in decoder.Append(data))
            {
                foreach (var complete in lines.Append(piece.Data))
                {
                    result.Add(LogLine(complete));
                }
            }
            return result.Count == 0 ? null : result;
        }

        try
        {
            DockerClient.Stream("GET", $"/containers/{Segment(id)}/logs", pipe,
                query: [("stdout", "1"), ("stderr", "1"), ("follow", follows ? "1" : "0"), ("tail", tail.ToString(System.Globalization.CultureInfo.InvariantCulture))],
                handle: cancellation,
                timeout: 15.0,
                onHead: head => decoder = new DockerLogDecoder(head.ContentType),
                onData: data =>
                {
                    var complete = Collect(data);
                    if (complete is not null) { deliver(complete); }
                    return true;
                }).Check(false);
        }
        catch (Exception error)
        {
            // The last partial line still gets delivered.
            var unfinished = lines.Finish();
            if (unfinished is not null) { deliver([LogLine(unfinished)]); }
            return error;
        }
        var lastLine = lines.Finish();
        if (lastLine is not null) { deliver([LogLine(lastLine)]); }
        return null;
    }

    /// One log line as text: ANSI escapes stripped, and of a line overwritten in place with
    ///  carriage returns (a progress bar), only its last state.
    static string LogLine(byte[] data)
    {
        var text = DockerText.StrippingANSI(Encoding.UTF8.GetString(data));
        if (!text.Contains('\r')) { return text; }
        // Only the last state of the line is kept. "50%\r100%" gives "100%", and with empty
        // entries removed, "done\r" gives "done".
        var overwrites = text.Split('\r', StringSplitOptions.RemoveEmptyEntries);
        return overwrites.LastOrDefault() ?? "";
    }

    // ---- Ending, in terms anyone can act on ----------------------------------

    /// What a failure means on screen: name the actual problem, not "Request failed (503)".
    public static Failure FailureOf(Exception error)
    {
        if (error is Failure ready) { return ready; }
        if (error is DockerClientError.NotRunning) { return new Failure(Reason.EngineOff, Locale.Localized("ContainersEngineOff")); }
        if (error is DockerClientError.TimedOut) { return new Failure(Reason.TimedOut, Locale.Localized("ContainersTimedOut")); }
        if (error is not DockerAPIError engine) { return new Failure(Reason.Other, error.Message); }
        // Lowercased so the message checks below do not depend on the engine's capitalisation.
        var problem = engine.EngineMessage.ToLowerInvariant();
        // A 404 is checked before the 409 messages because it does not depend on the text.
        if (engine.Status == 404) { return new Failure(Reason.NotFound, Locale.Localized("ContainersGone")); }
        if (engine.Status == 409 && problem.Contains("container is running")) { return new Failure(Reason.Running, Locale.Localized("ContainersIsRunning")); }
        if (engine.Status == 409 && (problem.Contains("is being used") || problem.Contains("is in use"))) { return new Failure(Reason.InUse, Locale.Localized("ContainersInUse")); }
        // An empty engine message falls back to a generic localized text, never to a blank one.
        return new Failure(Reason.Other, engine.EngineMessage.Length == 0 ? Locale.Localized("ContainersAnsweredError") : engine.EngineMessage);
    }

    public enum Reason
    {
        EngineOff,
        TimedOut,
        Running,
        InUse,
        NotFound,
        Other
    }

    public sealed class Failure(Reason reason, string message) : Exception(message)
    {
        public Reason Reason { get; } = reason;
    }

    /// The failures an engine call is expected to end in; anything else is let through.
    static bool IsEngineError(Exception error) =>
        error is Failure or DockerClientError or DockerAPIError or
                 System.Text.Json.JsonException or IOException or
                 UnauthorizedAccessException or TimeoutException or OperationCanceledException or InvalidOperationException or
                 System.ComponentModel.Win32Exception;

    /// Runs blocking engine work on a thread of its own.
    static Task<T> Background<T>(Func<T> work) => Task.Factory.StartNew(work, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);

    /// A name or id escaped for use as one path segment.
    static string Segment(string name) => Uri.EscapeDataString(name);

    /// One container as the engine reported it, read from the engine's own answer.
    public sealed class Container : IEquatable<Container>
    {
        public Container(DockerContainerSummary summary)
        {
            Summary = summary;
            // The engine's own state: not the status text below.
            State = summary.State switch
            {
                "running" => ContainerState.Running,
                "paused" => ContainerState.Paused,
                "restarting" => ContainerState.Restarting,
                "removing" => ContainerState.Removing,
                "exited" => ContainerState.Exited,
                "dead" => ContainerState.Dead,
                _ => ContainerState.Created
            };
            // Read from the status text, e.g. "Exited (0) 2 hours ago".
            ExitCode = State is ContainerState.Exited or ContainerState.Dead ? ExitCodeIn(summary.Status) : null;
            // Only a running container with a health check reports one.
            Health = State == ContainerState.Running ? HealthIn(summary.Status) : null;
            Ports = DockerPorts.Links(summary);
        }

        public DockerContainerSummary Summary { get; }
        public string Id => Summary.Id ?? "";
        public string Name => Summary.Name;
        public string Image => Summary.Image ?? "";
        public string ImageID => Summary.ImageID ?? "";
        public string Command => Summary.Command ?? "";
        public DateTime? Created => Summary.CreatedDate;
        public ContainerState State { get; }
        /// The exit code, where the container has one.
        public int? ExitCode { get; }
        /// "starting" / "healthy" / "unhealthy", where the container has a check to report.
        public string? Health { get; }
        /// The compose project, where there is one.
        public string? ComposeProject => Summary.ComposeProject;
        public IReadOnlyList<DockerPorts.PortLink> Ports { get; }
        public IReadOnlyList<DockerContainerSummary.Mount> Mounts => Summary.Mounts ?? Array.Empty<DockerContainerSummary.Mount>();
        public IReadOnlyList<string> Networks => Summary.NetworkNames;
        public bool IsRunning => State is ContainerState.Running or ContainerState.Restarting or ContainerState.Paused;

        /// <summary>
        /// Two containers are equal exactly when the engine's summaries are, which is what lets
        /// Show keep an unchanged list.
        /// </summary>
        public bool Equals(Container? other) => other is not null && Summary.Equals(other.Summary);
        public override bool Equals(object? other) => Equals(other as Container);
        public override int GetHashCode() => Summary.GetHashCode();

        static int? ExitCodeIn(string? status)
        {
            if (status is null) { return null; }
            var open = status.IndexOf('(');
            var close = open < 0 ? -1 : status.IndexOf(')', open);
            // "Exited (137) 5 seconds ago" gives 137. A leading sign is allowed, and text without
            // a parenthesised number gives null.
            return close > open && int.TryParse(status.AsSpan(open + 1, close - open - 1), System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out var code) ? code : null;
        }

        static string? HealthIn(string? status) =>
            status is null ? null :
            status.EndsWith("(health: starting)", StringComparison.Ordinal) ? "starting" :
            status.EndsWith("(unhealthy)", StringComparison.Ordinal) ? "unhealthy" :
            status.EndsWith("(healthy)", StringComparison.Ordinal) ? "healthy" : null;
    }

    /// An image as the engine reported it; equal when all its values, tags included, are.
    public sealed record Image(string Id, IReadOnlyList<string> Tags, string Name, string Title, long Size, DateTime? Created)
    {
        /// <summary>
        /// Tags are compared element by element; a record's default equality would compare the list
        /// only by reference.
        /// </summary>
        public bool Equals(Image? other) =>
            other is not null && Id == other.Id && Tags.SequenceEqual(other.Tags) && Name == other.Name &&
            Title == other.Title && Size == other.Size && Created == other.Created;

        /// <summary>
        /// The hash uses only some of the fields Equals compares, so equal images always get equal
        /// hashes.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(Id, Size, Created);
    }

    /// A volume as the engine reported it.
    public sealed record Volume(string Name, string ShortName, string Driver, DateTime? Created);
}
