using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using DrataFen.Source.Containers;
using DrataFen.Tests.Images;
using Xunit;

namespace DrataFen.Tests.Engine;

/// <summary>
/// Requests as a client writes them, parsed and answered by the engine's own connection loop.
/// The VM is never started: these routes answer from the engine's state.
/// </summary>
public sealed class RouterTests : IDisposable
{
	/// <summary>
	/// xUnit builds a new instance per test, so each test gets its own root and engine state.
	/// </summary>
	private readonly DirectoryInfo root = Directory.CreateTempSubdirectory();
	private readonly DockerEngine engine;

	public RouterTests()
	{
		var paths = new ContainerPaths(root.FullName);
		Directory.CreateDirectory(paths.Logs);
		// The VM's callback does nothing, and no route used here starts it.
		engine = new DockerEngine(paths, new ContainerVM(paths, () => ContainerSettings.Load(paths), _ => { }));
	}

	public void Dispose() => root.Delete(true);

	/// <summary>The engine's answers to what was sent, in order: status and body.</summary>
	private List<(int Status, string Body)> Send(params string[] requests)
	{
		var stream = new HttpParserTests.Duplex(string.Concat(requests));
		engine.Serve(stream, "a test");
		var answers = new List<(int, string)>();
		var text = stream.Text;
		while (text.Length > 0)
		{
			var head = text[..text.IndexOf("\r\n\r\n", StringComparison.Ordinal)];
			text = text[(head.Length + 4)..];
			var status = int.Parse(head.Split(' ')[1]);
			// The length is applied to characters of decoded text, which matches bytes only for
			// ASCII bodies.
			var length = head.Split("\r\n").FirstOrDefault(line => line.StartsWith("Content-Length: "))?["Content-Length: ".Length..];
			var body = "";
			if (length != null) { body = text[..int.Parse(length)]; text = text[body.Length..]; }
			else if (head.Contains("Transfer-Encoding: chunked"))
			{
				var end = text.IndexOf("0\r\n\r\n", StringComparison.Ordinal);
				body = text[..end];
				text = text[(end + 5)..];
			}
			answers.Add((status, body));
		}
		return answers;
	}

	private static string Get(string path) => $"GET {path} HTTP/1.1\r\nHost: docker\r\n\r\n";
	/// <summary>
	/// Content-Length counts UTF-8 bytes, not characters.
	/// </summary>
	private static string Post(string path, string json = "") => $"POST {path} HTTP/1.1\r\nHost: docker\r\nContent-Type: application/json\r\nContent-Length: {Encoding.UTF8.GetByteCount(json)}\r\n\r\n{json}";
	private static string Delete(string path) => $"DELETE {path} HTTP/1.1\r\nHost: docker\r\n\r\n";
	private static string Message(string body) => JsonNode.Parse(body)!["message"]!.GetValue<string>();

	/// <summary>
	/// This puts an exited container straight into the engine's table, without the create route.
	/// </summary>
	private DockerContainer Add(string name)
	{
		var container = DockerContainer.FromRecord(new JsonObject
		{
			["Id"] = DockerID.Make(), ["Name"] = name, ["Image"] = "alpine", ["ImageID"] = "sha256:" + DockerID.Make(), ["State"] = "exited",
		}, engine)!;
		// Taken under the engine's lock, which guards Containers.
		lock (engine.Lock) engine.Containers[container.Id] = container;
		return container;
	}

	[Fact]
	public void AnswersTheSystemRoutesAndUnknownPaths()
	{
		var answers = Send(Get("/_ping"), Get("/v1.47/version"), Get("/v1.47/nothing/here"));

		Assert.Equal((200, "OK"), answers[0]);
		Assert.Equal(HttpConnection.ApiVersion, JsonNode.Parse(answers[1].Body)!["ApiVersion"]!.GetValue<string>());
		Assert.Equal(404, answers[2].Status);
		// An unknown route is logged without its version prefix.
		Assert.Contains("GET /nothing/here", File.ReadAllText(engine.Paths.Unsupported));
	}

