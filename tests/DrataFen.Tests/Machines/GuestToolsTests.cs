using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DrataFen.Source.Machines;
using Xunit;

namespace DrataFen.Tests.Machines;

// The host side of DrataFen Tools, taking an agent's lines. A loopback socket stands in for the
// VM's Hyper-V socket: GuestTools' own accept thread takes the connection from it.
public class GuestToolsTests
{
	sealed class Guest : IDisposable
	{
		public readonly GuestTools Tools;
		public readonly List<string> Log = [];
		readonly Socket listener = new(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
		readonly StreamReader reader;
		readonly StreamWriter writer;

		public Guest()
		{
			Tools = new GuestTools(Guid.NewGuid(), line => { lock (Log) Log.Add(line); });
			listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
			listener.Listen(2);
			typeof(GuestTools).GetField("listener", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(Tools, listener);
			var accept = typeof(GuestTools).GetMethod("Accept", BindingFlags.NonPublic | BindingFlags.Instance)!;
			new Thread(() => accept.Invoke(Tools, null)) { IsBackground = true }.Start();
			var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			socket.Connect(listener.LocalEndPoint!);
			var stream = new NetworkStream(socket, ownsSocket: true) { ReadTimeout = 10000 };
			reader = new StreamReader(stream, Encoding.UTF8);
			writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
		}

		public void Say(params string[] lines) { foreach (var line in lines) writer.WriteLine(line); }
		public string Heard() => reader.ReadLine()!;
		public void Hangs() => reader.BaseStream.Dispose();

		// Greets the host as an agent with these features, and waits until it counts as connected.
		public void Greets(string features)
		{
			var connected = new ManualResetEventSlim();
			Tools.Connected += connected.Set;
			Say("hello 0.80", "features " + features, "system Windows 11 Pro", "hostname vm-1", "ready");
			Assert.True(connected.Wait(TimeSpan.FromSeconds(10)));
		}

		public void Dispose() { Tools.Dispose(); Hangs(); }
	}

	static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
	static JsonObject Decoded(string base64) => JsonNode.Parse(Convert.FromBase64String(base64))!.AsObject();

	// An agent's hello, features, names and ready make it connected; a command then goes to it
	// and comes back with what it streamed and its result.
	[Fact]
	public async Task AGreetedAgentRunsACommand()
	{
		using var guest = new Guest();
		guest.Greets("exec exec-stream");
		Assert.True(guest.Tools.IsConnected);
		Assert.Equal(("0.80", "Windows 11 Pro", "vm-1"), (guest.Tools.Version, guest.Tools.SystemName, guest.Tools.HostName));
		Assert.Contains("exec-stream", guest.Tools.Features);

		var running = guest.Tools.Run("cmd.exe", ["/c", "echo hi"]);
		string[] asked = guest.Heard().Split(' ');
		Assert.Equal("exec", asked[0]);
		JsonObject request = Decoded(asked[2]);
		Assert.Equal("cmd.exe", (string?)request["command"]);
		Assert.True((bool?)request["stream"]);
		guest.Say($"exec-out {asked[1]} {Base64("hi")}", $"exec-err {asked[1]} {Base64("warned")}",
			$"exec-result {asked[1]} {Base64("{\"exitCode\":3,\"stdout\":\"ignored\"}")}");
		var result = await running.WaitAsync(TimeSpan.FromSeconds(10));
		Assert.Equal((3, "hi", "warned"), (result.ExitCode, result.Output, result.Errors));
	}

	// Answers reach what asked for them: a tree from its parts in any order, a request by its
	// id, and plain answers in the order asked, with unasked lines between them.
	[Fact]
	public async Task AnswersReachWhatAskedForThem()
	{
		using var guest = new Guest();
		guest.Greets("screen-tree auto-sign-in screenshot");

		var tree = guest.Tools.Tree(new JsonObject { ["depth"] = 2 });
		string[] asked = guest.Heard().Split(' ');
		Assert.Equal("tree", asked[0]);
		string whole = Base64("{\"name\":\"Desktop\"}");
		guest.Say($"tree-part {asked[1]} 1 2 {whole[8..]}", $"tree-part {asked[1]} 0 2 {whole[..8]}");
		Assert.Equal("Desktop", (string?)(await tree.WaitAsync(TimeSpan.FromSeconds(10)))["name"]);

		var signIn = guest.Tools.AutoSignIn("user", "secret");
		asked = guest.Heard().Split(' ');
		Assert.Equal("secret", (string?)Decoded(asked[2])["password"]);
		guest.Say($"answer {asked[1]} {Base64("{\"ok\":true}")}");
		Assert.True((bool?)(await signIn.WaitAsync(TimeSpan.FromSeconds(10)))["ok"]);

		var screenshot = guest.Tools.Screenshot(800);
		Assert.Equal("screenshot 800", guest.Heard());
		guest.Say("log taking it", "screen-image 2 1 4 2 " + Convert.ToBase64String([1, 2, 3]));
		var image = await screenshot.WaitAsync(TimeSpan.FromSeconds(10));
		Assert.Equal([1, 2, 3], image.Jpeg);
		Assert.Equal((2, 4), (image.Width, image.ScreenWidth));
		lock (guest.Log) Assert.Contains("DrataFen Tools: taking it", guest.Log);
	}

	// What is copied in the VM reaches the host's events.
	[Fact]
	public void CopiesInTheVMReachTheHost()
	{
		using var guest = new Guest();
		var copied = new List<object>();
		var all = new CountdownEvent(3);
		guest.Tools.CopiedText += text => { copied.Add(text); all.Signal(); };
		guest.Tools.CopiedImage += png => { copied.Add(png.Length); all.Signal(); };
		guest.Tools.CopiedFiles += offer => { copied.Add(offer); all.Signal(); };
		guest.Greets("files");
		guest.Say("clipboard-text " + Base64("héllo"), "clipboard-image " + Convert.ToBase64String([1, 2]),
			"clipboard-files offer-1 2 4096");
		Assert.True(all.Wait(TimeSpan.FromSeconds(10)));
		Assert.Equal(["héllo", 2, new GuestTools.FileOffer("offer-1", 2, 4096)], copied);
	}

	// A line the host can't read is logged and the agent is still heard; when the agent goes,
	// what waited on it fails and the host is told it disconnected.
	[Fact]
	public async Task AnUnreadableLineIsSkippedAndADisconnectFailsWhatWaits()
	{
		using var guest = new Guest();
		var disconnected = new ManualResetEventSlim();
		guest.Tools.Disconnected += disconnected.Set;
		guest.Greets("exec");
		guest.Say("exec-result not-an-id", "what is this");
		var running = guest.Tools.Run("hostname", []);
		guest.Heard();
		guest.Hangs();
		await Assert.ThrowsAsync<IOException>(() => running.WaitAsync(TimeSpan.FromSeconds(10)));
		Assert.True(disconnected.Wait(TimeSpan.FromSeconds(10)));
		Assert.False(guest.Tools.IsConnected);
		lock (guest.Log) Assert.Equal(2, guest.Log.Count(line => line.StartsWith("DrataFen Tools said what DrataFen can't read")));
	}
}
