/*
 * Reads the arguments of "dratafen containers" into a ContainersPlan and runs it, and holds the
 * help text that the command prints. Containers calls ReadContainersPlan, which sends exec to
 * ReadExec, run and the engine's words to ReadEngine, and on, off and settings to ReadSettings,
 * and reads setup, status and remove itself. Any UsageError becomes exit code 2 with the
 * containers slice of Usage, or exit 0 for a help request. Settings plans are awaited directly;
 * exec, engine commands and the docker context work each run on a dedicated background thread
 * through OnThread. The standard output and error streams are created once, on first use, and
 * cached in static fields.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;

using static DrataFen.Source.Agents.CommandLine.ContainersPlan;
using static DrataFen.Source.Containers.ContainersEnginePlan;

namespace DrataFen.Source.Agents;

static partial class CommandLine
{
	/// <summary>
	/// The guide that "dratafen help containers" prints. It is only text: nothing here parses it.
	/// </summary>
	const string ContainersGuide = """
		Containers
		  DrataFen runs Linux containers on this PC, in a small Linux VM of its own (on Hyper-V). Turn it on with
		  dratafen containers on, or in DrataFen's Settings (its title bar's gear) › Containers: Linux runs only while your
		  containers do, and DrataFen downloads the Linux kernel they run on the first time. dratafen containers settings says
		  how it is, and changes Linux's memory and processors (--memory, --cpus).

		  Run containers with dratafen, with nothing else installed (in PowerShell):
		    dratafen containers run -d --name web -p 8080:80 nginx
		    curl.exe http://localhost:8080
		    dratafen containers logs web
		    dratafen containers exec web -- cat /etc/os-release
		    dratafen containers stop web
		    dratafen containers rm web
		    dratafen containers run --rm -v "${PWD}:/src" -w /src node:22 npm test
		  ps, images, volumes, pull, run, logs, start, stop, restart, rm, rmi, rm-volume and inspect take docker's
		  options, as dratafen help lists them, and print what docker prints: ps -a lists stopped containers too, and
		  --json what the MCP tool dratafen_list_containers answers. dratafen containers exec web, without a command, is a
		  shell in it, with a terminal when you run it in a console: what you type, Ctrl+C too, goes to it.

		  What DrataFen's gallery does, dratafen does too:
		    dratafen containers search postgres          Docker Hub's images, as the Containers gallery finds them
		    dratafen containers tags postgres            an image's tags, and the one the gallery creates with
		    dratafen containers search mcr.microsoft.com/mssql/server:2022-latest
		                                              an image of another registry, by its link or full name
		    dratafen containers run -d -p 5432 postgres  the gallery's Create: the same PC port when it's free, and a
		                                              password made up for an image that can't start without one
		    dratafen containers inspect postgres         its variables' values
		    dratafen containers open web                 its page in your browser
		    dratafen containers rm -f --everything web   Remove Everything: its image and volumes too, when unused

		Using containers
		  Linux starts with the first container, and stops 2 minutes after the last.
		  - Ports: -p publishes a container's port on this PC's localhost (127.0.0.1 and ::1) as soon as it starts.
		    For other devices, publish it on all addresses: -p 0.0.0.0:8080:80.
		  - Containers that work together, such as an app and its database, go on one network, where they reach each
		    other by name (db:5432). dratafen containers run --network app makes the network “app” when it isn't there,
		    and dratafen containers rm removes it once none of its containers is left. docker network create and Compose
		    make networks too.
		    On it, a container reaches another by name and its own port (db:5432, not a port published on the PC).
		  - From a container, host.docker.internal is this PC: the ports containers publish, and its services that
		    listen on all its addresses (0.0.0.0). One on its localhost only can't be reached: start it on 0.0.0.0, or
		    run it in a container on the network.
		  - --network host is Linux's network: the ports the image exposes (EXPOSE) are on this PC at the same numbers.
		  - Files: folders in your user folder (C:\Users\<name>) mount where you say in the container:
		    -v "${PWD}:/src", or -v C:\Users\Ann\data:/data:ro. A relative folder is in the current folder, and Git
		    Bash's /c/Users/… works too. Other folders are refused (“Mounts denied”): move the files into your user
		    folder. Images, containers and volumes are on Linux's own disk, faster than this PC's folders for many
		    small files, so a folder such as node_modules is quicker in a volume:
		    -v "${PWD}:/src" -v modules:/src/node_modules, in either order.
		  - This PC runs linux/amd64 images. One built only for Arm (linux/arm64) can't run here: try another tag or
		    image.
		  - --restart restarts a container while the engine runs, not once it starts again, as after you sign in or
		    DrataFen updates: your containers come back stopped then.
		  - dratafen pulls public images. For a private one, use docker login and docker pull, then run it with dratafen.
		  - Without -it, Ctrl+C sends INT to the container that dratafen containers run runs, as docker run does; a second
		    Ctrl+C leaves it running, and dratafen goes.

		The docker command
		  docker uses the same engine once it's set up, for docker compose, docker build, and tools that use docker's
		  API, such as Testcontainers. docker itself, with its plugins for docker build and docker compose, comes from
		  Scoop, or any other install of it, such as Docker's docker.exe (download.docker.com/win/static/stable/x86_64)
		  with docker-buildx.exe and docker-compose.exe from their GitHub releases in %USERPROFILE%\.docker\cli-plugins:
		    scoop install docker docker-buildx docker-compose

		  Then make docker use DrataFen, in the terminal you run docker in:
		    dratafen containers setup
		    docker run --rm hello-world
		  setup adds docker's context “dratafen”, which reaches DrataFen's engine at npipe:////./pipe/dratafen-docker, and the
		  builder “dratafen”, DrataFen's BuildKit, which docker build uses in that context. It makes docker use the context,
		  unless docker uses another engine now, such as Docker Desktop's: then docker context use dratafen, or
		  dratafen containers setup --use, switches to it, and docker context use <name> switches back. It writes docker's
		  files itself, in DOCKER_CONFIG (else %USERPROFILE%\.docker) and BUILDX_CONFIG. Set Up in DrataFen's Settings ›
		  Containers does the same in %USERPROFILE%\.docker, as DrataFen doesn't have the terminal's DOCKER_CONFIG.
		  - Builds use DrataFen's builder “dratafen”, and the image lands in docker images. A build FROM an image only this PC
		    has, one you built or loaded, pulls it from its registry instead: DOCKER_BUILDKIT=0 docker build uses yours.
		  - Docker's SDKs and Testcontainers work, with Ryuk. Those that read only DOCKER_HOST need it, as below.
		  - Docker in Docker (docker:dind) and Swarm don't work: run Docker in a Linux VM for them.

		  dratafen containers status says whether Containers is on and what docker in this terminal uses, with the fix for
		  each line that isn't right. It exits 0 only when docker reaches DrataFen's engine, so a script can check it before
		  it runs docker. What keeps docker from reaching it:
		  - Containers is off: docker says it can't connect to npipe:////./pipe/dratafen-docker. dratafen containers on turns
		    it on, as DrataFen's Settings › Containers does.
		  - DOCKER_HOST in the terminal: docker uses it before any context. Unset it ($env:DOCKER_HOST = $null). Tools
		    that read only DOCKER_HOST can have it, with BUILDX_BUILDER too, as docker build then skips the context's
		    builder (in $PROFILE, to keep them):
		      $env:DOCKER_HOST = 'npipe:////./pipe/dratafen-docker'; $env:BUILDX_BUILDER = 'dratafen'
		  - DOCKER_CONTEXT or BUILDX_BUILDER naming another: unset it. Look in System Properties › Environment Variables
		    too, where they stay for every new terminal.
		  - Docker Desktop can switch docker back to its own context when it starts: run dratafen containers setup --use
		    again.
		  - A credsStore in %USERPROFILE%\.docker\config.json whose helper is gone, as after Docker Desktop was
		    removed: docker login and pulls fail until you remove it.

		  Linux's memory and processors are in DrataFen's Settings › Containers, and dratafen containers settings --memory and
		  --cpus change them: changes apply the next time Linux starts, 2 minutes after your last container ends.
		  Turning Containers off stops your containers: your images, containers and volumes stay on this PC for next
		  time. dratafen containers remove removes the context and the builder, and docker goes back to the context it used
		  before.

		With a coding agent
		  Ask your coding agent to use containers: this guide is all it needs. Agents, check first: dratafen containers ps,
		  or the MCP tool dratafen_list_containers, says whether Containers is on, and what to do when it isn't. The user
		  turns it on, in DrataFen's Settings › Containers, or asks you to: dratafen containers on, or the MCP tool
		  dratafen_update_containers_settings. With DrataFen's MCP server, dratafen_run_container and the other container tools
		  run containers without a shell. The user's containers are in the same engine, and dratafen containers ps -a shows
		  them: run yours with --rm or a name, remove what you made when you're done, and remove others' containers,
		  images or volumes only when the user asked.
		""";

	/// <summary>
	/// ContainersUsage slices this text by its prefixes. A containers line must start with exactly
	/// two spaces and "dratafen containers ", and its continuation lines with at least four spaces.
	/// Otherwise they drop out of "dratafen containers" usage, or the slice runs into the next
	/// command.
	/// </summary>
	const string Usage = """
		dratafen: DrataFen's virtual machines on this PC.

		  dratafen list                          The VMs, their states and settings.
		  dratafen info <vm>                     One VM: its settings, snapshots and DrataFen Tools.
		  dratafen start <vm> [--background]     Start or resume it (suspended or paused), and open its window (not with --background).
		  dratafen stop <vm> [--force]           Shut it down, or turn it off at once.
		  dratafen suspend <vm>                  Save its state and stop; start goes on from there.
		  dratafen pause <vm>                    Hold it where it is, its memory kept; start resumes it.
		  dratafen sign-in <vm>                  Sign in at Windows' lock screen with the password DrataFen keeps.
		  dratafen check-password <vm>           Check the password DrataFen keeps against the VM's account.
		  dratafen move <vm> <folder> [--shut-down]
		                                      Move it into another folder (shut down, or with --shut-down, which shuts it
		                                      down first): at once on the same disk, else copied, then the original deleted.
		  dratafen show <vm>                     Open its window in DrataFen.
		  dratafen create [windows|ubuntu|ubuntu-server|<file>] [name=…] [cpus=…] [memory=<GB>] [disk=<GB>] [gpu=on|off] [agent-control=on|off] [user=…] [location=<folder>]
		                                      Make a VM, as New Virtual Machine does; its password is in the answer.
		  dratafen delete <vm> [--force]         Move it to the Recycle Bin (--force turns a running VM off first).
		  dratafen restart <vm> [--reset|--apply-settings]
		                                      Restart its system, or turn it off and start it, or shut it down and start it.
		  dratafen systems                       What create installs, and the hardware's defaults.
		  dratafen library                       DrataFen's locations, Base OS files and VMs being made.
		  dratafen diagnostics [vm] [problem…]   Zip what a bug report needs (logs, settings, crash logs), without passwords.
		  dratafen clone <vm> [name] [--shut-down]
		                                      Clone it, shut down (or with --shut-down, which shuts it down first).
		  dratafen status <vm>                   Whether it runs, and DrataFen Tools in it; a computer: whether it's connected and
		                                      lets DrataFen run commands.
		  dratafen set <vm> name=… cpus=… memory=<GB> gpu=on|off nested=on|off start-at-sign-in=on|off agent-control=on|off
		                                      Change its settings, for its next start.
		  dratafen snapshots <vm>                Its snapshots.
		  dratafen snapshot <vm> [name]          Take a snapshot, shut down or suspended.
		  dratafen revert <vm> <snapshot> [--take-snapshot-first]
		  dratafen rename-snapshot <vm> <snapshot> <name>
		  dratafen delete-snapshot <vm> <snapshot>
		  dratafen exec [--admin] [--cwd <folder>] <vm> <command> [arguments…]
		                                      Run a command in it, or on a computer of DrataFen's Remote section, its output
		                                      here, and exit with its code.
		  dratafen cp [--admin] [--timeout <duration>] <from> <to>
		                                      Copy a file or folder into or out of a running VM, or a computer of DrataFen's
		                                      Remote section that lets DrataFen run commands, any size, as cp -R does: into a
		                                      folder that's there, else as <to>; what's in the folder for one given as . or
		                                      dir\. One of the two is <vm>:<path>, a path in the VM, relative to the
		                                      account's home. --admin copies as administrator (not with a computer).
		                                      --timeout, with a computer: 1h by default, up to 24h.
		  dratafen run <vm> [options] [--] <command> [arguments…]
		                                      Clone a shut-down VM, start the clone, copy files in, run the command, copy
		                                      files out, then turn the clone off and delete it for good, also when the
		                                      command fails. Exits as exec does. Options:
		          --name <name>               The clone's name: “<vm> run <8 hex digits>” by default
		          --cpus <n>, --memory <GB>   The clone's processors and memory
		          --copy-in <PC path>:<VM path>, --copy-out <VM path>:<PC path>
		                                      Copied as cp does, before the command, and after it, also when it fails.
		                                      Repeatable
		          --admin, --cwd <folder>     As exec's; with --admin, the copies are made as administrator too
		          --keep                      Keep the clone, to look into: dratafen delete deletes it
		  dratafen screenshot <vm> <file.jpg> [width]
		  dratafen ui <vm> tree [--window <id>] [--find <text>] [--limit <n>] [--no-shell]
		  dratafen ui <vm> click <x> <y> [right|double] | type <text…> | key <keys…> | scroll <up|down|left|right> [notches]
		                                      Use its mouse and keyboard, in the last screenshot's pixels (dratafen help ui).
		  dratafen wait <vm> [--tools] [--timeout <seconds>]
		                                      Wait until it runs, or until DrataFen Tools in it connect (300 s by default); a
		                                      computer: until it's connected, or lets DrataFen run commands.
		  dratafen send-files <vm> <files…>      Copy files onto the desktop of the user signed in to it.
		  dratafen window <vm> show|minimize|close|fullScreen|exitFullScreen
		  dratafen reinstall-tools <vm>          Put DrataFen's DrataFen Tools in it again.
		  dratafen locations                     DrataFen's locations and Base OS files.
		  dratafen add-location <folder>, dratafen remove-location <folder>
		  dratafen containers on | off [--stop-running]
		                                      Turn Containers on or off, as DrataFen's Settings › Containers does: on downloads
		                                      Linux for containers the first time; off stops running containers only with
		                                      --stop-running. Their images, containers and volumes stay.
		  dratafen containers settings [--memory <GB>] [--cpus <cores>] [--json]
		                                      How Containers is, and Linux's memory and processors (from Linux's next start).
		  dratafen containers setup [--use | --no-use], dratafen containers status, dratafen containers remove
		                                      docker's context and builder “dratafen” for DrataFen's engine, in this terminal's DOCKER_CONFIG
		                                      (else %USERPROFILE%\.docker). status exits 0 only when docker in this terminal reaches it.
		  dratafen containers exec <container> [--pipe <name>] [-- <command> [arguments…]]
		                                      A shell in a running container (bash, else sh), or the command, as docker exec -it: with a
		                                      terminal when standard input is a console. Exits with the command's code, 125 when it
		                                      couldn't run it, 255 when the engine can't be reached.
		  dratafen containers ps [-a] [--json | -q], dratafen containers images [--json | -q], dratafen containers volumes [--json | -q]
		  dratafen containers search [<words>… | <link>] [--page <n>] [--json], dratafen containers tags <image> [--filter <text>] [--json]
		                                      Docker Hub's images, 30 a page (or another registry's, by its link or full name), and an
		                                      image's tags.
		  dratafen containers pull <image> [--platform <platform>] [-q]
		  dratafen containers run [<option>…] <image> [<command> [arguments…]]
		                                      As docker run, without docker: -d, --rm, --name, -p [<address>:]<port>:<port>[/udp], -P,
		                                      -v <folder or volume>:<path>[:ro], -w, -e, -l, -u, -i, -t, --entrypoint, --platform,
		                                      --restart, --pull and --network (made when it isn't there). Folders are this PC's, in your
		                                      user folder. Exits with the container's code; Ctrl+C sends it INT, a second leaves it running.
		  dratafen containers logs [-f] [--tail <lines>] [-t] [--since <time>] <container>
		  dratafen containers start <container>…, dratafen containers stop | restart [-t <seconds>] <container>…
		  dratafen containers rm [-f] [-v | --everything] <container>…, dratafen containers rmi [-f] <image>…, dratafen containers rm-volume <volume>…
		  dratafen containers inspect <container>…, dratafen containers open <container> [<port>]
		                                      A container is its name or its ID (12 characters or more). These take --pipe <name> too,
		                                      for another engine. dratafen help containers walks through it all.
		  dratafen help <topic>                  A guide: setup, exec, cp, run, ui, sign-in or containers.
		  dratafen tool <name> [JSON arguments]  Any of the MCP server's tools.
		  dratafen mcp                           Agents' MCP server, on standard input and output.

		<vm> is a VM's name, its ID, or its folder, or a computer of DrataFen's Remote section, by its name or ID: start
		connects DrataFen to it, stop disconnects, and status, exec and cp work there.
		""";

	static bool cleansUp;

	static void UseConsole() => TerminalConsole.AttachIfConsole();

	/// <summary>Standard output: the console's text when it is a console, else the raw stream.</summary>
	static Stream? standardOutput;

	/// <summary>
	/// The first call picks, through TerminalConsole.IsConsole(false), either a ConsoleText wrapper
	/// or the raw standard output stream, and caches it in standardOutput, so every later call
	/// returns that same stream.
	/// </summary>
	static Stream StandardOutput() =>
		standardOutput ??= TerminalConsole.IsConsole(false) ? new ConsoleText(false) : Console.OpenStandardOutput();

	/// <summary>Standard error, likewise.</summary>
	static Stream? standardError;

	/// <summary>
	/// The same lazy choice as StandardOutput, with true to ask about standard error, cached in
	/// standardError.
	/// </summary>
	static Stream StandardError() =>
		standardError ??= TerminalConsole.IsConsole(true) ? new ConsoleText(true) : Console.OpenStandardError();

	/// <summary>dratafen's help lines for "dratafen containers".</summary>
	static string ContainersUsage
	{
		// This is computed again on each read: nothing caches the slice.
		get
		{
			// Trimming a trailing '\r' from each line lets the prefix tests below work whether the
			// literal has CRLF or LF line ends; the slice is joined back with "\n" only.
			var lines = Usage.Split('\n').Select(line => line.TrimEnd('\r')).ToList();
			// Only a line with exactly two spaces before "dratafen containers " matches, so
			// continuation lines, which start with four or more spaces, never start the block.
			var topStart = lines.FindIndex(
				line => line.StartsWith("  dratafen containers ", StringComparison.Ordinal));
			// With no containers line in Usage, the whole text is the fallback.
			if (topStart < 0)
				return Usage;
			// The lines through the next top-level command's, or the closing lines'.
			var end = topStart + 1;
			// Stops at a blank line, at any other top-level command (two spaces, not "dratafen
			// containers "), or at the end. Continuation lines of four or more spaces stay inside
			// the block.
			while (end < lines.Count && lines[end].Trim().Length > 0
				&& (lines[end].StartsWith("  dratafen containers ", StringComparison.Ordinal)
					|| lines[end].StartsWith("    ", StringComparison.Ordinal)))
				end++;
			return string.Join("\n", lines.Skip(topStart).Take(end - topStart));
		}
	}

	/// <summary>Turns DrataFen's Containers on or off, or gives or changes Linux's memory and processors.</summary>
	static async Task<int> Containers(string[] arguments)
	{
		// Read before parsing, as both catch branches print it.
		var usage = ContainersUsage;
		ContainersPlan plan;
		// The filtered catch comes first, so only a UsageError whose IsHelp is false reaches the
		// second one; each branch returns, which leaves plan assigned after the try.
		try
		{
			// The folder, the environment and the time are passed in rather than read deep in the
			// parser, and ReadContainersPlan hands them on to ReadEngine for the engine commands.
			plan = ReadContainersPlan(arguments, Environment.CurrentDirectory, Source.Containers.DockerSetup.CurrentEnvironment(), DateTime.UtcNow);
		}
		catch (Source.Containers.ContainersEnginePlan.UsageError help) when (help.IsHelp)
		{
			// A bare "dratafen containers" is a usage error: usage goes to standard error with exit
			// code 2. An explicit help request prints it to standard output and exits 0.
			if (arguments.Length == 0)
			{
				Error(usage);
				return 2;
			}
			Out(usage);
			return 0;
		}
		catch (Source.Containers.ContainersEnginePlan.UsageError error)
		{
			// The parser's message goes first, after the "dratafen: " prefix, then the containers
			// usage, all on standard error.
			Error("dratafen: " + error.Message + "\n" + usage);
			return 2;
		}
		// One set of paths is read here and shared by every branch below.
		var paths = Source.Containers.ContainerPaths.Current;
		switch (plan)
		{
			// On, off and settings are awaited on the caller's own flow, not on OnThread's thread.
			case Turn or ContainersPlan.Settings:
				return await ContainersSettings(plan);
			// exec, and the engine commands, run on their own thread.
			case Exec(var exec):
				// A --pipe given to exec wins over the default pipe name from the paths, and that
				// same pipe decides IsLibraryEngine.
				var pipe = exec.Pipe ?? paths.PipeName;
				return await OnThread(() => new ExecRelay(exec, pipe, Source.Containers.ContainerEngine.IsLibraryEngine(pipe, paths), paths).Run());
			case Engine(var run):
				return await OnThread(() => new EngineCommand(run, paths).Run());
			default:
				// Setup, status and remove read or change the terminal's docker, not the engine.
				var session = new DockerSession(Source.Containers.DockerSetup.For(paths, null), paths);
				// ReadContainersPlan gives only SetUp, Status or Remove by the time this default
				// is reached, so the "_" arm handles Remove.
				return await OnThread(() => plan switch
				{
					SetUp(var use) => session.SetUp(use),
					Status => session.Status(),
					_ => session.Remove(),
				});
		}
	}

	/// <summary>Runs the work on its own background thread, and gives its result or its exception.</summary>
	static Task<int> OnThread(Func<int> work)
	{
		// RunContinuationsAsynchronously keeps the awaiting code from running inline inside
		// SetResult on the worker thread.
		var done = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
		// A dedicated thread, not the thread pool; IsBackground lets the process end even while
		// the thread still runs.
		new Thread(() =>
		{
			try
			{
				// Whatever work returns, or throws below, lands in the task, so the awaiting
				// caller gets the result or has the exception rethrown; no exception is left
				// unhandled on this thread.
				done.SetResult(work());
			}
			catch (Exception failure)
			{
				done.SetException(failure);
			}
		}) { IsBackground = true, Name = "dratafen containers" }.Start();
		// Returns as soon as the thread has started, before work finishes.
		return done.Task;
	}

	/// <summary>The command's plan, read from its arguments.</summary>
	static ContainersPlan ReadContainersPlan(
		string[] arguments,
		string folder,
		IReadOnlyDictionary<string, string> environment,
		DateTime now)
	{
		// exec keeps its commands' words whole, and --: it can't be read as run or another engine command is.
		if (arguments is ["exec", .. { } rest])
			return new Exec(ReadExec(rest));
		// As do an image's command and run's own flags, and neither's bare -.
		if (arguments is ["run", ..])
			return ReadEngine(arguments, folder, environment, now);
		// Any "--help" or "-h" in the arguments asks for help, wherever it stands, and an empty
		// array counts too; Containers tells the two apart by the length and gives exit code 2 for
		// the empty case.
		if (arguments.Length == 0 || arguments[0] == "help" || arguments.Contains("--help") || arguments.Contains("-h"))
			throw new Source.Containers.ContainersEnginePlan.UsageError("dratafen help containers says how.", true);
		var command = arguments[0];
		// Membership in ContainersEnginePlan.Commands decides which words docker's option reading
		// handles.
		if (Source.Containers.ContainersEnginePlan.Commands.Contains(command))
			return ReadEngine(arguments, folder, environment, now);
		if (command is "on" or "off" or "settings")
			return ReadSettings(command, arguments[1..]);
		// Any word not matched so far, other than setup, status and remove, is refused with the
		// full list of words.
		if (command is not ("setup" or "status" or "remove"))
			throw new Source.Containers.ContainersEnginePlan.UsageError(
				$"dratafen containers doesn't know “{command}”: it's on, off, settings, setup, status, remove, exec, ps, images, volumes, pull, run, logs, start, stop, restart, rm, rmi, rm-volume, inspect, open, search or tags.",
				false);
		// --use or --no-use, for setup only.
		bool? use = null;
		// Status and remove take no arguments at all; setup takes one of --use or --no-use.
		foreach (var argument in arguments[1..])
		{
			// For the message, an option is named without any "=value", and a bare word is quoted:
			// "--use=yes" gives "--use", "x" gives “x”.
			var name = argument.StartsWith('-') ? argument.Split('=')[0] : $"“{argument}”";
			if (command != "setup" || name is not ("--use" or "--no-use"))
				throw new Source.Containers.ContainersEnginePlan.UsageError(
					$"containers {command} doesn't take {name}. dratafen help containers lists its options.", false);
			// "--use=yes" gets this far with name "--use", which differs from the argument, so a
			// value is refused.
			if (name != argument)
				throw new Source.Containers.ContainersEnginePlan.UsageError($"{name} takes no value.", false);
			// A repeat, or both --use and --no-use, is refused on the second one.
			if (use.HasValue)
				throw new Source.Containers.ContainersEnginePlan.UsageError("containers setup takes --use or --no-use, once.", false);
			// True for --use and false for --no-use; with neither, use stays null when SetUp is
			// built.
			use = argument == "--use";
		}
		return command switch
		{
			"setup" => new SetUp(use),
			"status" => new Status(),
			_ => new Remove(),
		};
	}

	/// <summary>The plan for on, off or settings, read from its arguments.</summary>
	static ContainersPlan ReadSettings(string command, string[] arguments)
	{
		var stopRunning = false;
		var asJson = false;
		int? memory = null;
		int? processors = null;
		// Each option once.
		HashSet<string> seen = new(StringComparer.Ordinal);
		// index is a for-loop variable so that Number can move it past a value given as the next
		// argument.
		for (var index = 0; index < arguments.Length; index++)
		{
			var argument = arguments[index];
			// "--memory=8" gives option "--memory" and value "8"; "--memory" gives value null; a
			// bare word doesn't start with '-', so it stays whole and reaches the default case
			// below.
			var option = argument.StartsWith('-') ? argument.Split('=')[0] : argument;
			var value = option == argument ? null : argument[(option.Length + 1)..];
			// A local function, so it can read value and option and advance the loop's index.
			int Number()
			{
				var spoken = value;
				if (spoken == null)
				{
					// With no next argument, spoken is "", which fails the parse below and gives
					// the error "not “”".
					spoken = index + 1 < arguments.Length ? arguments[index + 1] : "";
					// Consumes the value's argument: for "--cpus 4", index moves onto "4" and the
					// loop's own increment then steps past it.
					index++;
				}
				// NumberStyles.None accepts digits only, with no sign, spaces or separators, so
				// "-2" and "4.5" are refused; a number past int.MaxValue fails TryParse, and zero
				// is refused by the check.
				if (!int.TryParse(spoken, NumberStyles.None, CultureInfo.InvariantCulture, out var number) || number <= 0)
					throw new Source.Containers.ContainersEnginePlan.UsageError($"{option} takes a number, such as {option} 4, not “{spoken}”.", false);
				return number;
			}
			// Matching the command with the option ties each option to its command: --stop-running
			// only for off, --json, --memory and --cpus only for settings, and on takes nothing.
			switch ((command, option))
			{
				// Both flag cases share the body below, which refuses any "=value".
				case ("off", "--stop-running"):
				case ("settings", "--json"):
					if (value != null)
						throw new Source.Containers.ContainersEnginePlan.UsageError($"{option} takes no value.", false);
					if (option == "--json")
						asJson = true;
					else
						stopRunning = true;
					break;
				case ("settings", "--memory"):
					memory = Number();
					break;
				case ("settings", "--cpus"):
					processors = Number();
					break;
				// A flag is named without its value, a bare word quoted.
				default:
					var name = argument.StartsWith('-') ? option : $"“{argument}”";
					throw new Source.Containers.ContainersEnginePlan.UsageError($"containers {command} doesn't take {name}. dratafen help containers lists its options.", false);
			}
			// The check runs after the switch, so an unknown option gets its own message first;
			// "--memory 4 --memory=8" fails here, as both forms count as "--memory".
			if (!seen.Add(option))
				throw new Source.Containers.ContainersEnginePlan.UsageError($"containers {command} takes {option} once.", false);
		}
		// For on and off, memory and processors were never set; Turn gets true only for "on".
		return command == "settings"
			? new ContainersPlan.Settings(memory, processors, asJson)
			: new Turn(command == "on", stopRunning);
	}

	/// <summary>The engine command's plan: its word and its options, as docker reads them.</summary>
	static ContainersPlan ReadEngine(
		string[] arguments,
		string folder,
		IReadOnlyDictionary<string, string> environment,
		DateTime now) =>
		new Engine(Source.Containers.ContainersEnginePlan.Parse(
			arguments[0], arguments[1..], folder, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
			environment, now));

	/// <summary>exec's arguments after its word: the options before the container's name, then after a "--" or the
	/// first word after the container's name, the command.</summary>
	static ContainersExec ReadExec(string[] arguments)
	{
		string? container = null;
		string? pipe = null;
		List<string>? command = null;
		// A "--", or the first word after the container's name, starts the command.
		var index = 0;
		// The loop stops once the command is set: options are read until then, before or after the
		// container's name, so "web --pipe x" still sets the pipe.
		while (index < arguments.Length && command == null)
		{
			var argument = arguments[index++];
			// Everything after "--" is the command, even when that is nothing, which the check
			// after the loop refuses.
			if (argument == "--")
				command = arguments[index..].ToList();
			else if (argument.Length > 1 && argument.StartsWith('-'))
			{
				// Help is recognised only among the options, never inside the command.
				if (argument is "--help" or "-h")
					throw new Source.Containers.ContainersEnginePlan.UsageError("dratafen help containers says how.", true);
				// The option is read without its "=value", so "--tty=true" is refused as --tty.
				var option = argument.Split('=')[0];
				if (option is "-i" or "-t" or "-it" or "-ti" or "--interactive" or "--tty")
					throw new Source.Containers.ContainersEnginePlan.UsageError($"containers exec takes no {option}: it has a terminal when its standard input is a console, as docker exec -it.", false);
				if (option != "--pipe")
					throw new Source.Containers.ContainersEnginePlan.UsageError(
						$"containers exec doesn't take {option}. dratafen help containers lists its options.", false);
				if (pipe != null)
					throw new Source.Containers.ContainersEnginePlan.UsageError("containers exec takes --pipe once.", false);
				// "--pipe=name" takes the text after '='; "--pipe=" leaves it empty.
				var name = option == argument ? "" : argument[(option.Length + 1)..];
				// "--pipe name" consumes the next argument; "--pipe" at the end leaves name empty,
				// refused below.
				if (option == argument && index < arguments.Length)
					name = arguments[index++];
				if (name.Length == 0)
					throw new Source.Containers.ContainersEnginePlan.UsageError("containers exec's --pipe needs the name of the container engine's pipe, such as dratafen-docker.", false);
				pipe = name;
			}
			else if (container == null)
				container = argument;
			else
				command = arguments[(index - 1)..].ToList();
		}
		// An empty-string argument can become the container, so empty is refused as well as null.
		if (string.IsNullOrEmpty(container))
			throw new Source.Containers.ContainersEnginePlan.UsageError("Name the container: dratafen containers exec <container> [-- <command>].", false);
		// This catches "--" with nothing after it, and a command whose first word is empty; the
		// container's name is put into the example through DockerSetup.ShellWord.
		if (command != null && (command.Count == 0 || command[0].Length == 0))
			throw new Source.Containers.ContainersEnginePlan.UsageError($"Say what to run after --, or leave it out for a shell: dratafen containers exec {Source.Containers.DockerSetup.ShellWord(container)} [-- <command>].", false);
		// Without "--" or a word after the name, the command is an empty list: the case the error
		// above calls leaving it out for a shell.
		return new(container, command ?? [], pipe);
	}

}
