using System.Text;
using DiscUtils.Iso9660;
using DrataFen.Source.Windows.Library.Machines;
using Xunit;

namespace DrataFen.Tests.MachinesTab;

// The media an Ubuntu VM is made with: the volumes LinuxMedia writes are read back as the guest
// would read them, through an ISO 9660 reader.
public sealed class LinuxMediaTests : IDisposable
{
	readonly string folder = Directory.CreateTempSubdirectory("dratafen-linuxmedia-").FullName;

	public void Dispose() => Directory.Delete(folder, true);

	static (string Label, Dictionary<string, string> Files) Read(string iso)
	{
		using var file = File.OpenRead(iso);
		using var reader = new CDReader(file, true);
		// ISO 9660 names come back with a leading separator, a ";1" version and, without an
		// extension, a trailing dot. Stripping them gives keys like "meta-data" and
		// "boot/grub/grub.cfg".
		return (reader.VolumeLabel, reader.GetFiles("", "*", SearchOption.AllDirectories).ToDictionary(
			path => path.TrimStart('\\', '/').Replace(";1", "").TrimEnd('.'),
			path => new StreamReader(reader.OpenFile(path, FileMode.Open)).ReadToEnd()));
	}

	[Fact]
	public void AccountVolumeMakesTheUserAndHostNameForThatMachine()
	{
		var iso = Path.Combine(folder, LinuxMachine.AccountFile);
		var id = Guid.NewGuid().ToString();
		// HostName turns "Café Box 1" into "cafe-box-1": accent dropped, lower case, spaces to
		// hyphens, as the asserts below show.
		LinuxMedia.MakeAccount(iso, UbuntuEdition.Desktop, id, LinuxMedia.HostName("Café Box 1"), "ada", "pa\"ss: #word");

		var (label, files) = Read(iso);
		Assert.Equal("CIDATA", label);
		Assert.Equal($"instance-id: \"{id}\"\nlocal-hostname: \"cafe-box-1\"\n", files["meta-data"]);
		var userData = files["user-data"];
		Assert.StartsWith("#cloud-config\n", userData);
		Assert.Contains("hostname: \"cafe-box-1\"\n", userData);
		Assert.Contains("  - name: \"ada\"\n", userData);
		Assert.Contains("    groups: [adm, sudo, lpadmin]\n", userData);
		// The password is quoted, so YAML's own characters in it stay the password's.
		Assert.Contains("    plain_text_passwd: \"pa\\u0022ss: #word\"\n", userData);
	}

	[Fact]
	public void AnswersVolumeInstallsWithoutQuestionsAndPowersOff()
	{
		var iso = Path.Combine(folder, LinuxMachine.AnswersFile);
		LinuxMedia.MakeAnswers(iso, UbuntuEdition.Server, "de");

		var (label, files) = Read(iso);
		Assert.Equal("CIDATA", label);
		var answers = files["user-data"];
		Assert.StartsWith("#cloud-config\nautoinstall:\n  version: 1\n", answers);
		Assert.Contains("  interactive-sections: []\n", answers);
		Assert.Contains("  keyboard: {layout: \"de\"}\n", answers);
		Assert.Contains("  source: {id: ubuntu-server}\n", answers);
		Assert.Contains("  shutdown: poweroff\n", answers);
		// The installer makes no user: the account volume does, at the first start.
		Assert.DoesNotContain("identity", answers);
		// The installer's instance-id is fixed; the account volume's is the machine's ID.
		Assert.Equal("instance-id: \"dratafen-installer\"\n", files["meta-data"]);
	}

	/// <summary>
	/// Laid out like an Ubuntu Server ISO's grub.cfg. MakeInstaller must rewrite it within the same
	/// number of characters.
	/// </summary>
	const string Menu =
		"set timeout=30\n\nloadfont unicode\n\n" +
		"menuentry \"Try or Install Ubuntu Server\" {\n\tset gfxpayload=keep\n\tlinux\t/casper/vmlinuz  ---\n\tinitrd\t/casper/initrd\n}\n" +
		"menuentry \"Ubuntu Server with the HWE kernel\" {\n\tset gfxpayload=keep\n\tlinux\t/casper/hwe-vmlinuz  ---\n\tinitrd\t/casper/hwe-initrd\n}\n" +
		"grub_platform\nif [ \"$grub_platform\" = \"efi\" ]; then\nmenuentry 'Boot from next volume' {\n\texit 1\n}\n" +
		"menuentry 'UEFI Firmware Settings' {\n\tfwsetup\n}\nfi\n";

