/*
 * Writes and removes a docker CLI context and a buildx remote builder entry in the user's docker
 * config folder, so docker commands reach the engine at Host and builds reach BuildKitEndpoint. It
 * also reports how closely the existing setup matches. Status reads config.json, the context's
 * meta.json and the builder instance file, and searches PATH and known install folders for docker,
 * its plugins and the credential helper. SetUp records the context that was current inside the new
 * context's metadata, then writes both files, writing the builder under a buildx lock. Remove
 * reads that record back to restore currentContext before deleting both entries. Every path
 * derives from Home, the copied environment and TestDockerConfig.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace DrataFen.Source.Containers;

/// <summary>
/// Points docker's context and buildx builder at DrataFen's engine.
/// </summary>
sealed record DockerSetup
{
	public const string Name = "dratafen";
	public const string ContextDescription = "DrataFen's containers. Turn them on in DrataFen Settings › Containers.";

	public DockerSetup(string home, IReadOnlyDictionary<string, string> environment, string host,
		string buildKitEndpoint, string? testDockerConfig)
	{
		Home = home;
		// The environment is copied into a case-insensitive map, so lookups such as "PATH" or
		// "Path" both match, and later changes to the caller's dictionary have no effect; keys
		// that differ only in case collapse to the last one enumerated.
		var copy = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		foreach (var (name, value) in environment)
			copy[name] = value;
		Environment = copy;
		Host = host;
		BuildKitEndpoint = buildKitEndpoint;
		TestDockerConfig = testDockerConfig;
	}

	/// <summary>
	/// Status checks this pipe only when the current context is "default", to tell whether another
	/// engine is answering there.
	/// </summary>
	public string DefaultEnginePipe { get; init; } = "docker_engine";

	/// <summary>
	/// Status looks for each of these as docker-&lt;name&gt;.exe in PluginFolders.
	/// </summary>
	public static readonly IReadOnlyList<string> Plugins = ["buildx", "compose"];

	public abstract class Problem(string message) : Exception(message)
	{
		public sealed class NotJson(string path) :
			Problem($"DrataFen can't change {path}: it isn't valid JSON, so docker can't read it either. Fix it or move it, then try again.");

		public sealed class BuildxBusy() : Problem("Another docker command is changing docker's builders. Try again when it's done.");
	}

	public sealed record StatusInfo
	{
		public enum Entry { Missing, Current, Outdated }

		public Entry Context { get; init; }
		public Entry Builder { get; init; }
		public string CurrentContext { get; init; } = "default";
		public string? PreviousContext { get; init; }
		public string? Docker { get; init; }
		public IReadOnlyList<string> MissingPlugins { get; init; } = [];

		public string? MissingCredentialHelper { get; init; }
		public string? ConfigProblem { get; init; }
		public string? OtherEngine { get; init; }
		public string? DockerHost { get; init; }
		public string? DockerContext { get; init; }

		public abstract record StateInfo
		{
			public sealed record NotSetUp : StateInfo;
			public sealed record Outdated : StateInfo;
			public sealed record InUse : StateInfo;
			public sealed record OtherContext(string Name) : StateInfo;
		}

		/// <summary>
		/// Precedence matters: a missing context wins over everything, then any context or builder
		/// file that isn't Current (a Missing builder included) gives Outdated. For example,
		/// context Current, builder Missing and current "default" yields Outdated, not
		/// OtherContext.
		/// </summary>
		public StateInfo State
			=> Context == Entry.Missing ? new StateInfo.NotSetUp()
			: Context == Entry.Outdated || Builder != Entry.Current ? new StateInfo.Outdated()
			: CurrentContext == Name ? new StateInfo.InUse()
			: new StateInfo.OtherContext(CurrentContext);

		/// <summary>
		/// MissingPlugins is compared element by element so two reads with equal plugin lists are
		/// equal; the hash uses a subset of the compared fields, which keeps it consistent with
		/// this equality.
		/// </summary>
		public bool Equals(StatusInfo? other)
			=> other is not null && Context == other.Context && Builder == other.Builder && CurrentContext == other.CurrentContext
			&& PreviousContext == other.PreviousContext && Docker == other.Docker && MissingPlugins.SequenceEqual(other.MissingPlugins)
			&& MissingCredentialHelper == other.MissingCredentialHelper && ConfigProblem == other.ConfigProblem
			&& OtherEngine == other.OtherEngine && DockerHost == other.DockerHost && DockerContext == other.DockerContext;

		public override int GetHashCode() => HashCode.Combine(Context, Builder, CurrentContext, PreviousContext, Docker, OtherEngine);
	}

	/// <summary>
	/// TestDockerConfig is set only for non-default paths, pointing at a docker-config folder under
	/// paths.Root.
	/// </summary>
	public static DockerSetup For(ContainerPaths paths, IReadOnlyDictionary<string, string>? environment = null)
		=> new(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), environment ?? CurrentEnvironment(),
			paths.DockerHost, paths.BuildKitHost,
			paths.IsDefault ? null : Path.Combine(paths.Root, "docker-config"));

	public static IReadOnlyDictionary<string, string> CurrentEnvironment()
	{
		var environment = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		// Only entries whose key and value are both strings are kept.
		foreach (System.Collections.DictionaryEntry variable in System.Environment.GetEnvironmentVariables())
			if (variable.Key is string name && variable.Value is string value)
				environment[name] = value;
		return environment;
	}

	public string Home { get; }
	public IReadOnlyDictionary<string, string> Environment { get; }
	public string Host { get; }
	public string BuildKitEndpoint { get; }
	public string? TestDockerConfig { get; }

	/// <summary>
	/// Order is TestDockerConfig, then a non-empty DOCKER_CONFIG, then Home\.docker; an empty
	/// DOCKER_CONFIG counts as unset.
	/// </summary>
	public string ConfigFolder => TestDockerConfig ?? (Environment.GetValueOrDefault("DOCKER_CONFIG") is
		{ Length: > 0 } configured ? configured : Path.Combine(Home, ".docker"));

	/// <summary>
	/// BUILDX_CONFIG is ignored whenever TestDockerConfig is set, so everything stays inside that
	/// folder.
	/// </summary>
	public string BuildxFolder => TestDockerConfig is not null
		? Path.Combine(ConfigFolder, "buildx")
		: Environment.GetValueOrDefault("BUILDX_CONFIG") is { Length: > 0 } configured ? configured : Path.Combine(ConfigFolder, "buildx");

	public string ConfigFile => Path.Combine(ConfigFolder, "config.json");
	public string ContextFile => Path.Combine(ContextFolder(Name, ConfigFolder), "meta.json");
	public string BuilderFile => Path.Combine(BuildxFolder, "instances", Name);

	/// <summary>
	/// Context folders are named by the lowercase hex SHA-256 of the UTF-8 name. For example,
	/// "dratafen" always maps to the same 64-character folder under contexts/meta.
	/// </summary>
	public static string ContextFolder(string name, string configFolder)
		=> Path.Combine(configFolder, "contexts", "meta",
			Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(name))).ToLowerInvariant());

	/// <summary>
	/// Stores the context to return to under Metadata.DrataFenPrevious, so Remove and a repeated SetUp
	/// can recover it from this file.
	/// </summary>
	public byte[] ContextData(string previous) => Encoding.UTF8.GetBytes(
		$$"""{"Name":{{JsonTree.Quoted(Name)}},"Metadata":{"Description":{{JsonTree.Quoted(ContextDescription)}},""" +
		$"\"DrataFenPrevious\":{JsonTree.Quoted(previous)}}},\"Endpoints\":{{\"docker\":{{\"Host\":{JsonTree.Quoted(Host)}," +
		"\"SkipTLSVerify\":false}}}"
	);

	/// <summary>
	/// Describes a remote-driver builder with one node, "dratafen0", at BuildKitEndpoint. Status
	/// later checks only Driver and the first node's Endpoint.
	/// </summary>
	public byte[] BuilderData => Encoding.UTF8.GetBytes(
		$$"""{"Name":{{JsonTree.Quoted(Name)}},"Driver":"remote","Nodes":[{"Name":{{JsonTree.Quoted("dratafen0")}},""" +
		$"\"Endpoint\":{JsonTree.Quoted(BuildKitEndpoint)},\"Platforms\":null,\"DriverOpts\":{{\"default-load\":\"true\"}}," +
		"\"Flags\":null,\"Files\":null}],\"Dynamic\":false}"
	);

	public StatusInfo Status()
	{
		JsonTree? config = null;
		string? configProblem = null;
		// Only these two exception kinds become ConfigProblem; with config left null, current
		// falls back to "default" and no extra plugin folders are searched.
		try { config = ReadConfig().Root; } catch (Exception exception) when (exception is Problem or DotFile.Problem) { configProblem = exception.Message; }
		string current = StringValue(config?["currentContext"]) ?? "default";
		// Only the docker endpoint's Host is compared, so a changed description or previous
		// context still counts as Current.
		StatusInfo.Entry context = FileEntry(ContextFile,
			tree => tree["Endpoints"]?["docker"]?["Host"] is JsonTree.String host && host.Value == Host);
		StatusInfo.Entry builder = FileEntry(BuilderFile, tree =>
			tree["Driver"] is JsonTree.String { Value: "remote" }
			&& tree["Nodes"] is JsonTree.Array { Items.Count: > 0 } nodes
			&& nodes.Items[0]["Endpoint"] is JsonTree.String endpoint && endpoint.Value == BuildKitEndpoint);
		IReadOnlyList<string> pluginFolders = PluginFolders(config);
		string? credentialHelper = StringValue(config?["credsStore"]);
		// The credsStore helper is reported only when docker-credential-<name> with no PATHEXT
		// extension is found on SearchPath.
		if (credentialHelper is not null && Find("docker-credential-" + credentialHelper, SearchPath, ProgramExtensions) is not null)
			credentialHelper = null;
		// For "default", another engine is reported when the default pipe exists. For any other
		// context except ours, it is reported when that context's meta.json exists.
		string? other = current == "default" ? DockerConnection.PipeExists(DefaultEnginePipe) ? current : null
			: current is not Name && ContextExists(current) ? current : null;
		return new StatusInfo
		{
			Context = context,
			Builder = builder,
			CurrentContext = current,
			PreviousContext = TryPreviousContext(),
			Docker = FindDocker(),
			MissingPlugins = new List<string>(Plugins.Where(plugin => Find("docker-" + plugin, pluginFolders, new[] { ".exe" }) is null)),
			MissingCredentialHelper = credentialHelper,
			ConfigProblem = configProblem,
			OtherEngine = other,
			DockerHost = Environment.GetValueOrDefault("DOCKER_HOST") is { Length: > 0 } host ? host : null,
			DockerContext = Environment.GetValueOrDefault("DOCKER_CONTEXT") is { Length: > 0 } contextName ? contextName : null,
		};
	}

	static StatusInfo.Entry FileEntry(string file, Func<JsonTree, bool> matches)
	{
		byte[]? bytes;
		// Reads are capped at 1048576 bytes. A read failure counts as Outdated, no file as
		// Missing, and unparsable or mismatching JSON as Outdated.
		try { bytes = DotFile.Read(file, 1048576); } catch (DotFile.Problem) { return StatusInfo.Entry.Outdated; }
		if (bytes is null) return StatusInfo.Entry.Missing;
		return JsonTree.Parse(bytes) is not JsonTree tree || !matches(tree) ? StatusInfo.Entry.Outdated : StatusInfo.Entry.Current;
	}

	string? PreviousContext()
	{
		// DotFile.Problem can escape from here; TryPreviousContext turns it into null.
		byte[]? bytes = DotFile.Read(ContextFile, 1048576);
		return bytes is null ? null : StringValue(JsonTree.Parse(bytes)?["Metadata"]?["DrataFenPrevious"]);
	}

	string? TryPreviousContext()
	{
		try { return PreviousContext(); } catch (DotFile.Problem) { return null; }
	}

	bool ContextExists(string name) => File.Exists(Path.Combine(ContextFolder(name, ConfigFolder), "meta.json"));

	public void SetUp(bool use)
	{
		// config.json is read first, so a file that isn't JSON stops SetUp before anything is
		// written.
		Config config = ReadConfig();
		string current = StringValue(config.Root["currentContext"]) ?? "default";
		// When our context is already current, the stored previous context is kept. Recording
		// "dratafen" as its own previous would trap Remove in a loop.
		string previous = current == Name ? TryPreviousContext() ?? "default" : current;
		DotFile.MakeFolder(ConfigFolder, ConfigFile);
		DotFile.Write(ContextData(previous), ContextFile);
		// The builder file is written under the buildx lock, so a docker buildx command running at
		// the same time can't interleave with it.
		WithBuildxLock(() => DotFile.Write(BuilderData, BuilderFile));
		// config.json is rewritten only when switching contexts, which leaves its bytes alone
		// otherwise.
		if (use && current != Name)
		{
			config.Root = config.Root.Set("currentContext", new JsonTree.String(Name));
			Write(config);
		}
	}

	public string Remove()
	{
		Config config = ReadConfig();
		string current = StringValue(config.Root["currentContext"]) ?? "default";
		if (current == Name)
		{
			string previous = TryPreviousContext() ?? "default";
			// The recorded context is restored only if it isn't "default" or ours and its
			// meta.json still exists. For example, if the recorded "work" context was deleted,
			// currentContext is removed and "default" is returned.
			current = previous is not "default" and not Name && ContextExists(previous) ? previous : "default";
			config.Root = current == "default" ? config.Root.Remove("currentContext") : config.Root.Set("currentContext", new JsonTree.String(current));
			Write(config);
		}
		string meta = ContextFolder(Name, ConfigFolder);
		RemoveItem(meta);
		// TLS data for a context lives under the same hashed folder name as its metadata.
		RemoveItem(Path.Combine(ConfigFolder, "contexts", "tls", Path.GetFileName(meta)));
		// WithBuildxLock creates the buildx folder, so the lock is skipped when there is nothing
		// to clean up.
		if (Directory.Exists(BuildxFolder) || File.Exists(BuildxFolder))
			WithBuildxLock(() => { foreach (string sub in new[] { "instances", "activity", "refs" }) RemoveItem(Path.Combine(BuildxFolder, sub, Name)); });
		// Returns the context docker will now use.
		return current;
	}

	/// <summary>
	/// Manual equivalents of SetUp(true); the endpoint and host go through ShellWord so they can be
	/// pasted into PowerShell.
	/// </summary>
	public IReadOnlyList<string> Commands
		=> ["docker buildx create --name dratafen --driver remote --driver-opt default-load=true " + ShellWord(BuildKitEndpoint),
			"docker context create dratafen --docker " + ShellWord("host=" + Host), "docker context use dratafen"];

	/// <summary>
	/// A PowerShell line that selects the engine and builder through environment variables instead
	/// of a context.
	/// </summary>
	public string ProfileLine => "$env:DOCKER_HOST = " + PowerShellString(Host) + "; $env:BUILDX_BUILDER = " + PowerShellString(Name);

	public IReadOnlyList<string> SearchPath
	{
		get
		{
			var folders = new List<string>();
			foreach (string text in (Environment.GetValueOrDefault("PATH") ?? "").Split(';'))
			{
				// Each PATH entry has its spaces and quotes trimmed and variables expanded from
				// the process environment, not the copied map; relative entries are dropped.
				string folder = System.Environment.ExpandEnvironmentVariables(text.Trim().Trim('"'));
				if (folder.Length > 0 && Path.IsPathFullyQualified(folder)) folders.Add(folder);
			}
			// Install folders come after PATH entries, so a docker found on PATH wins.
			string scoop = Environment.GetValueOrDefault("SCOOP") is { Length: > 0 } configured ? configured : Path.Combine(Home, "scoop");
			folders.AddRange(new[]
			{
				Path.Combine(LocalAppData, "Microsoft", "WinGet", "Links"), Path.Combine(scoop, "shims"), Path.Combine(ProgramData, "chocolatey", "bin"),
				Path.Combine(ProgramFiles, "Docker", "Docker", "resources", "bin"),
				Path.Combine(LocalAppData, "Programs", "Rancher Desktop", "resources", "resources", "win32", "bin"),
			});
			var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			// Duplicates are dropped ignoring case and a trailing separator, and the first
			// occurrence keeps its place.
			return new List<string>(folders.Where(folder => seen.Add(Path.TrimEndingDirectorySeparator(folder))));
		}
	}

	public string? FindDocker() => Find("docker", SearchPath, ProgramExtensions);

	public IReadOnlyList<string> PluginFolders(JsonTree? config) =>
	[
		.. config?["cliPluginsExtraDirs"]?.Strings ?? [],
		Path.Combine(ConfigFolder, "cli-plugins"), Path.Combine(ProgramData, "Docker", "cli-plugins"),
		Path.Combine(ProgramFiles, "Docker", "cli-plugins"),
	];

	IReadOnlyList<string> ProgramExtensions
	{
		get
		{
			string? value = Environment.GetValueOrDefault("PATHEXT");
			// An empty or missing PATHEXT falls back to the usual Windows list; blank entries are
			// removed.
			return (value is { Length: > 0 } ? value : ".COM;.EXE;.BAT;.CMD").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
		}
	}

	string ProgramFiles => Folder("ProgramFiles", System.Environment.SpecialFolder.ProgramFiles);
	string ProgramData => Folder("ProgramData", System.Environment.SpecialFolder.CommonApplicationData);
	string LocalAppData => Environment.GetValueOrDefault("LOCALAPPDATA") is { Length: > 0 } configured ? configured : Path.Combine(Home, "AppData", "Local");
	/// <summary>
	/// A non-empty environment variable overrides the system folder.
	/// </summary>
	string Folder(string variable, System.Environment.SpecialFolder fallback) => Environment.GetValueOrDefault(variable) is { Length: > 0 } value ? value : System.Environment.GetFolderPath(fallback);

	static string? Find(string name, IEnumerable<string> folders, IReadOnlyList<string> extensions)
	{
		// Folders form the outer loop, so every extension is tried in one folder before the next.
		// For "docker" with .COM and .EXE, folder A's docker.COM and docker.EXE both come before
		// anything in folder B.
		foreach (string folder in folders)
			foreach (string extension in extensions)
			{
				string path = Path.Combine(folder, name + extension);
				if (File.Exists(path)) return path;
			}
		return null;
	}

	Config ReadConfig()
	{
		// config.json may be up to 64 MiB, larger than the 1 MiB allowed for context and builder
		// files.
		byte[]? bytes = DotFile.Read(ConfigFile, 64 * 1048576);
		if (bytes is null) return new Config();
		// An empty file, or one holding only tabs, newlines, carriage returns and spaces, is
		// treated as an empty config that can be written over.
		if (bytes.All(static value => value is 9 or 10 or 13 or 32)) return new Config();
		// A byte order mark is rejected along with anything that isn't a JSON object, since docker
		// can't read either.
		if (bytes.AsSpan().StartsWith(JsonTree.ByteOrderMark) || JsonTree.Parse(bytes) is not JsonTree.Object root)
			throw new Problem.NotJson(DotFile.DisplayPath(ConfigFile));
		// The detected indentation and any trailing newline are kept, so a rewrite changes only
		// currentContext; indentation defaults to a tab.
		return new Config { Root = root, Indent = JsonTree.Indentation(bytes) ?? "\t", Newline = bytes[^1] == 10 };
	}

	void Write(Config config)
	{
		string text = config.Root.Text(config.Indent) + (config.Newline ? "\n" : "");
		DotFile.Write(Encoding.UTF8.GetBytes(text), ConfigFile);
	}

	void WithBuildxLock(Action body)
	{
		// Other processes can open the shared .lock file, but the byte-range lock on its first
		// byte is exclusive; disposing the stream releases it.
		string lockFile = Path.Combine(BuildxFolder, ".lock");
		DotFile.MakeFolder(BuildxFolder, lockFile);
		FileStream stream;
		try { stream = new FileStream(lockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite); }
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { throw DotFile.Unwritable(lockFile, exception); }
		using (stream)
		{
			DateTime deadline = DateTime.UtcNow.AddSeconds(10);
			for (;;)
			{
				// A lock violation (HRESULT 0x80070021) is retried every 100 ms for up to 10
				// seconds, then BuildxBusy is thrown; any other IO error is reported as
				// unwritable.
				try { stream.Lock(0, 1); break; }
				catch (IOException exception) when (exception.HResult == LockViolation)
				{
					if (DateTime.UtcNow >= deadline) throw new Problem.BuildxBusy();
					Thread.Sleep(100);
				}
				catch (IOException exception) { throw DotFile.Unwritable(lockFile, exception); }
			}
			body();
		}
	}

	const int LockViolation = unchecked((int)0x80070021);

	static void RemoveItem(string item)
	{
		try
		{
			// Directories are deleted recursively; an item that is already gone is ignored.
			if (File.GetAttributes(item).HasFlag(FileAttributes.Directory)) Directory.Delete(item, true);
			else File.Delete(item);
		}
		catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException) { }
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			throw new DotFile.Problem.Unwritable(DotFile.DisplayPath(item), exception.Message);
		}
	}

	/// <summary>
	/// An empty string is treated the same as an absent value.
	/// </summary>
	static string? StringValue(JsonTree? value) => value is JsonTree.String { Value: { Length: > 0 } text } ? text : null;

	public static string ShellWord(string text)
		=> text.Length > 0 && text.All(static character => Common.Contains(character, StringComparison.Ordinal)) ? text : PowerShellString(text);

	const string Common = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789%+=:./_-";

	static string PowerShellString(string text)
	{
		var builder = new StringBuilder("'");
		foreach (char character in text)
		{
			builder.Append(character);
			// PowerShell treats the typographic single quotes as quote characters too, so each one
			// is doubled like an apostrophe: "it's" becomes 'it''s'.
			if (character is '\'' or '\u2018' or '\u2019' or '\u201A' or '\u201B') builder.Append(character);
		}
		return builder.Append('\'').ToString();
	}

	sealed class Config
	{
		/// <summary>
		/// A fresh Config is an empty object with tab indentation and no trailing newline.
		/// </summary>
		public JsonTree Root { get; set; } = new JsonTree.Object([]);
		public string Indent { get; init; } = "\t";
		public bool Newline { get; init; }
	}
}
