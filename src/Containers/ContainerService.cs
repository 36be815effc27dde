using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace DrataFen.Source.Containers;

/// <summary>
/// The container engine, as the Settings toggle and its details see it. The toggle records
/// the intent in a file (<c>ContainerPaths.TurnedOn</c>) and turns the engine on and off.
///
/// The engine's state is read from its named pipe, on a timer while a window watches it.
/// </summary>
sealed class ContainerService : INotifyPropertyChanged
{
	/// <summary>
	/// The constructor captures SynchronizationContext.Current, so the first touch of Shared has to
	/// happen on the main thread. Otherwise OnUi has nothing to post to and runs callbacks on
	/// whatever thread they arrive on.
	/// </summary>
	public static ContainerService Shared { get; } = new();

	/// <summary>The release's build.</summary>
	static string Build => DockerEngine.BuildNumber;

	public ContainerPaths Paths { get; }

	bool isEnabled;
	/// <summary>The intent, as the file says it: on, or off.</summary>
	public bool IsEnabled
	{
		get => isEnabled;
		set
		{
			// Setting the same value again neither rewrites the file nor restarts or stops the
			// engine.
			if (value == isEnabled) return;
			isEnabled = value;
			Changed();
			// A file that can't be written is ignored; the toggle still turns the engine on or
			// off.
			try { Paths.SetTurnedOn(value); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
			if (value) TurnOn(); else TurnOff();
		}
	}

	ContainerPhase phase = new ContainerPhase.Off();
	/// <summary>The overlay's label — In Progress, Running, Failed. Also written out for
	/// other processes (see <see cref="WriteState"/>).</summary>
	public ContainerPhase Phase
	{
		get => phase;
		private set
		{
			if (Equals(phase, value)) return;
			phase = value;
			Changed();
			// Download and unpack progress writes are throttled; every other phase change is
			// written at once.
			WriteState(value is not (ContainerPhase.Downloading or ContainerPhase.Unpacking));
		}
	}

	ContainerEngineStatus engine;
	/// <summary>The engine as it just said about itself; null once the pipe is silent.</summary>
	public ContainerEngineStatus Engine
	{
		get => engine;
		private set
		{
			if (Equals(engine, value)) return;
			engine = value;
			Changed();
		}
	}

	bool waitsForNetwork;
	/// <summary>Downloading right now; the label reads Waiting for Network instead.</summary>
	public bool WaitsForNetwork
	{
		get => waitsForNetwork;
		private set
		{
			if (waitsForNetwork == value) return;
			waitsForNetwork = value;
			Changed();
		}
	}

	long? diskUsage;
	/// <summary>What the engine's files take on the disk; null until it's been counted.</summary>
	public long? DiskUsage
	{
		get => diskUsage;
		private set
		{
			if (diskUsage == value) return;
			diskUsage = value;
			Changed();
		}
	}

	ContainerSettings settings;
	public ContainerSettings Settings
	{
		get => settings;
		set
		{
			if (Equals(settings, value)) return;
			settings = value;
			Changed();
			Changed(nameof(HasPendingSettings));
			// A failed save is ignored; the in-memory settings still change and notify.
			try { value.Save(Paths); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
		}
	}

	DockerSetup.StatusInfo docker;
	/// <summary>The Docker integration, as the machine bears it — refreshed off the UI thread
	/// while the Settings window watches, and after each change.</summary>
	public DockerSetup.StatusInfo Docker
	{
		get => docker;
		private set
		{
			if (Equals(docker, value)) return;
			docker = value;
			Changed();
		}
	}

	DockerChange? dockerChange;
	/// <summary>What the Docker card is doing right now; null when it's nothing.
	/// The card's buttons are disabled for the duration.</summary>
	public DockerChange? DockerChanging
	{
		get => dockerChange;
		private set
		{
			// No equality check: every set notifies, including clearing to null.
			dockerChange = value;
			Changed();
		}
	}

	/// <summary>What a change to the Docker integration is doing.</summary>
	public enum DockerChange { SettingUp, Removing }

	/// <summary>What a change's last try came to — one line under the card;
	/// <see cref="Failed"/> decides its color.</summary>
	public sealed record DockerResult(string Message, bool Failed);

	DockerResult dockerResult;
	/// <summary>What a change's last try came to; null while nothing's been said.</summary>
	public DockerResult LastDockerResult
	{
		get => dockerResult;
		private set
		{
			dockerResult = value;
			Changed();
		}
	}

	/// <summary>A running engine runs another memory size than the settings ask for.</summary>
	public bool MemoryIsPending
		=> Engine is { Vm: ContainerEngineStatus.VmState.Running, MemoryMB: int _ } engine
			&& engine.MemoryMB != Settings.MemoryMB;

	/// <summary>A running engine runs another core count than the settings ask for.</summary>
	public bool CpusArePending
		=> Engine is { Vm: ContainerEngineStatus.VmState.Running, Cpus: int _ } engine
			&& engine.Cpus != Settings.Cpus;

	public bool HasPendingSettings => MemoryIsPending || CpusArePending;

	/// <summary>What the engine can be given, in GB: at least 1, and at most what's left of
	/// this computer once 4 GB goes to everything else.</summary>
	public static (int low, int high) MemoryRange
		=> (1, Math.Max(1, (int)(PhysicalMemory >> 30) - 4));

	// How much physical memory the OS reports as installed.
	static long PhysicalMemory => GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;

	/// <summary>What the engine can be given, in cores.</summary>
	public static (int low, int high) CpuRange => (1, Math.Max(1, Environment.ProcessorCount));

	// Only a folder other than the default one needs its engine stopped when the release quits.
	public bool NeedsStopAtQuit => !Paths.IsDefault && process.IsActive;

	ContainerService()
	{
		Paths = ContainerPaths.Current;
		// The intent, read from the release's folder.
		isEnabled = Paths.IsTurnedOn;
		settings = ContainerSettings.Load(Paths);
		process = new ContainerProcess(Paths)
		{
			OnEnd = ProcessEnded,
			// When the engine shows signs of life: older failures no longer count.
			OnStart = () => { startedAt = DateTime.UtcNow; failuresSince = DateTime.UtcNow; },
		};
	}

	/// <summary>Turning it on, once the release is up.</summary>
	public void Launch()
	{
		// Turned off at launch, the leftover check becomes the work that later jobs wait on.
		if (isEnabled) TurnOn();
		else work = StopLeftovers();
	}

	/// <summary>A window summons it: yes means on and installed, no means off.</summary>
	public void Follow(bool on)
	{
		if (on == isEnabled)
		{
			// A failure's right answer is another try.
			if (on && Phase is ContainerPhase.Failed) TryAgain();
			return;
		}
		IsEnabled = on;
	}

	/// <summary>Another try at whatever went wrong. Off means off.</summary>
	public void TryAgain()
	{
		if (!isEnabled) TurnOff(); else TurnOn(again: true);
	}

	/// <summary>
	/// The release is quitting: its work settles, and an engine that needs it is stopped.
	/// </summary>
	public async Task StopAtQuit()
	{
		starting?.Cancel();
		// The quit waits for the cancelled work, so the stop below doesn't race a start still in
		// flight.
		try { await work; } catch (OperationCanceledException) { }
		if (NeedsStopAtQuit) await process.Stop();
	}

	/// <summary>
	/// The quit couldn't wait for <see cref="StopAtQuit"/>: the pending work is cancelled,
	/// and the engine-owning process killed.
	/// </summary>
	public void StopAtExit()
	{
		starting?.Cancel();
		if (NeedsStopAtQuit) process.StopNow();
	}

	/// <summary>The engine that's answering says it's a copy of this release, so an update must
	/// stop it while it's being replaced.</summary>
	public bool StopsForUpdate
	{
		get
		{
			var status = Engine;
			// Only an engine with a real pid that runs this release's executable has to stop for
			// an update.
			return status is { Pid: > 0 } && IsThisCopy(status);
		}
	}

	/// <summary>An update's stop: whatever the release was doing settles, and the engine goes too.</summary>
	public async Task StopForUpdate()
	{
		if (!StopsForUpdate) return;
		starting?.Cancel();
		// The cancelled start's work must settle before the process is stopped, or it could start
		// the engine again.
		await Settle(work);
		await process.Stop();
	}

	/// <summary>An update couldn't finish: the release is running again, so the engine
	/// goes again — but only when it's on.</summary>
	public void ResumeAfterUpdate()
	{
		if (isEnabled) TurnOn();
	}

	/// <summary>Off, and the need to go on; a task for the work.</summary>
	void TurnOn(bool again = false)
	{
		Phase = new ContainerPhase.Starting();
		// MaxValue keeps Refresh from passing a verdict while Start is still installing or setting
		// up. The "startedAt > now" check holds until Start writes the real start time.
		startedAt = DateTime.MaxValue;
		StartWork(async token => await Start(again, token));
	}

	/// <summary>On, and the rest settled before the stop.</summary>
	void TurnOff()
	{
		// The pending start is cancelled before the stop is queued, and the source is dropped so
		// later cancels don't reach a finished job.
		starting?.Cancel();
		starting = null;
		Phase = new ContainerPhase.Stopping();
		var previous = work;
		work = Go();

		async Task Go()
		{
			await Settle(previous);
			await Stop();
		}
	}

	/// <summary>The launch check while turned off: an engine's pipe that answers, or a process
	/// holding the folder, means one a release left running — stop the leftover.</summary>
	async Task StopLeftovers()
	{
		if (Paths.IsDefault && ContainerSignIn.IsOn) ContainerSignIn.Set(false);
		var (answered, status) = await ReadStatus();
		// && binds tighter than ||. So either an engine answered with a status, or a process holds
		// the folder.
		if (answered && status is not null || process.EngineHoldsFolder)
			await process.Stop();
		// Forced so other processes see the launch state at once, whether or not anything was
		// stopped.
		WriteState(force: true);
	}

	/// <summary>A task a new job waits on, under a token only the new job holds.</summary>
	void StartWork(Func<CancellationToken, Task> body)
	{
		starting?.Cancel();
		var cancel = new CancellationTokenSource();
		starting = cancel;
		var previous = work;
		work = Go();

		async Task Go()
		{
			await Settle(previous);
			// A job that was superseded, or whose toggle went off while the previous work settled,
			// never runs its body.
			if (cancel.IsCancellationRequested || !isEnabled) return;
			await body(cancel.Token);
		}
	}

	/// <summary>Whatever a task did, it's done.</summary>
	static async Task Settle(Task task)
	{
		// Any failure of the previous job is swallowed so the next job runs; OutOfMemoryException
		// still propagates.
		try { await task; } catch (Exception e) when (e is not OutOfMemoryException) { }
	}

	/// <summary>
	/// The install and the start: a download with its progress shown as it goes (cancellable),
	/// the files, then the engine, then waiting for it to answer. Another try out of a failure
	/// stops the engine first.
	/// </summary>
	async Task Start(bool again, CancellationToken token)
	{
		if (!ContainerFiles.IsInstalled(Paths))
		{
			isInstalling = true;
			Phase = new ContainerPhase.Downloading(0, ContainerFiles.VmBytes, 0);
			try
			{
				await ContainerFiles.Install(
					Http, Paths,
					(received, total, speed) => OnUi(() => Downloaded(received, total, speed)),
					status => OnUi(() => Status(status)),
					token,
					unpacked => OnUi(() => Unpacked(unpacked)),
					1,
					ContainerFiles.VmSha256,
					ContainerFiles.VmBytes);
			}
			catch (OperationCanceledException) { return; }
			catch (Exception e) when (e is not OutOfMemoryException)
			{
				// A cancellation, whatever exception it brought with it, stays quiet.
				if (token.IsCancellationRequested) return;
				Phase = new ContainerPhase.Failed(new ContainerFailure.Install(e.Message));
				return;
			}
			finally { isInstalling = false; WaitsForNetwork = false; }
		}
		// Cancelled during or right after the install: no start.
		if (token.IsCancellationRequested) return;
		Phase = new ContainerPhase.Starting();
		startedAt = DateTime.UtcNow;
		try
		{
			if (Paths.IsDefault) ContainerSignIn.Set(true);
			(bool answered, ContainerEngineStatus status) pipe = again ? (false, null) : await ReadStatus();
			// An engine under this release's folder is the process already started.
			if (pipe.answered && pipe.status is { } status && IsThisCopy(status)) process.Adopt(status.Pid);
			else if (!again && pipe.answered && pipe.status is not null) { } // Another engine answers.
			else if (!again && process.EngineHoldsFolder) // A process still holds the folder.
				failuresSince = DateTime.UtcNow;
			else
			{
				// Another try stops what's there before starting afresh.
				if (again) await process.Stop();
				if (token.IsCancellationRequested) return;
				failuresSince = DateTime.UtcNow;
				process.Start();
			}
		}
		catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException
			or UnauthorizedAccessException or InvalidOperationException)
		{
			if (token.IsCancellationRequested) return;
			Phase = new ContainerPhase.Failed(new ContainerFailure.Start(e.Message));
			return;
		}
		await WaitUntilAnswering(token);
	}

	/// <summary>
	/// The engine's stop: its processes, and its sign-in entry (see <see cref="ContainerSignIn"/>).
	/// Off goes to off; a stop that failed shows as a failure.
	/// </summary>
	async Task Stop()
	{
		if (Paths.IsDefault) ContainerSignIn.Set(false);
		try { await process.Stop(); } catch (Exception e) when (e is System.ComponentModel.Win32Exception
			or IOException or InvalidOperationException)
		{
			// Turned back on meanwhile: the start takes it from here.
			if (isEnabled) return;
			Engine = null;
			Phase = new ContainerPhase.Failed(new ContainerFailure.NotStopped(e.Message));
			return;
		}
		// Back on while the engine stopped: the start takes it from here.
		if (isEnabled) return;
		Engine = null;
		Phase = new ContainerPhase.Off();
	}

	void Downloaded(long received, long total, double speed)
	{
		// Out of a cancelled turn-on, arriving after the toggle's turned off.
		if (!isEnabled || !isInstalling) return;
		WaitsForNetwork = false;
		// When the download reports no total, the fixed size passed to Install stands in, so the
		// fraction stays defined.
		Phase = new ContainerPhase.Downloading(received, total > 0 ? total : ContainerFiles.VmBytes, speed);
		WriteState(force: false);
	}

	/// <summary>Finishing: between the download and the engine's start.</summary>
	void Unpacked(double fraction)
	{
		if (!isEnabled || !isInstalling) return;
		WaitsForNetwork = false;
		// Rounded to two places, for example 0.456 becomes 0.46.
		Phase = new ContainerPhase.Unpacking(Math.Round(fraction, 2));
		WriteState(force: false);
	}

	void Status(string status)
	{
		if (!isEnabled || !isInstalling) return;
		// Downloading and reporting any status other than the checking one means it's waiting on
		// the network.
		WaitsForNetwork = Phase is ContainerPhase.Downloading && status != Locale.Localized("DownloadChecking");
	}

	void ProcessEnded(ContainerProcess.End end)
	{
		// Ends while turning off or turned off are expected; only an unexpected end moves the
		// phase.
		if (!isEnabled || Phase is ContainerPhase.Stopping) return;
		switch (end)
		{
			case ContainerProcess.End.Stopped:
				Engine = null;
				// The engine's own words first, when it wrote some.
				Phase = new ContainerPhase.Failed(RecentFailure() is { } failure
					? new ContainerFailure.Engine(failure) as ContainerFailure
					: new ContainerFailure.NotAnswering());
				break;
			case ContainerProcess.End.Restarting:
				// The supervisor restarts it: back to waiting for the pipe.
				Engine = null;
				Phase = new ContainerPhase.Starting();
				startedAt = DateTime.UtcNow;
				FollowStart();
				break;
			case ContainerProcess.End.Failing:
				// It gave up.
				Engine = null;
				Phase = new ContainerPhase.Failed(new ContainerFailure.Crashed());
				break;
		}
	}

	/// <summary>How many windows are polling right now.</summary>
	int watches;

	public async Task Watch(CancellationToken cancel)
	{
		lastDockerRead = DateTime.MinValue;
		lastDiskRead = DateTime.MinValue;
		watches++;
		try
		{
			while (!cancel.IsCancellationRequested)
			{
				await Refresh();
				// The machine's Docker side, every few seconds while the window is open.
				if (DateTime.UtcNow - lastDockerRead >= TimeSpan.FromSeconds(5))
				{
					lastDockerRead = DateTime.UtcNow;
					await RefreshDocker();
				}
				// The folder's size, a quarter of a minute apart.
				if (DateTime.UtcNow - lastDiskRead >= TimeSpan.FromSeconds(15))
				{
					lastDiskRead = DateTime.UtcNow;
					await MeasureDisk();
				}
				// Faster polling while starting, so the Running screen shows soon after the engine
				// answers.
				try { await Task.Delay(Phase is ContainerPhase.Starting ? 500 : 2000, cancel); }
				catch (OperationCanceledException) { return; }
			}
		}
		finally { watches--; }
	}

	/// <summary>One read of the engine's pipe, and what it means for the phase.</summary>
	public async Task Refresh()
	{
		var (answered, status) = await ReadStatus();
		// A read that didn't get through changes nothing, neither Engine nor the phase.
		if (!answered) return;
		Engine = status;
		Changed(nameof(HasPendingSettings));
		if (!isEnabled) return;
		if (status is not null)
		{
			// A copy of this release someone started: the object takes the engine as
			// one it started.
			if (process.Pid is null && IsThisCopy(status))
				process.Adopt(status.Pid);
			// An engine that answers shows the running screen; an install failure gives way
			// to it too: an engine that answers has installed.
			if (Phase is ContainerPhase.Failed { Failure: ContainerFailure.Install }
				or ContainerPhase.Starting or ContainerPhase.Running)
			{
				Phase = new ContainerPhase.Running();
				CheckEngine(status);
			}
		}
		else if (Phase is ContainerPhase.Running or ContainerPhase.Starting)
		{
			if (Phase is ContainerPhase.Running)
			{
				// It said goodbye: as good as not answering.
				Phase = new ContainerPhase.Starting();
				startedAt = DateTime.UtcNow;
				// Starting the failure window at the last answer means a failure the engine wrote
				// after it last answered still counts.
				failuresSince = lastAnswered;
			}
			if (startedAt > DateTime.UtcNow) return; // A start is still being set up: no verdict yet.
			// Not answering: the engine's own failure, if it wrote one since the start.
			if (RecentFailure() is { } failure)
				Phase = new ContainerPhase.Failed(new ContainerFailure.Engine(failure));
			else if (!process.IsWaitingToRestart
				&& DateTime.UtcNow - startedAt > TimeSpan.FromSeconds(20)
				&& !process.EngineHoldsFolder)
				// No process holds the folder and nothing answers.
				Phase = new ContainerPhase.Failed(new ContainerFailure.NotAnswering());
			else if (!process.IsWaitingToRestart && DateTime.UtcNow - startedAt > TimeSpan.FromSeconds(60))
				// A process holds the folder and the engine won't answer.
				Phase = new ContainerPhase.Failed(new ContainerFailure.NotAnswering());
		}
	}

	/// <summary>Polls until the engine answers or we stop wanting to wait (the phase moved on,
	/// or the caller's <paramref name="token"/> cancelled).</summary>
	async Task WaitUntilAnswering(CancellationToken token = default)
	{
		while (!token.IsCancellationRequested && Phase is ContainerPhase.Starting)
		{
			await Refresh();
			if (Phase is not ContainerPhase.Starting) return;
			try { await Task.Delay(500, token); } catch (OperationCanceledException) { break; }
		}
	}

	/// <summary>The supervisor restarted the engine out of band (it isn't ours to Start):
	/// follow until it answers — a watch may not be open to do it.</summary>
	async void FollowStart()
	{
		// One follow at a time. A second restart signal while following is absorbed by the running
		// loop.
		if (isFollowing) return;
		isFollowing = true;
		try { await WaitUntilAnswering(); }
		finally { isFollowing = false; }
	}
	bool isFollowing;

	async Task<(bool answered, ContainerEngineStatus status)> ReadStatus()
	{
		// The pipe name is read on this thread; only the blocking read goes to the pool.
		var pipe = Paths.PipeName;
		(bool answered, ContainerEngineStatus status) answer = await Task.Run(() =>
		{
			try { return (true, ContainerEngineClient.Status(pipe, 2)); }
			catch (Exception e) when (e is ContainerError or DockerClientError or IOException or System.Text.Json.JsonException)
			{ return (false, (ContainerEngineStatus)null); }
		});
		// Only a read that returned a status counts as an answer. An answered read with a null
		// status does not move lastAnswered.
		if (answer.status is not null) lastAnswered = DateTime.UtcNow;
		return answer;
	}

	/// <summary>The engine's own failure file, if one is there and it's not from before the
	/// last start.</summary>
	ContainerEngineFailure RecentFailure()
	{
		try
		{
			// Deserialize returns null for an empty or "null" body.
			var failure = System.Text.Json.JsonSerializer.Deserialize<ContainerEngineFailure>(
				File.ReadAllBytes(Paths.EngineFailure))!;
			return failure is not null && failure.Time >= failuresSince ? failure : null;
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
		{ return null; }
	}

	static bool IsThisCopy(ContainerEngineStatus status)
		=> string.Equals(
			Path.GetFullPath(status.Executable),
			Path.GetFullPath(ContainerProcess.Executable),
			StringComparison.OrdinalIgnoreCase);

	/// <summary>The Disk line's count, off the main thread.</summary>
	public async Task MeasureDisk()
	{
		var root = Paths.Root;
		var size = await Task.Run(() => FolderSize(root));
		// A count of zero, including a folder that couldn't be read, shows as not counted.
		DiskUsage = size > 0 ? size : default(long?);
	}

	/// <summary>Everything under the folder, its subfolders included. Unreadable entries are
	/// skipped; reparse points are left out, their targets aren't counted.</summary>
	static long FolderSize(string folder)
	{
		try
		{
			var options = new EnumerationOptions
			{
				RecurseSubdirectories = true, IgnoreInaccessible = true,
				AttributesToSkip = FileAttributes.ReparsePoint,
			};
			return new DirectoryInfo(folder).EnumerateFiles("*", options).Sum(file => file.Length);
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return 0; }
	}

	/// <summary>
	/// The engine whose mismatches were last looked at; each engine process is checked once.
	/// </summary>
	int? checkedEngine;

	void CheckEngine(ContainerEngineStatus status)
	{
		// Each engine process is looked at once. The check is skipped while the same pid keeps
		// answering.
		if (checkedEngine == status.Pid) return;
		// Once the engine runs on a single set of files, the older ones can go.
		if (status.VmFiles == 1) ContainerFiles.RemoveOldVersions(Paths, 1);
		// Not installed, or a restart already pending: checkedEngine stays unset, so the next poll
		// looks again.
		if (!ContainerFiles.IsInstalled(Paths) || status.RestartPending) return;
		checkedEngine = status.Pid;
		if (IsThisCopy(status))
		{
			// A copy of this release holds the folder: nothing to do when its build is ours.
			if (status.Build == Build) return;
			EngineLog($"the engine is build {status.Build}, so it restarts on build {Build} once idle");
		}
		else
		{
			// Another engine holds the folder: this release takes it over, but only while it
			// runs no containers and no VM.
			if (status.ContainersRunning != 0 || status.Vm != ContainerEngineStatus.VmState.Stopped) { checkedEngine = null; return; }
			EngineLog($"the engine is another DrataFen's, {status.Executable}: this one's takes over");
			if (Paths.IsDefault) ContainerSignIn.Set(true);
		}
		process.Adopt(status.Pid);
		var pipe = Paths.PipeName;
		// Fire and forget, so the poll doesn't wait on the restart request. A refusal only reaches
		// the log.
		_ = System.Threading.Tasks.Task.Run(() =>
		{
			try { ContainerEngineClient.RequestRestart(pipe); }
			catch (Exception e) when (e is ContainerError or DockerClientError or IOException)
			{ EngineLog($"the engine didn't take the restart: {e.Message}"); }
		});
	}

	/// <summary>Whoever holds the folder.</summary>
	readonly ContainerProcess process;

	void EngineLog(string line)
	{
		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Paths.Log)!);
			// One UTC line per entry, with the process id to tell releases apart in a shared log.
			File.AppendAllText(Paths.Log, $"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ss.fffZ} DrataFen {Environment.ProcessId}: {line}\n");
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
	}

