using System.Text.Json;
using System.Text.Json.Serialization;
using DrataFen.Source.Machines;
using DrataFen.Source.Windows.Library;

namespace DrataFen.Source.Windows.Library.Machines;

/// <summary>A Linux guest installs over its first starts: the answers ISO drives the installer, then the account ISO makes the user.
/// One file beside the disk records the distribution, the version, the edition and the stage.</summary>
internal sealed record LinuxMachine
{
	public const string FileName = "Linux.json";
	public const string InstallerFile = "Installer.iso";
	public const string AnswersFile = "Answers.iso";
	public const string AccountFile = "Account.iso";

	private static readonly JsonSerializerOptions Json = new()
	{
		WriteIndented = true,
		Converters = { new JsonStringEnumConverter() },
	};

	/// <summary>`ubuntu` when the JSON names none.</summary>
	public string Distribution { get; init; } = "ubuntu";

	public required string Version { get; init; }

	public UbuntuEdition Edition { get; init; }

	public LinuxStage Stage { get; init; }

	public bool Interrupted { get; init; }

	/// <summary>The display name of the edition and version.</summary>
	[JsonIgnore]
	public string Name => LinuxMedia.Name(Edition, Version);

	/// <summary>The machine's JSON beside its disk; null when the folder is not a Linux machine.</summary>
	public static LinuxMachine? Load(string folder)
	{
		// A missing, unreadable or malformed record gives null, which the other methods treat as
		// not a Linux machine.
		try { return JsonSerializer.Deserialize<LinuxMachine>(File.ReadAllText(Path.Combine(folder, FileName)), Json); }
		catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
	}

