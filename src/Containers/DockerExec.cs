/*
 * Runs commands inside a running container through an agent, and keeps each container's health
 * status. DockerExec writes a process description file into the container bundle and opens an EXEC
 * stream on the agent. It then pumps the stream's frames to an HTTP connection, or drops them when
 * detached, and records the exit status under its lock. Signals and deadlines go through an
 * ExecSignals object, which holds them until the process reports its pid. The static Run takes the
 * same path for health checks, keeping up to 4096 bytes of output in a CheckResult under a time
 * limit. HealthState calls Run in a loop on a background thread, and a generation counter lets
 * Start and Stop retire an older probe.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;

namespace DrataFen.Source.Containers;

/// Exec sessions: a command run in a running container.
internal sealed class DockerExec
{
	/// <summary>
	/// Guards every mutable field below, because Pump, ClientLeft, Signal, Deadline and the Json
	/// getter run on different threads.
	/// </summary>
	private readonly object gate = new();
	private ExecSignals signals = new();
	private bool running;
	/// <summary>
	/// Stays null until Pump records a status; Start refuses a session once it is set, so each
	/// session runs at most once.
	/// </summary>
	private int? exitCode;
	private bool hasTerminal;
	/// <summary>
	/// Set by ClientLeft so the HUP goes out at most once; the Started frame checks it too, for a
	/// client that left before the pid was known.
	/// </summary>
	private bool hasLeft;
	private bool detached;

	public string Id { get; }
	public DockerContainer Container { get; }
	public JsonObject Options { get; }
	private int Pid => signals.Pid;

	public DockerExec(string id, DockerContainer container, JsonObject options)
	{
		Id = id;
		Container = container;
		Options = options;
	}

	/// The exec as `exec inspect` describes it.
	public JsonObject Json
	{
		get
		{
			lock (gate)
			{
				// The first Cmd element becomes the entrypoint and the rest become the arguments,
				// so ["ls","-l"] gives "ls" and ["-l"]; an absent Cmd gives "" and an empty list.
				var command = ImageJson.Strings(Options["Cmd"]) ?? [];
				return new JsonObject
				{
					["ID"] = Id,
					["Running"] = running,
					["ExitCode"] = exitCode,
					["ContainerID"] = Container.Id,
					["OpenStdin"] = ImageJson.Bool(Options["AttachStdin"]) ?? false,
					["OpenStdout"] = ImageJson.Bool(Options["AttachStdout"]) ?? true,
					["OpenStderr"] = ImageJson.Bool(Options["AttachStderr"]) ?? true,
					["CanRemove"] = false,
					["DetachKeys"] = "",
					["Pid"] = Pid,
					["ProcessConfig"] = new JsonObject
					{
						["tty"] = ImageJson.Bool(Options["Tty"]) ?? false,
						["entrypoint"] = command.FirstOrDefault() ?? "",
						["arguments"] = ImageJson.Array(command.Skip(1)),
						["privileged"] = ImageJson.Bool(Options["Privileged"]) ?? false,
						["user"] = ImageJson.String(Options["User"]) ?? "",
					},
				};
			}
		}
	}

	/// The file the agent reads to start the process.
	private string ProcessFile()
	{
		var engine = Container.Engine;
		var image = engine.Images.Lookup(Container.ImageID)
			?? throw new ContainerError("No such image: " + Container.Image, (int)System.Net.HttpStatusCode.NotFound);
		// TERM=xterm is added only when Tty is true, followed by link variables for the current
		// endpoints, before merging with the image's environment.
		var environmentList = ((Func<List<string>>)(() => { var variables = new List<string>(); if (ImageJson.Bool(Options["Tty"]) == true) variables.Add("TERM=xterm"); return variables; }))();
		environmentList.AddRange(Container.LinkEnvironment([.. Container.CurrentEndpoints]));
		var environment = new List<string>(Container.Environment(image, [.. environmentList]));
		// Each Env entry replaces any entry with the same key, meaning the text before the first
		// '='; "PATH=/bin" removes every "PATH=..." entry and then appends itself.
		foreach (var pair in ImageJson.Strings(Options["Env"]) ?? [])
		{
			var key = pair.Split(['='], 2, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? pair;
			environment.RemoveAll(value => value.StartsWith(key + "=", StringComparison.Ordinal));
			environment.Add(pair);
		}

		// "user" or "user:group", "uid" or "uid:gid".
		long user = 0, group = 0;
		// Exec options win, then container config, then image config; the first non-empty value is
		// used, and with none at all uid and gid stay 0.
		var userText = ImageJson.NonEmpty(ImageJson.String(Options["User"])) ?? ImageJson.NonEmpty(ImageJson.String(Container.Config["User"])) ?? ImageJson.NonEmpty(ImageJson.String(image.Config["User"]));
		if (userText != null)
		{
			var parts = userText.Split([':'], StringSplitOptions.RemoveEmptyEntries);
			if (parts.Length > 0)
			{
				if (ImageJson.Integer(parts[0]) is { } id)
					user = id;
				else
				{
					// A user name is looked up in the container's /etc/passwd; a line like
					// "app:x:1000:1001:..." yields uid 1000 and gid 1001, and a name that is not
					// found throws a 500.
					var entry = (engine.Agent.Run($"vroot {Container.Rootfs} cat /etc/passwd 2>/dev/null || true", "users").Split([ '\n'], StringSplitOptions.RemoveEmptyEntries)
						.Select(line => line.Split([':']))
						.FirstOrDefault(value => value.Length > 3 && value[0] == parts[0])) ?? [];
					if (entry.Length <= 3)
						throw new ContainerError("unable to find user " + parts[0] + ": no matching entries in passwd file", (int)System.Net.HttpStatusCode.InternalServerError);
					user = ImageJson.Integer(entry[2]) ?? 0;
					group = ImageJson.Integer(entry[3]) ?? 0;
				}
				// A numeric group overrides the passwd gid; a non-numeric group is ignored.
				if (parts.Length > 1 && ImageJson.Integer(parts[1]) is { } groupId)
					group = groupId;
			}
		}

		// Privileged sessions get the full capability list in all three sets.
		var capabilities = ImageJson.Bool(Options["Privileged"]) == true ? DockerContainer.AllCapabilities : (IReadOnlyList<string>)Container.Capabilities;
		// terminal is always written as false; the tty choice reaches the agent only through the
		// console size passed to Stream.
		var process = new JsonObject
		{
			["terminal"] = false,
			["user"] = new JsonObject { ["uid"] = user, ["gid"] = group },
			["args"] = ImageJson.Array(ImageJson.Strings(Options["Cmd"]) ?? []),
			["env"] = ImageJson.Array(environment),
			["cwd"] = ImageJson.NonEmpty(ImageJson.String(Options["WorkingDir"])) ?? Container.WorkingDirectory(image),
			["capabilities"] = new JsonObject { ["bounding"] = ImageJson.Array(capabilities), ["effective"] = ImageJson.Array(capabilities), ["permitted"] = ImageJson.Array(capabilities) },
			["rlimits"] = new JsonArray(new JsonObject { ["type"] = "RLIMIT_NOFILE", ["hard"] = 1048576L, ["soft"] = 1048576L }),
			["noNewPrivileges"] = false,
		};

		Directory.CreateDirectory(Container.Bundle);
		// Named after the exec id; Start and Run delete it once the stream ends or fails to open.
		var file = Path.Combine(Container.Bundle, "exec-" + Id + ".json");
		File.WriteAllBytes(file, DrataFen.Source.Containers.Json.Data(process));
		return file;
	}

	public void Resize(int rows, int columns)
	{
		int process;
		// Resizes only a running terminal session whose pid is known, that is, greater than 0.
		lock (gate) process = running && hasTerminal ? Pid : 0;
		if (process > 0) Container.Engine.Agent.Resize(process, rows, columns);
	}

	/// Runs the session's process in its container. <paramref name="open"/> is called once the process
	/// is under way and gives the connection its output goes to (null when detached); its input comes
	/// from that connection. Returns when the process has ended, or at once when detached.
	public void Start(bool detach, bool tty, (int rows, int columns)? size, Func<HttpConnection?> open)
	{
		lock (gate)
		{
			if (running) throw new ContainerError("Exec command " + Id + " is already running", (int)System.Net.HttpStatusCode.Conflict);
			if (exitCode != null) throw new ContainerError("Exec command " + Id + " has already run", (int)System.Net.HttpStatusCode.Conflict);
		}
		if (!Container.IsRunning)
			throw new ContainerError("Container " + Container.Id + " is not running", (int)System.Net.HttpStatusCode.Conflict);
		// The file is written before the stream opens; if Stream throws, it is deleted and the
		// error rethrown.
		var file = ProcessFile();
		AgentStream stream;
		// The size is the requested one or the container's console size, and null for a non-tty
		// session.
		try { stream = Container.Engine.Agent.Stream("EXEC", Container.Id, ContainerFolders.VmPath(file), tty ? size ?? Container.ConsoleSize : null); }
		catch { ImageFiles.TryDelete(file); throw; }
		// Flags are set only after the stream opened, so a failed start leaves the session
		// untouched.
		lock (gate) { running = true; hasTerminal = tty; detached = detach; }
		var command = ImageJson.Strings(Options["Cmd"]) ?? [];
		Container.Engine.Emit("container", "exec_start: " + string.Join(' ', command), Container.Id,
			new Dictionary<string, string>(Container.EventAttributes) { ["execID"] = Id });
		var connection = open();
		if (connection != null && ImageJson.Bool(Options["AttachStdin"]) == true)
		{
			// The client's input goes to the process until the client ends it.
			new Thread(() =>
			{
				// Forwards 64 KiB reads until the client ends its input, then closes stdin; if a
				// write fails, the thread stops without closing it.
				while (connection.Read(64 * 1024) is { } data)
					if (!stream.WriteStdin(data)) return;
				stream.CloseStdin();
			}) { IsBackground = true, Name = "exec " + Id[..12] + " input" }.Start();
		}
		else stream.CloseStdin();
		if (connection == null)
		{
			// Detached: output is pumped and discarded on a background thread, and the caller
			// returns immediately.
			new Thread(() => { Pump(stream, null, tty); ImageFiles.TryDelete(file); }) { IsBackground = true, Name = "exec " + Id[..12] }.Start();
			return;
		}
		Pump(stream, connection, tty);
		ImageFiles.TryDelete(file);
	}

	/// Sends the output to the HTTP client, till the process ends. Non-terminal sessions are multiplexed, as Docker's exec is.
	private void Pump(AgentStream stream, HttpConnection? connection, bool raw)
	{
		var stdout = ImageJson.Bool(Options["AttachStdout"]) ?? true;
		var stderr = ImageJson.Bool(Options["AttachStderr"]) ?? true;
		// 255 remains when the stream ends without an Exited frame.
		var status = 255;
		// Holds the last 2048 bytes of stderr, attached or not, for the exit-code mapping below.
		var tail = Array.Empty<byte>();
		bool keep = true;

		do
		{
			var frame = stream.Next();
			if (frame == null) break;
			switch (frame)
			{
				case AgentFrame.Started started:
					bool gone;
					string? signal;
					// A client that left before the pid arrived gets its HUP now, and a signal
					// queued before start is sent on the thread pool.
					lock (gate) { gone = hasLeft && !detached; signal = signals.Started(started.Pid); }
					if (gone) HangUp(started.Pid);
					if (signal != null) Background(() => Send(signal, started.Pid));
					break;
				case AgentFrame.Stdout output when stdout && connection != null:
					// Tty output goes raw; otherwise each chunk is framed with stream 1 or 2, and
					// a failed write means the client is gone.
					if (!connection.Write(raw ? output.Data : Attachment.Frame(output.Data, 1))) ClientLeft();
					break;
				case AgentFrame.Stderr errors:
					if (stderr && connection != null && !connection.Write(raw ? errors.Data : Attachment.Frame(errors.Data, 2))) ClientLeft();
					tail = [.. tail, .. errors.Data];
					if (tail.Length > 2048) tail = tail[^2048..];
					break;
				case AgentFrame.Exited exit:
					status = exit.Status;
					keep = false;
					break;
				default:
					// Unmatched frames, including stdout that is not attached, jump to the loop
					// test with keep still true.
					continue;
			}
		} while (keep);

		stream.Close();
		// Maps 255 to shell-style codes: stderr "exec: \"foo\": executable file not found in
		// $PATH" contains "executable file" and "not found", giving 127; permission denied gives
		// 126.
		if (status == 255)
		{
			var message = Encoding.UTF8.GetString(tail);
			if (message.Contains("executable file") || message.Contains("exec"))
			{
				if (message.Contains("not found") || message.Contains("No such file")) status = 127;
				else if (message.Contains("Permission denied") || message.Contains("permission denied")) status = 126;
			}
		}

		// Both fields change together, so Json and Start never see a half-finished state.
		lock (gate) { running = false; exitCode = status; }
		Container.Engine.Emit("container", "exec_die", Container.Id,
			new Dictionary<string, string>(Container.EventAttributes) { ["execID"] = Id, ["exitCode"] = status.ToString(CultureInfo.InvariantCulture) });
	}

	/// The client left: Docker HUPs the process rather than kill it.
	private void ClientLeft()
	{
		int process;
		lock (gate)
		{
			// Only the first departure of an attached, running session counts.
			if (!running || hasLeft || detached) return;
			hasLeft = true;
			process = Pid;
		}
		if (process > 0) HangUp(process);
	}

	private void HangUp(int pid)
	{
		var agent = Container.Engine.Agent;
		// Queued on the thread pool so the pump thread does not wait on the agent.
		Background(() => agent.ShellIfRunning($"kill -HUP {pid} 2>/dev/null"));
	}

	// Signals can come long before the process starts, so they wait.

	public void Signal(string name)
	{
		int? ready;
		// Ask returns a pid when the signal can go now, and otherwise holds it for the Started
		// frame.
		lock (gate) ready = signals.Ask(name, running, Id);
		if (ready is { } pid) Send(name, pid);
	}

	/// <summary>
	/// Schedules TERM after `after` seconds and KILL after after+grace; with 10 and 5 that is 10 s
	/// and 15 s, and each asks Due whether it is still needed.
	/// </summary>
	public void Deadline(double after, double grace)
	{
		lock (gate)
		{
			if (!running)
				throw new ContainerError("Exec " + Id + " is not running", (int)System.Net.HttpStatusCode.Conflict);
		}
		foreach (var (name, seconds) in new[] { ("TERM", after), ("KILL", after + grace) })
		{
			Task.Delay(TimeSpan.FromSeconds(seconds)).ContinueWith(_ =>
			{
				int? pid;
				lock (gate) pid = signals.Due(name, running);
				if (pid is { } value) Send(name, value);
			}, TaskScheduler.Default);
		}
	}

	private void Send(string signal, int pid)
	{
		// Failures are logged rather than thrown, since callers are timers and pool threads.
		try { Container.Engine.Agent.ShellIfRunning(ExecSignals.Command(signal, pid)); }
		catch (Exception error) { EngineLog.Write($"The signal {signal} couldn't be sent to exec {Id}: {error.Message}"); }
	}

	/// <summary>
	/// Exceptions are caught because an unhandled one on a pool thread would end the process.
	/// </summary>
	private static void Background(Action work) => ThreadPool.QueueUserWorkItem(_ =>
	{
		try { work(); } catch (Exception error) { EngineLog.Write("An exec's signal failed: " + error.Message); }
	});

	/// A health check: another process in the container, with its output kept and a time limit on it.
	public static (int Status, string Output) Run(IReadOnlyList<string> command, DockerContainer container, double timeout)
	{
		// Only stdout and stderr are attached and there is no Tty, so neither TERM nor a console
		// size is set.
		var session = new DockerExec(DockerID.Make(), container, new JsonObject
		{
			["Cmd"] = ImageJson.Array(command), ["AttachStdout"] = true, ["AttachStderr"] = true,
		});
		string file;
		// Any failure to build the file, such as an unknown image or user, is reported as status
		// -1.
		try { file = session.ProcessFile(); }
		catch (Exception) { return (-1, "the check couldn't start"); }

		AgentStream stream;
		try { stream = container.Engine.Agent.Stream("EXEC", container.Id, ContainerFolders.VmPath(file)); }
		catch (Exception) { ImageFiles.TryDelete(file); return (-1, "the check couldn't start"); }
		var boot = container.Engine.Vm.Boot;

		try
		{
			stream.CloseStdin();
			var result = new CheckResult();
			var end = DateTime.UtcNow.AddSeconds(timeout);
			var reader = new Thread(() =>
			{
				while (true)
				{
					var frame = stream.Next();
					if (frame == null) break;
					switch (frame)
					{
						case AgentFrame.Stdout output: result.Add(output.Data); break;
						case AgentFrame.Stderr errors: result.Add(errors.Data); break;
						case AgentFrame.Exited exit: result.Finish(exit.Status); return;
						case AgentFrame.Started started: result.Started(started.Pid); break;
					}
				}
			}) { IsBackground = true, Name = "Healthcheck output" };
			reader.Start();
			while (result.Status == null && reader.IsAlive && DateTime.UtcNow < end) Thread.Sleep(50);
			var timedOut = result.Status == null && reader.IsAlive;
			// Killing needs the pid from a Started frame; without one the process is left alone.
			if (timedOut && result.Pid is { } process)
			{
				// A check that ran too long is killed, not left to outlive it.
				try { container.Engine.Agent.ShellIfRunning(ExecSignals.Command("KILL", process), boot); }
				catch (Exception error) { EngineLog.Write($"A healthcheck of {container.Name} couldn't be stopped: {error.Message}"); }
			}
			stream.Close();
			// Any result without an exit status, not only a timeout, returns -1 with the timeout
			// message.
			return !timedOut && result.Status is { } status ? (status, result.Text) : (-1, "Health check exceeded timeout (" + (int)timeout + "s)");
		}
		finally { ImageFiles.TryDelete(file); }
	}
}
/// <summary>
/// Shared between the reader thread and the waiting caller. Add writes whole chunks while under
/// 4096 bytes, so 4000 bytes plus a 500-byte chunk stores 4500, and Text returns the first 4096.
/// </summary>
internal sealed class CheckResult
{
	public int? Status { get { lock (gate) return code; } }
	public int? Pid { get { lock (gate) return process; } }

	public void Started(int pid) { lock (gate) process = pid; }

	public string Text { get { lock (gate) return Encoding.UTF8.GetString(output.GetBuffer(), 0, (int)Math.Min(output.Length, 4096)); } }

	public void Add(byte[] data) { lock (gate) if (output.Length < 4096) output.Write(data); }

	public void Finish(int status) { lock (gate) code = status; }
	private readonly object gate = new();
	private int? code;
	private int? process;
	private readonly MemoryStream output = new();
}

/// The state of a container's health check: its status, its history, and the check that decides it.
internal sealed class HealthState
{
	private readonly object gate = new();
	private string current = "";
	private int failingStreak;
	private List<JsonObject> history = new();
	/// <summary>
	/// Counts Start and Stop calls; a probe thread keeps its own number and quits once they differ.
	/// </summary>
	private int generation;

	/// The current status: "starting", "healthy", "unhealthy", or "" when the container has no check.
	public string Status { get { lock (gate) return current; } }

	/// Health as inspect describes it, with the last checks in its log.
	public JsonObject? Json { get { lock (gate)
	{
		// Null when the container has no check.
		if (current.Length == 0) return null;
		var log = new JsonArray();
		// Entries are cloned so the result is detached from the live history list.
		foreach (var value in history) log.Add(value.DeepClone());
		return new JsonObject { ["Status"] = current, ["FailingStreak"] = failingStreak, ["Log"] = log };
	} } }

	/// Starts running a container's check, restarting it when a check was running before and not over.
	public void Start(DockerContainer container)
	{
		var image = container.Engine.Images.Lookup(container.ImageID);
		// Container config comes first, then the image's; with neither there is no Test and the
		// status becomes "".
		var check = (container.Config["Healthcheck"] as JsonObject) ?? (image?.Config["Healthcheck"] as JsonObject) ?? new JsonObject();
		var test = ImageJson.Strings(check["Test"]);
		if (test == null || test.Count == 0 || test[0] == "NONE")
		{
			lock (gate) current = "";
			return;
		}

		var mode = test[0];
		test.RemoveAt(0);
		// CMD-SHELL joins the rest with spaces under /bin/sh -c, so ["CMD-SHELL","curl -f x"] runs
		// /bin/sh -c "curl -f x"; other modes use the rest as argv.
		var command = mode == "CMD-SHELL" ? new List<string> { "/bin/sh", "-c", string.Join(' ', test) } : test;

		// Durations are in nanoseconds; 5000000000 gives 5 s, while absent, zero or negative
		// values use the fallback.
		double seconds(string key, double fallback) => ImageJson.Long(check[key]) is { } value && value > 0 ? value / 1e9 : fallback;
		var interval = seconds("Interval", 30);
		var timeout = seconds("Timeout", 30);
		var startPeriod = seconds("StartPeriod", 0);
		var startInterval = seconds("StartInterval", 5);
		var retries = (int?)ImageJson.Long(check["Retries"]) is { } given && given > 0 ? given : 3;

		int mine;
		lock (gate)
		{
			generation++;
			current = "starting";
			failingStreak = 0;
			history = new List<JsonObject>();
			mine = generation;
		}
		var started = DateTime.UtcNow;
		bool active() { lock (gate) return generation == mine; }
		var probe = new Thread(() =>
		{
			// Wait the period out before the first check, then keep judging while the container lives.
			Sleep(Math.Min(interval, (DateTime.UtcNow - started).TotalSeconds < startPeriod ? startInterval : interval));
			while (active() && container.IsRunning)
			{
				var begun = DateTime.UtcNow;
				var (status, output) = DockerExec.Run(command, container, timeout);
				// Failures inside the start period leave the streak and status alone, but a
				// success still marks the container healthy.
				var insideStart = (DateTime.UtcNow - started).TotalSeconds < startPeriod;
				string before, after;
				lock (gate)
				{
					before = current;
					history.Add(new JsonObject { ["Start"] = DockerTime.String(begun), ["End"] = DockerTime.String(DateTime.UtcNow), ["ExitCode"] = status, ["Output"] = output });
					// Only the last five checks are kept.
					if (history.Count > 5) history.RemoveRange(0, history.Count - 5);
					if (status == 0)
					{
						failingStreak = 0;
						current = "healthy";
					}
					else if (!insideStart)
					{
						failingStreak++;
						if (failingStreak >= retries) current = "unhealthy";
					}
					after = current;
				}
				// A Stop or a newer Start during the check ends this thread without emitting.
				if (!active()) return;
				// An event is emitted only when the status changes.
				if (before != after) container.Engine.Emit("container", "health_status: " + after, container.Id, container.EventAttributes);
				Sleep(after == "starting" && insideStart ? startInterval : interval);
			}
		}) { IsBackground = true, Name = "Healthcheck" };
		probe.Start();
	}

	/// Ends the running check.
	public void Stop() { lock (gate) generation++; }

	/// <summary>
	/// Clamps to the range Thread.Sleep accepts; negative values become 0.
	/// </summary>
	private static void Sleep(double seconds) => Thread.Sleep(TimeSpan.FromMilliseconds(Math.Clamp(seconds * 1000, 0, int.MaxValue - 1)));
}
