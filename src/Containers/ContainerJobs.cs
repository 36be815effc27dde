using System.IO;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace DrataFen.Source.Containers;

/// <summary>Output produced by a long-running container job, and the bookkeeping shared by all of them.</summary>
internal sealed partial class ContainerJobs {
	/// <summary>Where the spooled output lives; a job's folder goes when the job is discarded, and all of them when the process exits, while folders abandoned by a crash are swept after a day.</summary>
	public static string SpoolFolder { get; } = Path.Combine(Path.GetTempPath(), "dratafen-containers");
	private static readonly HashSet<Spool> Spools = [];
	/// <summary>
	/// Lazy makes the sweep and the exit hook happen once per process, however many instances are
	/// made.
	/// </summary>
	private static readonly Lazy<bool> CleanUp = new(() => {
		RemoveAbandonedSpools();
		AppDomain.CurrentDomain.ProcessExit += (_, _) => {
			List<Spool> gone;
			// The set is copied first, because Remove itself takes this lock to leave the set.
			lock (Spools) gone = [.. Spools];
			foreach (var spool in gone) spool.Remove();
		};
		return true;
	});

	public static ContainerJobs Shared { get; } = new();

	/// <summary>The most output one answer carries: 64 KiB per chunk, and 24 KiB of tail.</summary>
	public const int ChunkLimit = 64 * 1024;
	public const int TailLimit = 24 * 1024;
	/// <summary>How much an answer's output may weigh, in its JSON-escaped bytes.</summary>
	public const int AnswerBudget = 448 * 1024;

	/// <summary>The most jobs spooling output at once, of all containers; starting one more gets a typed error naming the limit, rather than a crash.</summary>
	public int RunningLimit { get; }
	/// <summary>How long, in seconds, a stopping process has to go before it is killed.</summary>
	public double Grace { get; }

	private readonly object gate = new();
	private readonly Dictionary<string, Job> jobs = new(StringComparer.OrdinalIgnoreCase);
	private readonly TimeSpan kept;
	private readonly int retained;
	private bool isEnded;
	private readonly string folder;

	public ContainerJobs(double kept = 600, int retained = 16, int runningLimit = 4, double grace = 5, string? folder = null) {
		this.kept = TimeSpan.FromSeconds(kept);
		this.retained = retained;
		RunningLimit = runningLimit;
		Grace = grace;
		this.folder = folder ?? SpoolFolder;
		_ = CleanUp.Value;
	}

	// ---- Answering a tool --------------------------------------------------

	/// <summary>The output from the given offsets onwards, waiting up to <paramref name="waitSeconds"/> for something new; an ended job is discarded once it has gone unread for a while.</summary>
	public ContainerJobAnswer Answer(string id, double? waitSeconds = 0, (int Stdout, int Stderr)? offsets = null) {
		// With no wait given, the loop below waits indefinitely until the job ends or, with
		// offsets, has new output.
		var deadline = waitSeconds.HasValue ? DateTime.UtcNow.AddSeconds(waitSeconds.Value) : (DateTime?)null;
		lock (gate) {
			Prune();
			if (!jobs.TryGetValue(id, out var job)) throw new ContainerActionError.UnknownJob(id);
			// Reading counts as use, both before and after a possibly long wait, so the job is not
			// pruned as unread while someone is polling it.
			job.LastRead = DateTime.UtcNow;
			while (job.State == ContainerJobState.Running) {
				// With offsets, any new whole character ends the wait. Without them, only the
				// job's end does.
				if (offsets.HasValue && HasOutput(job, offsets.Value)) break;
				if (deadline.HasValue) {
					if (Wait(gate, deadline.Value)) continue;
					break;
				}
				Monitor.Wait(gate);
			}
			job.LastRead = DateTime.UtcNow;
			return Snapshot(job, offsets);
		}
	}

