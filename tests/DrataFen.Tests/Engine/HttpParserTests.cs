using System.Text;
using DrataFen.Source.Containers;
using Xunit;

namespace DrataFen.Tests.Engine;

public class HttpParserTests
{
	/// <summary>A connection's two directions: what the client sent, and what the engine wrote back.</summary>
	internal sealed class Duplex(string input) : Stream
	{
		private readonly MemoryStream received = new(Encoding.UTF8.GetBytes(input));
		public MemoryStream Sent { get; } = new();
		public string Text => Encoding.UTF8.GetString(Sent.ToArray());
		public override int Read(byte[] buffer, int offset, int count) => received.Read(buffer, offset, count);
		public override void Write(byte[] buffer, int offset, int count) => Sent.Write(buffer, offset, count);
		public override bool CanRead => true;
		public override bool CanSeek => false;
		public override bool CanWrite => true;
		public override long Length => throw new NotSupportedException();
		public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
		public override void Flush() { }
		public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
		public override void SetLength(long value) => throw new NotSupportedException();
	}

	// The version prefix comes off the path, the query and its filters are decoded, header names are
	// lower-cased and the sized body is read, leaving the next request on the connection.
	[Fact]
	public void ParsesARequestWithItsQueryHeadersAndBody()
	{
		var stream = new Duplex("POST /v1.47/containers/my%20app/rename?name=web+1&all=1&filters=%7B%22label%22%3A%7B%22a%3Db%22%3Atrue%7D%7D HTTP/1.1\r\n"
			+ "Host: docker\r\nContent-Type: application/json\r\nContent-Length: 13\r\n\r\n{\"Force\":true}GET /_ping HTTP/1.1\r\n\r\n");
		var connection = new HttpConnection(stream);

		var request = connection.ReadRequest()!;
		var body = new HttpBody(connection, request.Headers);

		Assert.Equal("POST", request.Method);
		Assert.Equal("1.47", request.ApiVersion);
		Assert.Equal(["containers", "my app", "rename"], request.Components);
		Assert.Equal("web 1", request.Value("name"));
		Assert.True(request.Flag("all"));
		Assert.Equal(["a=b"], request.Filters["label"]);
		Assert.Equal("application/json", request.Headers["content-type"]);
		Assert.Equal("{\"Force\":true", Encoding.UTF8.GetString(body.ReadAll()));
		var next = connection.ReadRequest()!;
		Assert.Equal(["_ping"], next.Components);
		Assert.Null(next.ApiVersion);
		Assert.Null(connection.ReadRequest());
	}

	// A chunked upload is put back together, its trailers skipped.
	[Fact]
	public void ReadsAChunkedBody()
	{
		var stream = new Duplex("POST /build HTTP/1.1\r\nTransfer-Encoding: chunked\r\n\r\n4\r\nWiki\r\n5;x=y\r\npedia\r\n0\r\nTrailer: 1\r\n\r\n");
		var connection = new HttpConnection(stream);
		var request = connection.ReadRequest()!;

		Assert.Equal("Wikipedia", Encoding.UTF8.GetString(new HttpBody(connection, request.Headers).ReadAll()));
	}

	// A streamed answer goes out in chunks and ends with the zero chunk; a hijacked one is raw.
	[Fact]
	public void WritesChunkedAndHijackedOutput()
	{
		var chunked = new Duplex("");
		var connection = new HttpConnection(chunked);
		connection.BeginStream(200, "application/json");
		connection.Write("hello"u8.ToArray());
		connection.EndStream();
		Assert.StartsWith("HTTP/1.1 200 OK\r\n", chunked.Text);
		Assert.Contains("Transfer-Encoding: chunked\r\n", chunked.Text);
		Assert.EndsWith("\r\n\r\n5\r\nhello\r\n0\r\n\r\n", chunked.Text);
		Assert.True(connection.CanContinue);

		var raw = new Duplex("");
		var taken = new HttpConnection(raw);
		taken.Hijack(true, "application/vnd.docker.raw-stream");
		taken.Write("hi"u8.ToArray());
		Assert.StartsWith("HTTP/1.1 101 UPGRADED\r\n", raw.Text);
		Assert.EndsWith("Upgrade: tcp\r\n\r\nhi", raw.Text);
		Assert.False(taken.CanContinue);
	}
}
