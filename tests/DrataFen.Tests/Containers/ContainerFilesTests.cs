using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using DrataFen.Source.Containers;
using Xunit;

namespace DrataFen.Tests.Containers;

public sealed class ContainerFilesTests : IDisposable
{
	private readonly DirectoryInfo root = Directory.CreateTempSubdirectory();

	public void Dispose() => root.Delete(true);

	/// <summary>Answers every request with the one zip, as the download server would.</summary>
	private sealed class Server(byte[] zip) : HttpMessageHandler
	{
		protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel) =>
			Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(zip) });
	}

	// A version folder that lost one of its files is installed again over what is left of it.
	[Fact]
	public async Task AVersionFolderMissingAFileIsInstalledAgain()
	{
		var zip = new MemoryStream();
		using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
			foreach (var name in new[] { "vmlinuz", "root.vhd" })
				using (var entry = archive.CreateEntry(name).Open()) entry.Write("new "u8.ToArray());
		var bytes = zip.ToArray();
		var paths = new ContainerPaths(root.FullName);
		Directory.CreateDirectory(paths.VmFolder(1));
		File.WriteAllText(Path.Combine(paths.VmFolder(1), "vmlinuz"), "old");

		await ContainerFiles.Install(new HttpClient(new Server(bytes)), paths, (_, _, _) => { }, _ => { }, CancellationToken.None,
			sha256: Convert.ToHexStringLower(SHA256.HashData(bytes)), bytes: bytes.Length);

		Assert.True(ContainerFiles.IsInstalled(paths));
		Assert.Equal("new ", File.ReadAllText(Path.Combine(paths.VmFolder(1), "vmlinuz")));
	}
}
