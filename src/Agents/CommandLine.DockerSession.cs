using System.Linq;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using DrataFen.Source.Containers;

namespace DrataFen.Source.Agents;

internal static partial class CommandLine
{
	/// <summary>
	/// The <c>dratafen containers setup/status/remove</c> commands, carrying out
	/// <see cref="DockerSetup" />.
	/// </summary>
	private sealed class DockerSession(DockerSetup setup, ContainerPaths paths)
	{
		/// <summary>The name of the docker context and the builder that point at DrataFen.</summary>
		private const string Name = "dratafen";
		private const string InstallDocker = "Docker's docker.exe (download.docker.com/win/static/stable/x86_64) on your PATH, " +
			"or scoop install docker docker-buildx docker-compose,";

		/// <summary>
		/// Sets docker up to reach DrataFen; with <paramref name="use"/> null, docker switches to it unless
		/// another engine is in use.
		/// </summary>
		public int SetUp(bool? use)
		{
			// Read before setup changes anything, as the default for use depends on it.
			DockerSetup.StatusInfo before = setup.Status();
			try
			{
				// With no --use or its opposite, docker switches to DrataFen only when the state read
				// before the change shows no other engine in use, so setup never takes docker off
				// an engine it was using.
				setup.SetUp(use ?? before.OtherEngine is null);
			}
			catch (Exception e) when (e is DockerSetup.Problem or DotFile.Problem or IOException or UnauthorizedAccessException)
			{
				return Fail(English(e, "then run dratafen containers setup again."));
			}

			// Read back what docker uses now.
			DockerSetup.StatusInfo now = setup.Status();
			if (now.CurrentContext == Name)
			{
				Out("docker now uses DrataFen (context “dratafen”, builder “dratafen”). Try: docker run --rm hello-world");
			}
			else
			{
				Out($"Set up the context “{Name}” and the builder “{Name}”, but docker still uses “{now.CurrentContext}”: run docker context use {Name}, " +
					"or dratafen containers setup --use.");
			}
			string? testDocker = setup.TestDockerConfig;
			if (testDocker is not null)
			{
				Out($"A test library's docker settings are in {testDocker}, not %USERPROFILE%\\.docker: run docker with $env:DOCKER_CONFIG = {DockerSetup.ShellWord(testDocker)}.");
			}
			foreach (string note in Notes(now, Engine()))
			{
				Error("dratafen: " + note);
			}
			return 0;
		}

		/// <summary>
		/// Whether Containers is on, where they reach, and what docker uses, with the action each
		/// line needs: exit 0 only when the engine runs and docker uses DrataFen.
		/// </summary>
		public int Status()
		{
			DockerSetup.StatusInfo docker = setup.Status();
			ContainerEngineState engine = Engine();
			List<string[]> rows =
			[
				["Containers:", ContainersLine(engine)],
				["Pipe:", paths.DockerHost],
				["Context “dratafen”:", ContextLine(docker)],
				["Builder “dratafen”:", BuilderLine(docker)],
				["docker:", DockerLine(docker)],
			];
			// This row appears only when config.json names a credential helper that can't be
			// found.
			if (docker.MissingCredentialHelper is { } missing)
			{
				rows.Add(["Credentials:", $"the credential helper “{missing}” (credsStore) isn't on this PC: docker login and pulls fail until you remove " +
					$"credsStore from {DotFile.DisplayPath(setup.ConfigFile)}"]);
			}
			rows.Add(["Settings:", SettingsLine(docker)]);
			Out(Columns(rows));
			// Exit 0 needs both a running engine and docker aimed at DrataFen; any other row only
			// informs.
			return engine is ContainerEngineState.Running && UsesDrataFen(docker) ? 0 : 1;
		}

