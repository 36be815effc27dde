using System.Diagnostics;
using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace DrataFen.Tests.Images;

/// <summary>
/// Runs the registry stand-in of stubs/Registry on loopback, in a folder of its own, and puts
/// images in it the way a registry keeps them: blobs by digest and manifests by tag.
/// </summary>
internal sealed class RegistryStub : IDisposable
{
	private readonly Process process;

	public string Folder { get; } = Path.Combine(Path.GetTempPath(), "dratafen-registry-" + Guid.NewGuid().ToString("N")[..8]);
	public int Port { get; }
	public string Address => "127.0.0.1:" + Port;

	public RegistryStub(string? account = null)
	{
		process = Stubs.Start("stubs/Registry/registry.cs", account is null ? [Folder] : [Folder, "--user", account], "registry", out string port);
		Port = int.Parse(port);
	}

	/// <summary>An image of one layer holding one file; gives the image id (its config's digest).</summary>
	public string Add(string repository, string tag, string file, string text)
	{
		using MemoryStream tar = new();
		using (TarWriter writer = new(tar, leaveOpen: true))
			writer.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, file) { DataStream = new MemoryStream(Encoding.UTF8.GetBytes(text)) });
		using MemoryStream gzip = new();
		using (GZipStream compress = new(gzip, CompressionLevel.Fastest, leaveOpen: true)) compress.Write(tar.ToArray());
		byte[] layer = gzip.ToArray();
		byte[] config = Encoding.UTF8.GetBytes(new JsonObject
		{
			["architecture"] = "amd64",
			["os"] = "linux",
			["created"] = "2026-01-02T03:04:05Z",
			["config"] = new JsonObject { ["Cmd"] = new JsonArray("/" + file), ["Labels"] = new JsonObject { ["made.by"] = "tests" } },
			["rootfs"] = new JsonObject { ["type"] = "layers", ["diff_ids"] = new JsonArray(Digest(tar.ToArray())) },
		}.ToJsonString());
		byte[] manifest = Encoding.UTF8.GetBytes(new JsonObject
		{
			["schemaVersion"] = 2,
			["mediaType"] = "application/vnd.docker.distribution.manifest.v2+json",
			["config"] = new JsonObject { ["mediaType"] = "application/vnd.docker.container.image.v1+json", ["size"] = config.Length, ["digest"] = Digest(config) },
			["layers"] = new JsonArray(new JsonObject { ["mediaType"] = "application/vnd.docker.image.rootfs.diff.tar.gzip", ["size"] = layer.Length, ["digest"] = Digest(layer) }),
		}.ToJsonString());
		Directory.CreateDirectory(Path.Combine(Folder, "blobs"));
		foreach (byte[] blob in new[] { layer, config }) File.WriteAllBytes(Path.Combine(Folder, "blobs", Digest(blob).Replace(':', '-')), blob);
		string manifests = Path.Combine(Folder, repository, "manifests");
		Directory.CreateDirectory(manifests);
		File.WriteAllBytes(Path.Combine(manifests, tag), manifest);
		return Digest(config);
	}

	public static string Digest(byte[] data) => "sha256:" + Convert.ToHexStringLower(SHA256.HashData(data));

	public void Dispose()
	{
		// Closing its input stops the stand-in; it is ended outright only if it doesn't.
		try { process.StandardInput.Close(); } catch (IOException) { }
		if (!process.WaitForExit(5000)) process.Kill(entireProcessTree: true);
		process.Dispose();
		try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
	}
}
