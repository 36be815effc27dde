namespace DrataFen.Source.Containers;

/// Backs `docker events`: fans each engine mutation out to every open events stream and
/// retains a bounded recent history so a `since` can replay what a client's own list
/// action just published before the client got around to opening the stream.
internal sealed class EventBus
{
    readonly object condition = new();
    /// <summary>
    /// Numbers are assigned in publish order and never reused, so a stream resumes by number even
    /// after old entries are trimmed.
    /// </summary>
    readonly List<(int Number, DockerEvent Event)> history = [];
    int count;
    int listeners;

    public int ListenerCount {
        get {
            lock (condition) { return listeners; }
        }
    }

    public void Publish(DockerEvent @event) {
        lock (condition) {
            count++;
            history.Add((count, @event));
            // Keeps only the newest 1000 events; a since older than the oldest kept entry replays
            // from that entry.
            if (history.Count > 1000) { history.RemoveRange(0, history.Count - 1000); }
            // Wakes every stream waiting in Stream so it can deliver the new entry.
            Monitor.PulseAll(condition);
        }
    }

    /// Streams events to `send` until `until` passes, `isGone` reports the
    /// connection closed, or `send` declines; the lock is released while sending and
    /// the wait wakes on each publish or every few seconds to notice a client hanging up.
    public void Stream(DateTime? since, DateTime? until, Func<bool> isGone, Func<DockerEvent, bool> send) {
        Monitor.Enter(condition);
        listeners++;
        try {
            // With no since, only events published after the stream opens are delivered.
            var cursor = since ?? DateTime.UtcNow;
            // When no retained event is at or after the cursor, the stream starts at the next
            // number to be published.
            var next = count + 1;
            foreach (var entry in history) {
                if (entry.Event.Time >= cursor) { next = entry.Number; break; }
            }
            while (true) {
                // Snapshots the list because the lock is dropped while sending and Publish may
                // change history meanwhile.
                foreach (var (number, @event) in history.Where(entry => entry.Number >= next).ToList()) {
                    next = number + 1;
                    if (until is { } limit && @event.Time > limit) { return; }
                    bool delivered;
                    // Releases the lock during send so a slow client does not block Publish or
                    // other streams.
                    Monitor.Exit(condition);
                    try { delivered = send(@event); } finally { Monitor.Enter(condition); }
                    if (!delivered) { return; }
                }
                if (until is { } end && DateTime.UtcNow >= end) { return; }
                var deadline = DateTime.UtcNow.AddSeconds(5);
                // The wait never runs past until, so the stream ends on time even when nothing is
                // published.
                if (until is { } stop && stop < deadline) { deadline = stop; }
                var wait = deadline - DateTime.UtcNow;
                if (wait > TimeSpan.Zero) { Monitor.Wait(condition, wait); }
                // Checked after each wake, so a closed connection is noticed within about five
                // seconds.
                if (isGone()) { return; }
            }
        } finally {
            // Runs with the lock held, since every path out of the loop has re-entered the
            // monitor.
            listeners--;
            Monitor.Exit(condition);
        }
    }
}
