using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DrataFen.Source.Containers;

/// <summary>
/// Docker Hub access: image discovery and repository metadata.
/// </summary>
internal static partial class DockerHub
{
	/// <summary>The most results one page can ask for.</summary>
	public const int PageLimit = 100;

	/// <summary>The most search results Docker Hub will return in total.</summary>
	public const int ResultLimit = 1000;

	/// <summary>Words a version number can carry and yet mean another development state than that number.
	/// <c>redis:5.0-rc2</c> is a prerelease, however much it resembles <c>redis:5.0</c>.</summary>
	private static readonly HashSet<string> PreReleaseWords = new(StringComparer.Ordinal)
	{
		"rc", "alpha", "beta", "pre", "preview", "dev", "nightly", "snapshot", "canary", "edge",
		"unstable", "experimental", "testing",
	};

	/// <summary>The User-Agent sent with every request.</summary>
	public static readonly string UserAgent =
		typeof(DockerHub).Assembly.GetName().Version is { } version
			? "DrataFen/" + version.ToString(version.Build >= 0 ? 3 : 2)
			: "DrataFen";

	/// <summary>
	/// One client, built once by Make, carries the User-Agent and timeouts for every request this
	/// class makes.
	/// </summary>
	public static readonly HttpClient Client = Make();

	/// <summary>Where Docker Hub and its index answer: the environment's DRATAFEN_DOCKER_HUB points both at a
	/// stand-in (the tests' on this machine), else they are Docker's own.</summary>
	private static string HubAddress => Environment.GetEnvironmentVariable("DRATAFEN_DOCKER_HUB") is { Length: > 0 } stand ? stand.TrimEnd('/') : "https://hub.docker.com";
	/// <summary>
	/// Both addresses are read from the environment on every access and lose any trailing slash, so
	/// the set variable replaces both hosts at once.
	/// </summary>
	private static string IndexAddress => Environment.GetEnvironmentVariable("DRATAFEN_DOCKER_HUB") is { Length: > 0 } stand ? stand.TrimEnd('/') : "https://index.docker.io";

	/// <summary>
	/// Search pages, tag lists and single tags are cached separately because each holds a different
	/// value type; all are keyed by the full request URL.
	/// </summary>
	private static readonly Answers<DockerHubPage> Pages = new();
	private static readonly Answers<IReadOnlyList<DockerHubTag>> TagLists = new();
	private static readonly Answers<DockerHubTag?> SingleTags = new();

	/// <summary>
	/// One page of repositories matching query, best match first. When the search fails for the
	/// first page of a non-empty query, the index search answers instead.
	/// </summary>
	public static async Task<DockerHubPage> Search(string query, int from = 0, int size = 30, CancellationToken cancel = default)
	{
		// The size is forced into 1..PageLimit and cut so from + size never passes ResultLimit:
		// from 990 with size 30 asks for 10, and from 1000 or more yields an empty page without a
		// request.
		query = query.Trim();
		size = Math.Min(Math.Min(Math.Max(size, 1), PageLimit), ResultLimit - from);
		if (size <= 0) return new DockerHubPage([], 0, null);

		var url = SearchUrl(query, from, size);
		// A cache hit skips the network; only a successful Hub search is cached, never the index
		// fallback.
		if (Pages.TryGet(url, out var cached)) return cached;
		try
		{
			// Unparseable JSON is treated like a failed request (status 200) so that it also
			// reaches the fallback below.
			var page = DecodeSearch(await Get(url, cancel), from)
				?? throw new DockerHubError.Other(200);
			Pages.Set(url, page);
			return page;
		}
		catch (DockerHubError.Other error) when (query.Length > 0 && from == 0)
		{
			// Only DockerHubError.Other triggers the fallback; rate limiting and unreachability
			// propagate unchanged. If the index search also fails or decodes to null, the caller
			// sees the original Hub error, not the fallback's.
			try
			{
				return DecodeIndexSearch(await Get(IndexSearchUrl(query, size), cancel)) ?? throw error;
			}
			catch (DockerHubError)
			{
				throw error;
			}
		}
	}

