using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using DiscUtils.Iso9660;

namespace DrataFen.Source.Windows.Library.Machines;

/// <summary>The media an Ubuntu guest installs from: its installer, copied from the ISO so that it installs without asking,
/// the answers the installer reads, and the account the installed system makes at its first start (both cloud-init volumes).</summary>
internal static class LinuxMedia
{
	/// <summary>The label cloud-init looks for on a NoCloud volume.</summary>
	private const string CloudInitLabel = "CIDATA";

	private const string InstallerMenu = "boot/grub/grub.cfg";

	/// <summary>The display name of an edition and version, e.g. <c>Ubuntu Server 26.04 LTS</c>.</summary>
	public static string Name(UbuntuEdition edition, string version)
		=> edition == UbuntuEdition.Server ? $"Ubuntu Server {version}" : $"Ubuntu {version}";

	/// <summary>The Ubuntu DrataFen downloads when Base OS keeps none of an edition.</summary>
	public const string LatestVersion = "26.04 LTS";

	/// <summary>Canonical's release folder of a version: <c>26.04 LTS</c> is in <c>releases.ubuntu.com/26.04/</c>, beside its SHA256SUMS.</summary>
	public static Uri ReleaseFolder(string version) => new($"https://releases.ubuntu.com/{version.Replace(" LTS", "")}/");

	/// <summary>The 64-bit ISO of an edition that the release folder's SHA256SUMS lists (its point release, once there is one:
	/// <c>ubuntu-26.04.1-live-server-amd64.iso</c>), with its digest; its size is the server's to say.</summary>
	public static WindowsMedia.Download Download(UbuntuEdition edition, string version, string sums)
	{
		var number = version.Replace(" LTS", "");
		var name = new Regex($@"^ubuntu-{Regex.Escape(number)}(\.\d+)?-{(edition == UbuntuEdition.Server ? "live-server" : "desktop")}-amd64\.iso$");
		// Each line is the digest, a space, then a space or * (binary) and the file name.
		foreach (var line in sums.Split('\n'))
		{
			var parts = line.Trim().Split(' ', 2);
			if (parts.Length < 2 || parts[0].Length != 64) continue;
			var file = parts[1].TrimStart(' ', '*');
			if (name.IsMatch(file))
				return new WindowsMedia.Download(file, new Uri(ReleaseFolder(version), file), "", 0, "", parts[0].ToLowerInvariant());
		}
		throw new IOException($"Canonical's SHA256SUMS lists no {Name(edition, version)} ISO.");
	}

	/// <summary>What a 64-bit Ubuntu ISO says it is in its volume label (<c>Ubuntu-Server 24.04.1 LTS amd64</c>); null for any
	/// other file.</summary>
	public static UbuntuIso? Identify(string isoPath)
	{
		try
		{
			using var file = File.OpenRead(isoPath);
			using var iso = new CDReader(file, false);
			var match = Regex.Match(iso.VolumeLabel.Trim(), @"^Ubuntu(?<server>-Server)? (?<version>\d+\.\d+(\.\d+)?( LTS)?) amd64$");
			if (!match.Success) return null;
			return new UbuntuIso(match.Groups["version"].Value, match.Groups["server"].Success ? UbuntuEdition.Server : UbuntuEdition.Desktop);
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException or NotSupportedException) { return null; }
	}

	/// <summary>What's wrong with a user name Ubuntu would make, or null (its installer's rule: a lower-case letter first,
	/// then lower-case letters, digits, _ and -, at most 32).</summary>
	public static string? UserProblem(string user)
	{
		if (user.Length is 0 or > 32) return "A user name has 1 to 32 characters.";
		if (!Regex.IsMatch(user, "^[a-z][a-z0-9_-]*$"))
			return "A user name starts with a lower-case letter, then has only lower-case letters, digits, _ and -.";
		if (SystemUsers.Contains(user)) return "Ubuntu has an account named " + user + " already.";
		return null;
	}

	/// <summary>Accounts every Ubuntu has: a user of that name can't be made.</summary>
	private static readonly string[] SystemUsers =
	[
		"root", "daemon", "bin", "sys", "sync", "games", "man", "lp", "mail", "news", "uucp", "proxy", "www-data",
		"backup", "list", "irc", "gnats", "nobody", "messagebus", "syslog", "sshd", "admin", "sudo", "adm", "ubuntu",
	];