	/// <summary>Writes to a file beside the one being replaced, then replaces it, so a power cut leaves one whole record.</summary>
	public void Save(string folder)
	{
		string file = Path.Combine(folder, FileName);
		File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(this, Json));
		// Move with overwrite replaces the record in one step, so a reader sees the old or the new
		// JSON and never a half-written file.
		File.Move(file + ".tmp", file, overwrite: true);
	}

	/// <summary>Makes the disk, the installer, answers and account ISOs and the record, and attaches the installer and answers ISOs;
	/// on failure deletes what it made.</summary>
	public static HyperVMachineSettings Make(string folder, HyperVMachineSettings settings, string iso, UbuntuIso ubuntu, ulong diskBytes,
		string user, string password, string keyboardLayout, Action<string> say, Action<string> log, CancellationToken cancel)
	{
		// Secure Boot and the TPM are turned off for every Linux guest, whatever the settings
		// passed in ask for.
		settings = settings with { SecureBoot = false, Tpm = false };

		string installer = Path.Combine(folder, InstallerFile);
		string answers = Path.Combine(folder, AnswersFile);
		string account = Path.Combine(folder, AccountFile);
		string disk = Path.Combine(folder, settings.Disk);
		try
		{
			log($"Making “{settings.Name}” from {iso}, {ubuntu.Name}, keyboard {keyboardLayout}.");
			VirtualDisk.Create(disk, diskBytes).Dispose();
			say(Locale.Localized("LinuxCopying"));
			LinuxMedia.MakeInstaller(iso, installer, ubuntu.Edition, done => say($"{Locale.Localized("LinuxCopying")} {done:P0}"), cancel);
			LinuxMedia.MakeAnswers(answers, ubuntu.Edition, keyboardLayout);
			LinuxMedia.MakeAccount(account, ubuntu.Edition, settings.Id.ToString(), LinuxMedia.HostName(settings.Name), user, password);
			// The account is saved after its ISO is made; a later failure still deletes the ISOs,
			// but nothing shown here removes this saved account.
			MachineAccount.Save(settings.Id, user, password);
			new LinuxMachine { Version = ubuntu.Version, Edition = ubuntu.Edition, Stage = LinuxStage.Installing }.Save(folder);

			settings = settings with { Media = [installer, answers] };
			settings.Save(folder);
			log($"Made: {ubuntu.Name} installs at its first start ({InstallerFile} and {AnswersFile}), then makes the account ({AccountFile}).");
			return settings;
		}
		catch
		{
			// A failure at any step deletes all five paths, made or not; a delete that fails is
			// ignored so the original exception is still rethrown.
			foreach (string file in new[] { installer, answers, account, disk, Path.Combine(folder, FileName) })
				try { File.Delete(file); }
				catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
			throw;
		}
	}

	/// <summary>The installer has copied the image in when the disk holds at least what the image extracts to.</summary>
	private bool Wrote(string folder, HyperVMachineSettings settings)
	{
		// The disk only counts as written once its file is at least the edition's installed size;
		// a disk that cannot be read counts as not written.
		try { return new FileInfo(Path.Combine(folder, settings.Disk)).Length >= LinuxMedia.InstalledBytes(Edition); }
		catch (IOException) { return false; }
	}

	/// <summary>Whether an install that was not interrupted has written the image to the disk.</summary>
	public static bool InstallFinished(string folder)
	{
		// An interrupted install never counts as finished, however large the disk has grown.
		if (Load(folder) is not { Stage: LinuxStage.Installing, Interrupted: false } linux) return false;
		try { return linux.Wrote(folder, HyperVMachineSettings.Load(folder)); }
		catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or InvalidDataException) { return false; }
	}

	/// <summary>Called when DrataFen stops the machine itself: marks a running install as interrupted.</summary>
	public static void Stopping(string folder)
	{
		// Only an install still running is marked; an install already marked, or any later stage,
		// is left unchanged.
		if (Load(folder) is { Stage: LinuxStage.Installing, Interrupted: false } linux)
			(linux with { Interrupted = true }).Save(folder);
	}

	/// <summary>Called before the machine starts: resumes an interrupted install, moves to the account media once the installer wrote,
	/// and removes the account media once the account is made.</summary>
	public static void BeforeStart(string folder, Action<string> log)
	{
		if (Load(folder) is not { } linux) return;
		HyperVMachineSettings settings = HyperVMachineSettings.Load(folder);
		switch (linux.Stage)
		{
			case LinuxStage.Installing:
				// An interrupted install keeps its installer and answers media and only clears the
				// flag, so the next start runs the install again from the start.
				if (linux.Interrupted)
				{
					log($"The install of {linux.Name} was stopped: it starts again.");
					(linux with { Interrupted = false }).Save(folder);
				}
				else if (linux.Wrote(folder, settings))
				{
					// The image is on the disk: the account ISO goes in and the installer ISO comes out.
					(settings with { Media = [Path.Combine(folder, AccountFile)] }).Save(folder);
					(linux with { Stage = LinuxStage.Account }).Save(folder);
					// The settings and the new stage are saved before the files are deleted, so a
					// delete that fails leaves stray files but never media pointing at deleted
					// images.
					Delete(folder, InstallerFile, AnswersFile);
					log($"{linux.Name} is installed: its first start makes the account ({AccountFile}).");
				}
				break;
			// An Account stage on this start means the start before made the account, so all media
			// are detached and the stage becomes Ready.
			case LinuxStage.Account:
				(settings with { Media = new List<string>() }).Save(folder);
				(linux with { Stage = LinuxStage.Ready }).Save(folder);
				// The installer and answers are deleted again in case the earlier delete failed
				// while they were in use.
				Delete(folder, AccountFile, InstallerFile, AnswersFile);
				log($"{linux.Name} made its account: {AccountFile} is removed.");
				break;
		}
	}

	/// <summary>Deletes each file, ignoring a file that is in use or already gone.</summary>
	private static void Delete(string folder, params string[] files)
	{
		foreach (string file in files)
			try { File.Delete(Path.Combine(folder, file)); }
			catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
	}
}
