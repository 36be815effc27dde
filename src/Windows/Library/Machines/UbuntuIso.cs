using DrataFen.Source.Machines;

namespace DrataFen.Source.Windows.Library.Machines;

/// <summary>An Ubuntu ISO by its version and edition.</summary>
internal sealed record UbuntuIso(string Version, UbuntuEdition Edition)
{
	/// <summary>The display name of the edition and version.</summary>
	public string Name
		=> LinuxMedia.Name(Edition, Version);
}
