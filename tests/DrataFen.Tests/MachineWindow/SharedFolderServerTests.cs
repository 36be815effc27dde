using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using DrataFen.Source.Windows.Machine;
using Xunit;

namespace DrataFen.Tests.MachineWindow;

// The shared folders' FUSE server, answering a guest's requests over a loopback socket in place of
// the VM's Hyper-V socket, in a folder the test makes.
public sealed class SharedFolderServerTests : IDisposable
{
	const uint Lookup = 1, Open = 14, Read = 15, Mkdir = 9, Init = 26, Opendir = 27, Readdirplus = 44;
	readonly string folder = Directory.CreateTempSubdirectory("DrataFen-shared-").FullName;
	readonly Socket guest;
	ulong unique;

	public SharedFolderServerTests()
	{
		File.WriteAllText(Path.Combine(folder, "notes.txt"), "hello from the PC");
		var server = new SharedFolderServer([new SharedFolder("Docs", folder, readOnly: true)], 1000, _ => { });
		// The fixed list is taken as the test gives it: resolving a share's final path asks
		// Windows, which isn't here.
		var fields = typeof(SharedFolderServer).GetField("folders", BindingFlags.NonPublic | BindingFlags.Instance)!;
		((Dictionary<string, (string, bool)>)fields.GetValue(server)!)["Docs"] = (folder, true);
		((List<string>)typeof(SharedFolderServer).GetField("folderOrder", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(server)!).Add("Docs");

		using var listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
		listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
		listener.Listen(1);
		guest = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { ReceiveTimeout = 10000 };
		guest.Connect(listener.LocalEndPoint!);
		var host = listener.Accept();
		var hello = new byte[16];
		BinaryPrimitives.WriteUInt32LittleEndian(hello, SharedFolderServer.Hello);
		new Thread(() => server.Serve(host, hello)) { IsBackground = true }.Start();
	}

	public void Dispose()
	{
		guest.Dispose();
		Directory.Delete(folder, true);
	}

	// Sends one request and reads its reply: the error (a negative errno) and the payload.
	(int Error, byte[] Payload) Ask(uint operation, ulong node, byte[] body)
	{
		var request = new byte[40 + body.Length];
		BinaryPrimitives.WriteUInt32LittleEndian(request, (uint)request.Length);
		BinaryPrimitives.WriteUInt32LittleEndian(request.AsSpan(4), operation);
		BinaryPrimitives.WriteUInt64LittleEndian(request.AsSpan(8), ++unique);
		BinaryPrimitives.WriteUInt64LittleEndian(request.AsSpan(16), node);
		body.CopyTo(request, 40);
		guest.Send(request);
		var header = Receive(16);
		Assert.Equal(unique, BinaryPrimitives.ReadUInt64LittleEndian(header.AsSpan(8)));
		return (BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4)), Receive((int)BinaryPrimitives.ReadUInt32LittleEndian(header) - 16));
	}

	byte[] Receive(int length)
	{
		var bytes = new byte[length];
		for (var read = 0; read < length;) read += guest.Receive(bytes, read, length - read, SocketFlags.None) is > 0 and var got ? got : throw new EndOfStreamException();
		return bytes;
	}

	static byte[] Name(string name) => Encoding.UTF8.GetBytes(name + "\0");

	static byte[] Words(params ulong[] words)
	{
		var bytes = new byte[words.Length * 8];
		for (var i = 0; i < words.Length; i++) BinaryPrimitives.WriteUInt64LittleEndian(bytes.AsSpan(i * 8), words[i]);
		return bytes;
	}

	// The guest starts the session, finds the share, lists it with attributes, and reads a file
	// it found there.
	[Fact]
	public void AGuestReadsAFileOfTheShare()
	{
		var init = new byte[16];
		BinaryPrimitives.WriteUInt32LittleEndian(init, 7);
		BinaryPrimitives.WriteUInt32LittleEndian(init.AsSpan(4), 31);
		var (error, payload) = Ask(Init, 0, init);
		Assert.Equal((0, 7u), (error, BinaryPrimitives.ReadUInt32LittleEndian(payload)));

		(error, payload) = Ask(Lookup, 1, Name("docs"));
		Assert.Equal(0, error);
		var share = BinaryPrimitives.ReadUInt64LittleEndian(payload);

		(error, payload) = Ask(Opendir, share, new byte[8]);
		Assert.Equal(0, error);
		var listing = BinaryPrimitives.ReadUInt64LittleEndian(payload);
		(error, payload) = Ask(Readdirplus, share, [.. Words(listing, 0), .. BitConverter.GetBytes(65536u), .. new byte[4]]);
		Assert.Equal(0, error);
		// One entry: its 128-byte lookup answer, then the directory record with its name.
		var nameLength = (int)BinaryPrimitives.ReadUInt32LittleEndian(payload.AsSpan(128 + 16));
		Assert.Equal("notes.txt", Encoding.UTF8.GetString(payload, 128 + 24, nameLength));
		var file = BinaryPrimitives.ReadUInt64LittleEndian(payload);
		Assert.Equal(17ul, BinaryPrimitives.ReadUInt64LittleEndian(payload.AsSpan(40 + 8)));

		(error, payload) = Ask(Open, file, new byte[8]);
		Assert.Equal(0, error);
		(error, payload) = Ask(Read, file, [.. Words(BinaryPrimitives.ReadUInt64LittleEndian(payload), 0), .. BitConverter.GetBytes(4096u), .. new byte[4]]);
		Assert.Equal((0, "hello from the PC"), (error, Encoding.UTF8.GetString(payload)));
	}

	// A read-only share refuses what would change it, and a name it doesn't serve isn't found.
	[Fact]
	public void AReadOnlyShareRefusesChanges()
	{
		var share = BinaryPrimitives.ReadUInt64LittleEndian(Ask(Lookup, 1, Name("Docs")).Payload);
		Assert.Equal(-13, Ask(Mkdir, share, [.. new byte[8], .. Name("new")]).Error);
		Assert.False(Directory.Exists(Path.Combine(folder, "new")));
		Assert.Equal(-2, Ask(Lookup, 1, Name("Other")).Error);
	}
}
