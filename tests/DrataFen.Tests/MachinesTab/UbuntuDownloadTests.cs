using DrataFen.Source.Windows.Library.Machines;
using Xunit;

namespace DrataFen.Tests.MachinesTab;

// The Ubuntu an Ubuntu VM downloads when Base OS keeps none: its ISO and digest, read from the release folder's SHA256SUMS.
public sealed class UbuntuDownloadTests
{
	[Fact]
	public void SumsGiveTheEditionsIsoItsUrlAndDigest()
	{
		var desktop = new string('a', 64);
		var server = new string('B', 64);
		var sums = $"{desktop} *ubuntu-26.04.1-desktop-amd64.iso\n{server} *ubuntu-26.04.1-live-server-amd64.iso\n";

		var download = LinuxMedia.Download(UbuntuEdition.Server, "26.04 LTS", sums);

		Assert.Equal("ubuntu-26.04.1-live-server-amd64.iso", download.FileName);
		Assert.Equal("https://releases.ubuntu.com/26.04/ubuntu-26.04.1-live-server-amd64.iso", download.Url.ToString());
		Assert.Equal(new string('b', 64), download.Sha256);
		Assert.Throws<IOException>(() => LinuxMedia.Download(UbuntuEdition.Desktop, "26.04 LTS", $"{server} *ubuntu-26.04.1-live-server-amd64.iso\n"));
	}
}
