using DrataFen.Source.Windows.Library.Machines;
using Xunit;

namespace DrataFen.Tests.MachinesTab;

// A clone's disk: copied whole with its progress, and nothing left of a copy that stopped.
public sealed class DiskCopyTests : IDisposable
{
	readonly string folder = Directory.CreateTempSubdirectory("dratafen-diskcopy-").FullName;

	public void Dispose() => Directory.Delete(folder, true);

	[Fact]
	public void CopiesTheDiskOrLeavesNothing()
	{
		var disk = Path.Combine(folder, "Disk.vhdx");
		var bytes = new byte[(3 << 20) + 5];
		Random.Shared.NextBytes(bytes);
		File.WriteAllBytes(disk, bytes);

		var done = new List<double>();
		DiskCopy.Copy(disk, Path.Combine(folder, "Clone.vhdx"), done.Add, CancellationToken.None);
		Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(folder, "Clone.vhdx")));
		Assert.Equal(1.0, done[^1]);

		using var cancel = new CancellationTokenSource();
		Assert.Throws<OperationCanceledException>(() =>
			DiskCopy.Copy(disk, Path.Combine(folder, "Stopped.vhdx"), _ => cancel.Cancel(), cancel.Token));
		Assert.False(File.Exists(Path.Combine(folder, "Stopped.vhdx")));

		// A file already there is no copy of this one's to delete.
		Assert.Throws<IOException>(() => DiskCopy.Copy(disk, Path.Combine(folder, "Clone.vhdx"), _ => { }, CancellationToken.None));
		Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(folder, "Clone.vhdx")));
	}
}