	/// <summary>The guest's host name from the VM's name: letters and digits kept, accents dropped, anything else
	/// a hyphen, 63 characters at most ("Café Box 1" gives <c>cafe-box-1</c>).</summary>
	public static string HostName(string machineName)
	{
		var name = new StringBuilder();
		foreach (var c in machineName.Normalize(NormalizationForm.FormD))
			if (char.IsAsciiLetterOrDigit(c)) name.Append(char.ToLowerInvariant(c));
			else if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark && name.Length > 0 && name[^1] != '-') name.Append('-');
		var host = name.ToString(0, Math.Min(name.Length, 63)).Trim('-');
		return host.Length > 0 && !host.All(char.IsAsciiDigit) ? host : "ubuntu";
	}

	/// <summary>The least the disk holds once the installer has copied the system in.</summary>
	public static long InstalledBytes(UbuntuEdition edition)
		=> edition == UbuntuEdition.Server ? 3L << 30 : 7L << 30;

	/// <summary>Copies the ISO, then rewrites its boot menu in place to one entry that installs with the answers and
	/// without asking; the menu keeps its length, so the rest of the disc, its boot records included, stays as it was.</summary>
	public static void MakeInstaller(string iso, string output, UbuntuEdition edition, Action<double> progress, CancellationToken cancel)
	{
		using (var from = new FileStream(iso, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
		using (var to = new FileStream(output, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
		{
			var buffer = new byte[1 << 20];
			long copied = 0;
			for (int read; (read = from.Read(buffer)) > 0;)
			{
				cancel.ThrowIfCancellationRequested();
				to.Write(buffer, 0, read);
				copied += read;
				progress((double)copied / from.Length);
			}
		}

		using var disc = new FileStream(output, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
		long start, length;
		string menu;
		using (var reader = new CDReader(disc, true))
		{
			if (!reader.FileExists(InstallerMenu)) throw new InvalidDataException($"{iso} has no {InstallerMenu}.");
			var extents = reader.PathToExtents(InstallerMenu).ToList();
			if (extents.Count != 1) throw new InvalidDataException($"{iso}'s {InstallerMenu} isn't in one piece.");
			(start, length) = (extents[0].Start, extents[0].Length);
			using var stream = new StreamReader(reader.OpenFile(InstallerMenu, FileMode.Open));
			menu = stream.ReadToEnd();
		}

		var bytes = Encoding.UTF8.GetBytes(InstallingMenu(menu, edition));
		if (bytes.Length > length) throw new InvalidDataException($"{iso}'s {InstallerMenu} is too short to rewrite.");
		// The rest of the file's length is a comment, so the file's records needn't change.
		var padded = new byte[length];
		bytes.CopyTo(padded, 0);
		Array.Fill(padded, (byte)'#', bytes.Length, padded.Length - bytes.Length);
		if (padded.Length > bytes.Length) padded[^1] = (byte)'\n';
		disc.Position = start;
		disc.Write(padded);
	}

	/// <summary>The menu's first kernel and initrd, booted at once with <c>autoinstall</c> before the kernel's <c>---</c>.</summary>
	internal static string InstallingMenu(string menu, UbuntuEdition edition)
	{
		var linux = Regex.Match(menu, @"^\s*linux\s+(?<line>.+)$", RegexOptions.Multiline);
		var initrd = Regex.Match(menu, @"^\s*initrd\s+(?<line>.+)$", RegexOptions.Multiline);
		if (!linux.Success || !initrd.Success) throw new InvalidDataException("The installer's boot menu has no kernel.");
		var kernel = linux.Groups["line"].Value.TrimEnd();
		kernel = kernel.Contains(" ---") ? kernel.Replace(" ---", " autoinstall ---") : kernel + " autoinstall";
		return "set timeout=0\n" +
			$"menuentry \"Install {Name(edition, "").TrimEnd()}\" {{\n" +
			"\tset gfxpayload=keep\n" +
			$"\tlinux\t{kernel}\n" +
			$"\tinitrd\t{initrd.Groups["line"].Value.TrimEnd()}\n" +
			"}\n";
	}

	/// <summary>The installer's answers, on a cloud-init volume: the whole disk, the keyboard, no questions, and a power-off
	/// at the end (so that the next start moves on to the account); the installed system is left to read its account
	/// from the next volume.</summary>
	public static void MakeAnswers(string output, UbuntuEdition edition, string keyboardLayout)
	{
		var answers = new StringBuilder()
			.Append("#cloud-config\n")
			.Append("autoinstall:\n")
			.Append("  version: 1\n")
			.Append("  interactive-sections: []\n")
			.Append($"  keyboard: {{layout: {Yaml(keyboardLayout)}}}\n")
			.Append($"  source: {{id: {(edition == UbuntuEdition.Server ? "ubuntu-server" : "ubuntu-desktop")}}}\n")
			.Append("  storage: {layout: {name: direct}}\n")
			.Append("  updates: security\n")
			// The user comes from the account volume at the first start, so the installer makes none.
			.Append("  user-data: {disable_root: true}\n")
			.Append("  late-commands:\n")
			.Append("    - rm -f /target/etc/cloud/cloud.cfg.d/99-installer.cfg /target/etc/cloud/cloud-init.disabled\n")
			.Append("    - \"printf 'datasource_list: [NoCloud, None]\\\\n' > /target/etc/cloud/cloud.cfg.d/90-dratafen.cfg\"\n")
			.Append("  shutdown: poweroff\n");
		WriteCloudInit(output, "dratafen-installer", answers.ToString());
	}

	/// <summary>The account the installed system makes at its first start, on a cloud-init volume: the host name, and
	/// the user, an administrator, with the password DrataFen keeps for it.</summary>
	public static void MakeAccount(string output, UbuntuEdition edition, string machineId, string hostName, string user, string password)
	{
		var groups = edition == UbuntuEdition.Server ? "[adm, sudo]" : "[adm, sudo, lpadmin]";
		var account = new StringBuilder()
			.Append("#cloud-config\n")
			.Append($"hostname: {Yaml(hostName)}\n")
			.Append("users:\n")
			.Append($"  - name: {Yaml(user)}\n")
			.Append($"    groups: {groups}\n")
			.Append("    shell: /bin/bash\n")
			.Append("    lock_passwd: false\n")
			.Append($"    plain_text_passwd: {Yaml(password)}\n")
			.Append("ssh_pwauth: false\n");
		WriteCloudInit(output, machineId, account.ToString(), hostName);
	}

	/// <summary>A NoCloud volume: user-data, and meta-data naming the instance (a new one makes cloud-init run again).</summary>
	private static void WriteCloudInit(string output, string instance, string userData, string? hostName = null)
	{
		var metaData = $"instance-id: {Yaml(instance)}\n" + (hostName is null ? "" : $"local-hostname: {Yaml(hostName)}\n");
		var builder = new CDBuilder { UseJoliet = true, VolumeIdentifier = CloudInitLabel };
		builder.AddFile("user-data", Encoding.UTF8.GetBytes(userData));
		builder.AddFile("meta-data", Encoding.UTF8.GetBytes(metaData));
		using var volume = new MemoryStream();
		builder.Build(volume);
		// The Joliet label (which Linux reads the label from) is padded with UCS-2 spaces, not with space bytes.
		var bytes = volume.GetBuffer();
		for (var sector = 16; (sector + 1) * 2048 <= volume.Length && bytes[sector * 2048] != 255; sector++)
			if (bytes[sector * 2048] == 2 && bytes[sector * 2048 + 88] == '%' && bytes[sector * 2048 + 89] == '/')
				for (var at = 0; at < 32; at += 2)
				{
					var c = at / 2 < CloudInitLabel.Length ? CloudInitLabel[at / 2] : ' ';
					(bytes[sector * 2048 + 40 + at], bytes[sector * 2048 + 41 + at]) = ((byte)(c >> 8), (byte)c);
				}
		File.WriteAllBytes(output, volume.ToArray());
	}

	/// <summary>A YAML scalar: JSON's quoted string, which YAML reads the same.</summary>
	private static string Yaml(string value) => JsonSerializer.Serialize(value);
}
