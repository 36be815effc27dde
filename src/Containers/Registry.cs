using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DrataFen.Source.Containers;

/// <summary>
/// Talk to an OCI registry over its HTTP API: Docker Hub and every other registry a `FROM` got.
/// Pulls need no account; the places that also take accounts get a bearer token from the realm
/// the registry names, or the account as basic authentication.
/// </summary>
internal sealed partial class Registry
{
	/// <summary>A request's answer, not a transfer.</summary>
	private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(60);

	/// <summary>A transfer of data is timed per gap between parts, not for the whole of it.</summary>
	private static readonly TimeSpan ResourceTimeout = TimeSpan.FromHours(1);

	/// <summary>
	/// Decompression stays off so that digests are computed over the exact bytes the registry
	/// stored. Cookies stay off so that no session state carries between registries.
	/// </summary>
	private static readonly HttpClient Client = new(new SocketsHttpHandler
	{
		ConnectTimeout = RequestTimeout,
		UseCookies = false,
		AutomaticDecompression = DecompressionMethods.None,
		Proxy = new SystemProxy(),
		PooledConnectionIdleTimeout = TimeSpan.FromSeconds(60),
	})
	{ Timeout = ResourceTimeout, DefaultRequestHeaders = { { "User-Agent", "DrataFen/29.0.0-dratafen" } } };

	public static readonly string Accept = string.Join(", ",
		"application/vnd.oci.image.index.v1+json",
		"application/vnd.docker.distribution.manifest.list.v2+json",
		"application/vnd.oci.image.manifest.v1+json",
		"application/vnd.docker.distribution.manifest.v2+json");

	/// <summary>
	/// Matches each key="value" pair in a challenge. A value cannot contain a quote.
	/// </summary>
	private static readonly Regex ChallengeField = new("(\\w+)=\"([^\"]*)\"", RegexOptions.CultureInvariant);

	public sealed record Manifest(JsonObject Json, string Digest, string MediaType, int Size, byte[] Data);

	private readonly string baseAddress;
	private string? authorization;

	public ImageName Name { get; }
	public RegistryAuth Auth { get; }

	public Registry(ImageName name, RegistryAuth auth, bool push = false)
	{
		Name = name;
		Auth = auth;
		if (name.Registry == "docker.io")
		{
			// The mirror serves pulls only. A push always goes to Docker Hub itself, and the
			// mirror is reached over plain http.
			string mirror = push ? "" : Environment.GetEnvironmentVariable("DRATAFEN_DOCKERHUB_MIRROR") ?? "";
			baseAddress = mirror.Length == 0 ? "https://registry-1.docker.io" : "http://" + mirror;
		}
		else
		{
			// Registries on this machine are reached over http, and all others over https.
			baseAddress = (IsLoopback(name.Registry) ? "http" : "https") + "://" + name.Registry;
		}
	}

	/// <summary>
	/// Whether a registry's address is this machine itself, which needs no encryption.
	/// Every 127.0.0.0/8 address is loopback (RFC 1122): many projects serve the web and the
	/// registry on two different 127.x.y.z, which the framework's own test doesn't count.
	/// </summary>
	public static bool IsLoopback(string registry)
	{
		string host = registry;
		if (host.StartsWith('['))
		{
			int close = host.IndexOf(']');
			if (close < 0) return false;
			host = host[1..close];
		}
		else
		{
			int colon = host.IndexOf(':');
			if (colon >= 0)
			{
				// A second colon without brackets is an IPv6 address missing its brackets or is
				// malformed, and is never counted as loopback.
				if (host.LastIndexOf(':') != colon) return false;
				host = host[..colon];
			}
		}
		if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return true;
		int? quad = DottedQuad(host);
		if (quad is { } first) return first == 127;
		// Addresses with a zone index ('%') are refused before parsing. Only the IPv6 loopback
		// address itself counts.
		return host.Contains(':') && !host.Contains('%') && IPAddress.TryParse(host, out IPAddress? address)
			&& address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 && address.Equals(IPAddress.IPv6Loopback);
	}

