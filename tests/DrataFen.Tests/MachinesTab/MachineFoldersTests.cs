using DrataFen.Source.Windows.Library.Machines;
using Xunit;

namespace DrataFen.Tests.MachinesTab;

// The rules a folder must meet to be a location VMs are made in, listed or moved to.
public sealed class MachineFoldersTests : IDisposable
{
	readonly string folder = Directory.CreateTempSubdirectory("dratafen-locations-").FullName;

	public void Dispose() => Directory.Delete(folder, true);

	[Fact]
	public void AFolderOfThisPcIsALocationEvenBeforeItExists()
	{
		Assert.Null(MachineFolders.LocationProblem(folder));
		Assert.Null(MachineFolders.LocationProblem(Path.Combine(folder, "not yet", "made")));
	}

	[Fact]
	public void ARelativePathAFileOrAVmsOwnFolderIsNot()
	{
		Assert.NotNull(MachineFolders.LocationProblem("Virtual Machines"));

		var file = Path.Combine(folder, "a file");
		File.WriteAllText(file, "");
		Assert.NotNull(MachineFolders.LocationProblem(file));

		// Inside a VM, or one still being made, the location's VMs would be taken for its files.
		var made = Directory.CreateDirectory(Path.Combine(folder, "Made")).FullName;
		File.WriteAllText(Path.Combine(made, "Machine.json"), "{}");
		Assert.NotNull(MachineFolders.LocationProblem(made));
		Assert.NotNull(MachineFolders.LocationProblem(Path.Combine(made, "inside")));
		var making = Directory.CreateDirectory(Path.Combine(folder, "Making")).FullName;
		File.WriteAllText(Path.Combine(making, MachineFolders.NewFile), "{}");
		Assert.NotNull(MachineFolders.LocationProblem(Path.Combine(making, "inside")));
	}
}
