using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using DrataFen.Source.Remote.Ssh;
using Xunit;

namespace DrataFen.Tests.Ssh;

// DrataFen's SSH server and client talking over loopback. The host key is made here, since
// Windows' key store isn't.
public class SshLoopbackTests : IDisposable
{
	static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

	readonly Host host = new();
	readonly SshHostKey hostKey = new(ECDsa.Create(ECCurve.NamedCurves.nistP256));
	readonly SshServer server;

	public SshLoopbackTests() => server = SshServer.Start(0, hostKey, host, IPAddress.Loopback);

	public void Dispose()
	{
		server.Dispose();
		hostKey.Dispose();
	}

	SshClient Connect() => SshClient.Start("127.0.0.1", server.Port, Timeout, CancellationToken.None);

	// A password sign-in and an exec channel with lines both ways, the exit status, and enough
	// data that the server rekeys in the middle.
	[Fact]
	public void SessionSignsInWithAPasswordAndRunsACommand()
	{
		long rekey = SshConnection.RekeyBytes;
		SshConnection.RekeyBytes = 64 * 1024;
		try
		{
			using var client = new Closing(Connect());
			Assert.Equal(SshPublicKey.Fingerprint(hostKey.Blob), client.Line.HostKeyFingerprint);

			client.Line.SignIn("ann", new SshCredential.Password("right"), null);
			SshChannel channel = client.Line.Exec("echo", Timeout);

			string line = new('x', 100);
			byte[] lines = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat(line + "\n", 2000)) + "end\n");
			channel.Write(lines);

			var reader = new StreamReader(channel);
			for (int i = 0; i < 2000; i++)
				Assert.Equal("echo " + line, reader.ReadLine());
			Assert.Null(reader.ReadLine());
			Assert.Equal(0, channel.WaitForExit(5000));
			Assert.Contains(host.Notes, note => note.Contains("signed in as ann with the password"));
		}
		finally
		{
			SshConnection.RekeyBytes = rekey;
		}
	}

	[Fact]
	public void SignsInWithAKey()
	{
		string file = Path.GetTempFileName();
		try
		{
			using (var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256))
				File.WriteAllText(file, ecdsa.ExportECPrivateKeyPem());
			SshClientKey key = SshClientKey.Load(file);
			host.AllowedKey = key.Blob;

			using var client = new Closing(Connect());
			client.Line.SignIn("ann", new SshCredential.Keys([key]), null);
			SshChannel channel = client.Line.Exec("echo", Timeout);
			channel.Write("hi\nend\n"u8);

			Assert.Equal("echo hi", new StreamReader(channel).ReadLine());
			Assert.Equal(0, channel.WaitForExit(5000));
		}
		finally
		{
			File.Delete(file);
		}
	}

	// Each wrong password is refused with the methods that remain; the third ends the line.
	[Fact]
	public void WrongPasswordsAreRefusedUntilTheTriesRunOut()
	{
		using var client = new Closing(Connect());
		var wrong = new SshCredential.Password("wrong");

		for (int i = 0; i < 2; i++)
		{
			var refused = Assert.Throws<SshClientException>(() => client.Line.SignIn("ann", wrong, null));
			Assert.Equal(SshClientFailure.SignIn, refused.Kind);
			Assert.Contains("password", refused.Methods);
			Assert.Null(client.Line.EndedBecause);
		}

		var last = Assert.Throws<SshClientException>(() => client.Line.SignIn("ann", wrong, null));
		Assert.Equal(SshClientFailure.SignIn, last.Kind);
		Assert.Contains("Too many", last.Detail);
		Assert.NotNull(client.Line.EndedBecause);
		Assert.Throws<SshClientException>(() => client.Line.Exec("echo", Timeout));
	}

	// The fingerprint is of the key that signed the exchange, so another server's key doesn't
	// pass for the one a computer was added with.
	[Fact]
	public void AnotherServersHostKeyShowsInItsFingerprint()
	{
		using var otherKey = new SshHostKey(ECDsa.Create(ECCurve.NamedCurves.nistP256));
		using var other = SshServer.Start(0, otherKey, host, IPAddress.Loopback);
		using var client = new Closing(SshClient.Start("127.0.0.1", other.Port, Timeout, CancellationToken.None));

		Assert.Equal(otherKey.Fingerprint, client.Line.HostKeyFingerprint);
		Assert.NotEqual(hostKey.Fingerprint, client.Line.HostKeyFingerprint);
	}

	// A client that reaches something else, and a server that something else reaches.
	[Fact]
	public void PeersThatDontSpeakSshAreTurnedAway()
	{
		var web = new TcpListener(IPAddress.Loopback, 0);
		web.Start();
		try
		{
			var answering = new Thread(() =>
			{
				using Socket socket = web.AcceptSocket();
				socket.Send("HTTP/1.1 400 Bad Request\r\n\r\n"u8);
				socket.Shutdown(SocketShutdown.Both);
			});
			answering.Start();
			var notSsh = Assert.Throws<SshClientException>(() =>
				SshClient.Start("127.0.0.1", ((IPEndPoint)web.LocalEndpoint).Port, Timeout, CancellationToken.None));
			Assert.Equal(SshClientFailure.NotSsh, notSsh.Kind);
			Assert.True(answering.Join(Timeout));
		}
		finally
		{
			web.Stop();
		}

		using var browser = new TcpClient();
		browser.Connect(IPAddress.Loopback, server.Port);
		browser.ReceiveTimeout = 10000;
		NetworkStream stream = browser.GetStream();
		stream.Write("GET / HTTP/1.1\r\n\r\n"u8);
		// The server ends the connection, with or without reading the rest.
		try
		{
			while (stream.Read(new byte[256]) > 0) { }
		}
		catch (IOException) { }
		Assert.Contains(host.Notes, note => note.Contains("doesn't speak SSH"));
	}

	sealed class Closing(SshClient line) : IDisposable
	{
		public SshClient Line { get; } = line;
		public void Dispose() => Line.Close();
	}

	// Signs in ann with "right" or the allowed key; "echo" answers each line until "end".
	sealed class Host : ISshHost
	{
		public byte[]? AllowedKey;
		public readonly List<string> Notes = [];

		public bool CheckPassword(string user, string password) => user == "ann" && password == "right";

		public string? KeySignIn(string user, byte[] blob) =>
			user == "ann" && AllowedKey is not null && blob.AsSpan().SequenceEqual(AllowedKey) ? "key" : null;

		public void Run(SshSession session, string command, SshChannel channel)
		{
			var reader = new StreamReader(channel);
			while (reader.ReadLine() is { } line && line != "end")
				channel.Write(Encoding.UTF8.GetBytes($"{command} {line}\n"));
		}

		public void Note(string line)
		{
			lock (Notes)
				Notes.Add(line);
		}
	}
}
