using System.Text.Json.Nodes;
using DrataFen.Source.Containers;
using Xunit;

namespace DrataFen.Tests.Images;

/// <summary>Two registry stand-ins for the tests of this class: one open, one that wants an account.</summary>
public sealed class Registries : IDisposable
{
	internal RegistryStub Open { get; } = new();
	internal RegistryStub Private { get; } = new("robin:secret");

	public Registries() =>
		// Docker Hub's names go to the open stand-in, as the engine's setting has it.
		Environment.SetEnvironmentVariable("DRATAFEN_DOCKERHUB_MIRROR", Open.Address);

	public void Dispose()
	{
		Environment.SetEnvironmentVariable("DRATAFEN_DOCKERHUB_MIRROR", null);
		Open.Dispose();
		Private.Dispose();
	}
}

public sealed class ImageStoreTests(Registries registries) : IClassFixture<Registries>, IDisposable
{
	private readonly string root = Directory.CreateTempSubdirectory("dratafen-images-").FullName;
	private readonly List<string> removedInVm = [];
	private readonly List<string> events = [];

	private ImageStore Store() => new(new ContainerPaths(root), (_, _) => throw new InvalidOperationException("no VM in the tests"),
		removedInVm.Add, (type, action, _, _) => events.Add(type + " " + action));

	public void Dispose() => Directory.Delete(root, recursive: true);

	// The engine's pull: a Docker Hub name through the mirror setting, its progress, then the
	// image listed, inspected (by a store that reads images.json afresh) and removed with its blobs.
	[Fact]
	public void PulledImageIsListedInspectedAndRemoved()
	{
		string id = registries.Open.Add("library/hello", "1.0", "hello", "hello from the stand-in");
		List<JsonObject> progress = [];

		Store().Pull("hello:1.0", RegistryAuth.None, progress.Add, () => false);

		long announced = progress.Select(message => message["aux"]?["DrataFenDownloadBytes"]?.GetValue<long>()).Single(bytes => bytes is not null)!.Value;
		Assert.True(announced > 0);
		Assert.Contains(progress, message => message["status"]?.GetValue<string>() == "Pull complete");
		Assert.Equal("Status: Downloaded newer image for hello:1.0", progress[^1]["status"]?.GetValue<string>());

		ImageStore store = Store();
		DockerImage image = Assert.Single(store.All);
		Assert.Equal(id, image.Id);
		Assert.Equal(["hello:1.0"], image.RepoTags);
		Assert.Equal(announced, image.Size);
		Assert.Same(image, store.Lookup("hello:1.0"));
		Assert.Same(image, store.Lookup(image.Key[..12]));
		JsonObject inspect = store.Find("hello:1.0").Inspect();
		Assert.Equal("tests", inspect["Config"]?["Labels"]?["made.by"]?.GetValue<string>());
		Assert.All(image.Layers.Append(id), digest => Assert.True(File.Exists(new ContainerPaths(root).Blob(digest))));

		JsonArray removed = store.Remove("hello:1.0", force: false, _ => null);

		Assert.Equal(["hello:1.0", id], removed.Select(item => (item!["Untagged"] ?? item["Deleted"])!.GetValue<string>()).Where(text => !text.Contains('@')));
		Assert.Empty(Store().All);
		Assert.Empty(Directory.GetFiles(new ContainerPaths(root).Blobs));
		Assert.Equal(["/data/images/" + image.Key], removedInVm);
		Assert.Equal(["image pull", "image untag", "image untag", "image delete"], events);
	}

	// A name the registry doesn't have fails before any progress (so the route answers 404), and
	// leaves nothing behind.
	[Fact]
	public void NameTheRegistryLacksIsNotFound()
	{
		List<JsonObject> progress = [];

		ContainerError error = Assert.Throws<ContainerError>(() => Store().Pull("nothere:1.0", RegistryAuth.None, progress.Add, () => false));

		Assert.Equal(404, error.Status);
		Assert.Equal("manifest for nothere:1.0 not found: manifest unknown", error.Message);
		Assert.Empty(progress);
		Assert.Empty(Store().All);
	}

