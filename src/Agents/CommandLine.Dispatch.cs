/*
 * Turns `dratafen` command-line words into calls to the agent tools and turns their replies into
 * printed text and an exit code. Run matches the whole argument array against list patterns from
 * top to bottom, so the first matching case wins. Most cases build a JsonObject of named arguments
 * and pass it to Print, which calls AgentTools.Call and writes each text item to the output or
 * error stream. Settings and Creation turn setting=value words into those arguments, and some
 * commands go to their own handlers instead. A sequence no case matches gives exit code 2, and the
 * caught JSON, IO, format and agent exceptions give exit code 1.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace DrataFen.Source.Agents
{
	static partial class CommandLine
	{
		/// <summary>
		/// Runs `dratafen <args>` - the agent tools at the prompt - and returns what they said as
		/// exit codes: 0 done, 1 the mechanism said no, 2 the command was wrong.
		/// </summary>
		public static async Task<int> Run(string[] arguments)
		{
			// These two calls sit outside the try, so anything they throw is not turned into an
			// exit code by the catch below.
			UseConsole();
			WatchStop();

			try
			{
				switch (arguments)
				{
					// This must stay above the next case: `help snapshot` asks Help about one
					// topic, while `help` alone or `help a b` falls through to the full usage
					// text.
					case ["help" or "--help" or "-h" or "/?", var what]:
						Out(Help(what));
						return 0;

					case ["help" or "--help" or "-h" or "/?", ..]:
						Out(Usage);
						return 0;

					// Because of the guard, `ui box` with nothing after the VM name matches no
					// case and ends with the unknown-command message and exit code 2.
					case ["ui", var vm, .. var rest] when rest.Length > 0:
						return await Ui(vm, rest);

					case ["wait", var vm, .. var until]:
						return await Wait(vm, until);

					case ["send-files", var vm, .. var files] when files.Length > 0:
						// Each path is resolved against the current directory before it is sent,
						// so `send-files box a.txt b.txt` sends two absolute paths. The cast to
						// JsonNode lets the string convert implicitly into an array element.
						return await Print("dratafen_send_files", new JsonObject { ["vm"] = vm, ["paths"] = new JsonArray(files.Select(file => (JsonNode)Path.GetFullPath(file)).ToArray()) });

					case ["locations"]:
						// `locations` and `library` both call dratafen_get_library with no
						// arguments.
						return await Print("dratafen_get_library", []);
					case ["add-location", var place]:
						return await Print("dratafen_add_location", new JsonObject { ["path"] = Path.GetFullPath(place) });
					case ["remove-location", var place]:
						return await Print("dratafen_remove_location", new JsonObject { ["path"] = Path.GetFullPath(place) });

					case ["window", var vm, var how]:
						return await Print("dratafen_window", new JsonObject { ["vm"] = vm, ["action"] = how });

					case ["reinstall-tools", var vm]:
						return await Print("dratafen_reinstall_tools", new JsonObject { ["vm"] = vm });

					case ["mcp"]:
						return await AgentServer.Serve();

					case ["list"]:
						return await Print("dratafen_list_vms", []);
					case ["info", var vm]:
						return await Print("dratafen_get_vm", new JsonObject { ["vm"] = vm });
					case ["start", var vm, .. var flags]:
						// Flags are looked for anywhere after the VM name, and words that aren't
						// recognised are ignored: `start box x --background` sends background
						// true.
						return await Print("dratafen_start_vm", new JsonObject { ["vm"] = vm, ["background"] = flags.Contains("--background") });
					case ["stop", var vm, .. var flags]:
						return await Print("dratafen_stop_vm", new JsonObject { ["vm"] = vm, ["force"] = flags.Contains("--force") });
					case ["suspend", var vm]:
						return await Print("dratafen_suspend_vm", new JsonObject { ["vm"] = vm });
					case ["move", var vm, var location, .. var flags]:
						// Unlike the other commands, this one always sends wait as true.
						return await Print("dratafen_move_vm", new JsonObject { ["vm"] = vm, ["location"] = Path.GetFullPath(location), ["shutDown"] = flags.Contains("--shut-down"), ["wait"] = true });
					case ["sign-in", var vm]:
						return await Print("dratafen_sign_in", new JsonObject { ["vm"] = vm });
					case ["check-password", var vm]:
						return await Print("dratafen_check_password", new JsonObject { ["vm"] = vm });
					case ["pause", var vm]:
						return await Print("dratafen_pause_vm", new JsonObject { ["vm"] = vm });
					case ["show", var vm]:
						return await Print("dratafen_show_vm", new JsonObject { ["vm"] = vm });
					// `create` with no further words sends an empty object.
					case ["create", .. var rest]:
						return await Print("dratafen_create_vm", Creation(rest));
					case ["delete", var vm, .. var flags]:
						return await Print("dratafen_delete_vm", new JsonObject { ["vm"] = vm, ["force"] = flags.Contains("--force") });
					case ["restart", var vm, .. var flags]:
						// If both flags are given, --reset wins over --apply-settings.
						return await Print("dratafen_restart_vm", new JsonObject { ["vm"] = vm, ["mode"] = flags.Contains("--reset") ? "reset" : flags.Contains("--apply-settings") ? "applySettings" : "restart" });

					case ["systems"]:
						return await Print("dratafen_list_systems", []);
					case ["library"]:
						return await Print("dratafen_get_library", []);
					case ["diagnostics", .. var rest]:
						var diagnosis = new JsonObject();
						// The first word names the VM and the rest are joined as the problem:
						// `diagnostics box no network` sends vm "box" and problem "no network".
						if (rest.Length > 0) diagnosis["vm"] = rest[0];
						if (rest.Length > 1) diagnosis["problem"] = string.Join(' ', rest[1..]);
						return await Print("dratafen_collect_diagnostics", diagnosis);

					case ["clone", var vm, .. var rest]:
						// Every word except --shut-down becomes the new name: `clone box my copy
						// --shut-down` gives name "my copy" and shutDown true, and the name is
						// left out when nothing remains.
						string newName = string.Join(' ', rest.Where(argument => argument != "--shut-down"));
						var cloning = new JsonObject { ["vm"] = vm, ["shutDown"] = rest.Contains("--shut-down") };
						if (newName.Length > 0) cloning["name"] = newName;
						return await Print("dratafen_clone_vm", cloning);

					case ["status", var vm]:
						return await Print("dratafen_status", new JsonObject { ["vm"] = vm });
					case ["set", var vm, .. var settings] when settings.Length > 0:
						return await Print("dratafen_update_vm", Settings(vm, settings));

					case ["snapshots", var vm]:
						return await Print("dratafen_snapshots", new JsonObject { ["vm"] = vm });
					case ["snapshot", var vm, .. var words]:
						// With no words after the VM, the snapshot name is sent as an empty
						// string.
						return await Print("dratafen_take_snapshot", new JsonObject { ["vm"] = vm, ["name"] = string.Join(' ', words) });
					case ["revert", var vm, var snapshot, .. var flags]:
						return await Print("dratafen_revert_snapshot", new JsonObject { ["vm"] = vm, ["snapshot"] = snapshot, ["takeSnapshotFirst"] = flags.Contains("--take-snapshot-first") });
					case ["rename-snapshot", var vm, var snapshot, .. var rest] when rest.Length > 0:
						return await Print("dratafen_rename_snapshot", new JsonObject { ["vm"] = vm, ["snapshot"] = snapshot, ["name"] = string.Join(' ', rest) });
					case ["delete-snapshot", var vm, var snapshot]:
						return await Print("dratafen_delete_snapshot", new JsonObject { ["vm"] = vm, ["snapshot"] = snapshot });

					case ["exec", .. var rest]:
						return await Exec(rest);
					case ["cp", .. var rest]:
						return await Copy(rest);
					case ["run", .. var rest]:
						return await RunJob(rest);

					case ["screenshot", var vm, var destination, .. var rest]:
						// The width falls back to 1920 when it is missing or is not an integer, so
						// `screenshot box shot.png wide` uses 1920.
						int width = rest.Length > 0 && int.TryParse(rest[0], out int pixels) ? pixels : 1920;
						return await Screenshot(vm, destination, width);

					case ["containers", .. var rest]:
						return await Containers(rest);

					case ["tool", var name, .. var rest]:
						// The remaining words are joined back with spaces and parsed as JSON. JSON
						// that isn't an object, such as an array, becomes an empty object, and
						// text that doesn't parse throws JsonException, which the catch turns into
						// exit code 1.
						return await Print(name, rest.Length == 0 ? [] : JsonNode.Parse(string.Join(' ', rest)) as JsonObject ?? []);
				}

				// This is reached when no case matched, including cases whose when guard failed.
				Error($"dratafen doesn't know “{string.Join(' ', arguments)}”. dratafen help lists what it does.");
				return 2;
			}
			catch (Exception problem) when (problem is JsonException or IOException or FormatException or AgentException) { Error(problem.Message); return 1; }
		}

		/// <summary>
		/// Turns the console's setting=value words into dratafen_update_vm's arguments; the settings are
		/// `name`, `cpus`, `memory`, `gpu`, `nested`, `start-at-sign-in` and `agent-control`.
		/// </summary>
		static JsonObject Settings(string vm, string[] settings)
		{
			var arguments = new JsonObject { ["vm"] = vm };
			foreach (string setting in settings)
			{
				// Only the first '=' splits the word, so `name=a=b` sets the name to "a=b".
				int at = setting.IndexOf('=');
				// A word without '=' or one that starts with '=' is rejected here, and the catch
				// in Run turns this into exit code 1.
				if (at <= 0) throw new FormatException($"“{setting}” isn't a setting=value.");
				string value = setting[(at + 1)..];
				// Keys are matched case-insensitively, and a repeated key overwrites the earlier
				// one: `cpus=2 cpus=4` sends 4.
				switch (setting[..at].ToLowerInvariant())
				{
					case "name": arguments["name"] = value; break;
					case "cpus" or "cpu" or "processors": arguments["cpuCount"] = int.Parse(value); break;
					// Any trailing G or B letters are stripped before parsing, so "16GB", "16g"
					// and "16" all give 16.
					case "memory": arguments["memoryGB"] = int.Parse(value.TrimEnd('G', 'B', 'g', 'b')); break;
					// Only the exact lowercase spellings on, true, yes and 1 give true; anything
					// else, including "On", gives false.
					case "gpu": arguments["gpu"] = value is "on" or "true" or "yes" or "1"; break;
					case "start-at-sign-in" or "start-at-login": arguments["startAtLogin"] = value is "on" or "true" or "yes" or "1"; break;
					case "agent-control": arguments["agentControl"] = value is "on" or "true" or "yes" or "1"; break;
					case "nested" or "nested-virtualization": arguments["nestedVirtualization"] = value is "on" or "true" or "yes" or "1"; break;
					default: throw new FormatException($"dratafen set doesn't change “{setting[..at]}”: name, cpus, memory, gpu, nested, start-at-sign-in or agent-control.");
				}
			}
			return arguments;
		}

		/// <summary>
		/// What dratafen_create_vm is told at the console, in the shape of `dratafen create windows name=NAME cpus=N memory=GB user=NAME
		/// agent-control=on`; a word that isn't a setting names the system to build or the file to bring in.
		/// </summary>
		static JsonObject Creation(string[] settings)
		{
			var arguments = new JsonObject();
			foreach (string setting in settings)
			{
				int at = setting.IndexOf('=');
				// A word with no '=' or a leading '=' is treated as a system name or a file path
				// rather than as a setting.
				if (at <= 0)
				{
					// What isn't a setting is the system to build - `windows`, `ubuntu` or `ubuntu-server` - or the path of a file.
					if (setting is "windows" or "ubuntu" or "ubuntu-server") arguments["system"] = setting;
					else arguments["file"] = Path.GetFullPath(setting);
					// When several such words are given, the last system word and the last file
					// word each win, and both keys can end up set.
					continue;
				}
				string value = setting[(at + 1)..];
				switch (setting[..at].ToLowerInvariant())
				{
					case "name": arguments["name"] = value; break;
					case "cpus" or "cpu" or "processors": arguments["cpuCount"] = int.Parse(value); break;
					case "memory": arguments["memoryGB"] = int.Parse(value.TrimEnd('G', 'B', 'g', 'b')); break;
					// The disk size is parsed the same way as memory, so "64GB" gives 64.
					case "disk": arguments["diskGB"] = int.Parse(value.TrimEnd('G', 'B', 'g', 'b')); break;
					case "gpu": arguments["gpu"] = value is "on" or "true" or "yes" or "1"; break;
					case "agent-control": arguments["agentControl"] = value is "on" or "true" or "yes" or "1"; break;
					case "user": arguments["userName"] = value; break;
					// The location is resolved against the current directory, like the file path
					// above.
					case "location": arguments["location"] = Path.GetFullPath(value); break;
					case "edition": arguments["edition"] = value; break;
					default: throw new FormatException($"dratafen create doesn't take “{setting[..at]}”: name, cpus, memory, disk, gpu, agent-control, user, location or edition.");
				}
			}
			return arguments;
		}

		/// <summary>Calls a tool and prints the text it returns - to the error stream when it failed - and returns the matching exit code.</summary>
		static async Task<int> Print(string tool, JsonObject arguments)
		{
			JsonObject result = await AgentTools.Call(tool, arguments);
			// A missing or null isError counts as success.
			bool failed = (bool?)result["isError"] == true;
			// A reply without a content array prints nothing, and the exit code still follows
			// isError.
			foreach (JsonNode? content in result["content"] as JsonArray ?? [])
			{
				// Items that aren't text, and null entries, are skipped.
				if ((string?)content?["type"] != "text") continue;
				if (failed) Error((string?)content["text"] ?? ""); else Out((string?)content["text"] ?? "");
			}
			return failed ? 1 : 0;
		}
	}
}
