using System.Formats.Tar;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;

namespace DrataFen.Source.Containers;

/// <summary>
/// The engine's image routes (list, inspect, pull, push, tag, remove, save, load, prune), the
/// registry sign-in, the classic build, BuildKit's session and gRPC calls, and the files of a
/// container as archives.
/// </summary>
internal sealed partial class DockerEngine
{
	partial void AddImageRoutes(List<Route> table) => table.AddRange(
	[
		On("GET", "/images/json", ListImages),
		On("POST", "/images/create", PullImage),
		On("POST", "/images/load", LoadImages),
		On("GET", "/images/get", call => SaveImages(call, call.Request.Query.GetValueOrDefault("names") ?? [])),
		On("POST", "/images/prune", PruneImages),
		On("GET", "/images/{*}/json", call => call.Answer(200, Images.Find(call[0]).Inspect())),
		On("GET", "/images/{*}/get", call => SaveImages(call, [call[0]])),
		On("POST", "/images/{*}/push", PushImage),
		On("POST", "/images/{*}/tag", call => { Images.Tag(call[0], call.Value("repo") ?? "", call.Value("tag")); call.Answer(201); }),
		On("DELETE", "/images/{*}", RemoveImage),
		On("POST", "/auth", Login),
		On("POST", "/build", Build),
		On("POST", "/session", call => NoBuildKitHere(call)),
		On("POST", "/grpc", call => NoBuildKitHere(call)),
		On("HEAD", "/containers/{}/archive", call => Archive(call, send: false)),
		On("GET", "/containers/{}/archive", call => Archive(call, send: true)),
		On("PUT", "/containers/{}/archive", PutArchive),
	]);

	/// <summary>How many containers are made from each image.</summary>
	private Dictionary<string, int> ImageUsers()
	{
		lock (Lock) return Containers.Values.GroupBy(container => container.ImageID).ToDictionary(group => group.Key, group => group.Count());
	}

	private void ListImages(Call call)
	{
		Dictionary<string, List<string>> filters = call.Request.Filters;
		Dictionary<string, int> users = ImageUsers();
		IEnumerable<DockerImage> images = Images.All;
		if (filters.GetValueOrDefault("dangling") is [var dangling, ..])
			images = images.Where(image => image.RepoTags.Count == 0 == (dangling is "true" or "1"));
		if (filters.GetValueOrDefault("label") is { } labels)
			images = images.Where(image => DockerLabels.Match(image.Labels ?? [], labels));
		if (filters.GetValueOrDefault("reference") is { } references)
			images = images.Where(image => references.Any(reference => image.RepoTags.Any(tag => System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(
				reference.Contains(':') ? reference : reference + ":*", tag, ignoreCase: false))));
		call.Answer(200, ImageJson.ArrayOf(images.OrderByDescending(image => image.Created, StringComparer.Ordinal)
			.Select(image => (JsonNode?)image.Summary(users.GetValueOrDefault(image.Id)))));
	}

	/// <summary>A progress line of a pull, push, load or build; the answer starts with the first one.</summary>
	private static void Say(Call call, JsonObject message)
	{
		if (!call.Connection.HasAnswered)
		{
			call.Connection.BeginStream(200, "application/json");
			call.Connection.WatchPeer();
		}
		call.Connection.Write([.. Json.Data(message), (byte)'\n']);
	}

	/// <summary>
	/// Runs an image job that reports as it goes. A failure before the first report is the
	/// answer's status; one after it is the stream's last message, as docker reads it.
	/// </summary>
	private static void Streamed(Call call, Action job)
	{
		try { job(); }
		catch (ContainerError error) when (call.Connection.HasAnswered)
		{
			Say(call, new JsonObject { ["errorDetail"] = new JsonObject { ["message"] = error.Message }, ["error"] = error.Message });
		}
		call.Connection.EndStream();
	}

	private static RegistryAuth Auth(Call call) => RegistryAuth.FromHeader(call.Request.Headers.GetValueOrDefault("x-registry-auth"));

	/// <summary>POST /images/create?fromImage=&amp;tag=: docker pull.</summary>
	private void PullImage(Call call)
	{
		if (call.Value("fromImage") is not { Length: > 0 } image)
			throw new ContainerError("DrataFen's engine pulls images: fromImage names the image (docker import isn't served).", 400);
		string reference = call.Value("tag") is { Length: > 0 } tag ? image + (tag.StartsWith("sha256:", StringComparison.Ordinal) ? "@" : ":") + tag : image;
		Streamed(call, () => Images.Pull(reference, Auth(call), message => Say(call, message), () => call.Connection.IsClosedByPeer, call.Value("platform")));
	}

