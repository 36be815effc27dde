using System.Globalization;
using System.Resources;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace DrataFen.Tests.Windows;

// Reads the sources and the dictionaries as text and XML: WPF doesn't run here, so the keys that
// FindResource and Locale.Localized would look up are checked where they are written.
public class ResourceKeyTests
{
	static readonly string Source = FindSource();
	static readonly XNamespace Xaml = "http://schemas.microsoft.com/winfx/2006/xaml";

	// Calls that take a resource or string key: every key literal among their arguments is one.
	static readonly Regex KeyCall = new(@"\b(Localized|English|SetLocalizedContent|SetResourceReference|FindResource|TryFindResource|[Ww]ords)\(");
	// The code's own helpers that pass a key argument on to Localized.
	static readonly Regex HelperCall = new(@"\b(Error|Refuse|Verified|AddRow|ValueRow|Item|Button|PaneButton|Change|Icon|Styled|ShowState)\(");
	static readonly Regex KeyLiteral = new("\"([A-Z][A-Za-z0-9]+)\"");

	// Keys the code picks from a table or a switch and looks up later through a variable, so no
	// key call names them.
	static readonly string[] Chosen =
	[
		// LibraryTabExtensions.Title, AppSettingsWindow.PaneItems
		"VirtualMachines", "Remote", "Containers", "Hub", "BaseOS", "SettingsLocations", "RemoteControl",
		"SettingsAgents", "License", "About",
		// AppSettingsWindow agents and licence lines
		"AgentSetUp", "AgentOutdated", "AgentNotSetUp", "AgentNotFound", "SettingsAgentsDetail", "SettingsDefaultAgentsDetail",
		// ContainersSettingsPane
		"ContainersNeedPlatform", "ContainersNeedService", "ContainersNeedServiceUpdate", "ContainersDockerNotSetUp",
		"ContainersDockerOutdated", "ContainersDockerSetUp", "ContainersDockerSetUpButton", "ContainersDockerUpdate",
		"ContainersDockerUse", "ContainersRunning", "Off",
		// AddComputerWindow, ComputerRowModel
		"TailscaleName", "TunnelAddress", "ConnectComputer", "TailscaleNameHint", "TunnelAddressHint", "ComputerHostHint",
		"Connected", "Connecting", "CouldntConnect", "NotConnected",
		// ContainersContentView.EverythingSentence
		"ContainerEverythingBoth", "ContainerEverythingImage", "ContainerEverythingVolumes",
		// AppSettingsWindow.PaneItems and RemoteSettingsPane.FeatureOrder images
		"BaseOSGlyph", "LocationsGlyph", "VirtualMachinesGlyph", "RemoteGlyph", "ContainersGlyph", "AIAgentsGlyph",
		"LicenseGlyph", "AboutGlyph", "SeeScreenIcon", "InputIcon", "ClipboardIcon", "CommandsIcon", "ReceiveFilesIcon",
		"AdminCommandsIcon", "RestartIcon", "KeepAwakeIcon",
	];

	[Fact]
	public void EveryKeyInUseIsDefined()
	{
		var defined = DefinedKeys();
		var missing = new SortedSet<string>();
		foreach (string file in Files("*.cs"))
		{
			string code = WithoutComments(File.ReadAllText(file));
			foreach (string key in KeysIn(code))
				if (!defined.Contains(key)) missing.Add($"{key} ({Relative(file)})");
		}
		foreach (string file in Files("*.xaml"))
		{
			var document = XDocument.Load(file);
			// A window's own resources define keys for it.
			var local = document.Descendants().Select(element => (string?)element.Attribute(Xaml + "Key")).OfType<string>().ToHashSet();
			foreach (Match use in Regex.Matches(File.ReadAllText(file), @"\{(?:Dynamic|Static)Resource (\w+)\}"))
			{
				string key = use.Groups[1].Value;
				if (!defined.Contains(key) && !local.Contains(key)) missing.Add($"{key} ({Relative(file)})");
			}
		}
		foreach (string key in Chosen)
			if (!defined.Contains(key)) missing.Add(key);
		// RemoteFeatures.Title and Detail look up RemoteFeature{name} and RemoteFeature{name}Detail.
		string features = Files("*.cs").Select(File.ReadAllText)
			.Select(code => Regex.Match(code, @"enum RemoteFeature\s*\{([^}]*)\}")).First(match => match.Success).Groups[1].Value;
		foreach (Match feature in Regex.Matches(features, @"\w+"))
			foreach (string key in new[] { "RemoteFeature" + feature.Value, "RemoteFeature" + feature.Value + "Detail" })
				if (!defined.Contains(key)) missing.Add(key);
		Assert.Empty(missing);
	}

