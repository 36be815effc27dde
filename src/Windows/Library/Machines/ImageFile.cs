using static DrataFen.Source.Machines.WindowsImage;

namespace DrataFen.Source.Windows.Library.Machines;

/// <summary>
/// Some work on an ISO image. Windows ships as a .wim (a container of editions), but mounting
/// is awkward from C#, so the Shell's PowerShell (`Mount-DiskImage` / `Get-DiskImage`) does the
/// loop-mount and reports where `install.wim` (or `install.esd`) landed.
/// </summary>
internal static class ImageFile
{
	public static bool IsIso(string path) => Path.GetExtension(path).Equals(".iso", StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// The installable editions of the .wim at <paramref name="path"/>, in the order its index
	/// gives. Excludes Setup's own boot images.
	/// </summary>
	public static IReadOnlyList<Image> Editions(string path)
	{
		using var opened = Open(path);
		var images = new List<Image>();
		images.AddRange(Images(opened.Image).Where(IsEdition));
		return images;
	}

	public static bool IsEdition(Image image)
	{
		var id = image.EditionId;
		return id is { Length: > 0 } && !id.Equals("WindowsPE", StringComparison.OrdinalIgnoreCase);
	}

	public static Opened Open(string path)
	{
		if (!IsIso(path))
		{
			// A path that is not an ISO is taken as the image itself, and nothing is mounted, so
			// disposal does nothing.
			return new Opened(path, null);
		}

		// Single quotes are doubled because the path sits inside single-quoted PowerShell
		// literals, where '' is the only escape; a path with an apostrophe would otherwise end the
		// string early.
		var escaped = path.Replace("'", "''");
		var output = PowerShell(
			$"$i = Get-DiskImage -ImagePath '{escaped}'; "
			+ $"if ($i.Attached) {{ 'attached' }} else {{ $i = Mount-DiskImage -ImagePath '{escaped}' -Access ReadOnly -PassThru; 'mounted' }}; "
			+ "($i | Get-Volume).DriveLetter")
			.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
		// The first output line tells whether this call mounted the ISO; an ISO that was already
		// attached is left mounted, so only a mount made here is ever undone.
		var mountedHere = output.FirstOrDefault() == "mounted";
		// The second line must be exactly one drive letter; a volume with no letter or several
		// volumes fails here, and a mount made here is dismounted before throwing.
		if (output.Length < 2 || output[1].Length != 1 || !char.IsAsciiLetter(output[1][0]))
		{
			if (mountedHere) Dismount(path);
			throw new IOException(string.Format(Locale.Localized("NewMachineIsoProblem"), Path.GetFileName(path)));
		}

		var sources = output[1] + @":\sources";
		// install.wim is preferred; install.esd is the fallback when the WIM is absent.
		var image = new[] { "install.wim", "install.esd" }.Select(name => Path.Combine(sources, name)).FirstOrDefault(File.Exists);
		if (image is null)
		{
			if (mountedHere) Dismount(path);
			throw new IOException(string.Format(Locale.Localized("NewMachineIsoProblem"), Path.GetFileName(path)));
		}

		return new Opened(image, mountedHere ? path : null);
	}

	private static void Dismount(string iso)
	{
		// Dismount is best-effort: a failing PowerShell run surfaces as IOException and is ignored
		// so cleanup never masks the original outcome.
		try { PowerShell($"Dismount-DiskImage -ImagePath '{iso.Replace("'", "''")}' | Out-Null"); }
		catch (IOException) { }
	}

	private static string PowerShell(string command)
	{
		var start = new System.Diagnostics.ProcessStartInfo("powershell.exe")
		{
			UseShellExecute = false,
			CreateNoWindow = true,
			RedirectStandardOutput = true,
			RedirectStandardError = true
		};
		foreach (var argument in (string[])["-NoProfile", "-NonInteractive", "-Command", command])
			start.ArgumentList.Add(argument);
		using var process = System.Diagnostics.Process.Start(start) ?? throw new IOException("Couldn't start PowerShell.");
		// Both streams are read concurrently before waiting, so a full stderr pipe cannot block
		// the process while only stdout is drained.
		var output = process.StandardOutput.ReadToEndAsync();
		var error = process.StandardError.ReadToEndAsync();
		process.WaitForExit();
		if (process.ExitCode != 0) throw new IOException(error.Result.Trim());

		return output.Result;
	}

	/// <summary>
	/// An opened image's .wim path; disposing dismounts the ISO it was mounted from.
	/// </summary>
	internal sealed class Opened(string image, string? mountedIso) : IDisposable
	{
		public string Image { get; } = image;

		public void Dispose()
		{
			if (mountedIso is not null) Dismount(mountedIso);
		}
	}
}