	/// <summary>Asks a job to stop: a run's streams are severed, while an execution gets TERM, and then KILL after <see cref="Grace"/> seconds; then answers for it, which is the termination itself when it is already ending.</summary>
	public ContainerJobAnswer Cancel(string id, double? waitSeconds = 0) {
		Job? stopping = null;
		lock (gate) {
			Prune();
			if (!jobs.TryGetValue(id, out var job)) throw new ContainerActionError.UnknownJob(id);
			if (job.State == ContainerJobState.Running) {
				if (job.Ending == null) {
					// A run cannot be cancelled while its container is being created or started;
					// the caller gets a typed error instead.
					if (job.Kind == ContainerJobKind.Run && job.Phase is ContainerJobPhase.Creating or ContainerJobPhase.Starting) throw new ContainerActionError.NotCancellable(job.Kind);
					job.Ending = ContainerJobState.Cancelled;
					// An execution needs signals, which block, so it is stopped outside the lock.
					// A run is ended by severing its streams at once.
					if (job.Kind == ContainerJobKind.Exec) stopping = job;
					else foreach (var handle in job.Handles) handle.Cancel();
				}
			}
		}
		// Stop waits for up to two grace periods, so it runs on its own thread and the answer
		// below returns promptly.
		if (stopping != null) Detach(() => Stop(stopping));
		return Answer(id, waitSeconds);
	}

	/// <summary>The process is about to end; ends the jobs with it, and stops answering.</summary>
	public void EndAll() {
		List<Job> ending;
		lock (gate) {
			isEnded = true;
			ending = [.. jobs.Values.Where(job => job.State == ContainerJobState.Running)];
			// The ??= keeps an ending already asked for, such as a timeout.
			foreach (var job in ending) job.Ending ??= ContainerJobState.Cancelled;
		}
		// An execution outlives the stream that started it, so it gets a TERM before the streams are severed; a run's container is already on its way out with its process.
		foreach (var job in ending.Where(job => job.Kind == ContainerJobKind.Exec)) {
			var execID = job.ExecID;
			if (execID == null) continue;
			// This is a short-timeout, best-effort TERM. A failure here must not keep the process
			// from exiting.
			try { job.Actions.KillExec(execID, "TERM", 2); } catch (Exception) { }
		}
		lock (gate) {
			foreach (var job in ending)
				foreach (var handle in job.Handles) handle.Cancel();
			foreach (var job in jobs.Values) job.Spool.Remove();
			jobs.Clear();
		}
	}

	// ---- Starting ----------------------------------------------------------

	internal void CheckRoom() {
		lock (gate) CheckRoomLocked();
	}

	private void CheckRoomLocked() {
		if (isEnded) throw new ContainerActionError.Io("DrataFen's container jobs ended, as their process does.");
		if (jobs.Values.Count(job => job.State == ContainerJobState.Running) >= RunningLimit) throw new ContainerActionError.TooManyJobs(RunningLimit);
	}

	/// <summary>Registers the job and runs its work detached, recording its outcome or failure, with an optional timeout that stops it; returns the job's id.</summary>
	internal string Start(ContainerJobKind kind, ContainerActions actions, Func<ContainerJobContext, Outcome> work, ContainerRef? container = null, string? exec = null, double? timeout = null) {
		Job job;
		lock (gate) {
			CheckRoomLocked();
			Prune();
			// A job that is still running is never sacrificed; when only those are left, the new one is added all the same.
			while (jobs.Count >= retained) {
				// MinBy yields null when every job is running, which ends the eviction.
				var oldest = jobs.Values.Where(other => other.State != ContainerJobState.Running).MinBy(Expiry);
				if (oldest == null) break;
				Discard(oldest.Id);
			}
			// Ids are upper-case GUIDs, and the dictionary compares them ignoring case, so a
			// lower-cased id still finds its job.
			var id = Guid.NewGuid().ToString().ToUpperInvariant();
			job = new Job(id, kind, actions, new Spool(Path.Combine(folder, id))) { Container = container, ExecID = exec };
			jobs[id] = job;
		}
		var context = new ContainerJobContext(this, job);
		Detach(() => {
			Outcome? outcome = null;
			Exception? failure = null;
			try { outcome = work(context); } catch (Exception e) { failure = e; }
			Finish(job, outcome, failure);
		});
		if (timeout is { } seconds) Watch(job, DateTime.UtcNow.AddSeconds(seconds));
		return job.Id;
	}