	/// <summary>POST /images/{name}/push?tag=: docker push.</summary>
	private void PushImage(Call call)
	{
		string reference = call.Value("tag") is { Length: > 0 } tag ? call[0] + ":" + tag : call[0];
		Streamed(call, () => Images.Push(reference, Auth(call), message => Say(call, message)));
	}

	private void RemoveImage(Call call)
	{
		bool force = call.Flag("force");
		call.Answer(200, Images.Remove(call[0], force, image =>
		{
			// Forced, only a running container keeps its image.
			lock (Lock) return Containers.Values.FirstOrDefault(container => container.ImageID == image.Id && (!force || container.IsRunning))?.Id;
		}));
	}

	private void PruneImages(Call call)
	{
		Dictionary<string, List<string>> filters = call.Request.Filters;
		bool all = filters.GetValueOrDefault("dangling") is [var dangling, ..] && dangling is "false" or "0";
		string until = filters.GetValueOrDefault("until")?.LastOrDefault() ?? "";
		Dictionary<string, int> users = ImageUsers();
		call.Answer(200, Images.Prune(all, image => users.ContainsKey(image.Id), image =>
			DockerTime.Created(DockerTime.Parse(image.Created) ?? DateTime.MinValue, until)
			&& DockerLabels.Match(image.Labels ?? [], filters.GetValueOrDefault("label") ?? [])
			&& !DockerLabels.Excluded(image.Labels ?? [], filters.GetValueOrDefault("label!") ?? [])));
	}

	/// <summary>GET /images/get and /images/{name}/get: docker save, the archive sent as it's made.</summary>
	private void SaveImages(Call call, List<string> names)
	{
		// Every name is checked before the answer begins, so a wrong one is a 404.
		foreach (string name in names) Images.Find(name);
		call.Connection.BeginStream(200, "application/x-tar");
		using (Stream output = new ConnectionStream(call.Connection)) Images.Save(names, output);
		call.Connection.EndStream();
	}

	/// <summary>POST /images/load: docker load, from the archive in the body.</summary>
	private void LoadImages(Call call)
	{
		Directory.CreateDirectory(Paths.Transfers);
		string archive = Path.Combine(Paths.Transfers, "load-" + DockerID.Make()[..8] + ".tar");
		try
		{
			call.Body.Save(archive);
			List<(string Id, List<string> Tags)> loaded = Images.Load(archive);
			call.Connection.BeginStream(200, "application/json");
			foreach (var (id, tags) in loaded)
				foreach (string line in tags.Count > 0 ? tags.Select(tag => "Loaded image: " + tag) : ["Loaded image ID: " + id])
					call.Connection.Write([.. Json.Data(new JsonObject { ["stream"] = line + "\n" }), (byte)'\n']);
			call.Connection.EndStream();
		}
		finally { ImageFiles.TryDelete(archive); }
	}

	/// <summary>POST /auth: docker login, the account tried on its registry.</summary>
	private void Login(Call call)
	{
		JsonObject body = call.Body.Json();
		string server = ImageJson.NonEmpty(ImageJson.String(body["serveraddress"])) ?? "docker.io";
		// The CLI names Docker Hub by its old address, https://index.docker.io/v1/.
		string host = Uri.TryCreate(server, UriKind.Absolute, out Uri? url) && url.Host.Length > 0 ? url.Authority : server.TrimEnd('/');
		ImageName name = ImageName.Parse(host + "/library/hello-world");
		try { new Registry(name, RegistryAuth.From(body), push: true).Login(); }
		// The account was taken: the registry just has no such repository.
		catch (ContainerError error) when (error.Status == 404) { }
		call.Answer(200, new JsonObject { ["Status"] = "Login Succeeded", ["IdentityToken"] = "" });
	}

	/// <summary>
	/// docker build's BuildKit calls (/session, /grpc): builds go to DrataFen's builder instead, so
	/// each call gets gRPC's "unavailable", which tells the CLI so.
	/// </summary>
	private static void NoBuildKitHere(Call call)
	{
		call.Connection.Hijack(call.Request.WantsUpgrade, "application/grpc");
		GRPCErrorReply.Serve(call.Connection, [], "DrataFen builds with its builder \"dratafen\" (dratafen containers setup), or DOCKER_BUILDKIT=0 for the classic build");
		call.Connection.Close();
	}

