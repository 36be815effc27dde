using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DrataFen.Source.Windows.Machine;

/// <summary>What's in a VM's file: its forwarded ports, the folders it shares and its per-machine settings, kept in <c>Machine.json</c>.</summary>
internal static class MachineOptions
{
	/// <summary>
	/// Indented so a person reading the file can follow it; every write goes through these options.
	/// </summary>
	private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

	/// <summary>This machine's record in <c>Machine.json</c>.</summary>
	private static string File(string folder) => Path.Combine(folder, "Machine.json");

	/// <summary>The port forwards to set up; a rule with a port outside 1-65535 is left out.</summary>
	public static IReadOnlyList<ForwardedPort> Ports(string folder) =>
		Read<ForwardedPort>(folder, "ForwardedPorts")
			.Where(port => port.PcPort is > 0 and < 65536 && port.VmPort is > 0 and < 65536).ToList();

	/// <summary>The folders to serve the VM: name, full path, read-only or not, without the copy shares.</summary>
	public static IReadOnlyList<SharedFolder> SharedFolders(string folder) =>
		[.. ServedFolders(folder).Where(shared => !IsCopy(shared.Name))];

	/// <summary>Every folder on file that has a name and a fully qualified path, copy shares included.</summary>
	public static IReadOnlyList<SharedFolder> ServedFolders(string folder) =>
		Read<SharedFolder>(folder, "SharedFolders")
			.Where(shared => shared.Name.Length > 0 && Path.IsPathFullyQualified(shared.Path)).ToList();

	/// <summary>Whether the name is a copy share DrataFen has made: <c>DrataFen Copy {pid} {id}</c>.</summary>
	public static bool IsCopy(string name) => name.StartsWith(CopyPrefix, StringComparison.Ordinal);

	/// <summary>
	/// Owning pid and a short id follow this prefix; CopyIsLive parses the pid from right after it.
	/// </summary>
	private const string CopyPrefix = "DrataFen Copy ";

	/// <summary>Puts the ports and the shared folders on file. Copy shares in <paramref name="shared"/> are ignored; the copy shares already on file are kept, after the others.</summary>
	public static void Save(string folder, IReadOnlyList<ForwardedPort> ports, IReadOnlyList<SharedFolder>
		shared)
	{
		// The copy shares are read inside the lock, so one added by another process between reads
		// is not lost.
		Change(folder, machine =>
		{
			machine["ForwardedPorts"] = JsonSerializer.SerializeToNode(ports);
			// Lazy: evaluated by Concat below, still before the section is overwritten, since the
			// right side is built first.
			var copies = Folders(machine).Where(other => IsCopy(other.Name));
			machine["SharedFolders"] =
				JsonSerializer.SerializeToNode(shared.Where(other => !IsCopy(other.Name)).Concat(copies).ToList());
		});
	}

	/// <summary>Puts a folder on file as a copy share of this machine and returns its name, <c>DrataFen Copy {pid} {id}</c>. Copy shares whose owning process has ended are taken off with it.</summary>
	public static string AddCopyShare(string folder, string path, bool readOnly)
	{
		// Eight hex digits of a new Guid, e.g. "DrataFen Copy 4120 3f9a0c1e"; the pid lets a later
		// process tell whether the owner is gone.
		var name = $"{CopyPrefix}{Environment.ProcessId} {Guid.NewGuid().ToString("N")[..8]}";
		Change(folder, machine =>
		{
			// Copy shares of ended processes are swept here, the only place they are cleaned up.
			var shared = Folders(machine)
				.Where(other => !IsCopy(other.Name) || CopyIsLive(other.Name)).ToList();
			machine["SharedFolders"] = JsonSerializer.SerializeToNode(shared.Append(new(name, path, readOnly)).ToList());
		});
		return name;
	}

	/// <summary>Takes the named share off.</summary>
	public static void RemoveCopyShare(string folder, string name) =>
		Change(folder, machine => machine["SharedFolders"] =
			JsonSerializer.SerializeToNode(Folders(machine).Where(other => other.Name != name).ToList()));

	/// <summary>Prepares <c>Machine.json</c> for a duplicated VM: its copy shares and its start-at-sign-in flag are dropped.</summary>
	public static void ForClone(string folder) =>
		Change(folder, machine =>
		{
			// A clone's copy shares would point at the source's processes, and starting both at
			// sign-in would launch it twice.
			machine["SharedFolders"] = JsonSerializer.SerializeToNode(Folders(machine).Where(other => !IsCopy(other.Name)).ToList());
			machine.Remove("StartAtSignIn");
		});

