using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Text.Json.Nodes;

namespace DrataFen.Source.Containers;

// Images going out and coming in whole: docker push to a registry, docker save to an archive and
// docker load from one.
internal sealed partial class ImageStore
{
	/// <summary>
	/// Send an image to the registry its name is in: each blob the registry lacks, then a manifest
	/// naming them under the tag.
	/// </summary>
	public void Push(string reference, RegistryAuth auth, Action<JsonObject> progress)
	{
		ImageName name = ImageName.Parse(reference);
		DockerImage image = Find(name.Familiar);
		Registry registry = new(name, auth, push: true);
		progress(Status($"The push refers to repository [{name.Registry}/{name.Repository}]"));
		JsonArray layers = [];
		foreach (string digest in image.Layers)
		{
			string file = Paths.Blob(digest);
			string id = ImageJson.Short(digest);
			if (registry.HasBlob(digest)) progress(Status("Layer already exists", id));
			else
			{
				progress(Status("Pushing", id));
				registry.Upload(digest, file);
				progress(Status("Pushed", id));
			}
			// Layers pulled are compressed; layers loaded from a docker save may be plain tar.
			bool gzip = ImageFiles.Head(file, 2) is [0x1f, 0x8b];
			layers.Add(new JsonObject
			{
				["mediaType"] = "application/vnd.docker.image.rootfs.diff.tar" + (gzip ? ".gzip" : ""),
				["size"] = new FileInfo(file).Length,
				["digest"] = digest,
			});
		}
		string config = Paths.Blob(image.Id);
		if (!registry.HasBlob(image.Id)) registry.Upload(image.Id, config);
		const string mediaType = "application/vnd.docker.distribution.manifest.v2+json";
		byte[] manifest = Json.Data(new JsonObject
		{
			["schemaVersion"] = 2,
			["mediaType"] = mediaType,
			["config"] = new JsonObject
			{
				["mediaType"] = "application/vnd.docker.container.image.v1+json",
				["size"] = new FileInfo(config).Length,
				["digest"] = image.Id,
			},
			["layers"] = layers,
		});
		string tag = name.Tag ?? "latest";
		string pushed = registry.PutManifest(manifest, mediaType, tag);
		lock (gate)
		{
			string repoDigest = name.FamiliarRepository + "@" + pushed;
			if (!image.RepoDigests.Contains(repoDigest)) image.RepoDigests.Add(repoDigest);
			Save();
		}
		engine.Emit("image", "push", name.Familiar, new Dictionary<string, string> { ["name"] = name.Familiar });
		progress(Status($"{tag}: digest: {pushed} size: {manifest.Length}"));
		progress(new JsonObject
		{
			["progressDetail"] = new JsonObject(),
			["aux"] = new JsonObject { ["Tag"] = tag, ["Digest"] = pushed, ["Size"] = manifest.Length },
		});
	}