		/// <summary>Taking docker off DrataFen.</summary>
		public int Remove()
		{
			DockerSetup.StatusInfo before = setup.Status();
			string current;
			try
			{
				current = setup.Remove();
			}
			catch (Exception e) when (e is DockerSetup.Problem or DotFile.Problem or IOException or UnauthorizedAccessException)
			{
				return Fail(English(e, "then run dratafen containers remove again."));
			}
			// The state read before removal decides the message, as after Remove the context and
			// builder are gone in either case.
			if (before.Context == DockerSetup.StatusInfo.Entry.Missing && before.Builder == DockerSetup.StatusInfo.Entry.Missing)
			{
				Out($"There was no context or builder “{Name}” to remove: docker uses “{current}”.");
			}
			else if (before.CurrentContext != Name)
			{
				Out($"Removed the context and the builder “{Name}”. docker still uses “{current}”.");
			}
			else if (before.PreviousContext is { } previous && previous != current)
			{
				Out($"Removed the context and the builder “{Name}”. docker uses “{current}”, as “{previous}”, which it used before, is gone.");
			}
			else
			{
				Out($"Removed the context and the builder “{Name}”. docker uses “{current}” again.");
			}
			// A variable that still names the removed context or builder points at nothing now.
			foreach (string variable in new[] { "DOCKER_CONTEXT", "BUILDX_BUILDER" })
			{
				// Only a variable equal to "dratafen" is reported; one naming another context or
				// builder still works after removal.
				if (setup.Environment.GetValueOrDefault(variable) == Name)
				{
					Error($"dratafen: {variable} in this terminal names {Name}, which is gone now: {Unset(variable)}.");
				}
			}
			return 0;
		}

		/// <summary>The state of DrataFen's container engine.</summary>
		private ContainerEngineState Engine() =>
			ContainerEngine.State(paths.PipeName, paths, null);

		/// <summary>docker build's default builder in this PC's own variables, or null.</summary>
		private string? BuildxBuilder => setup.Environment.GetValueOrDefault("BUILDX_BUILDER") is { Length: > 0 } name ? name : null;

