using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DrataFen.Source.Containers;

/// <summary>
/// The engine's images: their records in images.json, their blobs (configs and layers, by digest)
/// in Blobs, and each one's root file system unpacked in the VM under /data/images/&lt;Key&gt;/rootfs
/// the first time a container needs it.
/// </summary>
internal sealed partial class ImageStore
{
	/// <summary>A digest that can name a blob file: nothing a registry or an archive says gets further.</summary>
	private static readonly Regex BlobDigest = new("^sha256:[a-f0-9]{64}\\z", RegexOptions.CultureInvariant);

	private readonly DockerEngine engine;
	private readonly object gate = new();
	private List<DockerImage>? images;

	public ImageStore(DockerEngine engine) => this.engine = engine;

	private ContainerPaths Paths => engine.Paths;

	public static string ContentDigest(byte[] data) => "sha256:" + Convert.ToHexStringLower(SHA256.HashData(data));

	/// <summary>Put a finished file where it belongs. A blob already there holds the same bytes.</summary>
	public static void Place(string temporary, string target) => File.Move(temporary, target, overwrite: true);

	/// <summary>The images, read from images.json the first time they're wanted.</summary>
	public IReadOnlyList<DockerImage> All
	{
		get { lock (gate) return [.. Loaded]; }
	}

	private List<DockerImage> Loaded => images ??= Read();

	private List<DockerImage> Read()
	{
		List<DockerImage> list = [];
		if (ImageFiles.ReadJson(Paths.Images) is not JsonArray records) return list;
		foreach (JsonObject record in records.OfType<JsonObject>())
		{
			// An image whose config blob is gone is dropped: no container could start from it.
			if (ImageJson.String(record["Id"]) is not { } id || !BlobDigest.IsMatch(id)
				|| ImageFiles.ReadJson(Paths.Blob(id)) is not JsonObject json) continue;
			list.Add(new DockerImage(id, json, ImageJson.Strings(record["Layers"]) ?? [],
				ImageJson.Strings(record["RepoTags"]) ?? [], ImageJson.Strings(record["RepoDigests"]) ?? [],
				ImageJson.Long(record["Size"]) ?? 0));
		}
		return list;
	}

	/// <summary>Write images.json; called under the lock.</summary>
	private void Save() =>
		ImageFiles.WriteAtomically(Paths.Images, Json.Data(ImageJson.ArrayOf(Loaded.Select(image => (JsonNode?)image.Record))));

	/// <summary>
	/// An image by its id, a unique prefix of it, or a name: "alpine", "alpine:3", "alpine@sha256:…".
	/// </summary>
	public DockerImage? Lookup(string nameOrId)
	{
		if (string.IsNullOrEmpty(nameOrId)) return null;
		lock (gate)
		{
			if (Loaded.FirstOrDefault(image => image.Id == nameOrId) is { } exact) return exact;
			if (Named(nameOrId) is { } name)
			{
				if (name.Digest is { } digest)
					return Loaded.FirstOrDefault(image => image.RepoDigests.Contains(name.FamiliarRepository + "@" + digest));
				if (Loaded.FirstOrDefault(image => image.RepoTags.Contains(name.Familiar)) is { } tagged) return tagged;
			}
			string hex = nameOrId.StartsWith("sha256:", StringComparison.Ordinal) ? nameOrId[7..] : nameOrId;
			if (hex.Length == 0 || !hex.All(char.IsAsciiHexDigitLower)) return null;
			// A prefix that fits two images names neither.
			List<DockerImage> matches = [.. Loaded.Where(image => image.Key.StartsWith(hex, StringComparison.Ordinal)).Take(2)];
			return matches.Count == 1 ? matches[0] : null;
		}
	}

	public DockerImage Find(string nameOrId) => Lookup(nameOrId) ?? throw new ContainerError("No such image: " + nameOrId, 404);

	private static ImageName? Named(string text)
	{
		try { return ImageName.Parse(text); }
		catch (ContainerError) { return null; }
	}

