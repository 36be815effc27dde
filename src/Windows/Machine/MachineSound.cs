using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DrataFen.Source.Windows.Machine;

/// <summary>A machine's sound preferences, speakers and microphone, kept in its <c>Machine.json</c>.</summary>
internal readonly record struct MachineSound(bool Speakers, bool Microphone)
{
	/// <summary>What's there before the user has said anything: the speakers on, the microphone off.</summary>
	public static readonly MachineSound Default = new(true, false);

	/// <summary>The preferences this machine has on file, or none: one absent from either side reads as the default's, and a file that isn't the VM's as none.</summary>
	public static MachineSound? Read(string folder)
	{
		try
		{
			// A file that parses to a non-object gives null; a missing flag gives the default
			// instead.
			if (JsonNode.Parse(System.IO.File.ReadAllText(File(folder))) is not JsonObject machine) return null;
			// A file with neither flag reads as Default, not null.
			return new(Flag(machine, "Speakers") ?? Default.Speakers, Flag(machine, "Microphone") ?? Default.Microphone);
		}
		catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { return null; }
	}

	/// <summary>A flag of the <c>Machine.json</c>, or none: one that is absent, or not the boolean it should be.</summary>
	private static bool? Flag(JsonObject machine, string name) =>
		machine[name] is JsonValue value && value.TryGetValue(out bool flag) ? flag : null;

	/// <summary>Updates the machine's preferences in <c>Machine.json</c>, keeping the rest of it, through a staging file.</summary>
	public void Save(string folder)
	{
		var path = File(folder);
		if (JsonNode.Parse(System.IO.File.ReadAllText(path)) is not JsonObject machine)
			throw new InvalidDataException("Machine.json isn't a VM's.");
		// Both flags are always written, so a later Read no longer falls back to Default.
		machine["Speakers"] = Speakers;
		machine["Microphone"] = Microphone;
		// The same fixed staging name as MachineSignIn, and no cross-process lock.
		System.IO.File.WriteAllText(path + ".tmp", machine.ToJsonString(Json));
		System.IO.File.Move(path + ".tmp", path, true);
	}

	private static string File(string folder) => Path.Combine(folder, "Machine.json");

	private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
}
