using System.Globalization;
using System.Text;
using DiscUtils.Iso9660;
using DrataFen.Source.Machines;

namespace DrataFen.Source.Windows.Library.Machines;

/// <summary>A Windows guest installs from its ISO at its first start; Windows Setup finds the answers (<c>autounattend.xml</c>)
/// on a volume of their own beside it, and sets itself up with the account DrataFen keeps. From a .wim or .esd, DrataFen Service
/// puts the edition onto its disk instead, with the answers, and Windows sets itself up at its first start.</summary>
internal static class WindowsMachine
{
	public const string AnswersFile = "Answers.iso";

	/// <summary>Makes the disk and the answers volume, and attaches the ISO and the answers, or puts the
	/// <paramref name="edition"/> (its EDITIONID or index; Professional, else the first, when null) of a .wim or .esd onto the disk; on failure
	/// deletes what it made.</summary>
	public static HyperVMachineSettings Make(string folder, HyperVMachineSettings settings, string iso, string? edition, ulong diskBytes,
		string user, string password, Action<string> log)
	{
		if (!ImageFile.IsIso(iso) && Path.GetExtension(iso).ToLowerInvariant() is not (".wim" or ".esd"))
			throw new IOException(string.Format(Locale.Localized("NewMachineIsoProblem"), Path.GetFileName(iso)));
		string disk = Path.Combine(folder, settings.Disk);
		string answers = Path.Combine(folder, AnswersFile);
		try
		{
			log($"Making “{settings.Name}” from {iso}.");
			VirtualDisk.Create(disk, diskBytes).Dispose();
			var culture = CultureInfo.CurrentCulture.Name is { Length: > 0 } name ? name : "en-US";
			// Read back through FromJson, which checks every answer as Windows would.
			var file = MachineAnswers.FromJson(new MachineAnswers(MachineAnswers.ComputerNameFor(settings.Name), user, password, culture,
				TimeZoneInfo.Local.Id, false, true, []).ToJson()).Make();
			if (!ImageFile.IsIso(iso))
			{
				var editions = ImageFile.Editions(iso);
				var chosen = (edition is null
					? editions.FirstOrDefault(image => string.Equals(image.EditionId, "Professional", StringComparison.OrdinalIgnoreCase)) ?? editions.FirstOrDefault()
					: editions.FirstOrDefault(image =>
					string.Equals(image.EditionId, edition, StringComparison.OrdinalIgnoreCase)
					|| image.Index.ToString(CultureInfo.InvariantCulture) == edition))
					?? throw new IOException(edition is null
						? string.Format(Locale.Localized("NewMachineIsoProblem"), Path.GetFileName(iso))
						: string.Format(Locale.Localized("NewMachineNoEdition"), Path.GetFileName(iso), edition));
				MachineService.Apply(iso, chosen.Index, disk, file, log);
				MachineAccount.Save(settings.Id, user, password);
				settings.Save(folder);
				log($"Made: {chosen.Name} sets itself up at its first start.");
				return settings;
			}
			var builder = new CDBuilder { UseJoliet = true, VolumeIdentifier = "ANSWERS" };
			builder.AddFile("autounattend.xml", Encoding.UTF8.GetBytes(file));
			builder.Build(answers);
			MachineAccount.Save(settings.Id, user, password);
			settings = settings with { Media = [iso, answers] };
			settings.Save(folder);
			log($"Made: Windows installs at its first start from {Path.GetFileName(iso)}, with {AnswersFile}.");
			return settings;
		}
		catch
		{
			foreach (string made in new[] { disk, answers })
				try { File.Delete(made); }
				catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
			throw;
		}
	}
}