	/// <summary>The first byte of an IPv4 address, or none for anything that isn't one.</summary>
	private static int? DottedQuad(string host)
	{
		string[] octets = host.Split('.');
		if (octets.Length != 4) return null;
		int[] bytes = new int[4];
		for (int i = 0; i < 4; i++)
		{
			string octet = octets[i];
			// Leading zeros, signs, and parts longer than three digits are rejected, so
			// "0127.0.0.1" is not read as an IPv4 address and gets no loopback exemption.
			if (octet.Length is < 1 or > 3 || !octet.All(char.IsAsciiDigit) || octet.Length > 1 && octet[0] == '0') return null;
			bytes[i] = int.Parse(octet, System.Globalization.CultureInfo.InvariantCulture);
			if (bytes[i] > 255) return null;
		}
		return bytes[0];
	}

	public Manifest GetManifest(string reference)
	{
		(var data, Answer answer) = Get("manifests/" + reference, Accept);
		if (Json.Parse(data) is not JsonObject manifest) throw new ContainerError("The registry's manifest isn't JSON.", 500);
		string digest = ImageStore.ContentDigest(data);
		// Only a reference that is a digest can be checked against the contents. A tag names no
		// hash to compare with.
		if (reference.StartsWith("sha256:", StringComparison.Ordinal) && digest != reference)
			throw new ContainerError("The registry sent " + reference + " with the wrong contents.", 500);
		// The registry's own digest header is preferred. The locally computed digest is used when
		// the header is absent.
		return new Manifest(manifest, answer.Value("Docker-Content-Digest") ?? digest,
			answer.Value("Content-Type") ?? "", data.Length, data);
	}

	public byte[] Blob(string digest)
	{
		(byte[] data, _) = Get("blobs/" + digest);
		if (ImageStore.ContentDigest(data) != digest) throw new ContainerError("The registry sent " + digest + " with the wrong contents.", 500);
		return data;
	}

	/// <summary>
	/// Fetch a blob into a file, checking its digest before it becomes the file: the file isn't
	/// trusted until every byte of it is there. Reporting, and stopping when asked to stop.
	/// </summary>
	public void Download(string digest, string target, Action<long>? onBytes = null, Func<bool>? stop = null)
	{
		// The partial file sits next to the target, hidden by its leading dot. Eight random
		// characters keep two downloads of the same target from sharing a partial file.
		string temporary = Path.Combine(Path.GetDirectoryName(target)!,
			$".{Path.GetFileName(target)}.{DockerID.Make()[..8]}.part");
		try
		{
			(_, string computed) = Send("blobs/" + digest, request => DownloadTask(request, temporary,
				onBytes ?? (_ => { }), stop ?? (() => false))).Item1 ?? throw new ContainerError("The registry " + Name.Registry + " gave no answer.", 500);
			// The computed hash is bare hex, so the algorithm prefix is added before comparing it
			// with the digest.
			if ("sha256:" + computed != digest)
				throw new ContainerError("The registry sent layer " + digest + " with the wrong contents.", 500);
			ImageStore.Place(temporary, target);
		}
		finally { ImageFiles.TryDelete(temporary); }
	}

	/// <summary>Put the account to work without asking for a manifest: the registry checks both at once.
	/// A 401 to the account sent as basic authentication is the account refused, with the registry's
	/// reason; a bearer token's realm has judged the account already (Authenticate).</summary>
	public void Login()
	{
		(byte[]? data, Answer answer) = Send<byte[]>("manifests/latest", DataTask, accept: Accept, allow: [401]);
		if (answer.StatusCode != 401 || authorization?.StartsWith("Basic ", StringComparison.Ordinal) != true) return;
		JsonObject? reason = ImageJson.Objects((Json.Parse(data!) as JsonObject)?["errors"]).FirstOrDefault();
		throw new ContainerError("unauthorized: " + (ImageJson.String(reason?["message"]) ?? "incorrect username or password"), 401);
	}

