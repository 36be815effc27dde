using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;
using DrataFen.Source.Agents;
using DrataFen.Source.Service;
using Xunit;

// The Agents tests' child process. `dotnet DrataFen.Tests.dll`, with DOTNET_STARTUP_HOOKS naming this assembly, runs
// this before the test assembly's own (empty) Main: with DRATAFEN_TEST_ARGUMENTS set, it enters DrataFen as
// App.OnStartup does, through AgentServer.HandleIfAsked, on this process's own stdio, and exits with its code.
internal static class StartupHook
{
	public static void Initialize()
	{
		if (Environment.GetEnvironmentVariable("DRATAFEN_TEST_ARGUMENTS") is not { } arguments) return;
		// Its pipes and data go in its own Home, where the test serves and puts them (the tests' module initializer moved them).
		Environment.SetEnvironmentVariable("TMPDIR", Environment.GetEnvironmentVariable("DRATAFEN_TEST_HOME"));
		Environment.SetEnvironmentVariable("XDG_DATA_HOME", Environment.GetEnvironmentVariable("DRATAFEN_TEST_HOME"));
		// A licence whose policy turns coding agents off, as a validation's answer sets it.
		if (Environment.GetEnvironmentVariable("DRATAFEN_TEST_AGENTS_OFF") is not null)
			LicensePolicy.SetCurrent(new LicensePolicy(new HashSet<LicenseFeature> { LicenseFeature.Agents }));
		Environment.Exit(AgentServer.HandleIfAsked(JsonSerializer.Deserialize<string[]>(arguments)!, out var code) ? code : 255);
	}
}

namespace DrataFen.Tests.Agents
{
	// DrataFen started with arguments (--mcp, or --cli and a command) in a process whose stdio the test holds. Its
	// data folder (FilePaths.AppData) and its pipes' folder are its own, under Home (short: a pipe's path is a socket's, 107 bytes at most), so it finds only what a test
	// puts there.
	sealed class AgentProcess : IDisposable
	{
		readonly Process process;
		public string Home { get; } = Directory.CreateTempSubdirectory("dfa-").FullName;
		public string AppData => Path.Combine(Home, "DrataFen");

		public AgentProcess(string[] arguments, bool agentsOff = false, Action<string>? prepare = null)
		{
			prepare?.Invoke(AppData);
			var host = Environment.ProcessPath is { } path && Path.GetFileNameWithoutExtension(path) == "dotnet" ? path : "dotnet";
			var start = new ProcessStartInfo(host)
			{
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				UseShellExecute = false,
			};
			start.ArgumentList.Add(typeof(AgentProcess).Assembly.Location);
			start.Environment["DOTNET_STARTUP_HOOKS"] = typeof(AgentProcess).Assembly.Location;
			start.Environment["DRATAFEN_TEST_ARGUMENTS"] = JsonSerializer.Serialize(arguments);
			if (agentsOff) start.Environment["DRATAFEN_TEST_AGENTS_OFF"] = "1";
			start.Environment["XDG_DATA_HOME"] = Home;
			start.Environment["LOCALAPPDATA"] = Home;
			start.Environment["DRATAFEN_TEST_HOME"] = Home;
			process = Process.Start(start)!;
		}

		// One MCP message out, and the next line back.
		public async Task<JsonObject> Ask(string line)
		{
			await process.StandardInput.WriteLineAsync(line);
			await process.StandardInput.FlushAsync();
			var answer = await Line();
			return JsonNode.Parse(answer ?? throw new EndOfStreamException(process.StandardError.ReadToEnd()))!.AsObject();
		}

		// A tools/call, and its result: the text of its content, and whether it's a tool error.
		public async Task<(string Text, bool IsError)> Call(string tool, JsonObject? arguments = null, int id = 7)
		{
			var answer = await Ask(new JsonObject
			{
				["jsonrpc"] = "2.0", ["id"] = id, ["method"] = "tools/call",
				["params"] = new JsonObject { ["name"] = tool, ["arguments"] = arguments ?? new JsonObject() },
			}.ToJsonString());
			Assert.Equal(id, (int?)answer["id"]);
			var result = answer["result"]!;
			return (string.Join("\n", result["content"]!.AsArray().Select(item => (string?)item!["text"])), (bool?)result["isError"] ?? false);
		}

		// tools/calls sent together, which the server runs at the same time, and their results by tool.
		public async Task<Dictionary<string, (string Text, bool IsError)>> Calls(params (string Tool, JsonObject Arguments)[] calls)
		{
			foreach (var (tool, arguments) in calls)
				await process.StandardInput.WriteLineAsync(new JsonObject
				{
					["jsonrpc"] = "2.0", ["id"] = tool, ["method"] = "tools/call",
					["params"] = new JsonObject { ["name"] = tool, ["arguments"] = arguments },
				}.ToJsonString());
			await process.StandardInput.FlushAsync();
			var results = new Dictionary<string, (string, bool)>();
			while (results.Count < calls.Length)
			{
				var line = await Line();
				var answer = JsonNode.Parse(line ?? throw new EndOfStreamException(process.StandardError.ReadToEnd()))!;
				var result = answer["result"]!;
				results[(string)answer["id"]!] = (string.Join("\n", result["content"]!.AsArray().Select(item => (string?)item!["text"])), (bool?)result["isError"] ?? false);
			}
			return results;
		}

		// The next line it writes; when none comes within 30 seconds, it's stopped, and what it wrote on standard error says why.
		async Task<string?> Line()
		{
			try { return await process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30)); }
			catch (TimeoutException)
			{
				process.Kill(true);
				throw new TimeoutException("It didn't answer: " + await process.StandardError.ReadToEndAsync());
			}
		}

		// Its exit code and what it wrote, once its input ends.
		public async Task<(int Code, string Output, string Errors)> Finish()
		{
			process.StandardInput.Close();
			var output = process.StandardOutput.ReadToEndAsync();
			var errors = process.StandardError.ReadToEndAsync();
			await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(60));
			return (process.ExitCode, await output, await errors);
		}

		// Serves a pipe of the agent's (its pipes are under its Home: the test serves DrataFen's other end) one connection after another until stop.
		// The next instance is made before this one takes a connection: on Linux the pipe's socket
		// closes with its last instance, and resets a client that had just reached it.
		public static async Task Serve(string path, Func<Stream, Task> each, CancellationToken stop)
		{
			var next = Listen(path);
			while (!stop.IsCancellationRequested)
			{
				var pipe = next;
				next = Listen(path);
				try { await pipe.WaitForConnectionAsync(stop); }
				catch (OperationCanceledException) { pipe.Dispose(); next.Dispose(); return; }
				_ = Task.Run(async () => { using (pipe) await each(pipe); });
			}
		}

		static NamedPipeServerStream Listen(string path) => new(path, PipeDirection.InOut,
			NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

		public void Dispose()
		{
			if (!process.HasExited) process.Kill(true);
			process.Dispose();
			try { Directory.Delete(Home, true); } catch (IOException) { }
		}
	}
}
