using System.IO;
using System.Net.Http;
using System.Security.Cryptography;

namespace DrataFen.Source.Containers;

internal sealed partial class Registry
{
	/// <summary>What a download left in its file: how many bytes, and their SHA-256 as bare hex.</summary>
	private sealed record Downloaded(long Length, string Sha256);

	/// <summary>
	/// One exchange, the answer streamed into a file and hashed on the way, so that a layer of any
	/// size never sits in memory. Each part read is reported; asking to stop ends it between parts.
	/// </summary>
	private (Downloaded, Answer) DownloadTask(HttpRequestMessage request, string temporary, Action<long> onBytes, Func<bool> stop)
	{
		using CancellationTokenSource deadline = new(RequestTimeout);
		try
		{
			using HttpResponseMessage response = Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token).GetAwaiter().GetResult();
			Answer answer = Answer.Of(response);
			// Only a blob's own bytes go into the file: a refusal's body is no part of it.
			if (answer.StatusCode is < 200 or >= 300) return (new Downloaded(0, ""), answer);
			using Stream reader = response.Content.ReadAsStream(deadline.Token);
			using FileStream file = new(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16);
			using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
			byte[] buffer = new byte[1 << 16];
			long length = 0;
			while (true)
			{
				if (stop()) throw new ContainerError("The download of " + Name.Familiar + " was stopped.", 500);
				// As in DataTask, the deadline restarts before every read.
				deadline.CancelAfter(RequestTimeout);
				int read = reader.ReadAsync(buffer, deadline.Token).AsTask().GetAwaiter().GetResult();
				if (read == 0) break;
				file.Write(buffer, 0, read);
				hash.AppendData(buffer, 0, read);
				length += read;
				onBytes(read);
			}
			return (new Downloaded(length, Convert.ToHexStringLower(hash.GetHashAndReset())), answer);
		}
		catch (Exception exception) when (exception is HttpRequestException or IOException or OperationCanceledException)
		{ throw Unreachable(exception); }
	}
}