	/// <summary>
	/// POST /build: the classic build. The context goes to the VM through the shared folder, buildkitd
	/// builds it, its progress is told as the classic builder's steps, and the image is loaded.
	/// </summary>
	private void Build(Call call)
	{
		Directory.CreateDirectory(Paths.Transfers);
		string id = DockerID.Make()[..12];
		string context = Path.Combine(Paths.Transfers, "build-" + id + ".tar");
		string output = Path.Combine(Paths.Transfers, "build-" + id + ".image.tar");
		try
		{
			call.Body.Save(context);
			string dockerfile = call.Value("dockerfile") is { Length: > 0 } given ? given : "Dockerfile";
			ClassicBuildLog log = new(Instructions(context, dockerfile));
			List<string> tags = [.. (call.Request.Query.GetValueOrDefault("t") ?? []).Select(tag => ImageName.Parse(tag).Familiar)];
			bool quiet = call.Flag("q");
			void Stream(string text) { if (!quiet) Say(call, new JsonObject { ["stream"] = text + "\n" }); }
			List<string> options = ["--opt filename=" + ContainerAgent.Quote(dockerfile)];
			foreach (var (key, value) in ImageJson.StringMap(Json.Parse(call.Value("buildargs") ?? "")) ?? [])
				options.Add("--opt " + ContainerAgent.Quote("build-arg:" + key + "=" + value));
			foreach (var (key, value) in ImageJson.StringMap(Json.Parse(call.Value("labels") ?? "")) ?? [])
				options.Add("--opt " + ContainerAgent.Quote("label:" + key + "=" + value));
			if (call.Value("target") is { Length: > 0 } target) options.Add("--opt target=" + ContainerAgent.Quote(target));
			if (call.Value("platform") is { Length: > 0 } platform) options.Add("--opt platform=" + ContainerAgent.Quote(platform));
			if (call.Flag("nocache")) options.Add("--no-cache");
			if (call.Flag("pull")) options.Add("--opt image-resolve-mode=pull");
			string folder = "/data/builds/" + id;
			string destination = "type=docker,dest=" + ContainerFolders.VmPath(output) + (tags.Count > 0 ? ",\"name=" + string.Join(',', tags) + "\"" : "");
			string command = $"mkdir -p {folder} && tar -xf {ContainerAgent.Quote(ContainerFolders.VmPath(context))} -C {folder} && "
				+ $"buildctl --addr unix://{BuildKitSocket} build --progress plain --frontend dockerfile.v0 --local context={folder} --local dockerfile={folder} "
				+ string.Join(' ', options) + " --output " + ContainerAgent.Quote(destination) + $" 2>&1; s=$?; rm -rf {folder}; exit $s";
			Streamed(call, () =>
			{
				List<string> said = [];
				int status;
				try
				{
					status = Agent.Shell(command, line =>
					{
						said.Add(line);
						foreach (string text in log.Lines(line)) Stream(text);
						return true;
					});
				}
				finally { meter.BuildChanged(); }
				if (status != 0)
					throw new ContainerError(said.LastOrDefault(line => line.Contains("ERROR", StringComparison.Ordinal)) is { } error
						? error[(error.IndexOf("ERROR", StringComparison.Ordinal))..] : "The build failed: status " + status, 500);
				foreach (string text in log.Rest()) Stream(text);
				var (image, _) = Images.Load(output).FirstOrDefault();
				if (image is null) throw new ContainerError("The build made no image.", 500);
				Stream("Successfully built " + ImageJson.Short(image));
				foreach (string tag in tags) Stream("Successfully tagged " + tag);
				Say(call, new JsonObject { ["aux"] = new JsonObject { ["ID"] = image } });
			});
		}
		finally
		{
			ImageFiles.TryDelete(context);
			ImageFiles.TryDelete(output);
		}
	}

