// A stand-in for Docker Hub, for the tests: a small working server of the search and tag calls that
// DrataFen's DockerHub.cs makes (api/search/v4, v1/search, v2/namespaces/.../tags[/tag] and
// v2/repositories/...), answered from the images it holds in a JSON file. It listens on 127.0.0.1 only.
// DockerHub.cs is pointed at it with DRATAFEN_DOCKER_HUB=http://127.0.0.1:<port>.
//
// Run: dotnet run stubs/DockerHub/hub.cs -- <images.json>
// It prints "listening <port>" once it serves, and stops when its input closes.
// The file holds [{ "id": "library/nginx", "description": "...", "badge": "official", "stars": 1, "pulls": 2,
//   "tags": [{ "name": "1.27", "updated": "2026-01-02T03:04:05Z", "architectures": ["amd64", "arm64"] }] }].
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

JsonArray images = JsonNode.Parse(File.ReadAllText(args[0])) as JsonArray ?? [];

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

string Text(JsonNode? node) => node is JsonValue value && value.TryGetValue(out string? text) ? text : "";
long Number(JsonNode? node) => node is JsonValue value && value.TryGetValue(out long number) ? number : 0;
int Query(HttpListenerRequest request, string name, int fallback) =>
    int.TryParse(request.QueryString[name], NumberStyles.None, CultureInfo.InvariantCulture, out int value) ? value : fallback;
JsonObject? Image(string id) => images.OfType<JsonObject>().FirstOrDefault(image => Text(image["id"]) == id);

// The images a query finds: every word in its id or description; none given lists the official ones.
List<JsonObject> Found(string query, bool officialOnly)
{
    string[] words = query.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    return [.. images.OfType<JsonObject>()
        .Where(image => !officialOnly || Text(image["badge"]) == "official")
        .Where(image => words.All(word => (Text(image["id"]) + " " + Text(image["description"])).ToLowerInvariant().Contains(word)))
        .OrderByDescending(image => words.Length > 0 && Text(image["id"]).Split('/')[^1] == words[0])
        .ThenByDescending(image => Number(image["pulls"]))];
}

JsonObject Tag(JsonObject tag) => new()
{
    ["name"] = Text(tag["name"]),
    ["last_updated"] = Text(tag["updated"]),
    ["images"] = new JsonArray([.. (tag["architectures"] as JsonArray ?? []).Select(architecture =>
        (JsonNode)new JsonObject { ["os"] = "linux", ["architecture"] = Text(architecture) })]),
};

(int, JsonNode) Answer(HttpListenerRequest request)
{
    string path = request.Url!.AbsolutePath;
    string[] parts = path.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
    if (path == "/api/search/v4")
    {
        string query = request.QueryString["query"] ?? "";
        var found = Found(query, query.Length == 0);
        int from = Query(request, "from", 0), size = Query(request, "size", 30);
        return (200, new JsonObject
        {
            ["total"] = found.Count,
            ["results"] = new JsonArray([.. found.Skip(from).Take(size).Select(image => (JsonNode)new JsonObject
            {
                ["id"] = Text(image["id"]),
                ["type"] = "image",
                ["short_description"] = Text(image["description"]),
                ["badge"] = Text(image["badge"]) is { Length: > 0 } badge ? badge : "none",
                ["star_count"] = Number(image["stars"]),
                ["raw_pull_count"] = Number(image["pulls"]),
                ["architectures"] = new JsonArray([.. (image["tags"] as JsonArray ?? []).OfType<JsonObject>()
                    .SelectMany(tag => (tag["architectures"] as JsonArray ?? []).Select(Text)).Distinct()
                    .Select(name => (JsonNode)new JsonObject { ["name"] = name })]),
            })]),
        });
    }
    if (path == "/v1/search")
    {
        var found = Found(request.QueryString["q"] ?? "", false);
        return (200, new JsonObject
        {
            ["num_results"] = found.Count,
            ["results"] = new JsonArray([.. found.Take(Query(request, "n", 25)).Select(image => (JsonNode)new JsonObject
            {
                ["name"] = Text(image["id"]),
                ["description"] = Text(image["description"]),
                ["is_official"] = Text(image["badge"]) == "official",
                ["star_count"] = Number(image["stars"]),
                ["pull_count"] = Number(image["pulls"]),
            })]),
        });
    }
    if (parts is ["v2", "namespaces", var space, "repositories", var name, "tags", .. var rest] && rest.Length <= 1
        && Image(space + "/" + name) is { } owner)
    {
        var tags = (owner["tags"] as JsonArray ?? []).OfType<JsonObject>().ToList();
        if (rest.Length == 1)
            return tags.FirstOrDefault(tag => Text(tag["name"]) == rest[0]) is { } one
                ? (200, Tag(one)) : (404, new JsonObject { ["message"] = "tag not found" });
        // Only the first page_size tags come back. Docker Hub pages with a page parameter and a
        // next link, which this stub ignores and leaves out.
        string filter = request.QueryString["name"] ?? "";
        var listed = tags.Where(tag => Text(tag["name"]).Contains(filter, StringComparison.Ordinal))
            .OrderByDescending(tag => Text(tag["updated"]), StringComparer.Ordinal).ToList();
        return (200, new JsonObject
        {
            ["count"] = listed.Count,
            ["results"] = new JsonArray([.. listed.Take(Query(request, "page_size", 10)).Select(tag => (JsonNode)Tag(tag))]),
        });
    }
    if (parts is ["v2", "repositories", .. var repository] && Image(string.Join('/', repository)) is { } described)
        return (200, new JsonObject { ["full_description"] = Text(described["description"]) });
    return (404, new JsonObject { ["message"] = "object not found" });
}

while (true)
{
    HttpListenerContext context = listener.GetContext();
    (int status, JsonNode body) = context.Request.HttpMethod == "GET" ? Answer(context.Request) : (405, new JsonObject { ["message"] = "method not allowed" });
    byte[] data = Encoding.UTF8.GetBytes(body.ToJsonString());
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json";
    context.Response.ContentLength64 = data.Length;
    context.Response.OutputStream.Write(data);
    context.Response.Close();
}
