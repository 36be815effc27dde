using System.Globalization;
using System.Text;
using DiscUtils.Iso9660;
using DrataFen.Source.Machines;

namespace DrataFen.Source.Windows.Library.Machines;

/// <summary>A Windows guest installs from its ISO at its first start; Windows Setup finds the answers (<c>autounattend.xml</c>)
/// on a volume of their own beside it, and sets itself up with the account DrataFen keeps.</summary>
internal static class WindowsMachine
{
	public const string AnswersFile = "Answers.iso";

	/// <summary>Makes the disk and the answers volume, and attaches the ISO and the answers; on failure deletes what it made.</summary>
	public static HyperVMachineSettings Make(string folder, HyperVMachineSettings settings, string iso, ulong diskBytes,
		string user, string password, Action<string> log)
	{
		if (!ImageFile.IsIso(iso))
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