	/// <summary>The search address. An empty query browses official images by pull count; any other
	/// query searches images of every badge.</summary>
	public static Uri SearchUrl(string query, int from, int size)
	{
		List<(string Name, string Value)> options =
		[
			("query", query),
			("from", from.ToString(CultureInfo.InvariantCulture)),
			("size", size.ToString(CultureInfo.InvariantCulture)),
			("type", "image"),
		];
		if (query.Length == 0)
		{
			options.AddRange([("badges", "official"), ("sort", "pull_count"), ("order", "desc")]);
		}
		else
		{
			options.Add(("badges", "official,verified_publisher,open_source,none"));
		}
		return Url(HubAddress + "/api/search/v4", options);
	}

	/// <summary>
	/// The count is capped at PageLimit again here, since callers other than Search can pass any
	/// size.
	/// </summary>
	public static Uri IndexSearchUrl(string query, int size) =>
		Url(IndexAddress + "/v1/search", new[]
		{
			("q", query),
			("n", Math.Min(size, PageLimit).ToString(CultureInfo.InvariantCulture)),
		});

	/// <summary>Docker Hub's current search answer.</summary>
	public static DockerHubPage? DecodeSearch(byte[] data, int from)
	{
		using var document = Parse(data);
		// Returns null rather than an empty page so Search can treat a malformed body as a
		// failure.
		if (document?.RootElement is not { ValueKind: JsonValueKind.Object } root) return null;

		var results = Elements(root, "results");
		List<DockerHubImage> images = [];
		foreach (var item in results)
		{
			// Entries that are not images or whose id cannot be split into a repository are
			// skipped, but still count toward next below.
			if (item.ValueKind != JsonValueKind.Object || Text(item, "type") != "image") continue;
			if (Text(item, "id") is not { } id || RepositoryOfId(id) is not { } parts) continue;
			var description = Text(item, "short_description")?.Trim();
			if (IsDeprecated(description)) continue;
			// A missing or unrecognised badge both become None.
			var badge = Text(item, "badge") is { } value ? DockerHubImage.BadgeOf(value) ?? DockerHubImage.BadgeInfo.None : DockerHubImage.BadgeInfo.None;

			IReadOnlyList<string>? architectures = null;
			// Architectures stay null when the field is absent, and become a possibly empty list
			// when it is present; "unknown" names are dropped.
			if (item.TryGetProperty("architectures", out var names) && names.ValueKind == JsonValueKind.Array)
			{
				List<string> list = [];
				list.AddRange(names.EnumerateArray()
					.Select(item => Text(item, "name"))
					.OfType<string>()
					.Where(architecture => architecture != "unknown"));
				architectures = list;
			}
			string? logoText = null;
			if (item.TryGetProperty("logo_url", out var logo) && logo.ValueKind == JsonValueKind.Object)
				logoText = Text(logo, "large") ?? Text(logo, "small");

			images.Add(new DockerHubImage(
				parts.Namespace, parts.Name, description ?? "", badge,
				(int)(Integer(item, "star_count") ?? 0), Integer(item, "raw_pull_count") ?? 0,
				architectures, LogoUrl(logoText), null));
		}

		// Without a "total" the raw result count serves instead, and the long value is clamped
		// into the int range.
		var total = (int)Math.Clamp(Integer(root, "total") ?? results.Count, 0, int.MaxValue);
		// Paging advances by raw results, not kept images, so dropping deprecated entries never
		// shifts the next page. From 0 with 30 results and total 45, next is 30; from 30 with 15
		// results, next would be 45, which is not below 45, so it is null.
		var next = from + results.Count;
		return new DockerHubPage(images, total, results.Count > 0 && next < Math.Min(total, ResultLimit) ? next : null);
	}

