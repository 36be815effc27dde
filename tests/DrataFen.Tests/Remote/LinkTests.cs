using System.Text;
using DrataFen.Source.Remote;
using DrataFen.Source.Remote.Computers;
using Xunit;

namespace DrataFen.Tests.Remote;

public class LinkTests
{
	// The server reads the channel, id and name back out of the shell line a computer sends.
	[Fact]
	public void ParseReadsTheLineRemoteLinkCommandBuilds()
	{
		var command = RemoteLinkCommand.Command("bulk", "0123456789ABCDEF", "Ana’s PC \"2\"");

		var request = LinkRequest.Parse(command, "password");

		Assert.Equal(new LinkRequest("bulk", "0123456789ABCDEF", "Ana’s PC \"2\"", "password"), request);
	}

	[Theory]
	[InlineData("ls -la")]
	[InlineData("exec x --link control 0123")]
	[InlineData("exec x --link control 0123 not*base64")]
	public void ParseRefusesWhatIsNoLink(string command)
	{
		Assert.Null(LinkRequest.Parse(command, "password"));
	}

	// Lines and the counted bytes after them come back in order; a short read gives null.
	[Fact]
	public void LinesCarryCountedBytesAndAShortReadIsNull()
	{
		var wire = new MemoryStream();
		var sending = new LinkLines(wire);
		sending.Send("get-data 3", "abc"u8);
		sending.Send("get-end 1");
		wire.Write("get-data 9\n12"u8);
		wire.Position = 0;

		var reading = new LinkLines(wire);
		Assert.Equal("get-data 3", reading.ReadLine());
		Assert.Equal("abc", Encoding.UTF8.GetString(reading.ReadBytes(3)!));
		Assert.Equal("get-end 1", reading.ReadLine());
		Assert.Equal("get-data 9", reading.ReadLine());
		Assert.Null(reading.ReadBytes(9));
	}
}