	string UbuntuIso(string label)
	{
		var builder = new CDBuilder { UseJoliet = true, VolumeIdentifier = label };
		builder.AddFile("boot/grub/grub.cfg", Encoding.ASCII.GetBytes(Menu));
		// 5000 zero bytes, checked unchanged after the rewrite, so only the menu's bytes may move.
		builder.AddFile("casper/vmlinuz", new byte[5000]);
		var iso = Path.Combine(folder, "ubuntu.iso");
		builder.Build(iso);
		return iso;
	}

	[Fact]
	public void InstallerIsTheIsoBootingStraightIntoTheAutoinstall()
	{
		// "Ubuntu-Server" makes the edition Server; the words between it and "amd64" are the
		// version.
		var iso = UbuntuIso("Ubuntu-Server 24.04.1 LTS amd64");
		Assert.Equal(new UbuntuIso("24.04.1 LTS", UbuntuEdition.Server), LinuxMedia.Identify(iso));

		var installer = Path.Combine(folder, LinuxMachine.InstallerFile);
		var done = new List<double>();
		LinuxMedia.MakeInstaller(iso, installer, UbuntuEdition.Server, done.Add, CancellationToken.None);

		Assert.Equal(1.0, done[^1]);
		// The installer is the ISO with its menu rewritten in place, so the file keeps its size.
		Assert.Equal(new FileInfo(iso).Length, new FileInfo(installer).Length);
		var (_, files) = Read(installer);
		var menu = files["boot/grub/grub.cfg"];
		// Same length as before: after the one install entry, the rest of the old bytes start with
		// "#" and are read as a comment.
		Assert.Equal(Menu.Length, menu.Length);
		Assert.StartsWith("set timeout=0\nmenuentry \"Install Ubuntu Server\" {\n\tset gfxpayload=keep\n" +
			"\tlinux\t/casper/vmlinuz  autoinstall ---\n\tinitrd\t/casper/initrd\n}\n#", menu);
		Assert.Equal(new string('\0', 5000), files["casper/vmlinuz"]);
	}

	[Fact]
	public void IdentifyTakesOnlyUbuntuFor64BitPCs()
	{
		// Plain "Ubuntu" without "-Server" is the Desktop edition.
		Assert.Equal(new UbuntuIso("26.04 LTS", UbuntuEdition.Desktop),
			LinuxMedia.Identify(UbuntuIso("Ubuntu 26.04 LTS amd64")));
		Assert.Null(LinuxMedia.Identify(UbuntuIso("Ubuntu-Server 24.04 LTS arm64")));
		Assert.Null(LinuxMedia.Identify(UbuntuIso("Debian 12.5.0 amd64 n")));
		var notAnIso = Path.Combine(folder, "text.iso");
		File.WriteAllText(notAnIso, "not a disc");
		// A file that isn't an ISO gives null, not an exception.
		Assert.Null(LinuxMedia.Identify(notAnIso));
	}

	[Fact]
	public void UserNamesAreTheOnesUbuntuMakes()
	{
		// Lower-case letters, digits, "_" and "-" pass. Empty, 33 characters, capitals, a leading
		// digit and "root" are each refused.
		Assert.Null(LinuxMedia.UserProblem("ada_l-2"));
		Assert.NotNull(LinuxMedia.UserProblem(""));
		Assert.NotNull(LinuxMedia.UserProblem(new string('a', 33)));
		Assert.NotNull(LinuxMedia.UserProblem("Ada"));
		Assert.NotNull(LinuxMedia.UserProblem("2ada"));
		Assert.NotNull(LinuxMedia.UserProblem("root"));
	}
}