	/// <summary>The index search answer, used only when the search fails.</summary>
	public static DockerHubPage? DecodeIndexSearch(byte[] data)
	{
		using var document = Parse(data);
		if (document?.RootElement is not { ValueKind: JsonValueKind.Object } root) return null;

		List<DockerHubImage> images = [];
		foreach (var item in Elements(root, "results"))
		{
			if (item.ValueKind != JsonValueKind.Object) continue;
			if (Text(item, "name") is not { } id || RepositoryOfId(id) is not { } parts) continue;
			var description = Text(item, "description")?.Trim();
			if (IsDeprecated(description)) continue;
			// Only a JSON true literal marks an image official; a string "true" does not.
			var official = item.TryGetProperty("is_official", out var value) && value.ValueKind == JsonValueKind.True;
			images.Add(new DockerHubImage(
				parts.Namespace, parts.Name, description ?? "", official ? DockerHubImage.BadgeInfo.Official : DockerHubImage.BadgeInfo.None,
				(int)(Integer(item, "star_count") ?? 0), Integer(item, "pull_count") ?? 0, null, null, null));
		}
		var total = (int)Math.Clamp(Integer(root, "num_results") ?? images.Count, 0, int.MaxValue);
		// The index answer is never paged further, so next is always null.
		return new DockerHubPage(images, total, null);
	}

	public static (string Namespace, string Name)? RepositoryOfId(string id)
	{
		// "nginx" maps to (library, nginx) and "bitnami/redis" to (bitnami, redis); an empty
		// segment or three or more segments give null.
		var parts = id.Split('/');
		return parts.Length switch
		{
			1 when parts[0].Length > 0 => (Namespace: "library", Name: parts[0]),
			2 when parts[0].Length > 0 && parts[1].Length > 0 => (Namespace: parts[0], Name: parts[1]),
			_ => null,
		};
	}