	/// <summary>Whether a copy share's owner is around: its name is <c>DrataFen Copy {pid} {id}</c>, so the pid's process says.</summary>
	private static bool CopyIsLive(string name)
	{
		// A name with no parsable pid counts as dead, so AddCopyShare drops it.
		if (!int.TryParse(name[CopyPrefix.Length..].Split(' ')[0], out var pid)) return false;
		try
		{
			// A pid reused by an unrelated process reads as live; the share then stays until that
			// process ends.
			using var owner = Process.GetProcessById(pid);
			return !owner.HasExited;
		}
		catch (Exception error) when (error is ArgumentException or InvalidOperationException or Win32Exception) { return false; }
	}

	/// <summary>Whether this machine's login starts at sign-in.</summary>
	public static bool StartsAtSignIn(string folder)
	{
		// Only a JSON true counts; a missing key, null or a non-object file reads as off.
		try { return JsonNode.Parse(System.IO.File.ReadAllText(File(folder))) is JsonObject machine && (bool?)machine["StartAtSignIn"] == true; }
		catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException) { return false; }
	}

	/// <summary>Sets whether it starts at sign-in.</summary>
	public static void SetStartsAtSignIn(string folder, bool on) =>
		Change(folder, machine =>
		{
			// Off is stored as the key's absence, not false, so a file without the key and a
			// cleared one look the same.
			if (on) machine["StartAtSignIn"] = true;
			else machine.Remove("StartAtSignIn");
		});

	/// <summary>Whether agent (guest-exec) connections are allowed in this machine: yes unless it's turned off on file.</summary>
	public static bool AllowsAgents(string folder)
	{
		// Only an explicit false turns agents off; unreadable files allow them.
		try { return !(JsonNode.Parse(System.IO.File.ReadAllText(File(folder))) is JsonObject machine && (bool?)machine["AgentControl"] == false); }
		catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException) { return true; }
	}

	/// <summary>Sets whether agent (guest-exec) connections are allowed.</summary>
	public static void SetAllowsAgents(string folder, bool on) =>
		Change(folder, machine =>
		{
			// The reverse of StartAtSignIn: allowed is the absence, only false is written.
			if (on) machine.Remove("AgentControl");
			else machine["AgentControl"] = false;
		});

	/// <summary>What's on file about whether the VM's password matches its username.</summary>
	/// <param name="Result">matches, wrongPassword or unknown</param>
	/// <param name="At">When this result was stamped</param>
	/// <param name="Reason">optional: a mismatch reason</param>
	/// <param name="SignInFailed">Whether the VM failed a sign-in</param>
	public readonly record struct PasswordChecked(string Result, DateTime? At, string? Reason,
		bool SignInFailed);

	/// <summary>What's on file about the password check, or an empty result when there's nothing.</summary>
	public static PasswordChecked PasswordCheck(string folder)
	{
		try
		{
			// A missing Result gives a null Result; an unparsable At gives null rather than
			// failing the read.
			if (JsonNode.Parse(System.IO.File.ReadAllText(File(folder))) is JsonObject machine &&
			    machine["PasswordCheck"] is JsonObject check)
				return new((string?)check["Result"], DateTime.TryParse((string?)check["At"],
					null, DateTimeStyles.RoundtripKind, out var at)
					? at : null, (string?)check["Reason"], (bool?)check["SignInFailed"] == true);
		}
		catch (Exception error) when (error is IOException or UnauthorizedAccessException
			or JsonException or InvalidOperationException) { }
		// default has a null Result and false SignInFailed, which callers get for an unreadable
		// file too.
		return default;
	}

	/// <summary>Puts the password check's result and when it was made in <c>Machine.json</c>; a failed sign-in on file is kept unless the result is a match.</summary>
	public static void SetPasswordCheck(string folder, string result, string? reason) =>
		Change(folder, machine =>
		{
			// A match clears the failed-sign-in mark; any other result carries it over from the
			// previous section.
			var failed = result != "matches" &&
				machine["PasswordCheck"] is JsonObject previous && (bool?)previous["SignInFailed"] == true;
			// Round-trip "O" format in UTC, which PasswordCheck reads back with RoundtripKind.
			var check = new JsonObject { ["Result"] = result, ["At"] = DateTime.UtcNow.ToString("O") };
			if (reason is not null) check["Reason"] = reason;
			if (failed) check["SignInFailed"] = true;
			machine["PasswordCheck"] = check;
		});

	/// <summary>Puts down that the VM failed a sign-in, in the password check's section.</summary>
	public static void SetSignInFailed(string folder) =>
		Change(folder, machine =>
		{
			// Cloned because a node taken from the tree keeps its parent and can't be assigned
			// back under another key.
			var section = machine["PasswordCheck"] as JsonObject ?? new();
			machine["PasswordCheck"] = section.DeepClone();
			((JsonObject)machine["PasswordCheck"]!)["SignInFailed"] = true;
		});

	/// <summary>Throws the password check away.</summary>
	public static void ClearPasswordCheck(string folder) =>
		Change(folder, machine => machine.Remove("PasswordCheck"));

	/// <summary>A share name for a folder, from its last part without invalid characters, numbered so it's none of <paramref name="taken"/>.</summary>
	public static string NameFor(string path, IEnumerable<string> taken)
	{
		var last = new string(Path.GetFileName(Path.TrimEndingDirectorySeparator(path))
			.Where(character => !Path.GetInvalidFileNameChars().Contains(character)).ToArray()).Trim()
			.TrimEnd('.');
		// A path like "C:\" or one of only invalid characters yields an empty name.
		if (last.Length == 0) last = "Folder";
		var unique = last;
		var number = 2;
		// Case-insensitive, so "Docs" is taken by "docs"; the numbering goes "Docs 2", "Docs 3"...
		while (taken.Contains(unique, StringComparer.OrdinalIgnoreCase))
		{
			unique = $"{last} {number}";
			number++;
		}
		return unique;
	}

	/// <summary>Rewrites <c>Machine.json</c> with whatever the change does to it. A shared mutex keyed on the folder keeps the read-modify-write whole across processes, and the file is replaced through a staging file.</summary>
	private static void Change(string folder, Action<JsonObject> change)
	{
		// The folder's full path, uppercased, so differently cased paths share one lock; 24 hex
		// digits are the first 12 bytes of the hash.
		var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(folder)
			.ToUpperInvariant()))).Substring(0, 24);
		// A lock left behind by a process that died is taken over.
		using var mutex = new Mutex(false, "Local\\DrataFen-Machine-" + key);
		bool held;
		// On 30 s timeout the change is refused, not made unlocked.
		try { held = mutex.WaitOne(System.TimeSpan.FromSeconds(30)); }
		catch (AbandonedMutexException) { held = true; }
		if (!held) throw new System.IO.IOException("Another of DrataFen's processes keeps changing the VM's settings: try again.");
		try
		{
			var path = File(folder);
			// A missing or malformed file throws here, out of the lock; nothing is written.
			if (JsonNode.Parse(System.IO.File.ReadAllText(path)) is not JsonObject machine)
				throw new InvalidDataException("Machine.json isn't a VM's.");
			change(machine);
			// A unique staging name so two writers never share one temporary file.
			var staging = $"{path}.{Guid.NewGuid():N}.tmp";
			System.IO.File.WriteAllText(staging, machine.ToJsonString(Json));
			// Replaces the file in one move, so readers never see a half-written file.
			System.IO.File.Move(staging, path, true);
		}
		finally { mutex.ReleaseMutex(); }
	}

	/// <summary>The shared folders on file, or an empty list when there are none or they can't be read.</summary>
	private static List<SharedFolder> Folders(JsonObject machine)
	{
		try
		{
			if (machine["SharedFolders"] is not JsonArray folders) return [];
			// An element that doesn't fit SharedFolder drops the whole list, not just that entry.
			return JsonSerializer.Deserialize<List<SharedFolder>>(folders) ?? [];
		}
		catch (Exception error) when (error is JsonException or NotSupportedException) { return []; }
	}

	/// <summary>A list section of <c>Machine.json</c>: none of it being there, or it being a different kind of value, reads as an empty list.</summary>
	private static List<T> Read<T>(string folder, string key)
	{
		try
		{
			if (JsonNode.Parse(System.IO.File.ReadAllText(File(folder))) is JsonObject machine &&
			    machine[key] is JsonArray section)
				return JsonSerializer.Deserialize<List<T>>(section) ?? [];
		}
		catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException
			or NotSupportedException) { }
		// Missing file, wrong type or bad JSON all read as empty, so callers cannot tell them
		// apart.
		return [];
	}
}