		/// <summary>Whether <paramref name="host"/> is this DrataFen's own pipe, in either writing of it.</summary>
		private bool IsDrataFenHost(string host)
		{
			if (!host.StartsWith("npipe:", StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}
			string pipe = host.Substring(6).Replace('\\', '/').TrimStart('/');
			// Substring(7) skips "./pipe/" and leaves the bare pipe name, compared without case to
			// the name this DrataFen's host gives.
			return pipe.StartsWith("./pipe/", StringComparison.OrdinalIgnoreCase) &&
				string.Equals(pipe.Substring(7), DockerConnection.PipeName(setup.Host), StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>Whether what docker uses reaches this DrataFen: its builder and its engine.</summary>
		private bool UsesDrataFen(DockerSetup.StatusInfo docker)
		{
			// The builder must be the current one, and BUILDX_BUILDER, when set, must name
			// "dratafen", as it overrides config.json's currentBuilder.
			if (docker.Builder != DockerSetup.StatusInfo.Entry.Current || BuildxBuilder is { } builder && builder != Name)
			{
				return false;
			}
			// DOCKER_HOST overrides any context, so then only the pipe counts, and docker build
			// reaches the "dratafen" builder only if BUILDX_BUILDER names it.
			if (docker.DockerHost is { } host)
			{
				return IsDrataFenHost(host) && BuildxBuilder == Name;
			}
			// Without DOCKER_HOST, DOCKER_CONTEXT overrides the current context from config.json.
			return docker.Context == DockerSetup.StatusInfo.Entry.Current && (docker.DockerContext ?? docker.CurrentContext) == Name;
		}

		/// <summary>
		/// Whether Containers is on, and the engine's state: <paramref name="engine" /> is what is
		/// there now, <see cref="ContainerSwitch.State" /> what the Containers service reports.
		/// </summary>
		private string ContainersLine(ContainerEngineState engine)
		{
			ContainerServiceState? service = ContainerSwitch.State(paths);
			switch (engine)
			{
				case ContainerEngineState.Running(var status):
					int running = status.ContainersRunning;
					// Zero, one and more than one each need their own wording.
					string what = running == 1 ? "1 container running" : running == 0 ? "no containers running" : $"{running} containers running";
					string line = "on, " + what;
					switch (status.Vm)
					{
						case ContainerEngineStatus.VmState.Running:
							line += ", Linux running";
							if (status.MemoryMB is { } memory && status.Cpus is { } cpus)
							{
								// Whole gigabytes show as GB, 8192 as "8 GB"; others stay in MB,
								// 3000 as "3000 MB".
								string amount = memory % 1024 == 0 ? $"{memory / 1024} GB" : $"{memory} MB";
								line += $" with {amount} and {cpus} processor{(cpus == 1 ? "" : "s")}";
							}
							break;
						case ContainerEngineStatus.VmState.Starting:
							line += ", Linux starting";
							break;
						case ContainerEngineStatus.VmState.Stopping:
							line += ", Linux stopping";
							break;
						default:
							line += ", Linux stopped until a container starts";
							break;
					}
					if (status.Footprint is { } footprint)
					{
						line += ", " + MemorySize(footprint) + " of memory on this PC";
					}
					if (status.RestartPending)
					{
						line += ", restarting for DrataFen's update once nothing runs";
					}
					return line;
				case ContainerEngineState.Off:
					// An engine that is off while the service still reports "stopping" is in the
					// middle of stopping, not simply off.
					return service?.Phase == "stopping" ? "off, stopping" : "off: dratafen containers on turns it on, as DrataFen's Settings › Containers does";
				case ContainerEngineState.Failed(var failure):
					return $"on, but its engine didn't start: {failure.Message}";
				case ContainerEngineState.Downloading:
					// Unpacking follows the download, so it shows no byte counts.
					if (service?.Phase == "unpacking")
					{
						return "on, unpacking the Linux kernel containers run on: the engine starts once it's here";
					}
					return "on, downloading the Linux kernel containers run on" + Progress(service) + ": the engine starts once it's here";
				case ContainerEngineState.Unreachable(var message):
					return $"its engine doesn't answer as it should ({Clause(message)}): turn Containers off and on (dratafen containers off, then on)";
				default:
					// The engine gave no clear state; the service's own report, or its absence
					// when DrataFen isn't open, says why.
					if (service is null)
					{
						return "on, but its engine isn't running, as DrataFen isn't open: dratafen containers on starts it again";
					}
					if (service.Phase == "starting")
					{
						return "on, and its engine is starting: dratafen containers status again in a few seconds";
					}
					if (service is { Phase: "failed", Message: { Length: > 0 } reason })
					{
						return $"on, but it didn't start ({Clause(reason)}): dratafen containers on tries again";
					}
					return "on, but its engine isn't answering: DrataFen's Settings › Containers says why";
			}
		}

		/// <summary>
		/// Byte counts appear only while downloading with a known total above zero, which avoids "0
		/// of 0".
		/// </summary>
		private static string Progress(ContainerServiceState? service) =>
			service is { Phase: "downloading", Total: > 0 }
				? ", " + Bytes(service.Received) + " of " + Bytes(service.Total) + (service.WaitsForNetwork ? ", waiting for the network" : "")
				: "";

		private string ContextLine(DockerSetup.StatusInfo docker) => docker.Context switch
		{
			DockerSetup.StatusInfo.Entry.Missing => "not set up: dratafen containers setup adds it",
			DockerSetup.StatusInfo.Entry.Outdated => "reaches another engine, as after DrataFen moved: dratafen containers setup updates it",
			_ => docker.DockerHost is { } host
				? (!IsDrataFenHost(host)
					? $"set up, but DOCKER_HOST in this terminal ({host}) comes first: {Unset("DOCKER_HOST")}"
					: BuildxBuilder != Name
						? $"set up, but DOCKER_HOST in this terminal makes docker build skip the builder “{Name}”: {Unset("DOCKER_HOST")}"
						: "set up, and DOCKER_HOST in this terminal reaches DrataFen too, with BUILDX_BUILDER=" + Name)
				: docker.DockerContext is { } forced
					? (forced == Name ? "in use (DOCKER_CONTEXT)" : $"set up, but DOCKER_CONTEXT in this terminal picks “{forced}”: {Unset("DOCKER_CONTEXT")}")
					: docker.CurrentContext == Name
						? "in use"
						: $"set up, but docker uses “{docker.CurrentContext}”: docker context use {Name} switches to it",
		};

		private string BuilderLine(DockerSetup.StatusInfo docker) => docker.Builder switch
		{
			DockerSetup.StatusInfo.Entry.Missing => "not set up: dratafen containers setup adds it",
			DockerSetup.StatusInfo.Entry.Outdated => "reaches another engine, as after DrataFen moved: dratafen containers setup updates it",
			_ => BuildxBuilder is { } builder && builder != Name
				? $"set up, but BUILDX_BUILDER in this terminal picks “{builder}”: {Unset("BUILDX_BUILDER")}"
				: "set up",
		};

		private string DockerLine(DockerSetup.StatusInfo docker) =>
			docker.Docker is not { } binary ? "not on this PC: " + InstallDocker + " installs it, with its plugins"
			: !IsOnPath(binary) ? $"{binary}, which isn't on your PATH: add {Path.GetDirectoryName(binary)} to it"
			: docker.MissingPlugins.Count == 0 ? binary
			: $"{binary}, without {Plugins(docker.MissingPlugins)}: {InstallPlugins(docker.MissingPlugins)}";

		private string SettingsLine(DockerSetup.StatusInfo docker)
		{
			string where = DotFile.DisplayPath(setup.ConfigFolder);
			if (setup.TestDockerConfig is { } testing)
			{
				where += ", a test library's: run docker with $env:DOCKER_CONFIG = " + DockerSetup.ShellWord(testing);
			}
			if (docker.ConfigProblem is not null)
			{
				// A file that reads isn't JSON; one that doesn't says itself why.
				try
				{
					// Read with a 64 MB limit only to tell a file that can't be read from one that
					// reads but isn't JSON; the contents are discarded.
					DotFile.Read(setup.ConfigFile, 64L * 1024 * 1024);
					where += ": " + English(new DockerSetup.Problem.NotJson(DotFile.DisplayPath(setup.ConfigFile)), "then try again");
				}
				catch (DotFile.Problem e)
				{
					where += ": " + English(e, "then try again");
				}
			}
			return where;
		}

		/// <summary>Where what docker uses stops being DrataFen's, in this terminal or this PC, and what settles it.</summary>
		private List<string> Notes(DockerSetup.StatusInfo docker, ContainerEngineState engine)
		{
			List<string> notes = [];
			switch (engine)
			{
				case ContainerEngineState.Running:
					break;
				case ContainerEngineState.Off:
					notes.Add("Containers is off, so docker can't reach DrataFen yet: dratafen containers on turns it on, as DrataFen's Settings › Containers does.");
					break;
				case ContainerEngineState.Failed(var failure):
					notes.Add($"Containers is on, but its engine didn't start: {failure.Message}");
					break;
				case ContainerEngineState.Downloading:
					notes.Add("Containers is on, and waits for the Linux kernel to download: dratafen containers status says how far it is.");
					break;
				case ContainerEngineState.Unreachable(var message):
					notes.Add($"DrataFen's container engine doesn't answer as it should ({Clause(message)}): turn Containers off and on (dratafen containers off, then on).");
					break;
				default:
					notes.Add(ContainerSwitch.State(paths) is not null
						? $"Containers is on, but its engine isn't answering at {paths.DockerHost}: DrataFen's Settings › Containers says why."
						: "Containers is on, but its engine isn't running, as DrataFen isn't open: dratafen containers on starts it again.");
					break;
			}
			// Notes follow docker's own order: DOCKER_HOST first, then DOCKER_CONTEXT, which is
			// reported only when DOCKER_HOST is absent.
			if (docker.DockerHost is { } host)
			{
				if (!IsDrataFenHost(host))
				{
					notes.Add($"DOCKER_HOST is set in this terminal ({host}), and docker uses it before any context: {Unset("DOCKER_HOST")}, or set it to " +
						$"DrataFen's pipe and BUILDX_BUILDER to {Name}: {setup.ProfileLine}");
				}
				else if (BuildxBuilder != Name)
				{
					notes.Add($"DOCKER_HOST in this terminal is DrataFen's pipe, but docker build skips the builder “{Name}” with it: {Unset("DOCKER_HOST")}, " +
						$"or set BUILDX_BUILDER to {Name} too ($env:BUILDX_BUILDER = '{Name}').");
				}
			}
			else if (docker.DockerContext is { } forced && forced != Name)
			{
				notes.Add($"DOCKER_CONTEXT is set in this terminal (“{forced}”), and docker uses it before config.json: {Unset("DOCKER_CONTEXT")}, or set " +
					$"it to {Name}.");
			}
			// BUILDX_BUILDER wins over config.json's currentBuilder.
			if (BuildxBuilder is { } builder && builder != Name)
			{
				notes.Add($"BUILDX_BUILDER is set in this terminal (“{builder}”), so docker build doesn't use the builder “{Name}”: {Unset("BUILDX_BUILDER")}, " +
					$"or set it to {Name}.");
			}
			if (docker.Docker is { } binary)
			{
				if (!IsOnPath(binary))
				{
					notes.Add($"docker is at {binary}, which isn't on your PATH: add {Path.GetDirectoryName(binary)} to it.");
				}
				if (docker.MissingPlugins.Count > 0)
				{
					notes.Add($"docker can't find {Plugins(docker.MissingPlugins)}: {InstallPlugins(docker.MissingPlugins)}.");
				}
			}
			else
			{
				notes.Add("The docker command isn't on this PC: " + InstallDocker + " installs it, with its plugins.");
			}
			if (docker.MissingCredentialHelper is { } helper)
			{
				notes.Add($"docker's settings name the credential helper “{helper}” (credsStore), which isn't on this PC: docker login and pulls fail " +
					$"until you remove credsStore from {DotFile.DisplayPath(setup.ConfigFile)}.");
			}
			return notes;
		}

		/// <summary>Whether <paramref name="command"/>'s folder is one of this terminal's own <c>PATH</c> entries.</summary>
		private bool IsOnPath(string command)
		{
			// Both sides are made full and have their trailing separator trimmed, so "C:\\x\\" and
			// "C:\\x" match; PATH entries also get their variables expanded and quotes removed.
			string folder = Folder(Path.GetDirectoryName(command) ?? "");
			string raw = setup.Environment.GetValueOrDefault("PATH") ?? "";
			// Empty entries, as from ";;", are skipped.
			return raw.Split(';', StringSplitOptions.RemoveEmptyEntries)
				.Any(entry => string.Equals(Folder(Environment.ExpandEnvironmentVariables(entry.Trim().Trim('"'))), folder, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>A folder path, full and without a trailing separator, or it as given.</summary>
		private static string Folder(string path)
		{
			try
			{
				// A path that can't be made full is compared as given, not thrown.
				return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
			}
			catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
			{
				return path;
			}
		}

		/// <summary>docker's plugins, by name, put in words.</summary>
		private static string Plugins(IReadOnlyList<string> names)
		{
			// buildx serves docker build, so that command names it; other plugins are named by
			// their own docker subcommand.
			IEnumerable<string> commands = names.Select(name => name == "buildx" ? "docker build" : "docker " + name);
			return (names.Count == 1 ? "the plugin " : "the plugins ") + string.Join(" and ", names) + ", which " + string.Join(" and ", commands) +
				(names.Count == 1 ? " needs" : " need");
		}

		private string InstallPlugins(IReadOnlyList<string> names) =>
			string.Join(" and ", names.Select(name => $"docker-{name}.exe (github.com/docker/{name}/releases)")) + " in " +
			DotFile.DisplayPath(Path.Combine(setup.ConfigFolder, "cli-plugins")) + (names.Count == 1 ? " installs it" : " install them");

		/// <summary>A failure's message, followed by what to do next.</summary>
		private string English(Exception error, string next) => error switch
		{
			DockerSetup.Problem.NotJson => $"{DotFile.DisplayPath(setup.ConfigFile)} isn't valid JSON, so docker can't read it either: fix it or move it, {next}",
			DockerSetup.Problem.BuildxBusy => $"Another docker command is changing docker's builders: wait until it's done, {next}",
			DotFile.Problem or IOException or UnauthorizedAccessException => $"{Clause(error.Message)}; fix that, {next}",
			_ => error.Message,
		};

		/// <summary>Reports a failure, with exit code 1.</summary>
		private static int Fail(string message)
		{
			Error("dratafen: " + message);
			return 1;
		}
	}

	/// <summary>Relaying an <c>--exec</c> into DrataFen's container engine.</summary>
	private sealed partial class ExecRelay(ContainersExec exec, string pipe, bool isLibraryEngine, ContainerPaths paths)
	{
		public int Run()
		{
			// The container's id, or the name as given.
			string id;
			try
			{
				// Looking the container up turns a name into its id; when the engine gives no id,
				// the name as typed is used.
				id = new ContainerActions(pipe, paths, MadeBy.Agent, null).Container(exec.Container).Id ?? exec.Container;
			}
			catch (ContainerActionError e)
			{
				return LookupFailed(e);
			}
			// Only a console gets a TTY, TERM and a size; piped input runs without a terminal so
			// its bytes pass through unchanged.
			bool attached = TerminalConsole.InputIsConsole();
			JsonObject body = new JsonObject
			{
				["Cmd"] = Strings(exec.Command.Count == 0 ? Shell : exec.Command),
				["AttachStdin"] = true,
				["AttachStdout"] = true,
				["AttachStderr"] = true,
				// A console gets a terminal of its own.
				["Tty"] = attached,
				// No detach keys: every key reaches the container.
				["DetachKeys"] = "none",
			};
			(int, int)? size = null;
			if (attached)
			{
				body["Env"] = new JsonArray("TERM=xterm-256color");
				size = TerminalConsole.Size();
				// The size is sent only when the console reports one; otherwise the engine keeps
				// its default.
				if (size is { } sized)
				{
					body["ConsoleSize"] = new JsonArray(sized.Item1, sized.Item2);
				}
			}

			string execId;
			try
			{
				// Exec creation waits up to 30 seconds; a refusal here comes before any stream
				// opens, hence false.
				DockerResponse created = DockerClient.Request("POST", "/containers/" + ContainerActions.Segment(id) + "/exec", pipe, null, body, 30);
				if (!created.IsSuccess)
				{
					return Refused(new DockerAPIError(created), false);
				}
				string? answered = null;
				try
				{
					// An answer that isn't JSON counts the same as one with no id.
					answered = created.Decode<DockerIDResponse>().Id;
				}
				catch (JsonException)
				{
				}
				if (string.IsNullOrEmpty(answered))
				{
					// Exit 125 marks a failure of the relay itself, not of the command in the
					// container.
					return Fail("The container engine's answer can't be read. Update DrataFen, then try again.", 125);
				}
				execId = answered!;
			}
			catch (Exception e) when (e is DockerClientError or IOException)
			{
				return Unreachable(e);
			}

			(DockerUpgradedStream stream, byte[] received, int status) opened;
			try
			{
				// Start must ask for the same Tty as the create call did, since the engine frames
				// output differently with and without one.
				opened = DockerClient.Upgrade(
					"/exec/" + execId + "/start",
					new JsonObject { ["Detach"] = false, ["Tty"] = attached },
					pipe, null, 60);
			}
			catch (DockerAPIError e)
			{
				// A refusal at start comes after the exec exists, hence true.
				return Refused(e, true);
			}
			catch (Exception e) when (e is DockerClientError or IOException)
			{
				return Unreachable(e);
			}

			// Bytes read past the upgrade response belong to the stream and are handed to the
			// relay so no output is lost.
			return Ended(execId, Relay(opened.stream, opened.received, execId, attached, size));
		}
	}
}
