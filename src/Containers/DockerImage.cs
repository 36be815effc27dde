using System.Text.Json.Nodes;

namespace DrataFen.Source.Containers;

/// <summary>
/// One image the engine holds: its config blob (the id is that blob's digest), the names it goes
/// by, and the layer blobs its root file system is unpacked from, bottom first.
/// </summary>
internal sealed class DockerImage
{
	public DockerImage(string id, JsonObject json, List<string> layers, List<string> repoTags, List<string> repoDigests, long size)
	{
		Id = id;
		Json = json;
		Layers = layers;
		RepoTags = repoTags;
		RepoDigests = repoDigests;
		Size = size;
	}

	/// <summary>"sha256:" and the config blob's hash.</summary>
	public string Id { get; }

	/// <summary>The image's folder in the VM, /data/images/&lt;Key&gt;.</summary>
	public string Key => ImageJson.DropFirst(Id, "sha256:".Length);

	/// <summary>The whole config blob: architecture, os, created, config, rootfs, history.</summary>
	public JsonObject Json { get; }

	/// <summary>What a container starts from: Env, Cmd, Entrypoint, WorkingDir, ExposedPorts, Volumes….</summary>
	public JsonObject Config => Json["config"] as JsonObject ?? [];

	public Dictionary<string, string>? Labels => ImageJson.StringMap(Config["Labels"]);

	/// <summary>The layer blobs' digests, bottom first.</summary>
	public List<string> Layers { get; }

	/// <summary>Familiar names with their tags, "alpine:latest"; changed under the store's lock.</summary>
	public List<string> RepoTags { get; }

	public List<string> RepoDigests { get; }

	/// <summary>The layer blobs' bytes together.</summary>
	public long Size { get; }

	public string Created => ImageJson.String(Json["created"]) ?? DockerTime.Zero;

	/// <summary>The entry of images.json this image is kept as.</summary>
	public JsonObject Record => new()
	{
		["Id"] = Id,
		["Layers"] = ImageJson.Array(Layers),
		["RepoTags"] = ImageJson.Array(RepoTags),
		["RepoDigests"] = ImageJson.Array(RepoDigests),
		["Size"] = Size,
	};

	/// <summary>A row of GET /images/json.</summary>
	public JsonObject Summary(int containers) => new()
	{
		["Id"] = Id,
		["ParentId"] = "",
		["RepoTags"] = ImageJson.Array(RepoTags),
		["RepoDigests"] = ImageJson.Array(RepoDigests),
		["Created"] = ImageJson.UnixSeconds(Created),
		["Size"] = Size,
		["SharedSize"] = -1,
		["VirtualSize"] = Size,
		["Labels"] = ImageJson.Object(Labels ?? []),
		["Containers"] = containers,
	};

	/// <summary>GET /images/{name}/json.</summary>
	public JsonObject Inspect() => new()
	{
		["Id"] = Id,
		["RepoTags"] = ImageJson.Array(RepoTags),
		["RepoDigests"] = ImageJson.Array(RepoDigests),
		["Parent"] = "",
		["Comment"] = ImageJson.String(Json["comment"]) ?? "",
		["Created"] = Created,
		["DockerVersion"] = ImageJson.String(Json["docker_version"]) ?? "",
		["Author"] = ImageJson.String(Json["author"]) ?? "",
		["Config"] = Config.DeepClone(),
		["Architecture"] = ImageJson.String(Json["architecture"]) ?? "",
		["Variant"] = ImageJson.String(Json["variant"]),
		["Os"] = ImageJson.String(Json["os"]) ?? "linux",
		["Size"] = Size,
		["VirtualSize"] = Size,
		["GraphDriver"] = new JsonObject { ["Name"] = "overlay2", ["Data"] = null },
		["RootFS"] = new JsonObject
		{
			["Type"] = "layers",
			["Layers"] = ImageJson.Array(ImageJson.Strings((Json["rootfs"] as JsonObject)?["diff_ids"]) ?? []),
		},
		["Metadata"] = new JsonObject { ["LastTagTime"] = DockerTime.Zero },
	};
}
