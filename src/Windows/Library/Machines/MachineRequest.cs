using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DrataFen.Source.Machines;
using DrataFen.Source.Service;

namespace DrataFen.Source.Windows.Library.Machines;

/// <summary>A VM asked for: by the New menu, or by an agent's "new" message (base64 of the JSON create_vm sends).
/// Ubuntu covers both editions; a file, when there is one, is what it installs from.</summary>
internal sealed record MachineRequest(Guid Id, string Name, bool Linux, string? File, UbuntuEdition Edition, string? UbuntuVersion,
	string? WindowsEdition, string Location, string User, string Password, int Processors, int MemoryGB, int DiskGB, bool Gpu,
	bool AgentControl)
{
	/// <summary>The request the "new" message carries; a FormatException or JsonException when it isn't one.</summary>
	public static MachineRequest Read(string message)
	{
		var json = JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(message.Trim()))) as JsonObject
			?? throw new JsonException("The request isn't a JSON object.");
		string Text(string key) => (string?)json[key] is { Length: > 0 } text ? text : throw new JsonException($"The request has no {key}.");
		return new MachineRequest(
			Guid.Parse(Text("id")),
			Text("name"),
			(string?)json["system"] == "ubuntu",
			(string?)json["file"],
			(string?)json["ubuntuEdition"] == "server" ? UbuntuEdition.Server : UbuntuEdition.Desktop,
			(string?)json["ubuntuVersion"],
			(string?)json["edition"],
			(string?)json["location"] ?? FilePaths.Machines,
			Text("user"),
			Text("password"),
			(int?)json["processors"] ?? Math.Clamp(Environment.ProcessorCount / 2, 2, 16),
			(int?)json["memoryGB"] ?? 8,
			(int?)json["diskGB"] ?? 128,
			(bool?)json["gpu"] ?? false,
			(bool?)json["agentControl"] ?? false);
	}

	/// <summary>What the New menu asks for: DrataFen's defaults, the PC's user name (as the guest takes it) and a password
	/// DrataFen keeps.</summary>
	public static MachineRequest Default(string name, bool linux, string? file, UbuntuEdition edition, string location)
	{
		string user;
		if (linux)
		{
			// Lower-cased and kept to what Ubuntu takes, "John.Smith" gives johnsmith; else "user".
			var taken = new string([.. Environment.UserName.ToLowerInvariant().Where(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c is '_' or '-')]);
			user = taken.Length > 0 && char.IsAsciiLetterLower(taken[0]) && LinuxMedia.UserProblem(taken) is null ? taken : "user";
		}
		else user = MachineAnswers.UserProblem(Environment.UserName) is null ? Environment.UserName : "user";
		const string letters = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789";
		var password = new string([.. Enumerable.Range(0, 20).Select(_ => letters[RandomNumberGenerator.GetInt32(letters.Length)])]);
		var memoryGB = (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes >> 30);
		return new MachineRequest(Guid.NewGuid(), name, linux, file, edition, null, null, location, user, password,
			Math.Clamp(Environment.ProcessorCount / 2, 2, 16), Math.Clamp(memoryGB / 2, 4, 16), 128, !linux && AppDefaults.Gpu, AppDefaults.AgentControl);
	}

	/// <summary>The settings the VM is made with.</summary>
	public HyperVMachineSettings Settings() => new()
	{
		Id = Id,
		Name = Name,
		Processors = Processors,
		MemoryMB = MemoryGB * 1024,
		Gpu = Gpu,
	};

	/// <summary>The guest's keyboard, as Ubuntu names layouts: by the PC's region (<c>us</c>, <c>gb</c>, <c>de</c>…).</summary>
	public static string KeyboardLayout()
	{
		try { return new RegionInfo(CultureInfo.CurrentCulture.Name).TwoLetterISORegionName.ToLowerInvariant(); }
		catch (ArgumentException) { return "us"; }
	}
}
