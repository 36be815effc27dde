/*
 * Talks HTTP/1.1 to the container engine over the connection named by pipe, opening one
 * DockerConnection per call and never reusing it. Request buffers the whole answer under a 64 MiB
 * cap. Stream hands body pieces to a callback and can be cancelled through a DockerStreamHandle.
 * Upgrade asks for a protocol upgrade and returns the hijacked stream. All three build the body
 * with Encode and the request line and headers with Head.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.IO;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;

namespace DrataFen.Source.Containers;

internal static class DockerClient
{
    /// <summary>
    /// 64 MiB (64 × 1024 × 1024) ceiling for any answer body held in memory.
    /// </summary>
    public const int BodyLimit = 67108864;
    /// <summary>
    /// Connecting never waits longer than this many seconds, whatever the overall timeout.
    /// </summary>
    private const double ConnectTimeout = 5;

    /// <summary>
    /// Shares the project's JSON settings but drops null-valued properties from request bodies.
    /// </summary>
    private static readonly JsonSerializerOptions EncodeOptions = new JsonSerializerOptions(Json.Options)
        { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    /// <summary>
    /// Sends one request and returns the response with its whole body; timeout, in seconds, bounds
    /// the entire exchange, while connecting is limited to the shorter of timeout and 5 seconds.
    /// </summary>
    public static DockerResponse Request(
        string method,
        string path,
        string pipe,
        IEnumerable<(string name, string value)> query = null,
        object json = null,
        double timeout = 10)
    {
        byte[] body = Encode(json);
        using var connection = new DockerConnection(pipe, Math.Min(timeout, ConnectTimeout), CancellationToken.None);
        connection.Deadline = DockerConnection.Uptime + timeout;
        connection.Write(Head(method, path, query, body, json != null, false).Concat(body).ToArray());
        DockerResponse response = connection.ReadHead();
        using var data = new MemoryStream();
        connection.ReadBody(response, method, piece =>
        {
            data.Write(piece);
            // Exceeding the cap aborts with DockerClientError.Io rather than truncating the body.
            if (data.Length > BodyLimit)
                throw new DockerClientError.Io("The container engine's answer is too big.");
            return true;
        });
        return response with { Body = data.ToArray() };
    }

    /// <summary>
    /// Streams the body to onData, whose return value says whether to keep reading. timeout limits
    /// only connecting and receiving the head; null leaves the head unbounded. A non-success answer
    /// is buffered and returned instead of streamed, so onHead and onData run only on success.
    /// </summary>
    public static DockerResponse Stream(
        string method,
        string path,
        string pipe,
        Func<byte[], bool> onData,
        IEnumerable<(string name, string value)> query = null,
        object json = null,
        DockerStreamHandle handle = null,
        double? timeout = null,
        Action<DockerResponse> onHead = null)
    {
        handle ??= new DockerStreamHandle();
        byte[] body = Encode(json);
        using var connection = new DockerConnection(pipe, Math.Min(timeout ?? ConnectTimeout, ConnectTimeout), handle.Token);
        // A handle cancelled before the request is written fails without sending anything.
        if (handle.IsCancelled) throw new OperationCanceledException();
        DockerResponse pending = null;
        try
        {
            connection.Deadline = timeout.HasValue ? DockerConnection.Uptime + timeout.Value : null;
            connection.Write(Head(method, path, query, body, json != null, false).Concat(body).ToArray());
            DockerResponse response = connection.ReadHead();
            // The deadline is lifted once the head arrives, so long streams such as logs aren't
            // cut off.
            connection.Deadline = null;
            pending = response;
            if (!response.IsSuccess)
            {
                using var data = new MemoryStream();
                connection.ReadBody(response, method, piece =>
                {
                    data.Write(piece);
                    // The callback returns false once 64 MiB of error body are held.
                    return data.Length < BodyLimit;
                });
                return response with { Body = data.ToArray() };
            }

            onHead?.Invoke(response);
            connection.ReadBody(response, method, onData);
            return response;
        }
        catch (Exception) when (handle.IsCancelled)
        {
            // A failure after cancellation is reported as cancellation, unless a head was already
            // received, in which case that response is returned as is.
            if (pending != null) return pending;
            throw new OperationCanceledException();
        }
    }

    /// <summary>
    /// Sends a POST asking to upgrade the connection and returns the raw stream, any bytes read
    /// past the head, and the status (101 or a success code); failure statuses throw DockerAPIError
    /// carrying whatever error body could be read.
    /// </summary>
    public static (DockerUpgradedStream stream, byte[] leftover, int status) Upgrade(
        string path,
        object json,
        string pipe,
        IEnumerable<(string name, string value)> query = null,
        double timeout = 60)
    {
        byte[] body = Encode(json);
        var connection = new DockerConnection(pipe, Math.Min(timeout, ConnectTimeout), CancellationToken.None);
        try
        {
            connection.Deadline = DockerConnection.Uptime + timeout;
            connection.Write(Head("POST", path, query, body, true, true).Concat(body).ToArray());
            DockerResponse response = connection.ReadHead();
            if (response.Status != 101 && !response.IsSuccess)
            {
                using var data = new MemoryStream();
                try
                {
                    connection.ReadBody(response, "POST", piece =>
                    {
                        data.Write(piece);
                        return data.Length < BodyLimit;
                    });
                }
                catch (DockerClientError)
                {
                }

                // Read errors on the error body are swallowed above, so the API error still
                // carries the status and any partial body.
                throw new DockerAPIError(response with { Body = data.ToArray() });
            }

            // Bytes already buffered past the response head belong to the upgraded stream, so the
            // caller must consume leftover before reading from stream.
            byte[] leftover = connection.TakeBuffered();
            return (new DockerUpgradedStream(connection.Release()), leftover, response.Status);
        }
        finally
        {
            // Runs on every path; on success it comes after Release has handed the transport to
            // the returned stream.
            connection.Dispose();
        }
    }

    /// <summary>
    /// Percent-encodes each name and value and joins the pairs with '&amp;': ("all", "1") and
    /// ("filters", "{}") give "all=1&amp;filters=%7B%7D".
    /// </summary>
    public static string EncodeQuery(IEnumerable<(string name, string value)> query)
    {
        return string.Join("&", query.Select(item => Escape(item.name) + "=" + Escape(item.value)));
    }

    /// <summary>
    /// Serialises filters as a JSON object of string arrays with keys in ordinal order, so equal
    /// filters always give the same string.
    /// </summary>
    public static string Filters(IReadOnlyDictionary<string, string[]> filters)
    {
        var root = new JsonObject();
        foreach ((string key, string[] values) in filters.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            var array = new JsonArray();
            foreach (string item in values) array.Add(JsonValue.Create(item));
            root[key] = array;
        }

        return Json.String(root);
    }

    /// <summary>
    /// Keeps RFC 3986 unreserved characters and percent-encodes every other UTF-8 byte, so a space
    /// becomes %20 and "é" becomes %C3%A9.
    /// </summary>
    private static string Escape(string text)
    {
        var value = new StringBuilder(text.Length);
        foreach (byte octet in Encoding.UTF8.GetBytes(text))
        {
            char character = (char)octet;
            bool unreserved = char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_' or '~';
            if (unreserved)
                value.Append(character);
            else value.Append('%').Append(octet.ToString("X2", CultureInfo.InvariantCulture));
        }

        return value.ToString();
    }

    private static byte[] Head(
        string method,
        string path,
        IEnumerable<(string name, string value)> query,
        byte[] body,
        bool json,
        bool upgrade)
    {
        // The path gains a leading slash if it lacks one, and a query string is added only when
        // there are items.
        string target = path.StartsWith('/') ? path : "/" + path;
        List<(string name, string value)> items = query != null
            ? query.ToList()
            : new List<(string name, string value)>();
        if (items.Count > 0) target += "?" + EncodeQuery(items);
        var lines = new List<string>
        {
            method + " " + target + " HTTP/1.1",
            "Host: docker",
            "User-Agent: DrataFen"
        };
        // Callers pass json != null here, so a raw byte array body is labelled JSON too.
        if (json) lines.Add("Content-Type: application/json");
        // Content-Length is always sent, 0 for an empty body.
        lines.Add($"Content-Length: {body.Length}");
        if (upgrade)
        {
            lines.Add("Connection: Upgrade");
            lines.Add("Upgrade: tcp");
        }
        else
        {
            // Requests that aren't upgrades ask the engine to close the connection after replying.
            lines.Add("Connection: close");
        }

        // The two empty entries make the joined text end in CRLF CRLF, the blank line that ends
        // the head.
        lines.Add("");
        lines.Add("");
        return Encoding.UTF8.GetBytes(string.Join("\r\n", lines));
    }

    /// <summary>
    /// A null json gives an empty body, a byte array is sent unchanged, a JsonNode goes through
    /// Json.Data, and anything else is serialised with EncodeOptions; serialisation failures become
    /// DockerClientError.Io.
    /// </summary>
    private static byte[] Encode(object json)
    {
        if (json == null) return [];
        if (json is byte[] raw) return raw;
        if (json is JsonNode node) return Json.Data(node);
        try
        {
            return JsonSerializer.SerializeToUtf8Bytes(json, json.GetType(), EncodeOptions);
        }
        catch (Exception ex) when (ex is NotSupportedException or JsonException or InvalidOperationException)
        {
            throw new DockerClientError.Io("A request's body isn't JSON.");
        }
    }
}
