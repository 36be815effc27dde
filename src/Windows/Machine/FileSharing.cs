using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using DrataFen.Source.Machines;

namespace DrataFen.Source.Windows.Machine;

// Shoves files between this PC and the guest.
internal sealed class FileSharing
{
    // Up to EagerBytes may go through the clipboard eagerly, bigger waits to be asked for.
    public const long MaximumBytes = 2_048L * 1024 * 1024;
    /// <summary>
    /// A fetch whose offer is over this size is held in waiting while the window is in front, and
    /// only starts once it goes to the back.
    /// </summary>
    public const long EagerBytes = 64L * 1024 * 1024;
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "DrataFen Transfers");

    /// <summary>
    /// Raised with null when the shown copy ends; otherwise Done runs from 0 to 1.
    /// </summary>
    public event Action<Copy> ? Changed;
    internal sealed record Copy(bool ToVm, double Done);

    // Set by the owner, says whether the files that arrived were taken.
    public Func<GuestTools, IReadOnlyList<string>, bool> ? Arrived;

    private readonly Guid Machine;
    private readonly Action<string> Note;

    private GuestTools ? tools;
    private bool active;
    // Counts the changes, so a fetch that's too late knows to stop.
    private int changes;
    // The files behind the clipboard, waiting for the window to come forward.
    private (string[] Files, uint Sequence) ? pending;
    private GuestTools.FileOffer ? waiting;
    private CancellationTokenSource ? fetching, putting;
    // The drop runs by itself.
    private CancellationTokenSource ? dropping;
    private (string Key, uint Sequence) ? puttingFiles;
    // Every copy in flight.
    private readonly HashSet<CancellationTokenSource> running = [];
    // The copy the indicator shows, and how far it came.
    private CancellationTokenSource ? shown;
    /// <summary>
    /// -1 means nothing is shown, so the first report of 0 still gets drawn.
    /// </summary>
    private int shownPercent = -1;
    // The last sequence put onto each VM, so nothing's sent back.
    private static readonly Dictionary<Guid, uint> Delivered = [];

    public FileSharing(Guid machine, Action<string> note)
    {
        Machine = machine;
        Note = note;
    }

    public void Connect(GuestTools ? connected)
    {
        tools = connected;
        if (connected == null) waiting = null;
        else if (active) SendPending();
    }

    // We're up front, send what's waiting, we're not, pull what was asked for.
    public void Activate(bool isActive)
    {
        active = isActive;
        if (active)
        {
            SendPending();
            return;
        }
        if (waiting is { } offer)
        {
            waiting = null;
            Fetch(offer);
        }
    }

    // There's something new on the clipboard, so what was there before is off.
    public void CopiedOnPc()
    {
        changes++;
        pending = null;
        waiting = null;
        fetching?.Cancel();
    }

    public void CopiedOnPc(string[] files, uint sequence)
    {
        CopiedOnPc();
        // Files we received ourselves, or that we've sent once already, aren't sent back.
        if (files.Length == 0 || IsFromVm(files) || Delivered.GetValueOrDefault(Machine) == sequence) return;
        // The clipboard copies what it says several times, these are all of one copy.
        if (puttingFiles is { Key: var key } && key == Key(files))
        {
            // Putting this onto the guest right now already, later arrivals are the
            // clipboard saying the same thing again, so they share that copy.
            puttingFiles = (key, sequence);
            // Only the sequence moves forward, so the running put records the newest one once it
            // finishes.
            return;
        }
        pending = (files, sequence);
        if (active) SendPending();
    }

    private static string Key(string[] files) => string.Join('\n', files);

    // The guest's clipboard has files on it.
    public void CopiedInVm(GuestTools from, GuestTools.FileOffer offer)
    {
        if (from != tools) return;
        CopiedOnPc();
        if (offer.Bytes > MaximumBytes)
        {
            Note($"Files copied in the VM are too big to copy to the PC ({offer.Bytes} bytes)");
            return;
        }
        // While the window is up front, a big one waits until it goes to the back.
        if (active && offer.Bytes > EagerBytes)
        {
            waiting = offer;
            return;
        }
        Fetch(offer);
    }

    // Dropped on the window.
    public void Dropped(string[] files)
    {
        if (files.Length > 0) Put(files, true, null);
    }

    public bool TakesDrops
    {
        get
        {
            GuestTools ? t = tools;
            // Reading tools once into a local keeps both checks on the same object if Connect runs
            // in between.
            return t is { IsConnected: true } && t.Features.Contains("drop");
        }
    }

    public void Cancel() => shown?.Cancel();

    // The VM went.
    public void End()
    {
        tools = null;
        pending = null;
        waiting = null;
        // The loop variable shadows the running field; only these three sources get cancelled, and
        // their own finally blocks take them out of running.
        foreach (CancellationTokenSource ? running in new[] { fetching, putting, dropping }) running?.Cancel();
    }

    // Whether these are inside the folders we push files out of. A copy of one of ours
    // doesn't get pushed back at the VM it came from.
    public static bool IsFromVm(IEnumerable<string> files) => files.All(file =>
    {
        string full = Path.GetFullPath(file);
        // The trailing separator stops a sibling such as "DrataFen Transfers2" from counting as ours.
        // An empty list gives true, but callers check the length first.
        return full.StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    });

    private void SendPending()
    {
        (string[] files, uint sequence) ? queued = pending;
        if (queued == null || tools is not { IsConnected: true } guest || !guest.Features.Contains("files")) return;
        // Cleared before Put, so a second SendPending during the await can't send the same files
        // twice.
        pending = null;
        Put(queued.Value.files, false, queued.Value.sequence);
    }

    private async void Put(string[] files, bool drop, uint? sequence)
    {
        // Anchored to the guest this starts for, the connection may change while it runs.
        GuestTools ? guest = tools;
        if (guest is not { IsConnected: true }) return;
        var stop = new CancellationTokenSource();
        if (drop)
        {
            dropping?.Cancel();
            dropping = stop;
        }
        else
        {
            // A second copy in mid-air replaces the first one.
            putting?.Cancel();
            putting = stop;
            // A drop leaves puttingFiles alone, so a drop never suppresses or records a clipboard
            // sequence.
            puttingFiles = (Key(files), sequence ?? 0);
        }
        Show(stop, true);
        try
        {
            long bytes;
            try { bytes = await Task.Run(() => GuestTools.Bytes(files)); }
            catch (Exception e) when (e is UnauthorizedAccessException or ArgumentException)
            {
                // Turned into IOException so the single IOException handler below reports it.
                throw new IOException("they can't be read: " + e.Message, e);
            }
            if (bytes > MaximumBytes) throw new IOException($"they're too big ({bytes} bytes)");
            // Checked before the transfer starts, since sizing a large tree can take a while after
            // a cancel.
            stop.Token.ThrowIfCancellationRequested();
            await Task.Run(() => guest.PutFiles(files, drop, Progress(stop, true), stop.Token));
            Note($"Copied {files.Length} item(s), {bytes} bytes, {(drop ? "onto the VM's desktop" : "onto the VM's clipboard")}");
            // Only once this has all gone, a copy that stopped partway didn't happen.
            if (putting == stop && puttingFiles is { Sequence: var latest }) Delivered[Machine] = latest;
        }
        catch (OperationCanceledException)
        {
            Note("The copy to the VM stopped");
        }
        catch (IOException e)
        {
            Note("Files didn't go to the VM: " + e.Message);
        }
        finally
        {
            // Compared with stop first, because a newer copy may already have taken the field
            // over; this one must not clear it.
            if (dropping == stop) dropping = null;
            if (putting == stop)
            {
                putting = null;
                puttingFiles = null;
            }
            Ended(stop);
        }
    }

    private async void Fetch(GuestTools.FileOffer offer)
    {
        // Anchored to the guest that asked, and needs its files feature the same way
        // a send does.
        GuestTools ? guest = tools;
        if (guest is not { IsConnected: true } || !guest.Features.Contains("files")) return;
        // One arriving replaces the last.
        fetching?.Cancel();
        var stop = new CancellationTokenSource();
        fetching = stop;
        // A folder of its own for each copy.
        string copies = Path.Combine(Root, Machine.ToString());
        // Millisecond stamp, so two fetches started in the same second still get separate folders.
        string folder = Path.Combine(copies, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
        // Any clipboard change on the PC while this runs bumps changes, and the result is then
        // thrown away.
        int at = changes;
        Show(stop, false);
        try
        {
            Directory.CreateDirectory(folder);
            IReadOnlyList<string> arrived = await Task.Run(() => guest.GetFiles(offer.Id, folder, offer.Bytes, Progress(stop, false), stop.Token));
            // The owner can refuse the files; a refusal, a stale fetch or nothing arriving all
            // delete the folder.
            if (at != changes || arrived.Count == 0 || Arrived?.Invoke(guest, arrived) != true)
            {
                Remove(folder);
            }
            else
            {
                Note($"Copied {arrived.Count} item(s), {offer.Bytes} bytes, from the VM's clipboard");
                // What came before this one isn't needed any more.
                foreach (string old in Directory.EnumerateDirectories(copies).Where(other => !string.Equals(other, folder, StringComparison.OrdinalIgnoreCase)).ToList()) Remove(old);
            }
        }
        catch (OperationCanceledException)
        {
            Remove(folder);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Note("Files copied in the VM didn't come: " + e.Message);
            Remove(folder);
        }
        finally
        {
            if (fetching == stop) fetching = null;
            Ended(stop);
        }
    }

    // The indicator follows the first copy that's running.
    private void Show(CancellationTokenSource copy, bool toVm)
    {
        running.Add(copy);
        if (shown != null) return;
        shown = copy;
        shownPercent = 0;
        Changed?.Invoke(new Copy(toVm, 0));
    }

    private void Ended(CancellationTokenSource copy)
    {
        running.Remove(copy);
        // Disposed here, so nothing may touch copy's token after Ended.
        copy.Dispose();
        // Only the shown copy clears the indicator.
        if (shown != copy) return;
        shown = null;
        shownPercent = -1;
        Changed?.Invoke(null);
    }

    // Called on worker threads, the indicator belongs to the UI's.
    private Action<long, long> Progress(CancellationTokenSource copy, bool toVm)
    {
        Dispatcher dispatcher = Application.Current.Dispatcher;
        int last = -1;
        return (long done, long total) =>
        {
            // With total = 400 and done = 150 this gives 37. A total of zero or less shows 0.
            int percent = total > 0 ? (int)Math.Min(100, done * 100 / total) : 0;
            // The copy moves in small pieces, there's no need to redraw at every one.
            if (Interlocked.Exchange(ref last, percent) == percent) return;
            dispatcher.BeginInvoke(() =>
            {
                // A copy that ended shows nothing, a free indicator goes to this one.
                if (!running.Contains(copy)) return;
                // A copy that began while another was shown takes over the indicator at its first
                // update after that one ends.
                shown ??= copy;
                if (shown != copy || shownPercent == percent) return;
                shownPercent = percent;
                Changed?.Invoke(new Copy(toVm, percent / 100.0));
            });
        };
    }

    /// <summary>
    /// Fire and forget: callers don't wait, and a folder still in use is simply left for CleanUp.
    /// </summary>
    private static void Remove(string folder) => Task.Run(() =>
    {
        try { Directory.Delete(folder, true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    });

    // Anything older than a day, so nothing's broken off partway.
    public static void CleanUp() => Task.Run(() =>
    {
        try
        {
            // Only the per-copy folders one level under each machine folder are aged; the machine
            // folders themselves stay.
            foreach (string copy in Directory.EnumerateDirectories(Root).SelectMany(Directory.EnumerateDirectories))
            {
                // Going by creation time, a copy still being written is never this old.
                if (Directory.GetCreationTimeUtc(copy) < DateTime.UtcNow.AddDays(-1)) Remove(copy);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    });
}