	[Fact]
	public void FormattedStringsHoldThePlaceholdersTheirCallersFill()
	{
		var strings = Dictionary("DrataFen/Strings/en-US.xaml");
		var wrong = new SortedSet<string>();
		foreach (string file in Files("*.cs"))
			foreach ((string key, int values) in Formats(WithoutComments(File.ReadAllText(file))))
			{
				Assert.True(strings.TryGetValue(key, out string? text), key);
				var placeholders = Regex.Matches(text!, @"\{(\d+)").Select(match => int.Parse(match.Groups[1].Value)).ToHashSet();
				if (!placeholders.SetEquals(Enumerable.Range(0, values))) wrong.Add($"{key}: {values} values for \"{text}\"");
			}
		Assert.Empty(wrong);
	}

	// ThemeService, Locale.Load and ApplicationTheme load these by their path in the assembly.
	[Fact]
	public void DictionariesAreBuiltWhereTheCodeLoadsThem()
	{
		using var stream = typeof(Locale).Assembly.GetManifestResourceStream("DrataFen.g.resources");
		Assert.NotNull(stream);
		using var reader = new ResourceReader(stream);
		var built = reader.Cast<System.Collections.DictionaryEntry>().Select(entry => (string)entry.Key).ToHashSet();
		Assert.Subset(built, new HashSet<string> {
			"theme/brushes/themebrushes.baml", "dratafen/theme/light.baml", "dratafen/theme/dark.baml",
			"dratafen/theme/styles.baml", "dratafen/theme/images.baml", "dratafen/strings/en-us.baml" });
	}

	// ApplicationTheme.ApplyResources reads each of its colour names from the baseline and casts
	// it to a Color, so a baseline without one fails to apply.
	[Theory]
	[InlineData("Light")]
	[InlineData("Dark")]
	public void BaselinesHoldEveryColourTheThemeReads(string baseline)
	{
		string theme = File.ReadAllText(Path.Combine(Source, "DrataFen", "ApplicationTheme.cs"));
		string names = Regex.Match(theme, @"ColorNames =\s*\[(.*?)\];", RegexOptions.Singleline).Groups[1].Value;
		var colours = XDocument.Load(Path.Combine(Source, "DrataFen", "Theme", baseline + ".xaml")).Root!.Elements()
			.Where(element => element.Name.LocalName == "Color").Select(element => (string?)element.Attribute(Xaml + "Key")).ToHashSet();
		var read = Regex.Matches(names, "\"(\\w+)\"").Select(match => match.Groups[1].Value).ToList();
		Assert.NotEmpty(read);
		Assert.All(read, name => Assert.Contains(name, colours));
	}

	// Locale.Load shows the strings of the culture's listed language or of its nearest parent's.
	[Fact]
	public void LanguageIsTheNearestListedOne()
	{
		Assert.Equal("de", Locale.Language(new CultureInfo("de-AT")));
		Assert.Equal("zh-Hans", Locale.Language(new CultureInfo("zh-CN")));
		Assert.Null(Locale.Language(new CultureInfo("en-GB")));
	}

	static IEnumerable<string> KeysIn(string code)
	{
		foreach (Match use in Regex.Matches(code, "\"([A-Z][A-Za-z0-9]+)\"\\.(?:Localized|English)\\(\\)"))
			yield return use.Groups[1].Value;
		foreach (Match call in KeyCall.Matches(code))
			foreach (Match key in KeyLiteral.Matches(Arguments(code, call.Index + call.Length - 1)))
				yield return key.Groups[1].Value;
		// A helper's key is one of its own arguments, or a choice between two.
		foreach (Match call in HelperCall.Matches(code))
			foreach (string argument in Split(Arguments(code, call.Index + call.Length - 1)))
				if (Regex.IsMatch(argument, "^(\\w+:\\s*)?(\"[A-Z]\\w*\"|.*\\?\\s*\"[A-Z]\\w*\"\\s*:\\s*\"[A-Z]\\w*\")$"))
					foreach (Match key in KeyLiteral.Matches(argument))
						yield return key.Groups[1].Value;
	}