	// A registry that wants an account refuses a pull without one, with the way out in the message;
	// with the account, the sign-in is answered and the pull goes through.
	[Fact]
	public void RegistryThatRefusesWantsItsAccount()
	{
		string name = registries.Private.Address + "/private/app:2";
		string id = registries.Private.Add("private/app", "2", "app", "private");

		ContainerError refused = Assert.Throws<ContainerError>(() => Store().Pull(name, RegistryAuth.None, _ => { }, () => false));
		Assert.Equal(401, refused.Status);
		Assert.Contains("docker login " + registries.Private.Address, refused.Message);
		Assert.Empty(Store().All);

		Assert.Equal(id, Store().Pull(name, new RegistryAuth("robin", "secret"), _ => { }, () => false).Id);
	}

	// A layer whose bytes don't match its digest is refused, and neither it nor its partial file stays.
	[Fact]
	public void LayerWithWrongContentsIsRefused()
	{
		registries.Open.Add("library/broken", "1", "file", "the real bytes");
		JsonObject manifest = (JsonObject)JsonNode.Parse(File.ReadAllText(Path.Combine(registries.Open.Folder, "library", "broken", "manifests", "1")))!;
		string layer = manifest["layers"]![0]!["digest"]!.GetValue<string>();
		File.WriteAllText(Path.Combine(registries.Open.Folder, "blobs", layer.Replace(':', '-')), "other bytes");

		ContainerError error = Assert.Throws<ContainerError>(() => Store().Pull("broken:1", RegistryAuth.None, _ => { }, () => false));

		Assert.Contains("wrong contents", error.Message);
		string config = manifest["config"]!["digest"]!.GetValue<string>().Replace(':', '-');
		Assert.Equal([config], Directory.GetFiles(new ContainerPaths(root).Blobs).Select(Path.GetFileName));
		Assert.Empty(Store().All);
	}

	// Removing a name of several only untags it; the id needs force while names remain, and a
	// container made from the image keeps its last name.
	[Fact]
	public void RemoveUntagsBeforeItDeletes()
	{
		registries.Open.Add("library/twice", "1", "twice", "two names");
		ImageStore store = Store();
		DockerImage image = store.Pull("twice:1", RegistryAuth.None, _ => { }, () => false);
		store.Tag("twice:1", "example.com/team/twice", "v2");
		Assert.Equal(["twice:1", "example.com/team/twice:v2"], image.RepoTags);

		Assert.Equal(409, Assert.Throws<ContainerError>(() => store.Remove(image.Id, force: false, _ => null)).Status);
		JsonNode? untagged = Assert.Single(store.Remove("example.com/team/twice:v2", force: false, _ => null));
		Assert.Equal("example.com/team/twice:v2", untagged!["Untagged"]?.GetValue<string>());
		Assert.Equal(409, Assert.Throws<ContainerError>(() => store.Remove("twice:1", force: false, _ => "c0ffee")).Status);

		Assert.Equal(["twice:1"], Assert.Single(Store().All).RepoTags);
	}

	// The reference rules the engine reads names with: Docker Hub's short forms, ports, digests.
	[Fact]
	public void ImageNamesReadAsDockerReadsThem()
	{
		ImageName hub = ImageName.Parse("alpine");
		Assert.Equal(("docker.io", "library/alpine", "alpine", "alpine:latest", "latest"), (hub.Registry, hub.Repository, hub.FamiliarRepository, hub.Familiar, hub.Reference));
		ImageName local = ImageName.Parse("localhost:5000/team/app:v1");
		Assert.Equal(("localhost:5000", "team/app", "localhost:5000/team/app:v1"), (local.Registry, local.Repository, local.Familiar));
		Assert.Equal("docker.io", ImageName.Parse("index.docker.io/someone/tool").Registry);
		string digest = "sha256:" + new string('a', 64);
		Assert.Equal(digest, ImageName.Parse("alpine@" + digest).Reference);
		foreach (string bad in new[] { "Alpine", "alpine:", "alpine@sha256:abc", "a//b", "" })
			Assert.Equal(400, Assert.Throws<ContainerError>(() => ImageName.Parse(bad)).Status);
	}

	// A tag page's Link header that names the previous page first is followed to the next one.
	[Fact]
	public void TagListingFollowsTheNextLinkOnly()
	{
		Assert.Equal("/v2/app/tags/list?last=c&n=2", ContainerRegistry.NextPath(
			"</v2/app/tags/list?last=a&n=2>; rel=\"prev\", </v2/app/tags/list?last=c&n=2>; rel=\"next\""));
	}
}