	// Dropping every capability keeps the ones added back by name, as docker does.
	[Fact]
	public void DroppingAllKeepsTheCapabilitiesAddedBack()
	{
		var container = DockerContainer.FromRecord(new JsonObject
		{
			["Id"] = DockerID.Make(), ["Name"] = "net", ["Image"] = "alpine", ["ImageID"] = "sha256:" + DockerID.Make(),
			["HostConfig"] = new JsonObject { ["CapDrop"] = new JsonArray("ALL"), ["CapAdd"] = new JsonArray("net_admin") },
		}, engine)!;

		// "ALL" is dropped, and "net_admin" comes back upper-cased with the CAP_ prefix.
		Assert.Equal(["CAP_NET_ADMIN"], container.Capabilities);
	}

	[Fact]
	public void ContainerRoutesFindByNameAndPrefixAndRefuseWhatTheyCant()
	{
		var web = Add("web");
		Add("db");

		// In order: a name filter on the list, inspect by a 10-character id prefix, a rename onto
		// a taken name, an unknown container, and a name starting with '-'.
		var answers = Send(
			Get("/v1.47/containers/json?all=1&filters=" + Uri.EscapeDataString("{\"name\":[\"web\"]}")),
			Get($"/containers/{web.Id[..10]}/json"),
			Post("/containers/web/rename?name=db"),
			Get("/containers/nope/json"),
			Post("/containers/web/rename?name=-bad"));

		Assert.Equal(200, answers[0].Status);
		Assert.Equal([web.Id], JsonNode.Parse(answers[0].Body)!.AsArray().Select(item => item!["Id"]!.GetValue<string>()));
		// The name comes back with a leading slash, as docker gives it.
		Assert.Equal("/web", JsonNode.Parse(answers[1].Body)!["Name"]!.GetValue<string>());
		Assert.Equal(409, answers[2].Status);
		Assert.Contains("\"/db\" is already in use", Message(answers[2].Body));
		Assert.Equal((404, "No such container: nope"), (answers[3].Status, Message(answers[3].Body)));
		Assert.Equal(400, answers[4].Status);
		// Neither refused rename changed the name.
		Assert.Equal("web", web.Name);
	}

	// An image in the store, as a pull leaves it: its config blob and its entry in images.json.
	private void Image(string tag)
	{
		// The image id is the config's content digest, so the blob's file name and the images.json
		// entry agree.
		var config = Encoding.UTF8.GetBytes("{\"config\":{\"Cmd\":[\"sh\"],\"Env\":[\"A=1\"]}}");
		var id = ImageStore.ContentDigest(config);
		Directory.CreateDirectory(engine.Paths.Blobs);
		File.WriteAllBytes(engine.Paths.Blob(id), config);
		// images.json is overwritten, so only this one image exists.
		File.WriteAllText(engine.Paths.Images, new JsonArray(new JsonObject { ["Id"] = id, ["RepoTags"] = new JsonArray(tag) }).ToJsonString());
	}

	[Fact]
	public void CreateMakesAContainerAndRefusesATakenNameAMissingImageOrNetwork()
	{
		Image("alpine:latest");

		// "alpine" finds the "alpine:latest" entry. nginx has none, and "backend" is not a
		// network.
		var answers = Send(
			Post("/v1.47/containers/create?name=web", "{\"Image\":\"alpine\",\"Labels\":{\"a\":\"b\"}}"),
			Post("/v1.47/containers/create?name=web", "{\"Image\":\"alpine\"}"),
			Post("/v1.47/containers/create", "{\"Image\":\"nginx\"}"),
			Post("/v1.47/containers/create", "{\"Image\":\"alpine\",\"NetworkingConfig\":{\"EndpointsConfig\":{\"backend\":{}}}}"),
			Get("/v1.47/containers/web/json"));

		Assert.Equal(201, answers[0].Status);
		var id = JsonNode.Parse(answers[0].Body)!["Id"]!.GetValue<string>();
		Assert.Equal(409, answers[1].Status);
		Assert.Contains($"is already in use by container \"{id}\"", Message(answers[1].Body));
		Assert.Equal((404, "No such image: nginx"), (answers[2].Status, Message(answers[2].Body)));
		Assert.Equal((404, "network backend not found"), (answers[3].Status, Message(answers[3].Body)));
		var inspected = JsonNode.Parse(answers[4].Body)!;
		Assert.Equal(id, inspected["Id"]!.GetValue<string>());
		// Created but not started. Cmd comes from the image config, since the request gave none.
		Assert.Equal("created", inspected["State"]!["Status"]!.GetValue<string>());
		Assert.Equal(["sh"], inspected["Config"]!["Cmd"]!.AsArray().Select(item => item!.GetValue<string>()));
		// The refused creates left no container behind.
		Assert.Single(engine.Containers);
	}