	private void Finish(Job job, Outcome? outcome, Exception? failure) {
		lock (gate) {
			switch (outcome) {
			case Outcome.Exited(var code): job.ExitCode = code; break;
			case Outcome.Pulled(var image): job.Pulled = image; break;
			case Outcome.Started(var details, var start): job.Started = details; job.StartOutcome = start; break;
			}
			// A cancellation exception is not an error when the job was asked to end; otherwise
			// any failure is recorded, wrapped as an I/O error unless it is already a container
			// action error.
			if (failure != null && (failure is not OperationCanceledException || job.Ending == null)) job.Error = failure as ContainerActionError ?? new ContainerActionError.Io(failure.Message);
			// An ending asked for (cancelled or timed out) takes precedence over success or
			// failure.
			job.State = job.Ending ?? (job.Error == null ? ContainerJobState.Exited : ContainerJobState.Failed);
			job.Phase = null;
			job.Handles.Clear();
			job.Finished = DateTime.UtcNow;
			Monitor.PulseAll(gate);
		}
	}

	/// <summary>Gives a job up to its timeout to finish on its own, then stops it the gentle way, TERM then KILL, which finishes it as timed out (or, if its own work had already returned, leaves that result as it was).</summary>
	private void Watch(Job job, DateTime deadline) {
		Detach(() => {
			bool overdue;
			lock (gate) {
				// The loop ends when the job finishes, someone else asks it to end, or the
				// deadline passes; only the last makes it overdue.
				while (job.State == ContainerJobState.Running && job.Ending == null && Wait(gate, deadline)) { }
				overdue = job.State == ContainerJobState.Running && job.Ending == null;
				if (overdue) job.Ending = ContainerJobState.TimedOut;
			}
			if (overdue) Stop(job);
		});
	}

	/// <summary>TERM, then KILL when the job has not ended after <see cref="Grace"/> seconds; a signal that failed is recorded rather than retried, and the job's streams are severed.</summary>
	private void Stop(Job job) {
		bool Signal(string name) {
			var execID = job.ExecID;
			if (execID == null) return false;
			try {
				job.Actions.KillExec(execID, name, 10);
				return true;
			} catch (Exception failure) {
				lock (gate) job.StopFailure = failure as ContainerActionError ?? new ContainerActionError.Io(failure.Message);
				return false;
			}
		}
		bool Ends(double seconds) {
			var deadline = DateTime.UtcNow.AddSeconds(seconds);
			lock (gate) {
				while (job.State == ContainerJobState.Running && Wait(gate, deadline)) { }
				return job.State != ContainerJobState.Running;
			}
		}
		// Ending within the grace period after TERM is enough. A job without an execution id gets
		// no signals and goes straight to severing.
		if (Signal("TERM") && Ends(Grace)) return;
		bool failed;
		// After a TERM that failed to send, KILL is not tried; the failure is already recorded for
		// the answer.
		lock (gate) failed = job.StopFailure != null;
		if (!failed && Signal("KILL") && Ends(Grace)) return;
		// Either way the output ends when the streams do, which a stream that would not end is not capable of by itself, so it is severed rather than awaited.
		lock (gate) foreach (var handle in job.Handles) handle.Cancel();
	}

	// ---- Reading its spool -------------------------------------------------

	/// <summary>Whether a job has gained a whole character or more on either stream past the given offsets.</summary>
	private static bool HasOutput(Job job, (int Stdout, int Stderr) offsets) {
		foreach (var (stderr, offset) in new[] { (false, offsets.Stdout), (true, offsets.Stderr) }) {
			var size = job.Spool.Size(stderr);
			if (size <= offset) continue;
			// Four or more new bytes always hold at least one complete UTF-8 character, since none
			// is longer than four, so they are not decoded.
			if (size - offset >= 4) return true;
			// Fewer than four new bytes may be the start of a character still arriving; they count
			// only once a whole one is there.
			if (WholeCharacters(job.Spool.Read(stderr, offset, 4)) > 0) return true;
		}
		return false;
	}

