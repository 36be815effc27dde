using System.Net;
using System.Security.Cryptography;
using DrataFen.Source.Models;
using DrataFen.Source.Remote.Computers;
using DrataFen.Source.Remote.Ssh;
using Xunit;

namespace DrataFen.Tests.Remote;

// Adding a computer as the Add Computer window does it, against DrataFen's own SSH server on
// loopback: the host key is read first, then a link that signs in. A link stops here short of its
// first channel, which names this PC by its registry.
public class ComputerLinkTests : IDisposable
{
	readonly SshHostKey hostKey = new(ECDsa.Create(ECCurve.NamedCurves.nistP256));
	readonly SshServer server;

	public ComputerLinkTests() => server = SshServer.Start(0, hostKey, new Host(), IPAddress.Loopback);

	public void Dispose()
	{
		server.Dispose();
		hostKey.Dispose();
	}

	// The fingerprint read is the server's; a key that differs from the one kept, or a wrong
	// password, is refused before anything else is sent.
	[Fact]
	public void AddingAComputerReadsItsHostKeyAndRefusesWhatDoesntMatch()
	{
		var computer = new Computer { Name = "pc", Host = $"127.0.0.1:{server.Port}", Account = "ana", SignIn = ComputerSignIn.Password };

		var fingerprint = ComputerLink.ReadHostKey(computer);
		Assert.Equal(hostKey.Fingerprint, fingerprint);

		using (var changed = new ComputerLink(computer with { HostKey = "SHA256:another" }, ComputerSession.Credential(computer, "right")))
			Assert.Equal(ComputerLinkException.Kinds.HostKeyChanged, Assert.Throws<ComputerLinkException>(changed.Connect).Kind);
		using (var wrong = new ComputerLink(computer with { HostKey = fingerprint }, ComputerSession.Credential(computer, "wrong")))
		{
			var refused = Assert.Throws<ComputerLinkException>(wrong.Connect);
			Assert.Equal((ComputerLinkException.Kinds.SignIn, "LinkWrongPassword"), (refused.Kind, refused.Message));
		}
	}

	// Signs in ana with "right"; runs nothing.
	sealed class Host : ISshHost
	{
		public bool CheckPassword(string user, string password) => user == "ana" && password == "right";
		public string? KeySignIn(string user, byte[] blob) => null;
		public void Run(SshSession session, string command, SshChannel channel) { }
		public void Note(string line) { }
	}
}
