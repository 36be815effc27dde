using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using DrataFen.Source.Remote;
using DrataFen.Source.Remote.Computers;
using DrataFen.Source.Remote.Ssh;
using DrataFen.Source.Service;
using Xunit;

namespace DrataFen.Tests.Remote;

// DrataFen's own server on loopback, with RemoteControl deciding who signs in and what a link gets.
// Its settings and keys live in the run's data folder: each test starts with its own and leaves none. WPF
// isn't here, so the paths that ask the UI (admitting a computer) are left out, and the bulk channel
// is tested on its own.
public class RemoteControlTests : IDisposable
{
	static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
	static readonly string Folder = Path.Combine(FilePaths.AppData, "Remote");
	static readonly string[] Kept = ["Settings.json", "authorized_keys", "id_ed25519", "activity.jsonl"];

	readonly Dictionary<string, byte[]?> saved = [];
	readonly SshHostKey hostKey = new(ECDsa.Create(ECCurve.NamedCurves.nistP256));
	readonly List<string> temporary = [];

	public RemoteControlTests()
	{
		Directory.CreateDirectory(Folder);
		foreach (var name in Kept)
		{
			var file = Path.Combine(Folder, name);
			saved[name] = File.Exists(file) ? File.ReadAllBytes(file) : null;
			File.Delete(file);
		}
		// Remote control off, commands (and so copies) allowed.
		File.WriteAllText(Path.Combine(Folder, "Settings.json"), """{"IsOn":false,"Features":{"commands":true}}""");
	}

	public void Dispose()
	{
		hostKey.Dispose();
		foreach (var (name, bytes) in saved)
		{
			var file = Path.Combine(Folder, name);
			if (bytes is null) File.Delete(file);
			else File.WriteAllBytes(file, bytes);
		}
		foreach (var path in temporary)
			if (Directory.Exists(path)) Directory.Delete(path, true);
			else File.Delete(path);
	}

	string Temporary(string? text = null)
	{
		var path = Path.Combine(Path.GetTempPath(), "dratafen-test-" + Guid.NewGuid().ToString("N"));
		temporary.Add(path);
		if (text is null) Directory.CreateDirectory(path);
		else File.WriteAllText(path, text);
		return path;
	}

	// The key the settings page makes signs in to this account, and a link is then refused while
	// remote control is off, as is a command that is no link.
	[Fact]
	public void ItsOwnKeySignsInAndLinksAreRefusedWhileRemoteControlIsOff()
	{
		RemoteKey.Create();
		var key = SshClientKey.Load(Temporary(RemoteKey.PrivateKeyText()));
		using var server = SshServer.Start(0, hostKey, new RemoteControl(), IPAddress.Loopback);
		var line = SshClient.Start("127.0.0.1", server.Port, Timeout, CancellationToken.None);
		try
		{
			line.SignIn(Environment.UserName, new SshCredential.Keys([key]), null);

			var link = new LinkLines(line.Exec(RemoteLinkCommand.Command("control", "0123456789ABCDEF", "Test PC"), Timeout));
			Assert.Equal("DRATAFEN-REMOTE-LINK 1", link.ReadLine());
			Assert.Equal("refused RemoteIsOffHere", link.ReadLine());

			var other = new LinkLines(line.Exec("ls -la", Timeout));
			Assert.Equal("DRATAFEN-REMOTE-LINK 1", other.ReadLine());
			Assert.Equal("refused NotALink", other.ReadLine());
		}
		finally
		{
			line.Close();
		}
	}

	// The bulk channel: a copy in lands where it was asked, acknowledged as it goes, and a copy
	// out sends it back item by item.
	[Fact]
	public void TheBulkChannelCopiesInAndOut()
	{
		var destination = Temporary();
		using var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		using var near = new TcpClient();
		near.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
		using var far = listener.AcceptTcpClient();
		var request = new LinkRequest("bulk", "0123456789ABCDEF", "Test PC", "dratafenKey");
		var serving = new Thread(() => new FilesChannel(new LinkLines(far.GetStream()), request, new RemoteControl()).Run());
		serving.Start();
		var lines = new LinkLines(near.GetStream());
		string Encoded(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

		lines.Send($"copy-in 1 {Encoded(destination)} -");
		Assert.Equal("ok 1", lines.ReadLine());
		lines.Send($"put-dir {Encoded("box")}");
		lines.Send($"put-file {Encoded("box/a.txt")} 5 1700000000 644");
		lines.Send("put-data 5", "hello"u8);
		Assert.Equal("got 5", lines.ReadLine());
		lines.Send("put-end 1");
		var landed = Path.Combine(destination, "box");
		Assert.Equal($"done 1 {Encoded(landed)}", lines.ReadLine());
		Assert.Equal("hello", File.ReadAllText(Path.Combine(landed, "a.txt")));

		lines.Send($"copy-out 2 {Encoded(landed)}");
		Assert.Equal($"get-dir {Encoded("box")}", lines.ReadLine());
		Assert.Equal($"get-file {Encoded("box/a.txt")} 5 1700000000 644", lines.ReadLine());
		Assert.Equal("get-data 5", lines.ReadLine());
		Assert.Equal("hello", Encoding.UTF8.GetString(lines.ReadBytes(5)!));
		Assert.Equal("get-end 2", lines.ReadLine());

		near.Close();
		Assert.True(serving.Join(Timeout));
	}
}
