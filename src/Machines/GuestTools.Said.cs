using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace DrataFen.Source.Machines;

sealed partial class GuestTools
{
	/// <summary>Takes each connection the agents make, until the listener closes.</summary>
	private void Accept()
	{
		while (true)
		{
			Socket? socket;
			lock (gate) socket = listener;
			if (socket is null) return;
			Socket accepted;
			try { accepted = socket.Accept(); }
			// Dispose closed the listener.
			catch (Exception e) when (e is SocketException or ObjectDisposedException) { return; }
			var connection = new Connection(accepted, log);
			// Each connection is read on its own thread, so a desktop session's agent is taken
			// while the main agent's is served.
			new Thread(() => Greet(connection)) { IsBackground = true, Name = "DrataFen Tools' lines" }.Start();
		}
	}

	/// <summary>Serves a Linux desktop session's connection beside the agent's, until it ends.</summary>
	private void ServeSession(Connection connection, string first)
	{
		Connection? previous;
		lock (gate)
		{
			if (disposed) { connection.Close(); return; }
			previous = session;
			session = connection;
		}
		previous?.Close();
		log("DrataFen Tools' desktop session connected: " + first[8..]);
		SessionChanged?.Invoke(true);
		try
		{
			for (var line = connection.ReadLine(); line is not null; line = connection.ReadLine())
			{
				try { Said(connection, line); }
				catch (Exception e) when (e is FormatException or System.Text.Json.JsonException or ArgumentException)
					{ log("DrataFen Tools' session said what DrataFen can't read (" + e.Message + "): " + line[..Math.Min(line.Length, 80)]); }
			}
		}
		catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException) { }
		bool ended;
		lock (gate)
		{
			ended = session == connection;
			if (ended) session = null;
		}
		connection.Close();
		connection.EndAsking(new IOException("DrataFen Tools' desktop session ended."));
		if (ended) SessionChanged?.Invoke(false);
	}

	/// <summary>One line from an agent: what it says of itself, an answer, or news of a job.</summary>
	private void Said(Connection connection, string line)
	{
		var space = line.IndexOf(' ');
		var word = space < 0 ? line : line[..space];
		var rest = space < 0 ? "" : line[(space + 1)..];
		if (Unasked.Any(unasked => line.StartsWith(unasked, StringComparison.Ordinal)))
		{
			switch (word)
			{
				case "log": log("DrataFen Tools: " + rest); break;
				case "hello": Version = rest; break;
				case "features": Features = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet(); break;
				case "system": SystemName = rest; break;
				case "hostname": HostName = rest; break;
				// The rest is for hosts with more to offer than this one.
			}
			return;
		}
		if (IsAnswer(line)) { connection.Answered(line); return; }
		var parts = rest.Split(' ');
		switch (word)
		{
			case "ready":
			{
				bool announce;
				lock (gate)
				{
					// Only the connection requests go to is ready; an older one isn't.
					if (current != connection) return;
					connection.Ready = true;
					announce = !connection.Announced;
					connection.Announced = true;
				}
				if (!announce) return;
				log($"DrataFen Tools {Version} connected ({SystemName}, {HostName}).");
				Connected?.Invoke();
				return;
			}
			case "polled":
				// Never below zero, so a stray answer can't make the next poll look answered.
				if (Interlocked.Decrement(ref connection.Unanswered) < 0) Interlocked.Exchange(ref connection.Unanswered, 0);
				return;
			case "exec-out" or "exec-err":
				Find(connection, Guid.Parse(Part(0)))?.Append(word == "exec-err", Convert.FromBase64String(Part(1)));
				return;
			case "exec-result":
			{
				RunningCommand? running;
				var id = Guid.Parse(Part(0));
				lock (gate) connection.Commands.Remove(id, out running);
				running?.Finish(Decoded(Part(1)));
				return;
			}
			case "answer":
			{
				TaskCompletionSource<JsonObject>? request;
				var id = Guid.Parse(Part(0));
				lock (gate) connection.Requests.Remove(id, out request);
				request?.TrySetResult(Decoded(Part(1)));
				return;
			}
			case "tree-part":
			{
				// A tree comes as its id, the part's number, how many parts there are, and the part
				// of the Base64 answer.
				var id = Guid.ParseExact(Part(0), "N");
				int number = int.Parse(Part(1)), count = int.Parse(Part(2));
				string? whole = null;
				TreeParts? tree;
				lock (gate)
				{
					if (!connection.Trees.TryGetValue(id, out tree)) return;
					tree.Parts[number] = parts.Length > 3 ? parts[3] : "";
					if (tree.Parts.Count < count) return;
					connection.Trees.Remove(id);
					whole = string.Concat(Enumerable.Range(0, count).Select(part => tree.Parts.GetValueOrDefault(part, "")));
				}
				tree.Answer.TrySetResult(Decoded(whole));
				return;
			}
			case "tree-busy":
			{
				TreeParts? tree;
				lock (gate) connection.Trees.Remove(Guid.ParseExact(Part(0), "N"), out tree);
				tree?.Answer.TrySetResult(null!);
				return;
			}
			case "clipboard-text":
				CopiedText?.Invoke(Encoding.UTF8.GetString(Convert.FromBase64String(rest)));
				return;
			case "clipboard-image":
				CopiedImage?.Invoke(Convert.FromBase64String(rest));
				return;
			case "clipboard-files":
				CopiedFiles?.Invoke(new FileOffer(Part(0), int.Parse(Part(1)), long.Parse(Part(2))));
				return;
		}
		throw new FormatException("no such line");

		// A line too short for its kind reads like any other line DrataFen can't read.
		string Part(int number) => number < parts.Length ? parts[number] : throw new FormatException("a part is missing");

		static JsonObject Decoded(string base64) =>
			JsonNode.Parse(Convert.FromBase64String(base64)) as JsonObject ?? throw new FormatException("an answer that isn't an object");
	}

	private sealed partial class Connection
	{
		/// <summary>
		/// Writes a line whole, whichever thread sends it. A connection that broke is only logged:
		/// its reader ends it.
		/// </summary>
		public void Send(string line)
		{
			var bytes = Encoding.UTF8.GetBytes(line + "\n");
			try
			{
				lock (writing) stream.Write(bytes, 0, bytes.Length);
			}
			catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException)
			{
				log("DrataFen Tools couldn't be told " + line[..Math.Min(line.Length, 20)] + ": " + e.Message);
			}
		}
	}
}
