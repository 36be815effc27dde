using System.Text.Json.Nodes;
using DrataFen.Source.Windows.Machine;
using Xunit;

namespace DrataFen.Tests.MachineWindow;

// copy_in and copy_out's copies: the PC's side is shared with the VM as a copy share for the
// copy's time, and the guest's command (here a runner of the test's) copies through it.
public sealed class GuestCopyTests : IDisposable
{
	readonly string machine = Directory.CreateTempSubdirectory("DrataFen-vm-").FullName;
	readonly string files = Directory.CreateTempSubdirectory("DrataFen-files-").FullName;

	public GuestCopyTests() => File.WriteAllText(Path.Combine(machine, "Machine.json"), new JsonObject
	{
		["SharedFolders"] = new JsonArray(new JsonObject { ["Name"] = "Work", ["Path"] = Path.GetTempPath(), ["ReadOnly"] = false }),
	}.ToJsonString());

	public void Dispose()
	{
		Directory.Delete(machine, true);
		Directory.Delete(files, true);
	}

	// A file goes in through a read-only share of its folder, found in the VM by the share's
	// name; the answer is where the guest says it landed, and the share is gone afterwards.
	[Fact]
	public async Task AFileGoesInThroughAReadOnlyCopyShare()
	{
		var file = Path.Combine(files, "report.txt");
		File.WriteAllText(file, "data");
		SharedFolder? during = null;
		string[]? ran = null;
		var landed = await GuestCopy.In(machine, true, (command, arguments, administrator, timeout) =>
		{
			during = MachineOptions.ServedFolders(machine).Single(shared => MachineOptions.IsCopy(shared.Name));
			ran = [command, .. arguments];
			return Task.FromResult<(int?, string, string)>((0, "/home/me/report.txt\n", ""));
		}, file, "/home/me", false);

		Assert.Equal("/home/me/report.txt", landed);
		Assert.Equal((files, true), (during!.Path, during.ReadOnly));
		Assert.Equal(["/bin/sh", "-c"], ran![..2]);
		Assert.Equal([during.Name, "report.txt", "report.txt", "0", "/home/me"], ran[4..]);
		Assert.Equal(["Work"], MachineOptions.ServedFolders(machine).Select(shared => shared.Name));
	}

	// A copy out shares the PC's folder writable; when the guest's copy fails, its errors are
	// the failure, and the share is gone all the same.
	[Fact]
	public async Task AFailedCopyOutSaysWhyAndDropsItsShare()
	{
		SharedFolder? during = null;
		var failed = await Assert.ThrowsAsync<IOException>(() => GuestCopy.Out(machine, false, (command, arguments, administrator, timeout) =>
		{
			during = MachineOptions.ServedFolders(machine).Single(shared => MachineOptions.IsCopy(shared.Name));
			return Task.FromResult<(int?, string, string)>((1, "", "C:\\Logs isn't in the VM.\r\n"));
		}, @"C:\Logs\.", Path.Combine(files, "logs"), false));

		Assert.Equal("C:\\Logs isn't in the VM.", failed.Message);
		Assert.Equal((Path.Combine(files, "logs"), false), (during!.Path, during.ReadOnly));
		Assert.Equal(["Work"], MachineOptions.ServedFolders(machine).Select(shared => shared.Name));
	}
}
