using System.Text.RegularExpressions;

namespace DrataFen.Source.Containers;

/// <summary>
/// An image reference as the engine reads it: the registry it lives in ("docker.io" for Docker
/// Hub), the repository there (Docker Hub's implicit "library/" made explicit), and a tag or a
/// digest. The familiar forms are the short ones the docker CLI prints.
/// </summary>
internal sealed record ImageName(string Registry, string Repository, string? Tag, string? Digest)
{
	private static readonly Regex Component = new(@"^[a-z0-9]+((\.|_|__|-+)[a-z0-9]+)*\z", RegexOptions.CultureInvariant);
	private static readonly Regex TagPattern = new(@"^[A-Za-z0-9_][A-Za-z0-9_.-]{0,127}\z", RegexOptions.CultureInvariant);
	private static readonly Regex DigestPattern = new(@"^sha256:[a-f0-9]{64}\z", RegexOptions.CultureInvariant);
	private static readonly Regex RegistryPattern = new(@"^([a-zA-Z0-9]([a-zA-Z0-9.-]*[a-zA-Z0-9])?|\[[0-9a-fA-F:]+\])(:[0-9]{1,5})?\z", RegexOptions.CultureInvariant);

	/// <summary>The repository as the CLI shows it: no "docker.io/" and no "library/".</summary>
	public string FamiliarRepository => Registry != "docker.io" ? Registry + "/" + Repository
		: Repository.StartsWith("library/", StringComparison.Ordinal) ? Repository["library/".Length..] : Repository;

	/// <summary>The familiar repository with its tag or digest, "alpine:latest".</summary>
	public string Familiar => FamiliarRepository + (Digest is { } digest ? "@" + digest : ":" + (Tag ?? "latest"));

	/// <summary>What the registry's manifests are asked for: the digest, else the tag.</summary>
	public string Reference => Digest ?? Tag ?? "latest";

	/// <summary>The same repository under another tag.</summary>
	public ImageName WithTag(string tag) => this with { Tag = tag, Digest = null };

	/// <summary>Read a reference; a bad one is the caller's error (400).</summary>
	public static ImageName Parse(string reference)
	{
		string rest = reference;
		string? digest = null, tag = null;
		int at = rest.IndexOf('@');
		if (at >= 0)
		{
			digest = rest[(at + 1)..];
			rest = rest[..at];
			if (!DigestPattern.IsMatch(digest)) throw Invalid(reference);
		}
		// A colon after the last slash starts the tag; one before it belongs to the registry's port.
		int colon = rest.LastIndexOf(':');
		if (colon > rest.LastIndexOf('/'))
		{
			tag = rest[(colon + 1)..];
			rest = rest[..colon];
			if (!TagPattern.IsMatch(tag)) throw Invalid(reference);
		}
		string registry = "docker.io";
		int slash = rest.IndexOf('/');
		// The first part names a registry only when it looks like a host: a dot, a port, or localhost.
		if (slash > 0 && (rest[..slash].Contains('.') || rest[..slash].Contains(':') || rest[..slash] == "localhost" || rest[..slash].StartsWith('[')))
		{
			registry = rest[..slash];
			rest = rest[(slash + 1)..];
			if (!RegistryPattern.IsMatch(registry)) throw Invalid(reference);
			if (ImageLink.DockerHubHosts.Contains(registry)) registry = "docker.io";
		}
		if (rest.Length == 0 || rest.Length > 255 || !rest.Split('/').All(Component.IsMatch)) throw Invalid(reference);
		if (registry == "docker.io" && !rest.Contains('/')) rest = "library/" + rest;
		return new ImageName(registry, rest, tag, digest);
	}

	/// <summary>Throws when the reference isn't one.</summary>
	public static void Check(string reference) => _ = Parse(reference);

	private static ContainerError Invalid(string reference) =>
		new("invalid reference format: " + reference, 400);
}