	/// <summary>
	/// The Docker Hub repository of an image reference the user might type: a tag or a digest, a
	/// registry host, or neither. Null for any other registry, which has no repository title here.
	/// </summary>
	public static (string Namespace, string Name)? Repository(string reference)
	{
		// The digest after '@' is cut first; "redis@sha256:…" leaves "redis".
		var text = reference.Split('@', 2, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? reference;
		// A colon counts as a tag separator only when no '/' follows it, so "localhost:5000/app"
		// keeps its port while "redis:7" becomes "redis".
		if (text.LastIndexOf(':') is var colon and >= 0 && !text[colon..].Contains('/')) text = text[..colon];

		List<string> parts = [.. text.Split('/', StringSplitOptions.RemoveEmptyEntries)];
		// A first segment that looks like a host (dot, port or localhost) names another registry,
		// unless it is one of Docker Hub's own hosts.
		if (parts.Count > 1
			&& (parts[0].Contains('.') || parts[0].Contains(':') || parts[0] == "localhost")
			&& parts[0] is not ("docker.io" or "index.docker.io" or "registry-1.docker.io"))
			return null;
		// "docker.io/library/redis" drops the host and resolves to (library, redis).
		if (parts.Count > 1 && parts[0] is "docker.io" or "index.docker.io" or "registry-1.docker.io") parts.RemoveAt(0);
		return RepositoryOfId(string.Join("/", parts));
	}

	/// <summary>The repository a microsoft/* image says it is maintained in, or null when it does not.</summary>
	public static async Task<ImageLink?> ListedElsewhere(ImageLink link, CancellationToken cancel = default)
	{
		// Applies only to Docker Hub links under microsoft/; any other link returns null without a
		// request.
		if (link.Registry is not null || !link.Repository.StartsWith("microsoft/", StringComparison.Ordinal)
			|| !Uri.TryCreate(HubAddress + "/v2/repositories/" + link.Repository + "/", UriKind.Absolute, out var url))
			return null;
		byte[] data;
		// Any fetch failure means "not listed elsewhere" rather than an error.
		try { data = await Get(url, cancel); }
		catch (DockerHubError) { return null; }
		using var document = Parse(data);
		if (document?.RootElement is not { ValueKind: JsonValueKind.Object } root
			|| Text(root, "full_description") is not { } description) return null;

		Dictionary<string, int> counts = new(StringComparer.Ordinal);
		// Every registry path mentioned in the description is counted, with trailing slashes and
		// dots trimmed; artifact and product pages are skipped because they are not repositories.
		foreach (Match match in MicrosoftRepository().Matches(description))
		{
			var matched = match.Value.Trim('/', '.');
			if (matched.Contains("/artifact/", StringComparison.Ordinal)
				|| matched.Contains("/product/", StringComparison.Ordinal)) continue;
			counts[matched] = counts.GetValueOrDefault(matched) + 1;
		}
		// The most often mentioned path wins, and ties go to the ordinally smallest, so the choice
		// does not depend on match order.
		var repository = counts.OrderByDescending(item => item.Value).ThenBy(item => item.Key, StringComparer.Ordinal)
			.Select(item => item.Key).FirstOrDefault();
		return repository is null ? null : ImageLink.FromReference(repository, false);
	}

	[GeneratedRegex(@"mcr\.microsoft\.com/[a-z0-9._/-]+", RegexOptions.CultureInvariant)]
	private static partial Regex MicrosoftRepository();

	/// <summary>
	/// Compares the trimmed, upper-cased start, so "deprecated: use x" matches.
	/// </summary>
	public static bool IsDeprecated(string? description) =>
		description?.Trim().ToUpperInvariant().StartsWith("DEPRECATED", StringComparison.Ordinal) ?? false;

	/// <summary>
	/// The publisher logo of an image, https only. Gravatar's own placeholder counts as no logo, and
	/// any other Gravatar address asks for d=404, so that a missing avatar fails like any other
	/// missing image instead of showing a silhouette.
	/// </summary>
	public static Uri? LogoUrl(string? text)
	{
		// Non-absolute text and any scheme other than https give null.
		if (string.IsNullOrEmpty(text) || !Uri.TryCreate(text, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps)
			return null;
		if (!url.Host.EndsWith("gravatar.com", StringComparison.OrdinalIgnoreCase)) return url;
		if (url.AbsolutePath.Contains("7510e100f7ebeca4a0b8c3c617349295", StringComparison.Ordinal)) return null;
		// Any existing d option is removed before d=404 is appended, so "s=80&d=mm" becomes
		// "s=80&d=404".
		var options = url.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
			.Where(item => item.Split('=', 2)[0] != "d").Append("d=404");
		return new UriBuilder(url) { Query = string.Join("&", options) }.Uri;
	}

	public static async Task<IReadOnlyList<DockerHubTag>> Tags(string @namespace, string name, string filter = "", CancellationToken cancel = default)
	{
		filter = filter.Trim();
		// Only the first page of up to PageLimit tags is requested; the optional filter narrows it
		// by name on the server.
		List<(string Name, string Value)> options = [("page_size", PageLimit.ToString(CultureInfo.InvariantCulture))];
		if (filter.Length > 0) options.Add(("name", filter));
		var url = Url(TagsPath(@namespace, name), options);
		if (TagLists.TryGet(url, out var cached)) return cached;
		IReadOnlyList<DockerHubTag> tags;
		try { tags = DecodeTags(await Get(url, cancel)); }
		catch (DockerHubError.Other error) when (error.Status == 404) { tags = []; }
		TagLists.Set(url, tags);
		return tags;
	}

	public static async Task<DockerHubTag?> Tag(string tag, string @namespace, string name, CancellationToken cancel = default)
	{
		// The tag is escaped as a single path segment, so a '/' in it becomes %2F.
		var url = Url(TagsPath(@namespace, name) + "/" + Escape(tag), []);
		if (SingleTags.TryGet(url, out var cached)) return cached;
		DockerHubTag? found;
		try { found = DecodeTag(await Get(url, cancel)); }
		catch (DockerHubError.Other error) when (error.Status == 404) { found = null; }
		SingleTags.Set(url, found);
		return found;
	}

	public static async Task<string?> DefaultTag(string @namespace, string name, CancellationToken cancel = default)
	{
		// An existing "latest" tag always wins; otherwise the first page of tags is ranked.
		if (await Tag("latest", @namespace, name, cancel) is not null) return "latest";
		return DefaultTag(await Tags(@namespace, name, cancel: cancel));
	}

	/// <summary>Amd64 tags first, then tags that are a plain version number, then the highest version;
	/// prereleases only when nothing else is there.</summary>
	public static string? DefaultTag(IReadOnlyList<DockerHubTag> tags)
	{
		// Each tag keeps its position in the answer so the sort can break ties in the original
		// order, since List.Sort is not stable.
		List<(DockerHubTag Tag, int Offset)> kept = tags.Select((Tag, Offset) => (Tag, Offset)).Where(item => !item.Tag.IsPreRelease).ToList();
		// When every tag is a prerelease, the first one is used; an empty list gives null.
		if (kept.Count == 0) return tags.FirstOrDefault()?.Name;
		kept.Sort((first, second) =>
		{
			var (firstTag, _) = first;
			var (secondTag, _) = second;
			// Ordering: amd64 first, then names that are only a version, then names starting with
			// a version, then higher versions. For amd64 "8.14", "8.14.1" and "alpine3.22",
			// "8.14.1" wins because [8,14,1] outranks [8,14].
			if (firstTag.Amd64 != secondTag.Amd64) return firstTag.Amd64 ? -1 : 1;
			var left = Version(firstTag.Name);
			var right = Version(secondTag.Name);
			if (left.AlmostEntirely != right.AlmostEntirely) return left.AlmostEntirely ? -1 : 1;
			if ((left.Digits.Count == 0) != (right.Digits.Count == 0)) return left.Digits.Count > 0 ? -1 : 1;
			// The arguments are swapped to sort versions in descending order.
			var comparison = Lexicographic(right.Digits, left.Digits);
			return comparison != 0 ? comparison : first.Offset.CompareTo(second.Offset);
		});
		return kept[0].Tag.Name;
	}

	private static int Lexicographic(IReadOnlyList<int> first, IReadOnlyList<int> second)
	{
		// Compares element by element; when one list is a prefix of the other, the shorter sorts
		// first, so [8,14] < [8,14,1].
		for (var index = 0; index < Math.Min(first.Count, second.Count); index++)
			if (first[index] != second[index]) return first[index].CompareTo(second[index]);
		return first.Count.CompareTo(second.Count);
	}

	/// <summary>The dotted version number the name starts with, and whether the name is no more than that:
	/// 8.14.1 in both senses, and alpine3.22 in neither.</summary>
	public static (IReadOnlyList<int> Digits, bool AlmostEntirely) Version(string tag)
	{
		var digits = new List<int>();
		var index = 0;
		while (true)
		{
			var start = index;
			while (index < tag.Length && char.IsAsciiDigit(tag[index])) index++;
			// A digit run too large for int fails TryParse and stops parsing as if no digits were
			// there, so "99999999999" gives an empty list.
			if (index == start || !int.TryParse(tag.AsSpan(start, index - start), NumberStyles.None, CultureInfo.InvariantCulture, out var number))
			{
				index = start;
				break;
			}
			digits.Add(number);
			// A dot continues the version only when a digit follows, so "1." stops after 1 and,
			// leaving the dot unread, is not entirely a version.
			if (index + 1 >= tag.Length || tag[index] != '.' || !char.IsAsciiDigit(tag[index + 1])) break;
			index++;
		}
		// "1.2-alpine" gives [1,2] with false, because parsing stops at '-'.
		return (digits, digits.Count > 0 && index == tag.Length);
	}

	public static bool IsPreRelease(string tag)
	{
		// Split into words, letters apart from digits: "5.0-rc2" becoming "5", "0", "rc", "2".
		// One bare letter counts only with numbers on both sides of it: 1a2 is a prerelease,
		// and 1b never one.
		List<string> words = [];
		StringBuilder current = new();
		var text = tag.ToLowerInvariant();
		for (var index = 0; index < text.Length; index++)
		{
			var character = text[index];
			var isDigit = char.IsAsciiDigit(character);
			// A word ends at any character that is neither a letter nor an ASCII digit, or where
			// digits switch to letters or back.
			if ((!char.IsLetter(character) && !isDigit)
				|| (current.Length > 0 && char.IsAsciiDigit(current[^1]) == !isDigit))
			{
				if (current.Length > 0) words.Add(current.ToString());
				current.Clear();
			}
			if (char.IsLetter(character) || isDigit) current.Append(character);
		}
		if (current.Length > 0) words.Add(current.ToString());

		for (var index = 0; index < words.Count; index++)
		{
			if (PreReleaseWords.Contains(words[index])) return true;
			// Both neighbours of a bare a or b must start with digits, so "1.0a2" is a prerelease
			// and "1b" and "a1" are not.
			if (words[index] is "a" or "b" && index > 0 && index < words.Count - 1
				&& char.IsAsciiDigit(words[index - 1][0]) && char.IsAsciiDigit(words[index + 1][0])) return true;
		}
		return false;
	}

	public static IReadOnlyList<DockerHubTag> DecodeTags(byte[] data)
	{
		using var document = Parse(data);
		// Malformed or non-object answers give an empty list; entries TagOf rejects are skipped.
		if (document?.RootElement is not { ValueKind: JsonValueKind.Object } root) return [];
		List<DockerHubTag> tags = [];
		tags.AddRange(Elements(root, "results").Select(TagOf).OfType<DockerHubTag>());
		return tags;
	}

	public static DockerHubTag? DecodeTag(byte[] data)
	{
		using var document = Parse(data);
		// The single-tag answer is itself the tag object, unlike the list answer's "results"
		// array.
		return document is null ? null : TagOf(document.RootElement);
	}

	private static DockerHubTag? TagOf(JsonElement answer)
	{
		// A tag without a non-empty name is discarded.
		if (answer.ValueKind != JsonValueKind.Object || Text(answer, "name") is not { Length: > 0 } name) return null;
		var images = Elements(answer, "images").Where(image => image.ValueKind == JsonValueKind.Object).ToList();
		var linux = images.Where(image => Text(image, "os") == "linux").ToList();
		// A tag with images but none for Linux is left out; a tag listing no images at all is kept.
		if (linux.Count == 0 && images.Count > 0) return null;
		// Arm counts only for 64-bit Linux images with no variant or variant v8.
		var arm = linux.Any(image => Text(image, "architecture") == "arm64"
			&& (Text(image, "variant") ?? "") is "" or "v8");
		var intel = linux.Any(image => Text(image, "architecture") == "amd64");
		// last_updated is optional; when present it is passed to DockerDate.Parse.
		return new DockerHubTag(name, Text(answer, "last_updated") is { } updated ? DockerDate.Parse(updated) : null, arm, intel);
	}

	private static string TagsPath(string @namespace, string name) =>
		$"{HubAddress}/v2/namespaces/{Escape(@namespace)}/repositories/{Escape(name)}/tags";

	private static async Task<byte[]> Get(Uri url, CancellationToken cancel)
	{
		using HttpRequestMessage request = new(HttpMethod.Get, url);
		// Asks for JSON explicitly; every decoder here expects a JSON body.
		request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
		try
		{
			// ResponseContentRead buffers the whole body, so the disposal of the response comes
			// after the bytes are read.
			using var response = await Client.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancel);
			var status = (int)response.StatusCode;
			if (status is >= 200 and < 300) return await response.Content.ReadAsByteArrayAsync(cancel);
			// 429 is split out so callers can learn how long to wait.
			if (status == 429) throw new DockerHubError.RateLimited(RetryAfter(response));
			throw new DockerHubError.Other(status);
		}
		catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
		catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException)
		{
			throw new DockerHubError.Unreachable();
		}
	}