	public DockerSetup DockerSetup => DrataFen.Source.Containers.DockerSetup.For(Paths, null);

	/// <summary>The machine's Docker side, read off the UI thread.</summary>
	public async Task RefreshDocker() => Docker = await Task.Run((Func<DockerSetup.StatusInfo>)DockerSetup.Status);

	/// <summary>Sets up the Docker integration; the Settings window's buttons do this, one at
	/// a time. Off the UI thread; a failure shows on the card, not in the phase.</summary>
	public async Task SetUpDocker(bool replaceLogin)
	{
		if (DockerChanging is not null) return;
		DockerChanging = DockerChange.SettingUp;
		LastDockerResult = null;
		var setup = DockerSetup;
		try
		{
			await Task.Run(() => setup.SetUp(replaceLogin));
			LastDockerResult = new DockerResult(
				Locale.Localized(!replaceLogin ? "DockerSetUpNotUsed" : isEnabled ? "DockerSetUpUsed" : "DockerSetUpUsedOff"),
				false);
		}
		catch (Exception e) when (e is DockerSetup.Problem or DotFile.Problem or IOException or UnauthorizedAccessException)
		{ LastDockerResult = new DockerResult(e.Message, true); }
		// The card is refreshed even after a failure, and only then are its buttons re-enabled.
		await RefreshDocker();
		DockerChanging = null;
	}

