using System.Text.Json.Nodes;
using DrataFen.Source.Windows.Machine;
using Xunit;

namespace DrataFen.Tests.MachineWindow;

// The sound a Windows VM's window sets up: the preferences its Machine.json keeps.
public sealed class MachineSoundTests : IDisposable
{
	readonly string folder = Directory.CreateTempSubdirectory("DrataFen-sound-").FullName;

	public void Dispose() => Directory.Delete(folder, true);

	string Machine => Path.Combine(folder, "Machine.json");

	// A file that says nothing gives the defaults; a saved choice reads back and keeps the rest of
	// the file; a file that isn't a VM's, or none, gives nothing.
	[Fact]
	public void PreferencesReadBackFromTheMachineFile()
	{
		Assert.Null(MachineSound.Read(folder));
		File.WriteAllText(Machine, "[]");
		Assert.Null(MachineSound.Read(folder));

		File.WriteAllText(Machine, """{ "Name": "Work", "Speakers": "yes" }""");
		Assert.Equal(MachineSound.Default, MachineSound.Read(folder));

		new MachineSound(false, true).Save(folder);
		Assert.Equal(new MachineSound(false, true), MachineSound.Read(folder));
		Assert.Equal("Work", (string?)JsonNode.Parse(File.ReadAllText(Machine))!["Name"]);
		Assert.False(File.Exists(Machine + ".tmp"));
	}
}
