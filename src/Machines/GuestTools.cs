using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text;

namespace DrataFen.Source.Machines;

/// <summary>
/// Talks to the agent DrataFen Tools run inside the VM, over a Hyper-V socket
/// the agent connects to.
/// </summary>
sealed partial class GuestTools : IDisposable
{
	/// <summary>The service GUID every DrataFen VM's agent connects to.</summary>
	public static readonly Guid Service = new("0000ca45-facb-11e6-bd58-64006a7986d3");

	/// <summary>
	/// The Hyper-V VM id the listener binds to; each instance serves one VM.
	/// </summary>
	private readonly Guid machine;
	private readonly Action<string> log;
	/// <summary>
	/// Guards current, session, listener, disposed and every connection's Commands, Requests and
	/// Trees dictionaries.
	/// </summary>
	private readonly object gate = new();
	private Socket? listener;
	/// <summary>
	/// The agent connection requests go to; replaced whenever a new agent says hello.
	/// </summary>
	private Connection? current;
	/// <summary>
	/// A Linux desktop session's own connection, used for pastes and its display, kept beside
	/// current.
	/// </summary>
	private Connection? session;
	private Timer? poller;
	private bool disposed;

	/// <summary>Lets one copy of files run at a time.</summary>
	private readonly SemaphoreSlim copying;
	/// <summary>
	/// Counts copies into the VM so each put-begin and put-end pair carries its own id, starting
	/// from 1.
	/// </summary>
	private int copies;
	/// <summary>
	/// Set while an update's lines are being sent, so Poll doesn't slip a poll line in among them.
	/// </summary>
	private volatile bool pollsPaused;

	/// <summary>True for a Linux VM, whose agent isn't polled and takes pastes through its desktop session.</summary>
	private readonly bool linux;

	/// <summary>The VM's hostname, as the agent reports it.</summary>
	public string? HostName { get; private set; }

	public GuestTools(Guid machine, Action<string> log, bool linux = false)
	{
		this.machine = machine;
		this.log = log;
		this.linux = linux;
		copying = new SemaphoreSlim(1, 1);
		Features = new HashSet<string>();
	}

	const string NotConnected = "DrataFen Tools in the VM aren't connected.";

	/// <summary>The name of the pipe for a VM's agent.</summary>
	public static string PipeFor(Guid machine) => $"DrataFen-{machine}.Tools";

	/// <summary>The agent's version; null before it says hello.</summary>
	public string Version { get; private set; }

	/// <summary>The guest's own name for its system.</summary>
	public string SystemName { get; private set; }

	/// <summary>The jobs the agent answers; features are how a missing job explains itself, and how old agents are kept working.</summary>
	public IReadOnlySet<string> Features { get; private set; }

	/// <summary>True while the agent is connected.</summary>
	public bool IsConnected
	{
		// Ready is cleared under the same lock when Serve ends, so this never reports a connection
		// already torn down.
		get { lock (gate) return current?.Ready == true; }
	}

	/// <summary>True while a desktop session's agent is connected.</summary>
	public bool HasSession
	{
		get { lock (gate) return session is not null; }
	}

	/// <summary>Fires when the agent connects.</summary>
	public event Action? Connected;

	/// <summary>Fires when the agent stops answering, if it was ever connected.</summary>
	public event Action? Disconnected;

	/// <summary>Fires when the VM's desktop session comes or goes.</summary>
	public event Action<bool>? SessionChanged;

	/// <summary>Fires with text copied in the VM.</summary>
	public event Action<string>? CopiedText;

	/// <summary>Fires with an image copied in the VM.</summary>
	public event Action<byte[]>? CopiedImage;

	/// <summary>Fires when files copied in the VM are offered to the host.</summary>
	public event Action<FileOffer>? CopiedFiles;

