using System.Text.Json;
using System.Text.Json.Nodes;
using DrataFen.Source.Service;

namespace DrataFen.Source.Windows.Library.Machines;

/// <param name="Folder">The image on disk: one install image and its <c>image.json</c>.</param>
/// <param name="Build">The release codename as Windows names it (<c>25H2</c>), not the build number.</param>
/// <param name="Language">A BCP 47 tag, e.g. <c>en-US</c>.</param>
internal sealed record BaseImage(string Folder, string FileName, string Build, string Language, DateTime CreatedAt,
	bool IsLinux = false, UbuntuEdition Edition = UbuntuEdition.Desktop)
{
	public string File => Path.Combine(Folder, FileName);

	public string Name => IsLinux ? LinuxMedia.Name(Edition, Build) : $"Windows 11 ({WindowsMedia.Release(Build)})";

	public static IReadOnlyList<BaseImage> Windows()
	{
		var images = new List<BaseImage>();
		images.AddRange(All().Where(image => !image.IsLinux));
		return images;
	}

	public static BaseImage? Ubuntu(UbuntuEdition edition) => All().FirstOrDefault(image => image.IsLinux && image.Edition == edition);

	public static IReadOnlyList<BaseImage> All()
	{
		var images = new List<BaseImage>();
		if (!Directory.Exists(FilePaths.BaseOS)) return images;

		//? `.`-prefixed folders are private staging (downloads land in `.downloads`),
		//  so none of them are images: a different, unfinished file would show up on Machine New.
		foreach (var directory in Directory.EnumerateDirectories(FilePaths.BaseOS))
		{
			// Dot-prefixed folders are skipped before reading any manifest.
			if (Path.GetFileName(directory).StartsWith('.')) continue;
			try
			{
				// A manifest that parses but is not a JSON object skips the folder, as does a
				// missing file (IOException) via the catch below.
				if (JsonNode.Parse(System.IO.File.ReadAllText(Path.Combine(directory, "image.json"))) is not JsonObject manifest) continue;

				// Missing string fields become empty, an unparseable createdAt becomes
				// default(DateTime) and sorts last, any guest other than "linux" counts as
				// Windows, and any edition other than "server" counts as Desktop.
				var image = new BaseImage(
					directory,
					(string?)manifest["fileName"] ?? "",
					(string?)manifest["build"] ?? "",
					(string?)manifest["language"] ?? "",
					DateTime.TryParse((string?)manifest["createdAt"], System.Globalization.CultureInfo.InvariantCulture,
						System.Globalization.DateTimeStyles.RoundtripKind, out var createdAt) ? createdAt : default,
					(string?)manifest["guest"] == "linux",
					(string?)manifest["edition"] == "server" ? UbuntuEdition.Server : UbuntuEdition.Desktop);
				//? An image must be a bare filename: the manifest means the one beside it.
				if (image.FileName.Length > 0 && Path.GetFileName(image.FileName) == image.FileName && System.IO.File.Exists(image.File))
					images.Add(image);
			}
			catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { }
			// One broken folder must not take the whole list down with it.
		}

		// Newest first by CreatedAt, so Ubuntu() returns the most recently kept image of that
		// edition.
		return new List<BaseImage>(images.OrderByDescending(image => image.CreatedAt));
	}

	/// <summary>The already-downloaded image this one would be, when there is one.</summary>
	public static BaseImage? Of(WindowsMedia.Download download) =>
		All().FirstOrDefault(image => image.FileName.Equals(download.FileName, StringComparison.OrdinalIgnoreCase) && !image.IsLinux
			&& image.Build == download.Build && image.Language.Equals(WindowsMedia.LanguageTag(download.Language), StringComparison.OrdinalIgnoreCase));

	/// <summary>
	/// Where a Microsoft download goes while it's still being downloaded (or verified/refined):
	/// the `.downloads` folder inside <see cref="FilePaths.BaseOS"/>, because <see cref="All"/> treats any
	/// `.`-prefixed folder as private staging, so an unfinished file never shows up as a usable
	/// Windows media image.
	/// </summary>
	public static string Downloading(WindowsMedia.Download download) =>
		Path.Combine(Directory.CreateDirectory(Path.Combine(FilePaths.BaseOS, ".downloads")).FullName, download.FileName);

	/// <summary>
	/// Turn a downloaded file into an image folder: named after its release (`25H2`), its
	/// `image.json` carrying what <see cref="All"/> reads back.
	/// </summary>
	public static BaseImage Keep(string path, WindowsMedia.Download download)
	{
		var name = $"Windows 11 ({WindowsMedia.Release(download.Build)})";
		var folder = Path.Combine(FilePaths.BaseOS, name);
		// Existing folders are never reused: a second copy of the same release goes to "Windows 11
		// (25H2) 2", then " 3", and so on.
		for (var copy = 2; Directory.Exists(folder); copy++)
			folder = Path.Combine(FilePaths.BaseOS, $"{name} {copy}");
		Directory.CreateDirectory(folder);

		var image = new BaseImage(folder, download.FileName, download.Build, WindowsMedia.LanguageTag(download.Language), DateTime.UtcNow);
		// The file is moved before the manifest is written, so a folder can hold the file without
		// image.json; All() skips such a folder because reading its manifest fails.
		System.IO.File.Move(path, image.File);
		var manifest = new JsonObject
		{
			["build"] = image.Build,
			["createdAt"] = image.CreatedAt.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
			["fileName"] = image.FileName,
			["guest"] = "windows",
			["isDVD"] = false,
			["language"] = image.Language,
			["origin"] = "Microsoft",
			["version"] = "11"
		};
		// image.json is written last, so All() never lists this folder before its file is in
		// place.
		System.IO.File.WriteAllText(Path.Combine(folder, "image.json"), manifest.ToJsonString(Indented));
		return image;
	}

	/// <summary>The already-downloaded Ubuntu image this one would be, when there is one.</summary>
	public static BaseImage? OfUbuntu(WindowsMedia.Download download) =>
		All().FirstOrDefault(image => image.IsLinux && image.FileName.Equals(download.FileName, StringComparison.OrdinalIgnoreCase));

	/// <summary>Turn a verified Ubuntu ISO into an image folder: its folder name and <c>image.json</c>.</summary>
	public static BaseImage KeepUbuntu(string path, WindowsMedia.Download download, UbuntuEdition edition, string version)
	{
		var name = LinuxMedia.Name(edition, version);
		var folder = Path.Combine(FilePaths.BaseOS, name);
		// Same numbering as Keep, so two downloads of one Ubuntu version get separate folders.
		for (var copy = 2; Directory.Exists(folder); copy++)
			folder = Path.Combine(FilePaths.BaseOS, $"{name} {copy}");
		Directory.CreateDirectory(folder);

		// Language is empty for Linux images; Of() ignores Linux images, so it is never matched.
		var image = new BaseImage(folder, download.FileName, version, "", DateTime.UtcNow, true, edition);
		System.IO.File.Move(path, image.File);
		var manifest = new JsonObject
		{
			["build"] = version,
			["createdAt"] = image.CreatedAt.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
			["edition"] = edition == UbuntuEdition.Server ? "server" : "desktop",
			["fileName"] = image.FileName,
			["guest"] = "linux",
			["isDVD"] = true,
			["origin"] = "Canonical",
			["sha256"] = download.Sha256,
			["version"] = version
		};
		// Written after the move for the same reason as in Keep: the manifest marks the folder as
		// complete.
		System.IO.File.WriteAllText(Path.Combine(folder, "image.json"), manifest.ToJsonString(Indented));
		return image;
	}

	private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };
}