	/// <summary>The Dockerfile's instructions as written, one a line: continuations joined, comments out.</summary>
	private static List<string> Instructions(string context, string dockerfile)
	{
		bool gzip = ImageFiles.Head(context, 2) is [0x1f, 0x8b];
		using FileStream file = ImageFiles.OpenRead(context);
		using Stream input = gzip ? new GZipStream(file, CompressionMode.Decompress) : file;
		using TarReader reader = new(input);
		string wanted = dockerfile.Replace('\\', '/').TrimStart('.', '/');
		while (reader.GetNextEntry() is { } entry)
		{
			if (entry.Name.Replace('\\', '/').TrimStart('.', '/') != wanted || entry.DataStream is null) continue;
			using StreamReader text = new(entry.DataStream, Encoding.UTF8);
			List<string> instructions = [];
			StringBuilder current = new();
			while (text.ReadLine() is { } line)
			{
				string trimmed = line.Trim();
				if (trimmed.StartsWith('#') || current.Length == 0 && trimmed.Length == 0) continue;
				bool continues = trimmed.EndsWith('\\');
				current.Append(current.Length > 0 && trimmed.Length > 0 ? " " : "").Append(continues ? trimmed[..^1].TrimEnd() : trimmed);
				if (continues) continue;
				if (current.Length > 0) instructions.Add(current.ToString());
				current.Clear();
			}
			if (current.Length > 0) instructions.Add(current.ToString());
			return instructions;
		}
		throw new ContainerError("Cannot locate specified Dockerfile: " + dockerfile, 400);
	}

	/// <summary>
	/// A container's files as the processes in it see them (its image, what it changed, its mounts),
	/// with the shell command given run there; stopped containers get their root mounted for it.
	/// </summary>
	private string InFiles(DockerContainer container, string command)
	{
		DockerImage image = Images.Lookup(container.ImageID) ?? throw new ContainerError("No such image: " + container.Image, 404);
		Images.EnsureUnpacked(image);
		string folder = container.Folder;
		return $"d={folder}; mkdir -p $d/upper $d/work $d/rootfs; mountpoint -q $d/rootfs || mount -t overlay overlay "
			+ $"-o lowerdir=/data/images/{image.Key}/rootfs,upperdir=$d/upper,workdir=$d/work $d/rootfs || exit 1; "
			+ container.FilesView + " " + command;
	}