	[Fact]
	public void NetworkRoutesListThePredefinedAndRefuseUnknownOrTakenNames()
	{
		var answers = Send(
			Get("/networks?filters=" + Uri.EscapeDataString("{\"type\":[\"builtin\"]}")),
			Get("/networks/nope"),
			Post("/networks/create", "{\"Name\":\"bridge\"}"),
			Delete("/networks/host"),
			Post("/networks/nope/connect", "{\"Container\":\"web\"}"));

		// The builtin filter lists just the three predefined networks.
		Assert.Equal(["bridge", "host", "none"], JsonNode.Parse(answers[0].Body)!.AsArray().Select(item => item!["Name"]!.GetValue<string>()));
		Assert.Equal((404, "network nope not found"), (answers[1].Status, Message(answers[1].Body)));
		Assert.Equal((409, "network with name bridge already exists"), (answers[2].Status, Message(answers[2].Body)));
		// A predefined network can't be removed.
		Assert.Equal(403, answers[3].Status);
		Assert.Equal(404, answers[4].Status);
	}

	// The predefined bridge's 172.17.0.0/16 is taken: a new network gets another pool, and a
	// subnet inside it is refused.
	[Fact]
	public void NewNetworksKeepOffTheDefaultBridgesSubnet()
	{
		var answers = Send(
			Post("/networks/create", "{\"Name\":\"front\",\"IPAM\":{\"Config\":[{\"Subnet\":\"172.17.5.0/24\"}]}}"),
			Post("/networks/create", "{\"Name\":\"backend\"}"),
			Get("/networks/backend"));

		Assert.Equal((403, "invalid pool request: Pool overlaps with other one on this address space (172.17.0.0/16)"), (answers[0].Status, Message(answers[0].Body)));
		Assert.Equal(201, answers[1].Status);
		// With no subnet asked for, the pool given must be another one.
		Assert.NotEqual("172.17.0.0/16", JsonNode.Parse(answers[2].Body)!["IPAM"]!["Config"]![0]!["Subnet"]!.GetValue<string>());
	}

	// docker login to a registry that wants an account: a wrong password is refused with the
	// registry's reason, the right one is taken.
	[Fact]
	public void LoginRefusesAWrongPasswordAndTakesTheRightOne()
	{
		// The stub takes one user:password pair.
		using var registry = new RegistryStub("robin:secret");
		// The password goes in unescaped, which works only for plain values like these.
		string Account(string password) => $"{{\"username\":\"robin\",\"password\":\"{password}\",\"serveraddress\":\"{registry.Address}\"}}";

		var answers = Send(Post("/auth", Account("nope")), Post("/auth", Account("secret")));

		Assert.Equal((401, "unauthorized: authentication required"), (answers[0].Status, Message(answers[0].Body)));
		Assert.Equal((200, "Login Succeeded"), (answers[1].Status, JsonNode.Parse(answers[1].Body)!["Status"]!.GetValue<string>()));
	}

