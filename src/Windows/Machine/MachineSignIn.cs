using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DrataFen.Source.Windows.Machine;

/// <summary>What's on file about where a VM's sign-in happens: <c>Machine.json</c>'s <c>ConsoleSignIn</c>.</summary>
internal static class MachineSignIn
{
	private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

	/// <summary>This machine's record in <c>Machine.json</c>.</summary>
	private static string File(string folder) => Path.Combine(folder, "Machine.json");

	/// <summary>Whether the VM signs in at the console: true unless the record says <see langword="false"/>, and true when it can't be read.</summary>
	public static bool AtConsole(string folder)
	{
		try
		{
			// Every case but a stored JSON false reads as console sign-in, including a missing key
			// or a non-boolean value.
			return JsonNode.Parse(System.IO.File.ReadAllText(File(folder))) is not JsonObject machine ||
				machine["ConsoleSignIn"] is not JsonValue flag || !flag.TryGetValue(out bool atConsole) || atConsole;
		}
		catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { return true; }
	}

	/// <summary>Updates the record, replacing <c>Machine.json</c> through a staging file.</summary>
	public static void Save(string folder, bool atConsole)
	{
		var path = File(folder);
		// Read-modify-write without MachineOptions' mutex, so it can race a locked change by
		// another process.
		if (JsonNode.Parse(System.IO.File.ReadAllText(path)) is not JsonObject machine)
			throw new InvalidDataException("Machine.json isn't a VM's.");
		machine["ConsoleSignIn"] = atConsole;
		// The fixed ".tmp" name is shared by MachineSound; concurrent saves of either could
		// collide on it.
		System.IO.File.WriteAllText(path + ".tmp", machine.ToJsonString(Json));
		System.IO.File.Move(path + ".tmp", path, true);
	}
}
