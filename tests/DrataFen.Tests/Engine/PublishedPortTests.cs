using System.Net;
using System.Net.Sockets;
using DrataFen.Source.Containers;
using Xunit;

namespace DrataFen.Tests.Engine;

public class PublishedPortTests
{
	// A UDP port published on the default address takes datagrams on IPv6's loopback too. No
	// container is named, so each datagram only asks for one and is dropped.
	[Fact]
	public void AUdpPortTakesDatagramsOnIpv6Loopback()
	{
		using var asked = new SemaphoreSlim(0);
		var port = new PublishedPort("", 0, true, null!, 53, () => { asked.Release(); return null; });
		try
		{
			using var client = new UdpClient(AddressFamily.InterNetworkV6);
			client.Send("ping"u8.ToArray(), new IPEndPoint(IPAddress.IPv6Loopback, port.Port));

			Assert.True(asked.Wait(TimeSpan.FromSeconds(20)));
		}
		finally
		{
			PublishedPort.Close([port]);
		}
	}
}