	/// <summary>The architecture the VM runs, as registries name it.</summary>
	private static string Architecture => RuntimeInformation.OSArchitecture == System.Runtime.InteropServices.Architecture.Arm64 ? "arm64" : "amd64";

	/// <summary>
	/// Fetch an image from its registry: the manifest (for this architecture when the registry has
	/// several), the config, and each layer not already here, saying how it goes as docker pull does.
	/// </summary>
	public DockerImage Pull(string reference, RegistryAuth auth, Action<JsonObject> progress, Func<bool> stop)
	{
		ImageName name = ImageName.Parse(reference);
		Registry registry = new(name, auth);
		progress(Status("Pulling from " + name.Repository, name.Digest ?? name.Tag ?? "latest"));
		Registry.Manifest manifest = registry.GetManifest(name.Reference);
		string manifestDigest = manifest.Digest;
		if (manifest.Json["manifests"] is JsonArray entries)
		{
			string architecture = Architecture;
			JsonObject? chosen = entries.OfType<JsonObject>().FirstOrDefault(entry => entry["platform"] is JsonObject platform
				&& ImageJson.String(platform["os"]) == "linux" && ImageJson.String(platform["architecture"]) == architecture);
			if (ImageJson.String(chosen?["digest"]) is not { } digest)
				throw new ContainerError($"no matching manifest for linux/{architecture} in the manifest list entries", 404);
			manifest = registry.GetManifest(digest);
		}
		if (ImageJson.String((manifest.Json["config"] as JsonObject)?["digest"]) is not { } configDigest || !BlobDigest.IsMatch(configDigest)
			|| manifest.Json["layers"] is not JsonArray layerList)
			throw new ContainerError("The registry's manifest for " + name.Familiar + " names no image.", 500);
		List<(string Digest, long Size)> layers = [.. layerList.Select(layer =>
			(ImageJson.String((layer as JsonObject)?["digest"]) ?? "", ImageJson.Long((layer as JsonObject)?["size"]) ?? 0))];
		if (layers.Any(layer => !BlobDigest.IsMatch(layer.Digest)))
			throw new ContainerError("The registry's manifest for " + name.Familiar + " names a layer that isn't a sha256 digest.", 500);

		byte[] config = registry.Blob(configDigest);
		if (Json.Parse(config) is not JsonObject json) throw new ContainerError("The registry's config for " + name.Familiar + " isn't JSON.", 500);
		if (ImageJson.String(json["os"]) is { } os && os != "linux")
			throw new ContainerError($"image operating system \"{os}\" cannot be used on this platform", 400);
		Directory.CreateDirectory(Paths.Blobs);
		ImageFiles.WriteAtomically(Paths.Blob(configDigest), config);

		List<(string Digest, long Size)> missing = [.. layers.Distinct().Where(layer => !File.Exists(Paths.Blob(layer.Digest)))];
		progress(new JsonObject { ["aux"] = new JsonObject { ["DrataFenDownloadBytes"] = missing.Sum(layer => layer.Size) } });
		foreach ((string digest, _) in layers.Distinct())
			progress(Status(missing.Any(layer => layer.Digest == digest) ? "Pulling fs layer" : "Already exists", ImageJson.Short(digest)));
		foreach ((string digest, long size) in missing)
		{
			string id = ImageJson.Short(digest);
			long current = 0;
			DateTime shown = default;
			registry.Download(digest, Paths.Blob(digest), bytes =>
			{
				current += bytes;
				// One message a tenth of a second is as often as anyone reads them.
				if (DateTime.UtcNow - shown < TimeSpan.FromMilliseconds(100) && current < size) return;
				shown = DateTime.UtcNow;
				progress(new JsonObject
				{
					["status"] = "Downloading",
					["progressDetail"] = new JsonObject { ["current"] = current, ["total"] = size },
					["id"] = id,
				});
			}, stop);
			progress(Status("Download complete", id));
			progress(Status("Pull complete", id));
		}

		bool newer;
		DockerImage image;
		lock (gate)
		{
			DockerImage? before = name.Digest is null ? Loaded.FirstOrDefault(each => each.RepoTags.Contains(name.Familiar)) : null;
			image = Loaded.FirstOrDefault(each => each.Id == configDigest) ?? Add(new DockerImage(configDigest, json,
				[.. layers.Select(layer => layer.Digest)], [], [], layers.Sum(layer => layer.Size)));
			newer = before != image;
			if (name.Digest is null) Name(image, name.Familiar);
			string repoDigest = name.FamiliarRepository + "@" + manifestDigest;
			if (!image.RepoDigests.Contains(repoDigest)) image.RepoDigests.Add(repoDigest);
			Save();
		}
		engine.Emit("image", "pull", name.Familiar, new Dictionary<string, string> { ["name"] = name.Familiar });
		progress(Status("Digest: " + manifestDigest));
		progress(Status((newer ? "Status: Downloaded newer image for " : "Status: Image is up to date for ") + name.Familiar));
		return image;
	}