	[Fact]
	public void VolumeRoutesCreateListAndRefuse()
	{
		var answers = Send(
			Post("/volumes/create", "{\"Name\":\"data\",\"Labels\":{\"a\":\"b\"}}"),
			Get("/volumes?filters=" + Uri.EscapeDataString("{\"label\":[\"a=b\"]}")),
			Get("/volumes/nope"),
			Post("/volumes/create", "{\"Name\":\"-x\"}"));

		Assert.Equal(201, answers[0].Status);
		Assert.Equal("data", JsonNode.Parse(answers[1].Body)!["Volumes"]![0]!["Name"]!.GetValue<string>());
		Assert.Equal((404, "get nope: no such volume"), (answers[2].Status, Message(answers[2].Body)));
		// A volume name starting with '-' is refused.
		Assert.Equal(400, answers[3].Status);
		// Kept in state.json, which a new engine reads.
		Assert.Contains("\"data\"", File.ReadAllText(engine.Paths.State));
	}

	[Fact]
	public void ExecRoutesRefuseUnknownSessionsAndStoppedContainers()
	{
		Add("web");

		// Add leaves the container exited. An exec with a command is refused for that, and one
		// without Cmd is refused before it.
		var answers = Send(
			Get("/exec/nope/json"),
			Post("/containers/web/exec", "{\"Cmd\":[\"ls\"]}"),
			Post("/containers/web/exec", "{}"));

		Assert.Equal((404, "No such exec instance: nope"), (answers[0].Status, Message(answers[0].Body)));
		Assert.Equal(409, answers[1].Status);
		Assert.Contains("is not running", Message(answers[1].Body));
		Assert.Equal((400, "No exec command specified"), (answers[2].Status, Message(answers[2].Body)));
	}

	// A client that leaves an open events stream frees the connection: the stream doesn't wait for
	// an event to find out.
	[Fact]
	public async Task AnEventsStreamEndsWhenItsClientLeaves()
	{
		// A real socket, because Duplex can't show a client leaving. Shutdown(Send) below gives
		// the server end of input.
		using var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		using var client = new TcpClient();
		await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
		// Each await has a timeout, so a hang fails the test instead of blocking it.
		var accepted = await listener.AcceptSocketAsync().WaitAsync(TimeSpan.FromSeconds(10));
		var serving = Task.Run(() => engine.Serve(new NetworkStream(accepted, ownsSocket: true), "a test"));
		var stream = client.GetStream();
		await stream.WriteAsync(Encoding.ASCII.GetBytes(Get("/events")));
		var head = new byte[12];
		// Reading the status line shows the stream has begun before the client leaves.
		await stream.ReadExactlyAsync(head).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
		Assert.Equal("HTTP/1.1 200", Encoding.ASCII.GetString(head));

		client.Client.Shutdown(SocketShutdown.Send);

		// No event is emitted, so Serve can return only by noticing the client has gone.
		await serving.WaitAsync(TimeSpan.FromSeconds(20));
	}

	[Fact]
	public void EventsStreamWhatTheEngineDidAndMatchTheFilters()
	{
		// The since and until bounds are written as seconds since the Unix epoch, with one second
		// of slack each way. With until given, the stream ends, so Send gets a complete answer.
		var since = DateTime.UtcNow.AddSeconds(-1);
		Send(Post("/volumes/create", "{\"Name\":\"data\"}"));
		// A container event inside the range, which the type filter must leave out.
		engine.Emit("container", "start", "abc", new Dictionary<string, string> { ["name"] = "web" });
		var until = DateTime.UtcNow.AddSeconds(1);
		var range = $"since={(since - DateTime.UnixEpoch).TotalSeconds:0.000}&until={(until - DateTime.UnixEpoch).TotalSeconds:0.000}";

		var answer = Send(Get("/events?" + range + "&filters=" + Uri.EscapeDataString("{\"type\":[\"volume\"]}"))).Single();

		Assert.Equal(200, answer.Status);
		Assert.Contains("\"Action\":\"create\"", answer.Body);
		Assert.Contains("\"ID\":\"data\"", answer.Body);
		Assert.DoesNotContain("\"container\"", answer.Body);
	}
}
