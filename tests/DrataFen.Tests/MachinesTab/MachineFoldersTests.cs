using DrataFen.Source.Service;
using DrataFen.Source.Windows.Library.Machines;
using Xunit;

namespace DrataFen.Tests.MachinesTab;

// The rules a folder must meet to be a location VMs are made in, listed or moved to, and the VMs' folders listed there.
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

		// Base OS's folders are images, not VMs.
		Assert.NotNull(MachineFolders.LocationProblem(Path.Combine(FilePaths.BaseOS, "VMs")));
	}

	// What the Machines tab lists, and how its poll sees a VM come or go: a folder in a location is listed once it holds
	// New.json (being made), then Machine.json (made), and not once it's gone.
	[Fact]
	public void AVmsFolderThatComesOrGoesIsPickedUp()
	{
		var vm = Path.Combine(FilePaths.Machines, "VM " + Guid.NewGuid());
		Directory.CreateDirectory(vm);
		Assert.DoesNotContain(MachineFolders.Machines(), machine => machine.Folder == vm);
		File.WriteAllText(Path.Combine(vm, MachineFolders.NewFile), "{}");
		Assert.Contains((vm, false), MachineFolders.Machines());
		File.WriteAllText(Path.Combine(vm, "Machine.json"), "{}");
		Assert.Contains((vm, true), MachineFolders.Machines());
		Directory.Delete(vm, true);
		Assert.DoesNotContain(MachineFolders.Machines(), machine => machine.Folder == vm);
	}
}
