using System.Text.Json.Nodes;
using DrataFen.Source.Containers;
using Xunit;

namespace DrataFen.Tests.Containers;

// Search and tags as the tools and the command line ask for them, through ContainerActions, against
// the Docker Hub stand-in.
public class DockerHubTests : IDisposable
{
	private readonly DockerHubStub hub = new(new JsonArray
	{
		Image("library/redis", "An open source key-value store", "official", 900, ("7.4", "2026-10-01T00:00:00Z", ["amd64", "arm64"]), ("latest", "2026-10-01T00:00:00Z", ["amd64", "arm64"])),
		Image("acme/redis-tools", "Tools for redis", "none", 10, ("2.1", "2026-01-01T00:00:00Z", ["amd64"]), ("2.10", "2026-02-01T00:00:00Z", ["amd64"]),
			("3.0-rc1", "2026-03-01T00:00:00Z", ["amd64"]), ("edge", "2026-04-01T00:00:00Z", ["arm64"])),
		Image("acme/other", "Something else", "none", 5),
	});

	private readonly ContainerActions actions = new(null, new ContainerPaths(Path.GetTempPath()), MadeBy.Dratafen, () => true);

	private static JsonObject Image(string id, string description, string badge, long pulls, params (string Name, string Updated, string[] Architectures)[] tags) => new()
	{
		["id"] = id, ["description"] = description, ["badge"] = badge, ["pulls"] = pulls, ["stars"] = 1,
		["tags"] = new JsonArray([.. tags.Select(tag => (JsonNode)new JsonObject
		{
			["name"] = tag.Name, ["updated"] = tag.Updated, ["architectures"] = new JsonArray([.. tag.Architectures.Select(name => (JsonNode)name)]),
		})]),
	};

	public void Dispose() => hub.Dispose();

	// A search finds the images whose words match, the best match first, with its badge and architectures.
	[Fact]
	public void SearchFindsMatchingImages()
	{
		DockerHubPage page = actions.SearchImages("redis", 1);
		Assert.Equal(["redis", "acme/redis-tools"], page.Items.Select(image => image.Reference));
		Assert.Equal(2, page.Total);
		Assert.Null(page.Next);
		Assert.Equal(DockerHubImage.BadgeInfo.Official, page.Items[0].Badge);
		Assert.Equal(["amd64", "arm64"], page.Items[0].Architectures!);
	}

	// Tags come with their architectures; without "latest", the default is the highest plain version
	// that runs here: not the prerelease, not the arm-only tag, and 2.10 above 2.1.
	[Fact]
	public void TagsAndTheirDefault()
	{
		(string image, IReadOnlyList<DockerHubTag> tags, string defaultTag) = actions.ImageTags("acme/redis-tools", "");
		Assert.Equal("acme/redis-tools", image);
		Assert.Equal("2.10", defaultTag);
		Assert.Contains(tags, tag => tag.Name == "edge" && tag.Arm64 && !tag.Amd64);

		Assert.Equal(["2.10", "2.1"], actions.ImageTags("acme/redis-tools", "2.").Tags.Select(tag => tag.Name));
		Assert.Equal("latest", actions.ImageTags("redis", "").DefaultTag);
	}

	// A repository Docker Hub doesn't have answers no tags rather than failing.
	[Fact]
	public void MissingRepositoryHasNoTags()
	{
		Assert.Empty(actions.ImageTags("acme/nothing", "").Tags);
	}

	// While Containers is off, the MCP tools still search Docker Hub, and a tool that acts says it's off.
	[Fact]
	public void ToolsSearchWhileContainersIsOff()
	{
		var tools = new ContainerTools(paths: new ContainerPaths(Path.GetTempPath()), isTurnedOn: () => false);
		ContainerTools.Answer answer = tools.Call("dratafen_search_images", new JsonObject { ["query"] = "redis" });
		Assert.Equal(2, answer.Value["images"]!.AsArray().Count);
		var failure = Assert.Throws<ContainerToolFailure>(() => tools.Call("dratafen_start_container", new JsonObject { ["container"] = "web" }));
		Assert.StartsWith("Containers is off", failure.Message);
	}
}