	/// <summary>Starts listening and reconnects whenever the agent does.</summary>
	public void Start()
	{
		// Hyper-V sockets take the raw protocol, which is why Raw maps to the number ICMP uses.
		var socket = new Socket(HyperV, SocketType.Stream, Raw);
		try
		{
			socket.Bind(new HyperVEndPoint(machine, Service));
			// A backlog of two lets the main agent and a desktop session's agent both be waiting
			// to be accepted.
			socket.Listen(2);
		}
		catch
		{
			// Without this a failed bind would leak the socket, since listener never got to hold
			// it.
			socket.Dispose();
			throw;
		}
		lock (gate) listener = socket;

		new Thread(Accept) { IsBackground = true, Name = "DrataFen Tools' connection" }.Start();
		// The timer ticks every 250 ms; Poll itself decides whether a poll is due, so the real
		// rate is 100 or 500 ms.
		if (!linux) poller = new Timer(_ => Poll(), null, 250, 250);
	}

	/// <summary>Runs a command in the VM and returns what it printed. Throws when the agent isn't there to answer.</summary>
	public Task<CommandResult> Run(string command, IReadOnlyList<string> arguments, int timeoutSeconds = 30, bool administrator = false, string? folder = null)
	{
		Connection connection;
		lock (gate)
		{
			// The connection is taken under the lock once and used from then on, so a reconnect
			// after this point can't swap it mid-request.
			if (current is not { Ready: true } ready)
				throw new IOException("DrataFen Tools in the VM aren't connected.");
			connection = ready;
		}
		// Features is read outside the lock; an agent without exec-admin would otherwise get a
		// line it doesn't understand and the task would never finish.
		if (administrator && !Features.Contains("exec-admin"))
			throw new IOException("DrataFen Tools in the VM don't run as administrator.");

		// A folder the command runs in, for the agents that can set one.
		var request = new JsonObject
		{
			["command"] = command,
			["args"] = new JsonArray(arguments.Select(a => (JsonNode)JsonValue.Create(a)!).ToArray()),
			["timeoutSeconds"] = timeoutSeconds,
		};
		if (folder is not null) request["cwd"] = folder;
		// An agent old enough not to ask for streaming sends its answer as it always did.
		if (Features.Contains("exec-stream")) request["stream"] = true;
		// The job id ties streamed output and the final answer back to this RunningCommand.
		var job = Guid.NewGuid();
		var running = new RunningCommand();
		// The command is registered before it is sent, so an answer arriving at once still finds
		// it.
		lock (gate)
		{
			// A connection that has already ended gets no more commands, since nothing would
			// finish them.
			if (!connection.Ready) throw new IOException(NotConnected);
			connection.Commands[job] = running;
		}
		// The request travels as Base64 JSON so arguments holding spaces or newlines stay on one
		// line.
		connection.Send($"{(administrator ? "exec-admin" : "exec")} {job} {Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(request))}");
		// The task has no timeout of its own; it ends on the agent's answer or fails when the
		// connection drops.
		return running.Result.Task;
	}

	/// <summary>Tells the agent the size and scale the VM's display should have.</summary>
	/// <returns>False when the agent isn't connected.</returns>
	public bool SetDisplay(int width, int height, int scale)
	{
		var ready = Ready();
		if (ready is null) return false;
		ready.Send($"display {width} {height} {scale}");
		return true;
	}

	/// <summary>True when a paste can reach the VM: on Linux, once a desktop session's agent is there.</summary>
	public bool CanPaste => linux ? HasSession : IsConnected;

	/// <summary>Copies text in the VM's clipboard, the way pasting in DrataFen itself would.</summary>
	public void Paste(string text) => Clipboard()?.Send("text " + Convert.ToBase64String(Encoding.UTF8.GetBytes(text)));

	/// <summary>Copies an image, already PNG, in the VM's clipboard.</summary>
	public void Paste(byte[] png) => Clipboard()?.Send("image " + Convert.ToBase64String(png));

	/// <summary>The agent that reaches the VM's clipboard: on Linux, the one in the desktop session.</summary>
	private Connection? Clipboard()
	{
		// A Windows agent reaches the clipboard itself; a Linux one needs its desktop session, and
		// is null without one, so the paste is dropped.
		if (!linux) return Ready();
		lock (gate) return session;
	}

