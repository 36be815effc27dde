// A stand-in for a container registry (Docker Hub, or any other), for the tests: a small working
// server of the registry HTTP API calls DrataFen's engine makes (Registry.cs), from the blobs and
// manifests it holds in a folder. It listens on 127.0.0.1 only.
//
// Run: dotnet run stubs/Registry/registry.cs -- <folder> [--user name:password]
// It prints "listening <port>" once it serves, and stops when its input closes.
// The folder holds blobs/sha256-<hex> and <repository>/manifests/<tag>; pushes add to it.
// With --user, every request needs that account as basic authentication.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

string folder = Path.GetFullPath(args[0]);
string? account = args.Length > 2 && args[1] == "--user" ? "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(args[2])) : null;
Directory.CreateDirectory(Path.Combine(folder, "blobs"));

TcpListener probe = new(IPAddress.Loopback, 0);
probe.Start();
int port = ((IPEndPoint)probe.LocalEndpoint).Port;
probe.Stop();
HttpListener listener = new();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine("listening " + port);
Console.Out.Flush();
new Thread(() => { Console.In.ReadToEnd(); Environment.Exit(0); }) { IsBackground = true }.Start();

string Digest(byte[] data) => "sha256:" + Convert.ToHexStringLower(SHA256.HashData(data));
string BlobPath(string digest) => Path.Combine(folder, "blobs", digest.Replace(':', '-'));
bool IsDigest(string text) => text.Length == 71 && text.StartsWith("sha256:") && text[7..].All(char.IsAsciiHexDigitLower);

while (true)
{
	HttpListenerContext context = listener.GetContext();
	ThreadPool.QueueUserWorkItem(_ =>
	{
		try { Serve(context.Request, context.Response); }
		catch (Exception error) { Console.Error.WriteLine(error); }
		finally { context.Response.Close(); }
	});
}

void Serve(HttpListenerRequest request, HttpListenerResponse response)
{
	response.Headers["Docker-Distribution-API-Version"] = "registry/2.0";
	if (account is not null && request.Headers["Authorization"] != account)
	{
		response.Headers["WWW-Authenticate"] = "Basic realm=\"registry\"";
		Error(response, 401, "UNAUTHORIZED", "authentication required");
		return;
	}
	string path = request.Url!.AbsolutePath;
	if (path is "/v2/" or "/v2") { Send(response, 200, "application/json", "{}"u8.ToArray(), request.HttpMethod == "HEAD"); return; }
	if (!path.StartsWith("/v2/")) { Error(response, 404, "NAME_UNKNOWN", "not a registry path"); return; }
	string rest = path[4..];
	int manifests = rest.LastIndexOf("/manifests/");
	int blobs = rest.LastIndexOf("/blobs/");
	if (manifests > 0)
	{
		string repository = rest[..manifests], reference = rest[(manifests + 11)..];
		if (repository.Contains("..") || reference.Contains('/') || reference.Contains("..")) { Error(response, 400, "NAME_INVALID", "invalid name"); return; }
		string folderOf = Path.Combine(folder, repository, "manifests");
		if (request.HttpMethod == "PUT")
		{
			byte[] data = ReadBody(request);
			Directory.CreateDirectory(folderOf);
			File.WriteAllBytes(Path.Combine(folderOf, reference.Replace(':', '-')), data);
			response.Headers["Docker-Content-Digest"] = Digest(data);
			Send(response, 201, null, [], false);
			return;
		}
		byte[]? manifest = null;
		if (IsDigest(reference))
			manifest = Directory.Exists(folderOf) ? Directory.GetFiles(folderOf).Select(File.ReadAllBytes).FirstOrDefault(data => Digest(data) == reference) : null;
		else if (File.Exists(Path.Combine(folderOf, reference)))
			manifest = File.ReadAllBytes(Path.Combine(folderOf, reference));
		if (manifest is null) { Error(response, 404, "MANIFEST_UNKNOWN", "manifest unknown"); return; }
		string type = (JsonNode.Parse(manifest) as JsonObject)?["mediaType"]?.GetValue<string>() ?? "application/vnd.oci.image.manifest.v1+json";
		response.Headers["Docker-Content-Digest"] = Digest(manifest);
		Send(response, 200, type, manifest, request.HttpMethod == "HEAD");
		return;
	}
	if (blobs > 0)
	{
		string what = rest[(blobs + 7)..];
		if (what.StartsWith("uploads"))
		{
			if (request.HttpMethod == "POST")
			{
				response.Headers["Location"] = "/v2/" + rest[..blobs] + "/blobs/uploads/" + Guid.NewGuid().ToString("N");
				Send(response, 202, null, [], false);
				return;
			}
			// Any method but POST on an upload URL is taken as the closing PUT. A PATCH chunk,
			// which registries accept, has no digest here and gets 400.
			string digest = request.QueryString["digest"] ?? "";
			byte[] data = ReadBody(request);
			if (!IsDigest(digest) || Digest(data) != digest) { Error(response, 400, "DIGEST_INVALID", "digest did not match"); return; }
			File.WriteAllBytes(BlobPath(digest), data);
			response.Headers["Docker-Content-Digest"] = digest;
			Send(response, 201, null, [], false);
			return;
		}
		if (!IsDigest(what) || !File.Exists(BlobPath(what))) { Error(response, 404, "BLOB_UNKNOWN", "blob unknown to registry"); return; }
		response.Headers["Docker-Content-Digest"] = what;
		Send(response, 200, "application/octet-stream", File.ReadAllBytes(BlobPath(what)), request.HttpMethod == "HEAD");
		return;
	}
	// Paths that registries also serve, such as tags/list and _catalog, end here with 404 in this
	// stub.
	Error(response, 404, "NAME_UNKNOWN", "repository name not known to registry");
}

static byte[] ReadBody(HttpListenerRequest request)
{
	using MemoryStream data = new();
	request.InputStream.CopyTo(data);
	return data.ToArray();
}

static void Send(HttpListenerResponse response, int status, string? type, byte[] data, bool head)
{
	response.StatusCode = status;
	if (type is not null) response.ContentType = type;
	response.ContentLength64 = data.Length;
	if (!head) response.OutputStream.Write(data);
}

static void Error(HttpListenerResponse response, int status, string code, string message) =>
	Send(response, status, "application/json", Encoding.UTF8.GetBytes(
		new JsonObject { ["errors"] = new JsonArray(new JsonObject { ["code"] = code, ["message"] = message }) }.ToJsonString()), false);