	private DockerImage Add(DockerImage image)
	{
		Loaded.Add(image);
		return image;
	}

	/// <summary>Give an image a tag, taking it from whichever image had it; called under the lock.</summary>
	private void Name(DockerImage image, string familiar)
	{
		foreach (DockerImage other in Loaded.Where(other => other != image)) other.RepoTags.Remove(familiar);
		if (!image.RepoTags.Contains(familiar)) image.RepoTags.Add(familiar);
	}

	private static JsonObject Status(string status, string? id = null)
	{
		JsonObject message = new() { ["status"] = status };
		if (id is not null) message["id"] = id;
		return message;
	}

	/// <summary>POST /images/{name}/tag: the image also goes by repository:tag.</summary>
	public void Tag(string source, string repository, string? tag)
	{
		ImageName name = ImageName.Parse(repository);
		if (name.Digest is not null || name.Tag is not null && !string.IsNullOrEmpty(tag))
			throw new ContainerError("invalid reference format: " + repository, 400);
		string familiar = (string.IsNullOrEmpty(tag) ? name : name.WithTag(ImageName.Parse("x:" + tag).Tag!)).Familiar;
		DockerImage image;
		lock (gate)
		{
			image = Find(source);
			Name(image, familiar);
			Save();
		}
		engine.Emit("image", "tag", image.Id, new Dictionary<string, string> { ["name"] = familiar });
	}

	/// <summary>
	/// DELETE /images/{name}: a name that is one of several goes alone; the last name, or the id,
	/// takes the image with it, with its blobs that no other image shares and its folder in the VM.
	/// </summary>
	public JsonArray Remove(string nameOrId, bool force, Func<DockerImage, string?> usedBy)
	{
		JsonArray done = [];
		DockerImage? deleted = null;
		List<string> untagged = [];
		lock (gate)
		{
			DockerImage image = Find(nameOrId);
			ImageName? name = Named(nameOrId);
			if (name is not null && name.Digest is null && !image.RepoTags.Contains(name.Familiar)) name = null;
			if (name is not null && name.Digest is null && image.RepoTags.Count > 1)
			{
				// One name of several: untag it, and the image stays.
				image.RepoTags.Remove(name.Familiar);
				untagged.Add(name.Familiar);
			}
			else
			{
				if (name is null && image.RepoTags.Count > 1 && !force)
					throw new ContainerError($"conflict: unable to delete {ImageJson.Short(image.Id)} (must be forced) - image is referenced in multiple repositories", 409);
				if (usedBy(image) is { } container)
					throw new ContainerError(force
						? $"conflict: unable to delete {ImageJson.Short(image.Id)} (cannot be forced) - image is being used by running container {ImageJson.Prefix(container, 12)}"
						: $"conflict: unable to remove repository reference \"{nameOrId}\" (must force) - container {ImageJson.Prefix(container, 12)} is using its referenced image {ImageJson.Short(image.Id)}", 409);
				untagged.AddRange(image.RepoTags);
				untagged.AddRange(image.RepoDigests);
				Loaded.Remove(image);
				deleted = image;
			}
			Save();
		}
		foreach (string each in untagged)
		{
			done.Add(new JsonObject { ["Untagged"] = each });
			engine.Emit("image", "untag", deleted?.Id ?? each, new Dictionary<string, string> { ["name"] = each });
		}
		if (deleted is not null)
		{
			Forget(deleted);
			done.Add(new JsonObject { ["Deleted"] = deleted.Id });
			engine.Emit("image", "delete", deleted.Id, new Dictionary<string, string> { ["name"] = deleted.Id });
		}
		return done;
	}