	/// <summary>Tells a Linux agent's desktop session to use a screen this size, so it fills the viewer.</summary>
	/// <returns>False when there is no desktop to tell.</returns>
	public bool SetSessionDisplay(int width, int height, int scale)
	{
		Connection? desktop;
		lock (gate) desktop = session;
		if (desktop is null) return false;
		desktop.Send($"display {width} {height} {scale}");
		return true;
	}

	/// <summary>Switches a Windows VM's automatic sign-in on, with an account and its password, or off.</summary>
	public Task<JsonObject> AutoSignIn(string user, string password, bool on = true)
	{
		// Features is checked only after the connection, so a missing agent reads as not connected
		// rather than as too old.
		var ready = Ready() ?? throw new IOException(NotConnected);
		if (!Features.Contains("auto-sign-in"))
			throw new IOException("DrataFen Tools in the VM can't sign Windows in by themselves.");
	
		var job = Guid.NewGuid();
		var waiting = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
		// Registered before sending, as with commands, so a quick answer isn't lost.
		lock (gate) ready.Requests[job] = waiting;
		// Turning sign-in off sends no account or password at all.
		var request = on ? new JsonObject { ["user"] = user, ["password"] = password, ["on"] = true } : new JsonObject { ["on"] = false };
		ready.Send($"auto-sign-in {job} {Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(request))}");
	
		return waiting.Task;
	}
	
	/// <summary>Asks whether a password opens the VM's own login screen.</summary>
	public Task<JsonObject> CheckAccount(string user, string password)
	{
		var ready = Ready() ?? throw new IOException(NotConnected);
		if (!Features.Contains("account-check"))
			throw new IOException("DrataFen Tools in the VM can't check the password.");
	
		var job = Guid.NewGuid();
		var waiting = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
		lock (gate) ready.Requests[job] = waiting;
		var request = new JsonObject { ["user"] = user, ["password"] = password };
		ready.Send($"account-check {job} {Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(request))}");
	
		// The wait stops after 30 seconds, but the request stays in Requests until an answer or a
		// disconnect removes it.
		return waiting.Task.WaitAsync(TimeSpan.FromSeconds(30));
	}

	/// <summary>What the VM's screen holds as a tree of elements. Waits for every part of the answer — the agent sends it
	/// in pieces its lines can hold.</summary>
	public async Task<JsonObject> Tree(JsonObject options)
	{
		// A null answer means the agent was busy with another tree; the request is retried up to
		// 10 times, 200 ms apart.
		for (var tries = 0; tries < 10; tries++)
		{
			// Each try takes the current connection again, so a reconnect between tries is picked
			// up.
			var connection = Ready() ?? throw new IOException(NotConnected);
			if (!Features.Contains("screen-tree"))
				throw new IOException($"DrataFen Tools {Version} in the VM don't read the screen as a tree: "
					+ "0.76 do, which DrataFen installs as they connect.");

			var job = Guid.NewGuid();
			var waiting = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
			// The parts collector is registered before sending, since parts can arrive as soon as
			// the line is out.
			lock (gate) connection.Trees[job] = new TreeParts(waiting);

			// The id is sent in N format, 32 hex digits with no hyphens.
			connection.Send($"tree {job:N} {Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(options))}");
			try
			{
				var answer = await waiting.Task.WaitAsync(TimeSpan.FromSeconds(9));
				if (answer is not null) return answer;
				await Task.Delay(200);
			}
			catch (TimeoutException)
			{
				// A timed-out tree is dropped from Trees so late parts find nothing to fill.
				lock (gate) connection.Trees.Remove(job);
				throw new IOException("DrataFen Tools didn't answer in 9 seconds.");
			}
		}
		throw new IOException("DrataFen Tools were reading other trees of the screen all along.");
	}

	/// <summary>What the VM's screen shows, as a JPEG whose width is at most maxWidth.</summary>
	public async Task<ScreenImage> Screenshot(int maxWidth)
	{
		var answer = await Ask(AgentConnection("screenshot"), $"screenshot {maxWidth}", 20);
		// A screenshot answer is six fields: screen-image, the image's width and height, the
		// screen's width and height, and the Base64 JPEG.
		var parts = answer.Split(' ');
		// A "no" answer carries its reason as Base64 in the second field.
		if (parts[0] == "no") throw new IOException(Why(parts));
		if (parts.Length != 6 || parts[0] != "screen-image"
			|| !int.TryParse(parts[1], out var width) || !int.TryParse(parts[2], out var height)
			|| !int.TryParse(parts[3], out var screenWidth) || !int.TryParse(parts[4], out var screenHeight))
			throw new IOException("DrataFen Tools answered something else than a screenshot.");
		return new(Convert.FromBase64String(parts[5]), width, height, screenWidth, screenHeight);
	}