	/// <summary>
	/// The seconds a rate-limited answer asks one to wait: its Retry-After delta, or else the time left
	/// until its X-RateLimit-Reset header, which holds seconds since the epoch.
	/// </summary>
	public static int? RetryAfter(HttpResponseMessage response)
	{
		// Only a delta-style Retry-After is used; a date-style value falls through to the reset
		// header.
		if (response.Headers.RetryAfter?.Delta is { } delta) return Math.Max((int)delta.TotalSeconds, 0);
		if (!response.Headers.TryGetValues("x-ratelimit-reset", out var values)
			|| !double.TryParse(values.FirstOrDefault()?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var reset)) return null;
		// Rounds up and never goes negative: a reset 12.3 seconds ahead gives 13, and one already
		// past gives 0.
		return Math.Max((int)Math.Ceiling(reset - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0), 0);
	}

	private static Uri Url(string address, IReadOnlyList<(string Name, string Value)> query)
	{
		var raw = address;
		if (query.Count > 0)
			raw += "?" + string.Join("&", query.Select(item => Escape(item.Name, ",") + "=" + Escape(item.Value, ",")));
		// If the assembled text is not a valid absolute URI, the bare address without its query is
		// used.
		return Uri.TryCreate(raw, UriKind.Absolute, out var url) ? url : new Uri(address);
	}