	/// <summary>
	/// GET /images/get: the images as an archive docker load reads, manifest.json and the blobs.
	/// A name given with its tag keeps that tag in the archive.
	/// </summary>
	public void Save(IReadOnlyList<string> names, Stream output)
	{
		List<(DockerImage Image, List<string> Tags)> chosen = [];
		foreach (string each in names)
		{
			DockerImage image = Find(each);
			ImageName? name = Named(each);
			string? tag = name is { Digest: null } && image.RepoTags.Contains(name.Familiar) ? name.Familiar : null;
			int index = chosen.FindIndex(entry => entry.Image == image);
			if (index < 0) chosen.Add((image, tag is null ? [] : [tag]));
			else if (tag is not null && !chosen[index].Tags.Contains(tag)) chosen[index].Tags.Add(tag);
		}
		static string Entry(string digest) => "blobs/sha256/" + ImageJson.DropFirst(digest, "sha256:".Length);
		using TarWriter writer = new(output, TarEntryFormat.Pax, leaveOpen: true);
		HashSet<string> written = [];
		foreach (string digest in chosen.SelectMany(entry => entry.Image.Layers.Prepend(entry.Image.Id)))
		{
			if (!written.Add(digest)) continue;
			using FileStream data = ImageFiles.OpenRead(Paths.Blob(digest));
			writer.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, Entry(digest)) { DataStream = data });
		}
		JsonArray manifest = [.. chosen.Select(entry => (JsonNode)new JsonObject
		{
			["Config"] = Entry(entry.Image.Id),
			["RepoTags"] = ImageJson.Array(entry.Tags),
			["Layers"] = ImageJson.Array(entry.Image.Layers.Select(Entry)),
		})];
		writer.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, "manifest.json") { DataStream = new MemoryStream(Json.Data(manifest)) });
		foreach (var (image, _) in chosen)
			engine.Emit("image", "save", image.Id, new Dictionary<string, string> { ["name"] = image.RepoTags.FirstOrDefault() ?? image.Id });
	}

	/// <summary>
	/// POST /images/load: the images of an archive docker save made (plain or gzipped), their
	/// blobs filed by digest. Says one line per image, as docker load does.
	/// </summary>
	public List<string> Load(string archive)
	{
		string folder = Path.Combine(Paths.Transfers, "load-" + DockerID.Make()[..8]);
		Directory.CreateDirectory(folder);
		try
		{
			using (FileStream file = ImageFiles.OpenRead(archive))
			{
				bool gzip = ImageFiles.Head(archive, 2) is [0x1f, 0x8b];
				using Stream input = gzip ? new GZipStream(file, CompressionMode.Decompress) : file;
				using TarReader reader = new(input);
				while (reader.GetNextEntry() is { } entry)
				{
					if (entry.EntryType is not (TarEntryType.RegularFile or TarEntryType.V7RegularFile)) continue;
					// Only names inside the folder are written: an archive can't reach anywhere else.
					if (ImageFiles.Within(folder, entry.Name) is not { } target) continue;
					Directory.CreateDirectory(Path.GetDirectoryName(target)!);
					entry.ExtractToFile(target, overwrite: true);
				}
			}
			if (ImageFiles.Within(folder, "manifest.json") is not { } manifestFile
				|| ImageFiles.ReadJson(manifestFile) is not JsonArray manifest)
				throw new ContainerError("The archive has no manifest.json: it isn't one docker save makes.", 400);
			Directory.CreateDirectory(Paths.Blobs);
			List<string> said = [];
			// A layer two images share is filed once, and the second finds it by its path.
			Dictionary<string, string> kept = [];
			foreach (JsonObject entry in manifest.OfType<JsonObject>())
			{
				string File(JsonNode? node) => ImageJson.String(node) is { } relative && ImageFiles.Within(folder, relative) is { } path
					&& (kept.ContainsKey(path) || System.IO.File.Exists(path)) ? path : throw new ContainerError("The archive's manifest names a file it doesn't have.", 400);
				string Keep(string path)
				{
					if (kept.TryGetValue(path, out string? known)) return known;
					string digest;
					using (FileStream data = ImageFiles.OpenRead(path))
						digest = "sha256:" + Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(data));
					if (!System.IO.File.Exists(Paths.Blob(digest))) Place(path, Paths.Blob(digest));
					return kept[path] = digest;
				}
				string configPath = File(entry["Config"]);
				if (ImageFiles.ReadJson(configPath) is not JsonObject json)
					throw new ContainerError("The archive's image config isn't JSON.", 400);
				List<string> layerFiles = [.. (entry["Layers"] as JsonArray ?? []).Select(File)];
				long size = layerFiles.Sum(path => new FileInfo(path).Length);
				List<string> layers = [.. layerFiles.Select(Keep)];
				string id = Keep(configPath);
				List<string> tags = [.. (ImageJson.Strings(entry["RepoTags"]) ?? []).Select(tag => ImageName.Parse(tag).Familiar)];
				DockerImage image;
				lock (gate)
				{
					image = Loaded.FirstOrDefault(each => each.Id == id) ?? Add(new DockerImage(id, json, layers, [], [], size));
					foreach (string tag in tags) Name(image, tag);
					Save();
				}
				engine.Emit("image", "load", id, new Dictionary<string, string> { ["name"] = tags.FirstOrDefault() ?? id });
				said.AddRange(tags.Count > 0 ? tags.Select(tag => "Loaded image: " + tag) : ["Loaded image ID: " + id]);
			}
			return said;
		}
		finally { ImageFiles.DeleteFolder(folder); }
	}
}