	/// <summary>Removes what <see cref="DrataFen.Source.Containers.DockerSetup.SetUp"/> left, and
	/// says which context took over when this one was in use.</summary>
	public async Task RemoveDocker()
	{
		if (DockerChanging is not null) return;
		// Whether this release's context is the current one, before it goes.
		var wasInUse = Docker?.CurrentContext == "dratafen";
		DockerChanging = DockerChange.Removing;
		LastDockerResult = null;
		var setup = DockerSetup;
		try
		{
			var fell = await Task.Run((Func<string>)setup.Remove);
			LastDockerResult = new DockerResult(
				wasInUse ? string.Format(Locale.Localized("DockerRemovedInUse"), fell) : Locale.Localized("DockerRemoved"),
				false);
		}
		catch (Exception e) when (e is DockerSetup.Problem or DotFile.Problem or IOException or UnauthorizedAccessException)
		{ LastDockerResult = new DockerResult(e.Message, true); }
		await RefreshDocker();
		DockerChanging = null;
	}

	bool isInstalling;
	CancellationTokenSource starting;
	DateTime startedAt = DateTime.MinValue;
	/// <summary>The work in progress; each new job waits for it to settle first.</summary>
	Task work = Task.CompletedTask;
	/// <summary>
	/// No client timeout, so a long download isn't cut short. Only the token stops it.
	/// </summary>
	static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