	/// <summary>Everything the jobs' state holds, plus both streams' output from the given offsets onwards, or (when none are given, as when only a start or a count has to be answered) the last of both.</summary>
	private static ContainerJobAnswer Snapshot(Job job, (int Stdout, int Stderr)? offsets) {
		var running = job.State == ContainerJobState.Running;
		var (stdout, stdoutOffset, stdoutCut) = offsets is { } given ? Chunk(job, false, given.Stdout) : Tail(job, false);
		var (stderr, stderrOffset, stderrCut) = offsets is { } another ? Chunk(job, true, another.Stderr) : Tail(job, true);
		return new ContainerJobAnswer(job.Id, job.Kind, job.State) {
			Phase = job.Phase,
			Ending = running ? null : job.Ending,
			Container = job.Container,
			ExitCode = job.ExitCode,
			Error = job.Error,
			Pull = job.Pull,
			Pulled = job.Pulled,
			Started = job.Started,
			StartOutcome = job.StartOutcome,
			Warnings = job.Warnings,
			MadeNetwork = job.MadeNetwork,
			Removed = job.Removed,
			StartFailure = job.StartFailure,
			StopFailure = job.StopFailure,
			PollAfterMs = running ? 500 : null,
			Stdout = stdout,
			StdoutOffset = stdoutOffset,
			Stderr = stderr,
			StderrOffset = stderrOffset,
			Truncated = job.Spool.Dropped || stdoutCut || stderrCut,
		};
	}

	/// <summary>The chunk from a cursor, ending at the last whole character within 64 KiB and within the answer's budget.</summary>
	private static (string Text, int NextOffset, bool Truncated) Chunk(Job job, bool stderr, int offset) {
		// A negative cursor reads from the start.
		offset = Math.Max(0, offset);
		var raw = job.Spool.Read(stderr, offset, ChunkLimit);
		var end = AnswerLength(raw, AnswerBudget);
		// A character cut off at the end is held back for the next read, unless the stream has ended right there.
		if (end < raw.Length || job.State == ContainerJobState.Running || offset + end < job.Spool.Size(stderr)) end = WholeCharacters(raw.AsSpan(0, end));
		// The next offset advances only by what was returned, so held-back bytes are read again on
		// the next poll.
		return (Encoding.UTF8.GetString(raw, 0, end), offset + end, false);
	}

	/// <summary>The last <see cref="TailLimit"/> bytes of a stream, starting at a whole character, reported as truncated when anything before them was left out.</summary>
	private static (string Text, int NextOffset, bool Truncated) Tail(Job job, bool stderr) {
		var first = Math.Max(0, job.Spool.Size(stderr) - TailLimit);
		var raw = job.Spool.Read(stderr, first, TailLimit);
		var skip = 0;
		while (first > 0 && skip < Math.Min(3, raw.Length) && (raw[skip] & 0xC0) == 0x80) skip++;
		// A running stream's unfinished last character is left for later; an ended stream is
		// returned up to its last byte.
		var end = job.State == ContainerJobState.Running ? skip + WholeCharacters(raw.AsSpan(skip)) : raw.Length;
		return (Encoding.UTF8.GetString(raw, skip, end - skip), first + end, first > 0);
	}

	// ---- UTF-8 and escaping --------------

	/// <summary>The leading bytes that form whole UTF-8 characters, leaving out a final character that is cut off.</summary>
	public static int WholeCharacters(ReadOnlySpan<byte> bytes) {
		var end = bytes.Length; 
		var start = end - 1;
		while (start >= 0 && end - start <= 4 && (bytes[start] & 0xC0) == 0x80) start--;
		// Nothing but continuation bytes, or more of them than a character holds, is not held back.
		if (start < 0 || end - start > 4) return end;
		// The lead byte sets the expected length. Bytes that cannot lead a character (below 0xC2
		// or above 0xF4) count as 1, so they are passed through rather than held back forever. For
		// example, ...E2 82 at the end gives start on E2, length 3, and only 2 bytes present, so
		// the result stops before E2.
		var length = bytes[start] switch { < 0xC2 => 1, <= 0xDF => 2, <= 0xEF => 3, <= 0xF4 => 4, _ => 1 };
		// Only a character shorter than its lead byte promises is cut off; a complete one is kept
		// whole.
		return end - start < length ? start : end;
	}

	/// <summary>How many leading bytes fit within the answer's budget, counted as the answer escapes them: more for control characters, quotes, backslashes and anything above the ASCII range.</summary>
	public static int AnswerLength(ReadOnlySpan<byte> bytes, int budget = AnswerBudget) {
		var length = 0;
		for (var i = 0; i < bytes.Length; i++) {
			var value = bytes[i];
			// These are the per-byte weights the budget is counted in. With 448 KiB = 458,752,
			// all-ASCII text fits 229,376 bytes, and all bytes at 0x80 or above fit 76,458; both
			// exceed the 64 KiB chunk. Other control bytes fit only 35,288, so the budget cuts
			// only heavily escaped output.
			var next = length + (value < 0x20 ? value is 8 or 9 or 10 or 12 or 13 ? 5 : 13 : value is >= 0x80 or 0x22 or 0x5C ? 6 : 2);
			// The result is the index of the first byte that would overflow the budget, so the
			// text returned never exceeds it.
			if (next > budget) return i;
			length = next;
		}
		return bytes.Length;
	}

