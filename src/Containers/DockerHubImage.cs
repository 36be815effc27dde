namespace DrataFen.Source.Containers;

/// <summary>
/// A container image published on Docker Hub: its name, description, and how the catalog speaks about it.
/// <see cref="Namespace"/> is empty for single-segment names; <see cref="Architectures"/> may be filled in
/// separately.
/// </summary>
internal sealed record DockerHubImage(
	string Namespace,
	string Name,
	string Description,
	DockerHubImage.BadgeInfo Badge,
	int Stars,
	long Pulls,
	IReadOnlyList<string>? Architectures = null,
	Uri? LogoUrl = null,
	string? Registry = null)
{
	/// <summary>
	/// The order of these values matches the order of the catalog's repo_owner_type names that
	/// BadgeOf maps.
	/// </summary>
	public enum BadgeInfo
	{
		Official,
		VerifiedPublisher,
		OpenSource,
		None,
	}

	/// <summary>
	/// The Badge a catalog row's <c>repo_owner_type</c> names, or <see langword="null"/> when the value is
	/// unknown and how to show the row is for the caller to decide.
	/// </summary>
	public static BadgeInfo? BadgeOf(string? hubName) => hubName switch
	{
		"official" => BadgeInfo.Official,
		"verified_publisher" => BadgeInfo.VerifiedPublisher,
		"open_source" => BadgeInfo.OpenSource,
		"none" => BadgeInfo.None,
		_ => null,
	};

	/// <summary>
	/// A row for a given image <paramref name="link"/> and its architecture targets, with no description,
	/// badge, counts or logo.
	/// </summary>
	public DockerHubImage(ImageLink link, IReadOnlyList<string> architectures)
		: this(
			Namespace: string.Join("/", link.Repository.Split('/', StringSplitOptions.RemoveEmptyEntries).SkipLast(1)),
			Name: link.Repository.Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? link.Repository,
			Description: "",
			Badge: BadgeInfo.None,
			Stars: 0,
			Pulls: 0,
			Architectures: architectures,
			LogoUrl: null,
			Registry: link.Registry) { }

	/// <summary>
	/// The repository name without its host: just namespace/name.
	/// </summary>
	public string Repository => Namespace.Length == 0 ? Name : $"{Namespace}/{Name}";

	/// <summary>
	/// The image's identity across the whole app: the repository, prefixed by its registry when it has one,
	/// so two hosts' images never collide.
	/// </summary>
	public string Id => Registry is null ? Repository : $"{Registry}/{Repository}";

	/// <summary>
	/// The name to pull by: the bare name for a <c>library/*</c> image on Docker Hub, otherwise <see cref="Id"/>.
	/// </summary>
	public string Reference =>
		Registry is null && Namespace == "library"
			? Name
			: Id;

	/// <summary>
	/// Where Docker Hub keeps the page: a library image lives at hub.docker.com/_/name.
	/// </summary>
	public Uri HubUrl => new Uri(
		Namespace == "library"
			? $"https://hub.docker.com/_/{Name}"
			: $"https://hub.docker.com/r/{Namespace}/{Name}");

	/// <summary>
	/// The page for the repository: <see cref="HubUrl"/> for Docker Hub, the registry's own page when there's
	/// a registry.
	/// </summary>
	public Uri PageUrl => Registry is not { } registry ? HubUrl : ImageLink.Page(registry, Repository);

	/// <summary>
	/// An image whose known architectures leave out amd64.
	/// </summary>
	public bool HasNoAmd64Build =>
		Architectures is { Count: > 0 } architectures
		&& !architectures.Contains("amd64");

	/// <summary>
	/// Written by hand so that Architectures is compared through DockerEquality.Same rather than by
	/// the record's default reference comparison of the list. Every field takes part, so rows that
	/// differ only in description or logo are unequal.
	/// </summary>
	public bool Equals(DockerHubImage? other) =>
		other is not null
		&& Namespace == other.Namespace
		&& Name == other.Name
		&& Description == other.Description
		&& Badge == other.Badge
		&& Stars == other.Stars
		&& Pulls == other.Pulls
		&& DockerEquality.Same(Architectures, other.Architectures)
		&& LogoUrl == other.LogoUrl
		&& Registry == other.Registry;

	/// <summary>
	/// Hashes only fields that Equals also compares, and leaves out the list, so two rows that are
	/// equal always hash the same.
	/// </summary>
	public override int GetHashCode() => HashCode.Combine(Namespace, Name, Registry, Stars, Pulls);
}