	/// <summary>Whether a blob is already here, so that pushing it needn't happen again.</summary>
	public bool HasBlob(string digest) => Send<byte[]>("blobs/" + digest, DataTask, method: "HEAD", allow: [404]).answer.StatusCode == 200;

	/// <summary>
	/// Send a blob whole, in one request, the file read straight off the disk.
	/// </summary>
	public void Upload(string digest, string file)
	{
		// The POST only opens an upload session. The blob itself goes in the PUT to the address
		// the registry returns.
		string? location = Send<byte[]>("blobs/uploads/", DataTask, method: "POST").answer.Value("Location")
			?? throw new ContainerError("The registry " + Name.Registry + " gave no address for the upload.", 500);
		// A Location that starts with '/' is relative to the registry, so it is joined to the base
		// address before being parsed.
		Uri where = Uri.TryCreate(location.StartsWith('/') ? baseAddress + location : location, UriKind.Absolute, out Uri? at)
			? at : throw new ContainerError("The registry " + Name.Registry + " gave no address for the upload.", 500);
		// Joins the digest onto whatever query the registry gave. "?a=1" gets "&digest=…", a bare
		// "?" gets "digest=…", and no query gets "?digest=…".
		Uri destination = new(where.AbsoluteUri + (where.Query.Length > 1 ? "&" : where.Query.Length == 1 ? "" : "?")
			+ "digest=" + Uri.EscapeDataString(digest));
		Send<byte[]>("", DataTask, method: "PUT", url: destination, configure: request =>
		{
			// FileShare.Delete lets the file be removed while it is being read. The stream is
			// owned by the request content and closes with it.
			request.Content = new StreamContent(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 1 << 20));
			request.Content.Headers.ContentType = new("application/octet-stream");
		});
	}

	/// <summary>Send a manifest under a tag, and say what digest the registry filed it under.</summary>
	public string PutManifest(byte[] data, string mediaType, string reference) =>
		Send<byte[]>("manifests/" + reference, DataTask, method: "PUT", configure: request =>
		{
			request.Content = new ByteArrayContent(data);
			request.Content.Headers.ContentType = new(mediaType);
		}).answer.Value("Docker-Content-Digest") ?? ImageStore.ContentDigest(data);

	private (byte[] data, Answer answer) Get(string path, string? accept = null) =>
		Send<byte[]>(path, DataTask, accept: accept)!;

	/// <summary>
	/// One request to the registry's `/v2/` API. The first goes out without an account; when the
	/// registry says it wants one, DrataFen signs in once and says the same request again.
	/// </summary>
	private (T? content, Answer answer) Send<T>(string path,
		Func<HttpRequestMessage, (T, Answer)> perform, string method = "GET",
		string? accept = null, Uri? url = null, int[]? allow = null, Action<HttpRequestMessage>? configure = null)
	{
		// Pull or push only chooses which error text a refusal becomes. The requests themselves
		// are sent the same way.
		bool pull = method == "GET" || method == "HEAD";
		Uri address = url ?? (Uri.TryCreate($"{baseAddress}/v2/{Name.Repository}/{path}", UriKind.Absolute, out Uri? here)
			? here : throw new ContainerError($"The registry {Name.Registry} can't be reached: {baseAddress} isn't an address.", 500));
		for (int attempt = 0; attempt < 2; attempt++)
		{
			using HttpRequestMessage request = new(new HttpMethod(method), address);
			configure?.Invoke(request);
			if (accept is not null) request.Headers.TryAddWithoutValidation("Accept", accept);
			// The header from an earlier sign-in stays on this instance and goes out with every
			// later request it makes.
			if (authorization is not null) request.Headers.TryAddWithoutValidation("Authorization", authorization);
			(T content, Answer answer) = perform(request);
			// Only the first 401 that carries a challenge leads to a sign-in. A second 401 after
			// signing in falls through to the error switch below, so a request goes out at most
			// twice.
			if (answer.StatusCode == 401 && attempt == 0
				&& answer.Value("WWW-Authenticate") is { } challenge)
			{ Authenticate(challenge); continue; }
			if (answer.StatusCode is >= 200 and < 300
				|| allow is not null && allow.Contains(answer.StatusCode)) return (content, answer);
			throw answer.StatusCode switch
			{
				401 or 403 when !pull => new ContainerError("denied: requested access to the resource is denied; docker login " + (Name.Registry == "docker.io" ? "" : Name.Registry) + " with an account that can push to " + Name.FamiliarRepository, 403),
				401 or 403 => new ContainerError("pull access denied for " + Name.FamiliarRepository + ", repository does not exist or may require 'docker login'", 404),
				404 when !pull => new ContainerError("The registry " + Name.Registry + " has no repository " + Name.FamiliarRepository + " to push to.", 404),
				404 => new ContainerError("manifest for " + Name.Familiar + " not found: manifest unknown", 404),
				429 => new ContainerError("toomanyrequests: the registry limits pulls; try again later, or docker login", 500),
				_ => new ContainerError("The registry answered " + answer.StatusCode + " for " + Name.Familiar + ".", 500),
			};
		}
		throw new ContainerError("The registry refused " + Name.Familiar + "'s credentials.", 401);
	}

	/// <summary>
	/// Answer the registry's question, same as its tool does: a bearer token from the realm the
	/// challenge names, plus the account when there is one, or the account as basic
	/// authentication when the registry runs its own sign-in and simply wants the account.
	/// </summary>
	private void Authenticate(string challenge)
	{
		if (challenge.StartsWith("basic", StringComparison.OrdinalIgnoreCase))
		{
			if (Auth.Username is not { } account)
				throw new ContainerError($"pull access denied for {Name.FamiliarRepository}: the registry needs an account; docker login {Name.Registry} first", 401);
			// Basic authentication needs no round trip. The header is simply kept, and the caller
			// sends the request again.
			authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(account + ":" + Auth.Password));
			return;
		}
		if (!challenge.StartsWith("bearer ", StringComparison.OrdinalIgnoreCase))
			throw new ContainerError("The registry asks for a sign-in DrataFen doesn't know: " + ImageJson.Prefix(challenge, 60), 500);
		Dictionary<string, string> fields = [];
		// If a field name appears twice, the later value wins.
		foreach (Match field in ChallengeField.Matches(challenge)) fields[field.Groups[1].Value] = field.Groups[2].Value;
		if (!Uri.TryCreate(fields.GetValueOrDefault("realm") ?? "", UriKind.Absolute, out Uri? realm))
			throw new ContainerError("The registry's sign-in has no address.", 500);
		string query = "service=" + Uri.EscapeDataString(fields.GetValueOrDefault("service") ?? "")
			+ "&scope=" + Uri.EscapeDataString(fields.GetValueOrDefault("scope") ?? ("repository:" + Name.Repository + ":pull"));
		using HttpRequestMessage request = new(HttpMethod.Get, new UriBuilder(realm) { Query = query }.Uri);
		// Anonymously unless there's an account: a registry refuses a stranger's bad
		// password where it would have given the repository away. The account only goes
		// to a realm over an encrypted connection, this machine itself, or the registry's own address.
		if (Auth.Username is { } username && MayCarryAccount(realm))
		{
			string basic = Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + Auth.Password));
			request.Headers.TryAddWithoutValidation("Authorization", "Basic " + basic);
		}
		(byte[] data, Answer answer) = DataTask(request);
		// Registries return the token as either "token" or "access_token", and both are accepted.
		// A non-200 status, a body that isn't JSON, or a missing token all count as a refusal.
		if (answer.StatusCode != 200 || Json.Parse(data) is not JsonObject body
			|| (ImageJson.String(body["token"]) ?? ImageJson.String(body["access_token"])) is not { } token)
			throw new ContainerError($"The registry refused the sign-in for {Name.FamiliarRepository}.", 401);
		authorization = "Bearer " + token;
	}

	/// <summary>Whether a sign-in realm may be given the account's password.</summary>
	private bool MayCarryAccount(Uri realm) =>
		realm.Scheme == Uri.UriSchemeHttps
		|| IsLoopback(realm.Authority)
		|| string.Equals(realm.GetLeftPart(UriPartial.Authority), baseAddress, StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// One exchange, the answer as data. The deadline covers the answer first and then each 
	/// part of what follows, so a transfer takes as long as it keeps moving.
	/// </summary>
	private (byte[] data, Answer answer) DataTask(HttpRequestMessage request)
	{
		using CancellationTokenSource deadline = new(request.Content is null ? RequestTimeout : ResourceTimeout);
		try
		{
			using HttpResponseMessage response = Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token).GetAwaiter().GetResult();
			using Stream reader = response.Content.ReadAsStream(deadline.Token);
			using MemoryStream data = new();
			// Data is read in 64 KiB parts, and each part restarts the deadline.
			byte[] buffer = new byte[1 << 16];
			while (true)
			{
				// The deadline restarts before every read, so a transfer fails only after a full
				// RequestTimeout with no data arriving. Until the headers arrive, the first
				// deadline set for the whole exchange applies instead.
				deadline.CancelAfter(RequestTimeout);
				int read = reader.ReadAsync(buffer, deadline.Token).AsTask().GetAwaiter().GetResult();
				if (read == 0) break;
				data.Write(buffer, 0, read);
			}
			// The whole body is held in memory, so this path suits manifests and small blobs.
			// Download streams to a file instead.
			return (data.ToArray(), Answer.Of(response));
		}
		catch (Exception exception) when (exception is HttpRequestException or IOException or OperationCanceledException)
		{ throw Unreachable(exception); }
	}

	private ContainerError Unreachable(Exception exception) => new(
		"The registry " + Name.Registry + " can't be reached: " + (exception is OperationCanceledException ? "The request timed out."
		: exception.InnerException is { } inner && inner.Message != exception.Message ? exception.Message + " " + inner.Message : exception.Message),
		500);

	private sealed record Answer(int StatusCode, Dictionary<string, string> Headers)
	{
		public string? Value(string name) => Headers.GetValueOrDefault(name);

		public static Answer Of(HttpResponseMessage response)
		{
			var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			// A header that repeats is joined with ", ". A content header with the same name as a
			// response header replaces it, and names match without regard to case.
			foreach (var pair in response.Headers.NonValidated) headers[pair.Key] = string.Join(", ", pair.Value);
			foreach (var pair in response.Content.Headers.NonValidated) headers[pair.Key] = string.Join(", ", pair.Value);
			return new Answer((int)response.StatusCode, headers);
		}
	}

	/// <summary>
	/// The system's proxy, bypassed for this machine's own addresses.
	/// </summary>
	private sealed class SystemProxy : IWebProxy
	{
		public ICredentials Credentials { get; set; } = System.Net.Http.HttpClient.DefaultProxy.Credentials ?? CredentialCache.DefaultCredentials;

		public Uri? GetProxy(Uri destination) => System.Net.Http.HttpClient.DefaultProxy.GetProxy(destination);

		/// <summary>
		/// Loopback destinations skip the proxy even when the system settings would send them
		/// through it.
		/// </summary>
		public bool IsBypassed(Uri host) => host.IsLoopback || System.Net.Http.HttpClient.DefaultProxy.IsBypassed(host);
	}
}
