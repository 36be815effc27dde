using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace DrataFen.Source.Containers;

internal sealed partial class DockerHubLogos
{
	/// <summary>
	/// A logo's bytes: the copy kept in the folder, else downloaded and kept there. An address that
	/// answers 404 has no logo; any other failure is no answer.
	/// </summary>
	private static async Task<Answer> Fetch(Uri url, string folder)
	{
		// Copies are named by the address's hash, so any address makes a file name.
		var file = Path.Combine(folder, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url.OriginalString))).ToLowerInvariant());
		try
		{
			if (File.Exists(file)) return new Answer.Data(await File.ReadAllBytesAsync(file));
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }

		byte[] bytes;
		try
		{
			using var response = await DockerHub.Client.GetAsync(url);
			if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone) return new Answer.Missing();
			if (!response.IsSuccessStatusCode) return new Answer.Failed();
			bytes = await response.Content.ReadAsByteArrayAsync();
		}
		catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException or IOException)
		{
			return new Answer.Failed();
		}

		try
		{
			Directory.CreateDirectory(folder);
			await File.WriteAllBytesAsync(file, bytes);
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
		return new Answer.Data(bytes);
	}
}