	// Each key a format string is looked up under, with the number of values its caller passes.
	static IEnumerable<(string Key, int Values)> Formats(string code)
	{
		foreach (Match call in Regex.Matches(code, @"string\.Format\("))
		{
			var arguments = Split(Arguments(code, call.Index + call.Length - 1));
			if (arguments.Count > 0 && arguments[0].Contains("Culture")) arguments.RemoveAt(0);
			if (arguments.Count < 2) continue;
			foreach (Match key in KeyLiteral.Matches(arguments[0]))
				yield return (key.Groups[1].Value, arguments.Count - 1);
		}
		// Helpers that format their key with the values after it: Refuse and Verified take the
		// key first, ComputerLink.Error second.
		foreach ((string helper, int at) in new[] { ("Refuse", 0), ("Verified", 0), ("Error", 1) })
			foreach (Match call in Regex.Matches(code, $@"\b{helper}\("))
			{
				var arguments = Split(Arguments(code, call.Index + call.Length - 1));
				if (arguments.Count > at + 1 && KeyLiteral.Match(arguments[at]) is { Success: true } key && key.Value == arguments[at])
					yield return (key.Groups[1].Value, arguments.Count - at - 1);
			}
		// ContainersContentView.Change puts the container's name in its failure title.
		foreach (Match call in Regex.Matches(code, @"\bChange\(id, ""(\w+)"""))
			yield return (call.Groups[1].Value, 1);
		// EverythingSentence puts the button's title in the chosen sentence.
		if (code.Contains("static string EverythingSentence"))
			foreach (string key in new[] { "ContainerEverythingBoth", "ContainerEverythingImage", "ContainerEverythingVolumes" })
				yield return (key, 1);
	}

	// The text between the parenthesis at open and its match.
	static string Arguments(string code, int open)
	{
		int depth = 0;
		bool quoted = false;
		for (int i = open; i < code.Length; i++)
		{
			char c = code[i];
			if (c == '"' && code[i - 1] != '\\') quoted = !quoted;
			else if (!quoted && c is '(' or '[' or '{') depth++;
			else if (!quoted && c is ')' or ']' or '}' && --depth == 0) return code[(open + 1)..i];
		}
		return code[(open + 1)..];
	}

	// Top-level arguments, split at the commas outside brackets and quotes.
	static List<string> Split(string arguments)
	{
		var parts = new List<string>();
		int depth = 0, start = 0;
		bool quoted = false;
		for (int i = 0; i < arguments.Length; i++)
		{
			char c = arguments[i];
			if (c == '"' && (i == 0 || arguments[i - 1] != '\\')) quoted = !quoted;
			else if (!quoted && c is '(' or '[' or '{') depth++;
			else if (!quoted && c is ')' or ']' or '}') depth--;
			else if (!quoted && c == ',' && depth == 0)
			{
				parts.Add(arguments[start..i].Trim());
				start = i + 1;
			}
		}
		if (arguments.Trim().Length > 0) parts.Add(arguments[start..].Trim());
		return parts;
	}

	static HashSet<string> DefinedKeys()
	{
		var keys = new HashSet<string>();
		foreach (string dictionary in new[] { "Strings/en-US.xaml", "Theme/Styles.xaml", "Theme/Images.xaml", "Theme/Light.xaml", "Theme/Dark.xaml", "Theme/Brushes/ThemeBrushes.xaml" })
			keys.UnionWith(Dictionary("DrataFen/" + dictionary).Keys);
		// ApplicationTheme makes the brushes it derives under the names it writes, and a brush
		// for each baseline colour.
		string theme = File.ReadAllText(Path.Combine(Source, "DrataFen", "ApplicationTheme.cs"));
		foreach (Match name in Regex.Matches(theme, "\"(\\w+)\""))
		{
			keys.Add(name.Groups[1].Value);
			keys.Add(name.Groups[1].Value + "Brush");
			foreach (string part in new[] { "BackgroundBrush", "ForegroundBrush", "HoverForegroundBrush", "DisabledForegroundBrush" })
				keys.Add(name.Groups[1].Value + part);
		}
		return keys;
	}

	static Dictionary<string, string> Dictionary(string file) =>
		XDocument.Load(Path.Combine(Source, file)).Root!.Elements()
			.Where(element => element.Attribute(Xaml + "Key") != null)
			.ToDictionary(element => (string)element.Attribute(Xaml + "Key")!, element => element.Value);

	static IEnumerable<string> Files(string pattern) =>
		Directory.EnumerateFiles(Source, pattern, SearchOption.AllDirectories)
			.Where(file => !Relative(file).StartsWith("obj") && !Relative(file).StartsWith("bin"));

	static string Relative(string file) => Path.GetRelativePath(Source, file).Replace('\\', '/');

	static string WithoutComments(string code) => Regex.Replace(code, @"(?m)^\s*//.*$|//[^""\n]*$", "");

	static string FindSource()
	{
		for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder != null; folder = folder.Parent)
			if (File.Exists(Path.Combine(folder.FullName, "src", "DrataFen.csproj")))
				return Path.Combine(folder.FullName, "src");
		throw new DirectoryNotFoundException("src/DrataFen.csproj is not above the tests.");
	}
}
