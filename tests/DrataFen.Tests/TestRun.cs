using System.Runtime.CompilerServices;

namespace DrataFen.Tests;

static class TestRun
{
	// Each run gets a temp folder and a data folder (FilePaths.AppData) of its own, before any is
	// used: the user's own files stay as they are, and runs side by side (other checkouts') don't
	// take each other's pipes, which .NET on Linux makes sockets in the temp folder.
	[ModuleInitializer]
	internal static void OwnFolders()
	{
		string folder = Directory.CreateTempSubdirectory("dratafen-tests-").FullName;
		Environment.SetEnvironmentVariable("TMPDIR", folder);
		Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(folder, "data")).FullName);
	}
}
