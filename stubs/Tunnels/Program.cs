// A plain stand-in for tunnels\dratafen-tunnels.exe, the helper program that DrataFen's Tunnels.cs
// starts and that in the product embeds Tailscale's and Cloudflare's clients. This one makes no
// tunnel. It reads Tunnels.cs's JSON commands on standard input, one a line, answers each by its id,
// and reports the dial, tailscale and cloudflare events Tunnels.cs reads, each route following the
// last command for it. Its dial takes connections on loopback and joins each one straight to the host
// and port it asks for, so a "tailnet" name only works when this machine reaches it directly. It ends
// when its standard input closes.

using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
var gate = new object();
void Say(JsonObject message) { lock (gate) output.WriteLine(message.ToJsonString()); }

var dial = Option("--dial") ?? "tcp:127.0.0.1:0";
var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
var listener = new TcpListener(IPEndPoint.Parse(dial["tcp:".Length..]));
listener.Start();
_ = Task.Run(() => Dial(listener, token));
Say(new() { ["event"] = "dial", ["address"] = listener.LocalEndpoint.ToString(), ["token"] = token });

var signedIn = true;
JsonObject? tailscale = null;
while (Console.In.ReadLine() is { } line)
{
    JsonObject command;
    try { command = JsonNode.Parse(line) as JsonObject ?? throw new FormatException(); }
    catch (Exception e) when (e is FormatException or System.Text.Json.JsonException) { continue; }
    var id = command["id"]?.DeepClone();
    JsonNode? result = null;
    string? error = null;
    switch ((string?)command["do"])
    {
        case "tailscale":
            tailscale = command;
            break;
        case "login":
            signedIn = true;
            break;
        case "logout":
            signedIn = false;
            break;
        case "peers":
            // A tailnet of one: there is nobody else to list.
            result = new JsonArray();
            break;
        case "cloudflare":
            var on = (bool?)command["on"] == true;
            Say(on
                ? new() { ["event"] = "cloudflare", ["state"] = "running", ["connections"] = 0, ["version"] = "stand-in" }
                : new() { ["event"] = "cloudflare", ["state"] = "off" });
            break;
        default:
            error = $"The stand-in helper doesn't know “{(string?)command["do"]}”.";
            break;
    }
    Say(error is null ? new() { ["id"] = id, ["ok"] = true, ["result"] = result } : new() { ["id"] = id, ["ok"] = false, ["error"] = error });
    if ((string?)command["do"] is "tailscale" or "login" or "logout") Tailscale();
}
listener.Stop();
return 0;

// Where Tailscale stands after the last command: off, waiting for a sign-in, or running under the name asked for.
void Tailscale()
{
    if (tailscale is null || (bool?)tailscale["on"] != true) { Say(new() { ["event"] = "tailscale", ["state"] = "off" }); return; }
    var name = (string?)tailscale["hostname"] ?? Environment.MachineName.ToLowerInvariant();
    Say(signedIn
        ? new() { ["event"] = "tailscale", ["state"] = "running", ["name"] = name, ["dnsName"] = name, ["account"] = Environment.UserName }
        : new() { ["event"] = "tailscale", ["state"] = "needsLogin", ["name"] = name });
}

string? Option(string name)
{
    var at = Array.IndexOf(args, name);
    return at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
}

// Each connection starts with one line, {"token":…,"host":…,"port":…}, answered {"ok":true}, or
// {"ok":false,"code":…,"error":…} with the code DrataFen words its failures by (refused, notFound,
// timeout); after {"ok":true} the bytes go both ways between it and the host.
static async Task Dial(TcpListener listener, string token)
{
    while (true)
    {
        TcpClient client;
        try { client = await listener.AcceptTcpClientAsync(); }
        catch (Exception e) when (e is SocketException or ObjectDisposedException) { return; }
        _ = Task.Run(() => Join(client, token));
    }
}

static async Task Join(TcpClient client, string token)
{
    using (client)
    {
        var stream = client.GetStream();
        async Task Answer(JsonObject answer) => await stream.WriteAsync(Encoding.UTF8.GetBytes(answer.ToJsonString() + "\n"));
        JsonObject? asked = null;
        try { asked = JsonNode.Parse(await ReadLine(stream) ?? "") as JsonObject; }
        catch (System.Text.Json.JsonException) { }
        if (asked is null || (string?)asked["token"] != token || (string?)asked["host"] is not { } host || (int?)asked["port"] is not { } port)
        {
            await Answer(new() { ["ok"] = false, ["code"] = "refused", ["error"] = "not asked with this helper's token" });
            return;
        }
        using var target = new TcpClient();
        try { await target.ConnectAsync(host, port).WaitAsync(TimeSpan.FromSeconds(15)); }
        catch (Exception e) when (e is SocketException or TimeoutException)
        {
            var code = e is TimeoutException ? "timeout"
                : ((SocketException)e).SocketErrorCode == SocketError.ConnectionRefused ? "refused" : "notFound";
            await Answer(new() { ["ok"] = false, ["code"] = code, ["error"] = e.Message });
            return;
        }
        await Answer(new() { ["ok"] = true });
        var there = target.GetStream();
        await Task.WhenAny(stream.CopyToAsync(there), there.CopyToAsync(stream));
    }
}

// One line, read a byte at a time so nothing after it is taken from the stream.
static async Task<string?> ReadLine(NetworkStream stream)
{
    var bytes = new List<byte>();
    var one = new byte[1];
    while (bytes.Count < 1024 && await stream.ReadAsync(one) == 1)
    {
        if (one[0] == '\n') return Encoding.UTF8.GetString(bytes.ToArray());
        bytes.Add(one[0]);
    }
    return null;
}