	/// <summary>Delete a removed image's blobs that no image still has, and its folder in the VM.</summary>
	private void Forget(DockerImage image)
	{
		HashSet<string> kept;
		lock (gate) kept = [.. Loaded.SelectMany(other => other.Layers.Append(other.Id))];
		foreach (string digest in image.Layers.Append(image.Id).Where(digest => !kept.Contains(digest)))
			ImageFiles.TryDelete(Paths.Blob(digest));
		engine.Agent.RemoveInVm("/data/images/" + image.Key);
	}

	/// <summary>
	/// POST /images/prune: images no container uses; only the untagged ones unless all are asked for.
	/// </summary>
	public JsonObject Prune(bool all, Func<DockerImage, bool> used, Func<DockerImage, bool> selected)
	{
		List<DockerImage> gone;
		lock (gate)
		{
			gone = [.. Loaded.Where(image => (all || image.RepoTags.Count == 0) && !used(image) && selected(image))];
			foreach (DockerImage image in gone) Loaded.Remove(image);
			Save();
		}
		JsonArray deleted = [];
		long reclaimed = 0;
		foreach (DockerImage image in gone)
		{
			reclaimed += image.Layers.Append(image.Id).Select(digest => new FileInfo(Paths.Blob(digest))).Where(file => file.Exists).Sum(file => file.Length);
			Forget(image);
			foreach (string tag in image.RepoTags) deleted.Add(new JsonObject { ["Untagged"] = tag });
			deleted.Add(new JsonObject { ["Deleted"] = image.Id });
			engine.Emit("image", "delete", image.Id, new Dictionary<string, string> { ["name"] = image.Id });
		}
		return new JsonObject { ["ImagesDeleted"] = deleted, ["SpaceReclaimed"] = reclaimed };
	}

	/// <summary>
	/// Unpack an image's layers, bottom first, into /data/images/&lt;Key&gt;/rootfs in the VM, once:
	/// each layer's whiteouts delete what the layers below had, then its files go in. The VM reads
	/// the layer blobs from this PC's folder it shares.
	/// </summary>
	public void EnsureUnpacked(DockerImage image)
	{
		string folder = "/data/images/" + image.Key;
		List<string> steps =
		[
			"set -e",
			$"[ ! -d {folder}/rootfs ] || exit 0",
			$"rm -rf {folder}/unpacking; mkdir -p {folder}/unpacking; r={folder}/unpacking",
		];
		foreach (string layer in image.Layers)
		{
			steps.Add("f=" + ContainerAgent.Quote(ContainerFolders.VmPath(Paths.Blob(layer))));
			steps.Add("if gzip -t \"$f\" 2>/dev/null; then z=-z; else z=; fi");
			steps.Add("tar $z -tf \"$f\" | grep -E '(^|/)\\.wh\\.' | while IFS= read -r w; do d=$(dirname \"$w\"); b=$(basename \"$w\"); "
				+ "if [ \"$b\" = .wh..wh..opq ]; then [ ! -d \"$r/$d\" ] || find \"$r/$d\" -mindepth 1 -maxdepth 1 -exec rm -rf {} +; "
				+ "else rm -rf \"$r/$d/${b#.wh.}\"; fi; done");
			steps.Add("tar $z -xpf \"$f\" -C \"$r\" --numeric-owner");
			steps.Add("find \"$r\" -name '.wh.*' -exec rm -rf {} + 2>/dev/null || true");
		}
		steps.Add($"mv {folder}/unpacking {folder}/rootfs");
		// Two containers starting from one image unpack it once between them.
		lock (image) engine.Agent.Run(string.Join("\n", steps), "The image " + (image.RepoTags.FirstOrDefault() ?? ImageJson.Short(image.Id)) + " couldn't be unpacked");
	}
}