	/// <summary>Runs lines of the agent's input language. Text lines carry UTF-8 as Base64.</summary>
	public async Task Input(IEnumerable<string> lines)
	{
		var connection = AgentConnection("input");
		// Only text lines are re-encoded, so their contents, newlines included, can't split the
		// script; other lines go as written.
		var encoded = lines.Select(line => line.StartsWith("text ", StringComparison.Ordinal)
			? "text " + Convert.ToBase64String(Encoding.UTF8.GetBytes(line.Substring(5)))
			: line);
		// The whole script travels as one Base64 line, its lines joined by newlines.
		var answer = await Ask(connection, "input " + Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Join("\n", encoded))), 20);
		if (answer != "ok") throw new IOException(answer.StartsWith("no ", StringComparison.Ordinal) ? Why(answer.Split(' ')) : "DrataFen Tools answered something else.");
	}

	/// <summary>Points the VM's cursor and sets its buttons. True when the agent took it.</summary>
	/// <param name="confirm">Waits up to half a second for the agent to confirm, and lets go of the buttons when it doesn't.</param>
	public bool Pointer(int x, int y, int buttons, bool confirm)
	{
		var ready = Ready();
		// Without the pointer feature, or with no agent, nothing is sent and false comes back.
		if (ready is null || !Features.Contains("pointer")) return false;
		var request = $"pointer {x} {y} {buttons} {(confirm ? 1 : 0)}";
		// An unconfirmed pointer is sent and forgotten; true only means it was sent.
		if (!confirm) { ready.Send(request); return true; }
		var answered = Ask(ready, request, 2);
		// Result is read only after Wait returned true, so it never blocks; a failed ask shows up
		// as AggregateException.
		try { if (answered.Wait(TimeSpan.FromMilliseconds(500))) return answered.Result == "ok"; }
		catch (AggregateException) { return false; }
		// With no confirmation in half a second the buttons are released, so a lost answer can't
		// leave one held down in the VM.
		ready.Send($"pointer {x} {y} 0 0");
		return false;
	}

	/// <summary>The agent a screen request needs, named when it isn't there or is too old to know the job.</summary>
	private Connection AgentConnection(string feature)
	{
		var ready = Ready() ?? throw new IOException("DrataFen Tools in the VM aren't connected yet.");
		if (!Features.Contains(feature))
			throw new IOException($"DrataFen Tools {Version} in the VM can't do this: DrataFen updates them as they connect.");
		return ready;
	}

	/// <summary>What a refused request said, with the reason put back in words.</summary>
	private static string Why(string[] parts)
	{
		// With no reason field the refusal gets a generic message.
		if (parts.Length < 2) return "DrataFen Tools couldn't.";
		// A reason that isn't valid Base64 is shown as the raw words after "no".
		try { return Encoding.UTF8.GetString(Convert.FromBase64String(parts[1])); }
		catch (FormatException) { return string.Join(' ', parts[1..]); }
	}

	/// <summary>A dropped item and everything under it, with each one's path inside and size, folders before what they hold.</summary>
	private static List<Entry> Entries(IReadOnlyList<string> items)
	{
		var entries = new List<Entry>();
		foreach (var item in items)
		{
			// A trailing separator is trimmed so a folder still has a name, for example "C:\Data\"
			// gives "Data"; a drive root has none and is skipped.
			var trimmed = item.TrimEnd('\\', '/');
			var name = Path.GetFileName(trimmed);
			if (name is null || name.Length == 0) continue;
			Walk(trimmed, name);
		}
		return entries;

		// Skips links, and folders that can't be listed.
		void Walk(string full, string path)
		{
			// A path that is neither a folder nor an existing file becomes a FileInfo whose Exists
			// is false, and is skipped.
			FileSystemInfo info = Directory.Exists(full) ? new DirectoryInfo(full) : new FileInfo(full);
			// Reparse points are skipped so links and junctions can't loop or leave the dropped
			// tree.
			if (!info.Exists || info.Attributes.HasFlag(FileAttributes.ReparsePoint)) return;
			// Times before 1970 become 0, which GetFiles' CloseFile treats as no time to set.
			var modified = Math.Max(0L, new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeSeconds());
			if (info is not DirectoryInfo folder)
			{
				entries.Add(new Entry(full, path, false, ((FileInfo)info).Length, modified));
				return;
			}
			// The folder is added before its children, so the agent creates it before anything
			// inside it.
			entries.Add(new Entry(full, path, true, 0, modified));
			List<FileSystemInfo> children;
			try { children = folder.EnumerateFileSystemInfos().ToList(); }
			catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return; }
			// Paths inside the copy always use "/", whatever the host's separator.
			foreach (var child in children) Walk(child.FullName, path + "/" + child.Name);
		}
	}
	
	/// <summary>The bytes Entries would copy.</summary>
	public static long Bytes(IReadOnlyList<string> items) => Entries(items).Sum(entry => entry.Size);
	
	/// <summary>The encoding every path travels in, since a JSON line mangles what isn't ASCII.</summary>
	private static string Encoded(string path) => Convert.ToBase64String(Encoding.UTF8.GetBytes(path));

	/// <summary>
	/// A path from the agent, only ever used inside the folder a copy was
	/// asked to land in: no absolute parts, nothing that climbs out, and
	/// nothing a Windows file system refuses, so the check that matters
	/// (that the file landed inside the folder) is about real escapes and not
	/// about a name with a colon in it. Null when there is nothing usable.
	/// </summary>
	private static string? Decoded(string encoded)
	{
		string path;
		try { path = Encoding.UTF8.GetString(Convert.FromBase64String(encoded)); }
		catch (FormatException) { return null; }

		var parts = new List<string>();
		foreach (var part in path.Split('/'))
		{
			// An empty part, "." or ".." rejects the whole path, which keeps a leading or doubled
			// "/" and any climbing out.
			if (part.Length == 0 || part is "." or "..") return null;
			var clean = new StringBuilder();
			// Control characters and characters Windows won't take in names become "_", for
			// example "a:b" becomes "a_b".
			foreach (var c in part) clean.Append(c < ' ' || @"\/:*?""<>|".Contains(c) ? '_' : c);
			// Windows drops trailing spaces and dots, so they're trimmed here; a name that is all
			// of them becomes "_".
			var name = clean.ToString().TrimEnd(' ', '.');
			if (name.Length == 0) name = "_";
			var device = name.Split('.')[0].ToUpperInvariant();
			// Reserved device names, with or without an extension, get a "_" prefix, for example
			// "CON.txt" becomes "_CON.txt" and "COM1" becomes "_COM1".
			if (device is "CON" or "PRN" or "AUX" or "NUL"
				|| (device.Length == 4 && (device.StartsWith("COM") || device.StartsWith("LPT")) && char.IsDigit(device[3])))
				name = "_" + name;
			parts.Add(name);
		}
		// The result is joined with "\", so a name with no "\" is at the top of the copy.
		return string.Join('\\', parts);
	}

	/// <summary>The agent's connection, when it is ready.</summary>
	private Connection? Ready()
	{
		lock (gate) return current is { Ready: true } ready ? ready : null;
	}

	/// <summary>Asks the agent for news: often while commands or trees are waiting, less often otherwise.</summary>
	private void Poll()
	{
		Connection? connection;
		long now;
		int interval;
		lock (gate) connection = current;
		// A Linux VM has no timer, and a paused poll waits for the update to finish sending.
		if (connection is null || !connection.Ready || pollsPaused) return;
	
		now = Environment.TickCount64;
		lock (gate)
	
			interval = connection.Commands.Count > 0 || connection.Trees.Count > 0 ? 100 : 500;
		if (now - connection.Polled < interval) return;
	
		// While a poll is unanswered no other goes out for 3 seconds, so a stalled agent isn't
		// flooded.
		if (connection.Unanswered > 0 && now - connection.Polled < 3000) return;
		connection.Polled = now;
		// Interlocked, since Unanswered is read here on the timer thread and presumably changed by
		// whatever handles the answer.
		Interlocked.Increment(ref connection.Unanswered);
		connection.Send("poll");
	}
	
	/// <summary>
	/// Reads the first line and decides whether the connection is a desktop session's or a new main
	/// agent.
	/// </summary>
	private void Greet(Connection connection)
	{
		string? first;
		try { first = connection.ReadLine(); }
		catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException) { first = null; }
		// A connection that closes before saying anything is dropped without touching current.
		if (first is null) { connection.Close(); return; }
	
		// A desktop session's agent brings another connection with it, not a replacement.
		if (linux && first.StartsWith("session ", StringComparison.Ordinal)) { ServeSession(connection, first); return; }
	
		Connection? previous;
		lock (gate)
		{
	
			// A fresh connection replaces the last one: the agent restarted, or the VM did.
			if (disposed) { connection.Close(); return; }
			previous = current;
			current = connection;
		}
		// The old connection is closed outside the lock; its own Serve then fails its waiting
		// jobs.
		previous?.Close();
		// Serve blocks this thread until the connection ends.
		Serve(connection, first);
	}

	/// <summary>Reads a connection's lines until it ends, failing anything it left waiting if it was the one in use.</summary>
	private void Serve(Connection connection, string first)
	{
		var reason = "they closed it";
		try
		{
			// The greeting line is handled first, like any other line.
			for (string? line = first; line is not null; line = connection.ReadLine())
			{
				// One line that can't be parsed is logged, at most 80 characters of it, and
				// reading goes on.
				try { Said(connection, line); }
				catch (Exception e) when (e is FormatException or JsonException or ArgumentException)
					{ log("DrataFen Tools said what DrataFen can't read (" + e.Message + "): " + line[..Math.Min(line.Length, 80)]); }
			}
		}
		catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException) { reason = e.Message; }
	
		bool wasCurrent;
		RunningCommand[] commands;
		TaskCompletionSource<JsonObject>[] requests;
		TreeParts[] trees;
		lock (gate)
		{
			// Ready records whether this connection had been announced as connected, so
			// Disconnected fires only for one that was.
			wasCurrent = connection.Ready;
			connection.Ready = false;
			if (current == connection) current = null;
			commands = connection.Commands.Values.ToArray();
			requests = connection.Requests.Values.ToArray();
			trees = connection.Trees.Values.ToArray();
		}
		connection.Close();
		// Each kind of waiting request fails with the reason, so no caller waits forever after a
		// disconnect.
		foreach (var job in commands)
			job.Result.TrySetException(new IOException("DrataFen Tools disconnected: " + reason));
		foreach (var request in requests)
			request.TrySetException(new IOException("DrataFen Tools disconnected: " + reason));
		foreach (var parts in trees)
			parts.Answer.TrySetException(new IOException("DrataFen Tools disconnected before they answered: " + reason));
		// EndAsking also stops later Ask calls on this connection from queueing.
		connection.EndAsking(new IOException("DrataFen Tools disconnected: " + reason));
		if (wasCurrent)
		{
			log("DrataFen Tools disconnected: " + reason);
			Disconnected?.Invoke();
		}
	}

	/// <summary>One of a connection's commands, if one was running there: the one a line's id names.</summary>
	private RunningCommand? Find(Connection connection, Guid id)
	{
		lock (gate) return connection.Commands.GetValueOrDefault(id);
	}

	public void Dispose()
	{
		Socket? socket;
		Connection? agent, desktop;
		lock (gate)
		{
			// Set under the lock so Greet can't install a connection after this point.
			disposed = true;
			socket = listener;
			listener = null;
			agent = current;
			current = null;
			desktop = session;
			session = null;
		}
		poller?.Dispose();
		socket?.Dispose();
		agent?.Close();
		desktop?.Close();
	}
}