	// ---- Its records, with their lifetimes and ways of being read --------------

	/// <summary>Removes spools that processes left behind without tidying them, once they are more than a day old.</summary>
	private static void RemoveAbandonedSpools() => ThreadPool.QueueUserWorkItem(_ => {
		string[] folders;
		try {
			folders = Directory.GetDirectories(SpoolFolder);
		} catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
			return;
		}
		foreach (var folder in folders) {
			try {
				// The 25 hours leave an hour of margin over a day, so a folder still in use by a
				// long-lived process is not taken.
				if (DateTime.UtcNow - Directory.GetCreationTimeUtc(folder) > TimeSpan.FromHours(25)) Directory.Delete(folder, recursive: true);
			} catch (Exception failure) when (failure is IOException or UnauthorizedAccessException) { }
		}
	});

	/// <summary>When an ended job may be discarded: its last read of output, or its finish when that was later, plus the time jobs are kept; never for a running one.</summary>
	private DateTime Expiry(Job job) {
		if (job.Finished is not { } finished) return DateTime.MaxValue;
		// An ended job is kept for the keep time past whichever came later, its finish or its last
		// read; 600 s by default.
		return (job.LastRead is { } read && read > finished ? read : finished) + kept;
	}

	private void Prune() {
		var now = DateTime.UtcNow;
		foreach (var (id, job) in jobs.ToList()) if (Expiry(job) <= now) Discard(id);
	}

	/// <summary>Drops a job's record and spool; the caller holds the lock.</summary>
	private void Discard(string id) {
		if (jobs.Remove(id, out var job)) job.Spool.Remove();
	}

	// ---- For drivers ----

	/// <summary>Changes a job's state under the lock, waking whatever is waiting on it.</summary>
	internal void Update(Job job, Action<Job> change) {
		lock (gate) {
			change(job);
			Monitor.PulseAll(gate);
		}
	}

	/// <summary>Declares the job to be <paramref name="phase"/> before doing its work, which someone answering is allowed not to wait for: false when cancellation got there first, so that the work is skipped rather than started against the job's will.</summary>
	internal bool Enter(Job job, ContainerJobPhase phase) {
		lock (gate) {
			// Cancellation may land between phases. Returning false tells the driver to skip the
			// work.
			if (job.Ending != null) return false;
			job.Phase = phase;
			Monitor.PulseAll(gate);
			return true;
		}
	}

	/// <summary>Registers a stream handle to be cancelled when the job is stopped, or cancels it at once when the jobs have already ended.</summary>
	internal void Watch(Job job, DockerStreamHandle handle) {
		bool ended;
		lock (gate) {
			job.Handles.Add(handle);
			ended = isEnded;
		}
		// Cancelled outside the lock; once the jobs have ended, no later stop would reach this
		// handle.
		if (ended) handle.Cancel();
	}

	/// <summary>Waits on a lock's gate until pulsed or the deadline passes, reporting whether it was pulsed or there is still time left to wait again.</summary>
	internal static bool Wait(object gate, DateTime deadline) {
		var left = deadline - DateTime.UtcNow;
		if (left <= TimeSpan.Zero) return false;
		// Rounding up keeps the wait from waking just before the deadline. The cap keeps the
		// milliseconds within int, since -1 would mean forever.
		var milliseconds = (int) Math.Min(int.MaxValue - 1L, Math.Ceiling(left.TotalMilliseconds));
		// True on a timeout too while time remains, so callers loop and re-check their condition
		// rather than give up early.
		return Monitor.Wait(gate, milliseconds) || DateTime.UtcNow < deadline;
	}

	/// <summary>Runs work, on its own dedicated thread since some of it is blocking, without outliving the process, and however it ends.</summary>
	internal static void Detach(Action work) => new Thread(() => { try { work(); } catch (Exception) { } }) { IsBackground = true }.Start();

	// ---- What a job's work ends with, and what is known of it ----------------

	internal abstract record Outcome {
		public sealed record Exited(int? Code) : Outcome;
		public sealed record Pulled(PulledImage Image) : Outcome;
		public sealed record Started(ContainerDetails Details, StartOutcome Start) : Outcome;
	}

	internal sealed class Job {
		public Job(string id, ContainerJobKind kind, ContainerActions actions, Spool spool) {
			Id = id;
			Kind = kind;
			Actions = actions;
			Spool = spool;
			Warnings = [];
			Handles = [];
		}

		public string Id { get; }
		public ContainerJobKind Kind { get; }
		public ContainerActions Actions { get; }
		public ContainerJobState State { get; set; }
		public ContainerJobPhase? Phase { get; set; }
		public ContainerRef? Container { get; set; }
		public string? ExecID { get; set; }
		public int? ExitCode { get; set; }
		public ContainerActionError? Error { get; set; }
		public Spool Spool { get; }
		public ContainerPullSteps Pull { get; set; }
		public PulledImage? Pulled { get; set; }
		public ContainerDetails? Started { get; set; }
		public StartOutcome? StartOutcome { get; set; }
		public IReadOnlyList<string> Warnings { get; set; }
		public string? MadeNetwork { get; set; }
		public bool Removed { get; set; }
		public ExecStartFailure? StartFailure { get; set; }
		public ContainerActionError? StopFailure { get; set; }
		public ContainerJobState? Ending { get; set; }
		public List<DockerStreamHandle> Handles { get; }
		public DateTime? Finished { get; set; }
		public DateTime? LastRead { get; set; }
	}

	// ---- Where its output lives: bounded, on disk, and gone --------------------

	/// <summary>A job's output, each stream spooled as it arrives up to a gigabyte apiece and answered from a cursor.</summary>
	internal sealed partial class Spool {
		public const int Limit = 1 << 30;

		/// <summary>Where this job's files live; kept here too so that it can be removed even once its handles are gone.</summary>
		public string Folder { get; }

		/// <summary>Guards both lanes, for appending and reading alike.</summary>
		private readonly object gate;
		private readonly SafeFileHandle?[] files;
		/// <summary>How much each stream's single handle actually holds; the sizes a reader may ask about, rather than a stat of files that <see cref="Remove"/> has let vanish.</summary>
		private readonly int[] sizes;
		private readonly bool[] full;
		private bool made, removed, dropped;

		public Spool(string folder) {
			Folder = folder;
			gate = new object();
			files = new SafeFileHandle?[2];
			sizes = new int[2];
			full = new bool[2];
		}

		/// <summary>Whether anything has been dropped, and so that the start of the stream is gone.</summary>
		public bool Dropped { get { lock (gate) return dropped; } }

		/// <summary>Reads whatever of a stream is there from an offset, empty when there is nothing, this being what a start or a reader that lost a race is answered with.</summary>
		public byte[] Read(bool stderr, int offset, int count) {
			lock (gate) {
				var lane = stderr ? 1 : 0;
				// An offset at or past the end makes count zero or negative, which answers empty.
				count = Math.Min(count, sizes[lane] - offset);
				var handle = files[lane];
				if (handle == null || offset < 0 || count <= 0) return [];
				var bytes = new byte[count];
				var position = 0;
				try {
					while (position < count) {
						var transferred = RandomAccess.Read(handle, bytes.AsSpan(position), offset + position);
						if (transferred <= 0) break;
						position += transferred;
					}
				} catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ObjectDisposedException) { }
				// A read cut short by removal or an I/O error returns only the bytes actually
				// read.
				return position == count ? bytes : bytes[..position];
			}
		}

		/// <summary>Removes the job's output, tolerating something still reading it.</summary>
		public void Remove() {
			lock (gate) {
				if (removed) return;
				removed = true;
				for (var lane = 0; lane < 2; lane++) {
					files[lane]?.Dispose();
					files[lane] = null;
				}
				// A spool that never created its folder has nothing on disk to delete.
				if (!made) return;
				try {
					Directory.Delete(Folder, recursive: true);
				} catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
			}
			// This is taken after releasing the spool's own lock, so the two locks are never held
			// together.
			lock (Spools) Spools.Remove(this);
		}
	}
}
