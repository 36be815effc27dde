using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using DrataFen.Source.Machines;
using DrataFen.Source.Service;
using DrataFen.Source.Windows.Machine;
using Xunit;

namespace DrataFen.Tests.MachineWindow;

// The VM window's tools pipe, answering the requests the agents' AskWindow sends. The named pipe
// itself needs Windows, so the requests go straight to its dispatcher; the window's own parts
// (keys, masks, passwords) need WPF and aren't asked.
public class ToolsPipeTests
{
	static Task<JsonObject> Ask(GuestTools tools, string request) =>
		new ToolsPipe(Guid.NewGuid(), tools, _ => { }).Answer(JsonNode.Parse(request)!);

	// An op the window doesn't know is refused by name, not dropped.
	[Fact]
	public async Task AnUnknownOpIsRefused()
	{
		using var tools = new GuestTools(Guid.NewGuid(), _ => { });
		var answer = await Ask(tools, """{"op":"bogus"}""");
		Assert.False((bool?)answer["ok"]);
		Assert.Equal("Unknown op \"bogus\"", (string?)answer["error"]);
	}

	// With no DrataFen Tools connected, status says so and the requests they'd answer fail with
	// the "aren't connected" wording AskWindow waits out; a command gets no exit code.
	[Fact]
	public async Task AVmWithoutToolsSaysTheyArentConnected()
	{
		using var tools = new GuestTools(Guid.NewGuid(), _ => { });
		var status = await Ask(tools, """{"op":"status"}""");
		Assert.False((bool?)status["connected"]);
		Assert.Empty(status["features"]!.AsArray());

		foreach (var request in new[] { """{"op":"screenshot","maxWidth":800}""", """{"op":"tree","options":{"window":"focused"}}""",
			"""{"op":"input","lines":["key enter"]}""", """{"command":"cmd.exe","args":["/c","ver"],"timeoutSeconds":5}""" })
		{
			var answer = await Ask(tools, request);
			Assert.Contains("aren't connected", (string?)answer["error"]);
			Assert.Null(answer["exitCode"]);
		}
	}

	// What the pipe adds to a command run through the connected agent: the request's arguments,
	// time limit and folder reach the agent, and the result comes back under the names
	// AskWindow's callers read.
	[Fact]
	public async Task ACommandKeepsAskWindowsNames()
	{
		using var tools = new GuestTools(Guid.NewGuid(), _ => { });
		using var listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
		listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
		listener.Listen(1);
		typeof(GuestTools).GetField("listener", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(tools, listener);
		var accept = typeof(GuestTools).GetMethod("Accept", BindingFlags.NonPublic | BindingFlags.Instance)!;
		new Thread(() => accept.Invoke(tools, null)) { IsBackground = true }.Start();
		using var agent = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
		agent.Connect(listener.LocalEndPoint!);
		using var stream = new NetworkStream(agent) { ReadTimeout = 10000 };
		var reader = new StreamReader(stream, Encoding.UTF8);
		var writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
		var connected = new ManualResetEventSlim();
		tools.Connected += connected.Set;
		writer.WriteLine("hello 0.80\nfeatures exec\nready");
		Assert.True(connected.Wait(TimeSpan.FromSeconds(10)));

		var asked = Ask(tools, """{"command":"cmd.exe","args":["/c",7],"timeoutSeconds":5,"cwd":"C:\\work"}""");
		var line = reader.ReadLine()!.Split(' ');
		var sent = JsonNode.Parse(Convert.FromBase64String(line[2]))!;
		Assert.Equal(("/c", "", 5, "C:\\work"), ((string?)sent["args"]![0], (string?)sent["args"]![1], (int?)sent["timeoutSeconds"], (string?)sent["cwd"]));
		var result = Convert.ToBase64String(Encoding.UTF8.GetBytes("""{"exitCode":2,"stdout":"out","stderr":"err","user":"vm\\me","timedOut":true}"""));
		writer.WriteLine($"exec-result {line[1]} {result}");
		var answer = await asked.WaitAsync(TimeSpan.FromSeconds(10));
		Assert.Equal((2, "out", "err", "vm\\me", true), ((int?)answer["exitCode"], (string?)answer["output"], (string?)answer["errors"], (string?)answer["user"], (bool?)answer["timedOut"]));
	}

	// A feature list is read from the cached features file the request names, one feature a
	// line; a file that isn't there is refused.
	[Fact]
	public async Task AFeatureListIsReadFromItsCachedFile()
	{
		using var tools = new GuestTools(Guid.NewGuid(), _ => { });
		var id = Guid.NewGuid().ToString("N");
		var file = Path.Combine(FilePaths.AppData, "Features", id + ".txt");
		Directory.CreateDirectory(Path.GetDirectoryName(file)!);
		File.WriteAllText(file, "copy\r\n\n screen \n");
		try
		{
			var answer = await Ask(tools, $$"""{"op":"feature list","id":"{{id}}"}""");
			Assert.Equal(id, (string?)answer["file"]);
			Assert.Equal(["copy", "screen"], answer["features"]!.AsArray().Select(feature => (string?)feature));
		}
		finally { File.Delete(file); }
		Assert.Contains("couldn't be read", (string?)(await Ask(tools, $$"""{"op":"feature list","id":"{{id}}"}"""))["error"]);
	}

	// A request line past the limit is refused, and the line after it still reads whole.
	[Fact]
	public async Task ALineTooLongIsRefusedAndTheNextReads()
	{
		var lines = new MemoryStream(Encoding.UTF8.GetBytes(new string('x', 100) + "\n{\"op\":\"status\"}\r\n"));
		await Assert.ThrowsAsync<InvalidDataException>(() => GuestTools.ReadLine(lines, 50, CancellationToken.None));
		Assert.Equal("{\"op\":\"status\"}", await GuestTools.ReadLine(lines, 50, CancellationToken.None));
		Assert.Null(await GuestTools.ReadLine(lines, 50, CancellationToken.None));
	}
}