	/// <summary>HEAD and GET /containers/{id}/archive?path=: a path's stat, and for GET its tar.</summary>
	private void Archive(Call call, bool send)
	{
		DockerContainer container = Container(call[0]);
		string path = ImageJson.NonEmpty(call.Value("path")) ?? throw new ContainerError("Bad parameter: path cannot be empty", 400);
		// 44 says the path isn't there; any other failure is the VM's.
		(string output, int status) = Agent.Shell(InFiles(container, "stat -c '%s %f %Y' -- " + ContainerAgent.Quote(path) + " 2>/dev/null || exit 44; "
			+ container.FilesView + " readlink -- " + ContainerAgent.Quote(path) + " 2>/dev/null; exit 0"));
		string[] lines = output.Split('\n');
		if (status == 44) throw new ContainerError($"Could not find the file {path} in container {container.Name}", 404);
		if (status != 0 || lines[0].Split(' ') is not [var size, var mode, var time])
			throw new ContainerError("The files of " + container.Name + " couldn't be read: " + output.Trim(), 500);
		int raw = int.Parse(mode, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
		// Go's file mode: the permission bits, and its own bits for a folder and a link.
		long goMode = (raw & 0x1FF) | ((raw & 0xF000) == 0x4000 ? 1L << 31 : 0) | ((raw & 0xF000) == 0xA000 ? 1L << 27 : 0);
		string trimmed = path.Length > 1 ? path.TrimEnd('/') : path;
		int slash = trimmed.LastIndexOf('/');
		string name = trimmed[(slash + 1)..] is { Length: > 0 } last ? last : ".";
		string parent = slash > 0 ? trimmed[..slash] : slash == 0 ? "/" : ".";
		string stat = Convert.ToBase64String(Json.Data(new JsonObject
		{
			["name"] = name == "." ? trimmed : name,
			["size"] = long.Parse(size, CultureInfo.InvariantCulture),
			["mode"] = goMode,
			["mtime"] = DockerTime.String(DateTime.UnixEpoch.AddSeconds(long.Parse(time, CultureInfo.InvariantCulture))),
			["linkTarget"] = lines.Length > 1 ? lines[1].Trim() : "",
		}));
		if (!send)
		{
			Head(call.Connection, 200, "application/json", 0, stat);
			return;
		}
		Directory.CreateDirectory(Paths.Transfers);
		string file = Path.Combine(Paths.Transfers, "archive-" + DockerID.Make()[..8] + ".tar");
		try
		{
			Agent.Run(InFiles(container, $"tar -c --numeric-owner -f - -C {ContainerAgent.Quote(parent)} -- {ContainerAgent.Quote(name)}")
				+ " > " + ContainerAgent.Quote(ContainerFolders.VmPath(file)), "The files couldn't be read from " + container.Name);
			using FileStream data = ImageFiles.OpenRead(file);
			if (Head(call.Connection, 200, "application/x-tar", data.Length, stat)) data.CopyTo(new ConnectionStream(call.Connection));
		}
		finally { ImageFiles.TryDelete(file); }
	}

	/// <summary>PUT /containers/{id}/archive?path=: the tar in the body unpacked at the path, owned by root unless asked otherwise.</summary>
	private void PutArchive(Call call)
	{
		DockerContainer container = Container(call[0]);
		string path = ImageJson.NonEmpty(call.Value("path")) ?? throw new ContainerError("Bad parameter: path cannot be empty", 400);
		Directory.CreateDirectory(Paths.Transfers);
		string received = Path.Combine(Paths.Transfers, "put-" + DockerID.Make()[..8] + ".tar");
		string owned = received + ".owned";
		try
		{
			call.Body.Save(received);
			string file = received;
			if (!call.Flag("copyUIDGID"))
			{
				try { TarOwner.Rewrite(received, owned, 0, 0); }
				catch (TarOwner.Failure failure) { throw new ContainerError(failure.Description, 400); }
				file = owned;
			}
			(string output, int status) = Agent.Shell(InFiles(container, $"test -d {ContainerAgent.Quote(path)} || exit 44; "
				+ container.FilesView + $" tar -x --numeric-owner -f - -C {ContainerAgent.Quote(path)}")
				+ " < " + ContainerAgent.Quote(ContainerFolders.VmPath(file)) + " 2>&1");
			if (status == 44) throw new ContainerError($"Could not find the file {path} in container {container.Name}", 404);
			if (status != 0) throw new ContainerError("The files couldn't be written to " + container.Name + ": " + output.Trim(), 500);
			call.Answer(200);
		}
		finally
		{
			ImageFiles.TryDelete(received);
			ImageFiles.TryDelete(owned);
		}
	}

	/// <summary>An answer's head with the path's stat, which docker cp reads; the body follows as is.</summary>
	private static bool Head(HttpConnection connection, int status, string type, long length, string stat) =>
		connection.Write(Encoding.ASCII.GetBytes($"HTTP/1.1 {status} OK\r\nApi-Version: {ApiVersion}\r\nServer: Docker/{Version} (linux)\r\n"
			+ $"Content-Type: {type}\r\nContent-Length: {length.ToString(CultureInfo.InvariantCulture)}\r\nX-Docker-Container-Path-Stat: {stat}\r\n\r\n"));

	partial void ImageDiskUsage(ref (IEnumerable<JsonObject>? Images, long LayersSize, long? Reclaimable) usage)
	{
		IReadOnlyList<DockerImage> all = Images.All;
		Dictionary<string, int> users = ImageUsers();
		var (shared, size, reclaimable) = DockerDiskUsage.SharedSizes(all.ToDictionary(image => image.Id, image => image.Layers),
			all.Where(image => users.ContainsKey(image.Id)).Select(image => image.Id),
			digest => new FileInfo(Paths.Blob(digest)) is { Exists: true } file ? file.Length : 0);
		usage = (all.Select(image =>
		{
			JsonObject summary = image.Summary(users.GetValueOrDefault(image.Id));
			summary["SharedSize"] = shared.GetValueOrDefault(image.Id);
			return summary;
		}), size, reclaimable);
	}

	/// <summary>Writes to the answer: each write a chunk of a streamed answer, or raw bytes after a head.</summary>
	private sealed class ConnectionStream(HttpConnection connection) : Stream
	{
		public override bool CanRead => false;
		public override bool CanSeek => false;
		public override bool CanWrite => true;
		public override long Length => throw new NotSupportedException();
		public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
		public override void Flush() { }
		public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
		public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
		public override void SetLength(long value) => throw new NotSupportedException();

		public override void Write(byte[] buffer, int offset, int count)
		{
			if (count > 0 && !connection.Write(buffer[offset..(offset + count)]))
				throw new IOException("The client has gone.");
		}
	}
}