	// The watch's last reads of the Docker side and of the disk (see Watch).
	DateTime lastDockerRead = DateTime.MinValue;
	DateTime lastDiskRead = DateTime.MinValue;

	/// <summary>Failures written before this moment are stale (see RecentFailure).</summary>
	DateTime failuresSince = DateTime.MinValue;
	/// <summary>The last moment the pipe answered.</summary>
	DateTime lastAnswered = DateTime.MinValue;

	/// <summary>The time of the last state write: progress writes are throttled to one a
	/// second, other changes write at once.</summary>
	DateTime lastStateWrite = DateTime.MinValue;

	/// <summary>The main thread's context, captured when the object is built, so work that
	/// runs off the main thread can hand state back. Null in the unit tests.</summary>
	readonly SynchronizationContext ui = SynchronizationContext.Current;

	/// <summary>Fired on the main thread — anything off the UI thread goes via
	/// <see cref="OnUi"/>.</summary>
	public event PropertyChangedEventHandler PropertyChanged;

	void WriteState(bool force)
	{
		// Progress writes at most once a second; everything else at once.
		if (!force && DateTime.UtcNow - lastStateWrite < TimeSpan.FromSeconds(1)) return;
		// The stamp moves on every write, forced ones included, so progress right after a phase
		// change waits a second.
		lastStateWrite = DateTime.UtcNow;
		var state = new ContainerServiceState
		{
			Pid = Environment.ProcessId,
			Phase = Phase.Name,
			Received = Phase is ContainerPhase.Downloading d ? d.Received : 0,
			Total = Phase is ContainerPhase.Downloading d2 ? d2.Total : 0,
			BytesPerSecond = Phase is ContainerPhase.Downloading d3 ? d3.Speed : 0,
			WaitsForNetwork = WaitsForNetwork,
			Unpacked = Phase is ContainerPhase.Unpacking u ? u.Fraction : 0,
			Failure = Phase is ContainerPhase.Failed f ? f.Failure.Code : null,
			Message = Phase is ContainerPhase.Failed f2 ? f2.Failure.AgentText(Paths) : null,
			Time = DateTime.UtcNow,
		};
		// The file is written off the main thread.
		var paths = Paths;
		// Not awaited; a write that fails surfaces nowhere.
		Task.Run(() => ContainerSwitch.Write(paths, state));
	}

	/// <summary>Runs <paramref name="action"/> where the release's objects are safe to touch:
	/// inline when already on the main thread (or there's none — the tests), else
	/// on <see cref="ui"/>.</summary>
	void OnUi(Action action)
	{
		// Inline on the main thread keeps callbacks in order there. From elsewhere they are
		// posted, not sent, so the caller never blocks.
		if (ui is null || SynchronizationContext.Current == ui) action();
		else ui.Post(_ => action(), null);
	}

	void Changed([CallerMemberName] string name = null)
	{
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		// The pending flags follow both the engine and the settings.
		if (name is nameof(Engine) or nameof(Settings))
		{
			// MemoryIsPending and CpusArePending are computed, so they get their notifications
			// here whenever Engine or Settings changes.
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MemoryIsPending)));
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CpusArePending)));
		}
	}

}