	/// <summary>Escaped as an RFC 3986 query component; the kept characters are left literal besides the unreserved ones.</summary>
	private static string Escape(string text, string kept = "")
	{
		StringBuilder escaped = new();
		// Works on UTF-8 bytes, so "é" becomes "%C3%A9"; bytes of 128 and above are never
		// unreserved and never kept, so they are always percent-encoded.
		foreach (var raw in Encoding.UTF8.GetBytes(text))
		{
			var character = (char)raw;
			var unreserved = character is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z') or (>= '0' and <= '9')
				or '-' or '.' or '_' or '~';
			if (unreserved || (raw < 128 && kept.Contains(character))) escaped.Append(character);
			else escaped.Append('%').Append(raw.ToString("X2", CultureInfo.InvariantCulture));
		}
		return escaped.ToString();
	}

	private static JsonDocument? Parse(byte[] data)
	{
		try
		{
			return JsonDocument.Parse(data.AsMemory());
		}
		catch (JsonException)
		{
			// Invalid JSON yields null, which each decoder turns into its own empty answer.
			return null;
		}
	}

	private static string? Text(JsonElement element, string name)
	{
		// Yields null for a missing property, a non-string value or a non-object element, so
		// callers can chain with ??.
		if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value)
			|| value.ValueKind != JsonValueKind.String) return null;
		return value.GetString();
	}

	private static long? Integer(JsonElement element, string name)
	{
		// Fractional numbers and values outside the long range yield null, just like a missing
		// property.
		if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value)
			|| value.ValueKind != JsonValueKind.Number || !value.TryGetInt64(out var number)) return null;
		return number;
	}

	private static IReadOnlyList<JsonElement> Elements(JsonElement element, string name)
	{
		// A missing or non-array property gives an empty list, so loops over it simply do nothing.
		if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var array)
			&& array.ValueKind == JsonValueKind.Array)
		{
			List<JsonElement> items = [];
			foreach (var item in array.EnumerateArray()) items.Add(item);
			return items;
		}
		return [];
	}

	private static HttpClient Make()
	{
		// Cookies are off, connects time out after 15 seconds and any whole request after 60; idle
		// pooled connections are dropped after 60 seconds.
		HttpClient client = new(new SocketsHttpHandler
		{
			UseCookies = false,
			ConnectTimeout = TimeSpan.FromSeconds(15),
			AutomaticDecompression = DecompressionMethods.All,
			PooledConnectionIdleTimeout = TimeSpan.FromSeconds(60),
		}) { Timeout = TimeSpan.FromSeconds(60) };
		client.DefaultRequestHeaders.Add("User-Agent", UserAgent);
		return client;
	}

	/// <summary>
	/// A small URL-keyed cache whose entries expire 15 minutes after being stored; the lock covers
	/// every dictionary access because lookups can run concurrently.
	/// </summary>
	private sealed class Answers<TValue>
	{
		private const int Limit = 200;
		private readonly object gate = new();
		private readonly Dictionary<string, (TValue Value, DateTime Stored)> values = new(StringComparer.Ordinal);
		private readonly TimeSpan lifetime = TimeSpan.FromMinutes(15);

		public bool TryGet(Uri url, [System.Diagnostics.CodeAnalysis.MaybeNullWhen(false)] out TValue value)
		{
			lock (gate)
			{
				// Expired entries are ignored here but stay stored until a full Set purges them.
				if (values.TryGetValue(url.OriginalString, out var entry) && DateTime.UtcNow - entry.Stored < lifetime)
				{
					value = entry.Value;
					return true;
				}
			}
			value = default;
			return false;
		}

		public void Set(Uri url, TValue value)
		{
			lock (gate)
			{
				var now = DateTime.UtcNow;
				// Eviction runs only when the cache is full: expired entries go first, and if all
				// 200 are still fresh the whole cache is cleared.
				if (values.Count >= Limit)
				{
					foreach (var key in values.Where(item => now - item.Value.Stored >= lifetime).Select(item => item.Key).ToList())
						values.Remove(key);
					if (values.Count >= Limit) values.Clear();
				}
				// A repeated URL overwrites its entry and restarts its lifetime.
				values[url.OriginalString] = (value, now);
			}
		}
	}
}
