namespace DrataFen.Source.Containers;

/// <summary>
/// A tag offered for pulling, online or off.
/// </summary>
internal sealed record DockerHubTag(string Name, DateTime? Updated, bool Arm64, bool Amd64)
{
	/// <summary>
	/// The tag's identity across the whole app: its Name.
	/// </summary>
	public string Id => Name;

	/// <summary>
	/// Whether a tag is a pre-release is read from its Name alone, so two tags with the same name
	/// always agree.
	/// </summary>
	public bool IsPreRelease => DockerHub.IsPreRelease(Name);
}
