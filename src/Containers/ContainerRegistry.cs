using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace DrataFen.Source.Containers;

/// <summary>Checked fetches against a container registry.</summary>
internal static class ContainerRegistry
{
    /// <summary>Every manifest type a registry might answer with, for the <c>Accept</c> header of a manifest request.</summary>
    public const string ManifestTypes = "application/vnd.oci.image.index.v1+json, " +
        "application/vnd.docker.distribution.manifest.list.v2+json, " +
        "application/vnd.oci.image.manifest.v1+json, application/vnd.docker.distribution.manifest.v2+json";

    /// <summary>What the registry there says about the tag. Linux only; a registry that will not say is not a useful answer.</summary>
    public static async Task<IReadOnlyList<string>> Architectures(string registry, string repository, string tag, CancellationToken cancel = default)
    {
        // The reference is only used in errors; the request itself names the tag in the path.
        var image = repository + ":" + tag;
        var (manifest, _) = await Get(registry, repository, $"/v2/{repository}/manifests/{tag}", ManifestTypes, image, cancel);
        // A 200 that parses as neither a manifest nor a manifest list means the host is not
        // speaking the registry protocol.
        if (Manifest(manifest) is not { } root)
            throw new RegistryError.NotRegistry(registry);

        // An index answers for every platform at once; an index with no Linux entry is a registry
        // answer that rules the image out, not a malformed one.
        if (ArchitecturesOfIndex(manifest) is { } architectures)
            return architectures.Count > 0 ? architectures : throw new RegistryError.NotLinux(registry, image);

        // Some single manifests name their architecture directly, which saves the blob fetch
        // below.
        if (root["architecture"] is JsonValue one && one.TryGetValue<string>(out var single))
            return [single];

        // A single manifest: the architecture is in its config blob.
        if (ConfigDigest(manifest) is not { } digest)
            throw new RegistryError.NotRegistry(registry);
        // Blobs are fetched without an Accept header: the config is plain JSON, not a manifest
        // type.
        var blob = await Get(registry, repository, $"/v2/{repository}/blobs/{digest}", null, image, cancel);

        if (PlatformOfConfig(blob.Data) is not { } platform)
            throw new RegistryError.NotRegistry(registry);
        // A config that names no system counts as Linux, so only an explicit other system fails
        // here.
        if (platform.Os != "linux")
            throw new RegistryError.NotLinux(registry, image);

        return [platform.Arch];
    }

    /// <summary>All the tags the registry lists, following <c>Link</c> headers, fifty pages is plenty for any honest repository.</summary>
    public static async Task<List<string>> Tags(string registry, string repository, CancellationToken cancel = default)
    {
        var tags = new List<string>();
        // Asks for a thousand tags a page; registries may send fewer and a Link header for the
        // rest.
        string? path = $"/v2/{repository}/tags/list?n=1000";
        // A cap on pages keeps a registry whose Link headers never end from looping forever; past
        // fifty pages the tags gathered so far are returned.
        for (var page = 0; page < 50; page++)
        {
            var (data, link) = await Get(registry, repository, path!, null, repository, cancel);
            // A page that is no tag list fails the whole listing rather than returning a partial
            // one.
            if (TagPage(data) is not { } pageTags)
                throw new RegistryError.NotRegistry(registry);
            tags.AddRange(pageTags);
            // No Link header, or one without a next relation, ends the listing.
            if (NextPath(link) is not { } next)
                break;
            path = next;
        }
        return tags;
    }

    /// <summary>Everything <see cref="DefaultImage"/> returns but the reference, for callers that only ever had the tag.</summary>
    public static async Task<string> DefaultTag(string registry, string repository, CancellationToken cancel = default) =>
        (await DefaultImage(registry, repository, cancel)).Tag;

    /// <summary>The tag to use when nothing was said: <c>latest</c> where it exists, or, failing that, the first tag in picker order.
    /// Both answers carry their architectures.</summary>
    public static async Task<(string Tag, IReadOnlyList<string> Architectures)> DefaultImage(string registry, string repository, CancellationToken cancel = default)
    {
        try
        {
            // Only NotFound falls back to the tag list; a denied or unreachable registry surfaces
            // as is.
            return ("latest", await Architectures(registry, repository, "latest", cancel));
        }
        catch (RegistryError.NotFound)
        {
            // Picker order without a default puts tags naming latest first, then version tags; an
            // empty or all-signature list means nothing to pull.
            var tag = Ordered(await Tags(registry, repository, cancel), null).FirstOrDefault() ?? throw new RegistryError.NotFound(registry, repository);

            return (tag, await Architectures(registry, repository, tag, cancel));
        }
    }

    /// <summary>Tags worth a picker entry, in the order they are worth one: the default, tags naming <c>latest</c>, version tags, the rest.</summary>
    public static List<string> Ordered(IEnumerable<string> tags, string? defaultTag)
    {
        // Signatures, attestations and SBOMs published as tags.
        var all = tags.Where(tag => !SignaturePattern.IsMatch(tag)).ToList();
        // Sorted descending, so newer versions come first within each group below; the groups keep
        // this order.
        all.Sort((a, b) => ContainerActions.StandardCompare(b, a));

        // The default is taken out once here and put back at the head, so it never appears twice.
        var kept = all.Where(tag => tag != defaultTag).ToList();
        var namingLatest = kept.Where(tag => tag.Contains("latest", System.StringComparison.Ordinal));
        var others = kept.Where(tag => !tag.Contains("latest", System.StringComparison.Ordinal)).ToList();

        List<string> result = [];
        result.AddRange(all.Where(tag => tag == defaultTag));
        result.AddRange(namingLatest);
        result.AddRange(others.Where(tag => ContainerRegistry.IsVersionTag(tag)));
        result.AddRange(others.Where(tag => !ContainerRegistry.IsVersionTag(tag)));

        return result;
    }

    // === fetches ===

    /// <summary>A checked GET: bearer tokens for registries where one is asked for, errors translated into <see cref="RegistryError"/>;
    /// the body and its <c>Link</c> header only come back out on a success.</summary>
    private static async Task<(byte[] Data, string? Link)> Get(string registry, string repository, string path, string? accept, string image, CancellationToken cancel)
    {
        // A registry string that makes no valid URL is reported as a missing image rather than an
        // exception of its own.
        if (!Uri.TryCreate($"{Scheme(registry)}://{registry}{path}", UriKind.Absolute, out var url))
            throw new RegistryError.NotFound(registry, image);
        string? token = null;
        // At most two tries: one anonymous, one with a token; a second 401 falls through to
        // Denied.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (accept != null) request.Headers.TryAddWithoutValidation("Accept", accept);
            if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            var (status, data, link, challenge) = await Send(request, registry, cancel);
            // A token is fetched only for a bearer challenge whose realm is usable; any other 401
            // is reported as denied at once.
            if (status == 401 && attempt == 0 && challenge != null && TokenUrl(challenge, repository) is { } realm)
            {
                token = await AnonymousToken(realm, registry, image, cancel);
                continue;
            }
            return status switch
            {
                >= 200 and < 300 => (data, link),
                404 => throw new RegistryError.NotFound(registry, image),
                401 or 403 => throw new RegistryError.Denied(registry, image),
                _ => throw new RegistryError.Other(registry, status),
            };
        }
        // Reached only if both attempts continue, which the attempt check above rules out; kept so
        // every path returns or throws.
        throw new RegistryError.Denied(registry, image);
    }

    private static async Task<(int Status, byte[] Data, string? Link, string? Challenge)> Send(HttpRequestMessage request, string registry, CancellationToken cancel)
    {
        try
        {
            // The whole body is buffered before the response is disposed, so the bytes outlive it.
            using var response = await DockerHub.Client.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancel);
            var data = await response.Content.ReadAsByteArrayAsync(cancel);
            // Several Link headers are joined so NextPath sees them as one list.
            var link = response.Headers.TryGetValues("Link", out var values) ? string.Join(", ", values) : null;
            var challenge = response.Headers.WwwAuthenticate.Where(value => value.Scheme.Equals("Bearer", System.StringComparison.OrdinalIgnoreCase))
                .Select(value => value.Scheme + " " + value.Parameter).FirstOrDefault();
            return ((int)response.StatusCode, data, link, challenge);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
        catch (Exception error) when (error is HttpRequestException or OperationCanceledException or System.IO.IOException)
        {
            throw new RegistryError.Unreachable(registry);
        }
    }

    private static async Task<string> AnonymousToken(System.Uri url, string registry, string image, CancellationToken cancel)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        var (status, data, _, _) = await Send(request, registry, cancel);

        // A non-200 or a body with neither token field denies the image rather than retrying.
        return status == 200 && DecodeToken(data) is { } token ? token : throw new RegistryError.Denied(registry, image);
    }

    /// <summary>Plain HTTP for a registry on this machine, with or without a port; HTTPS everywhere else.</summary>
    private static string Scheme(string registry) => registry.Split(':')[0] is "localhost" or "127.0.0.1" ? "http" : "https";

    /// <summary>The URL an anonymous token is asked at, <c>null</c> where the challenge is no bearer challenge with an HTTP(S) realm.</summary>
    public static System.Uri? TokenUrl(string challenge, string repository)
    {
        // The scheme is matched case-insensitively, and the seven characters of "bearer " are cut
        // off before the fields are read.
        if (!challenge.StartsWith("bearer ", System.StringComparison.OrdinalIgnoreCase))
            return null;

        var fields = new Dictionary<string, string>(System.StringComparer.Ordinal);
        foreach (Match match in ChallengeField.Matches(challenge[7..]))
            fields[match.Groups[1].Value.ToLowerInvariant()] = match.Groups[2].Value;

        if (!fields.TryGetValue("realm", out var realm) || !System.Uri.TryCreate(realm, System.UriKind.Absolute, out var url)
            || url.Scheme is not ("https" or "http"))
            return null;

        var queries = new List<string>();
        // A realm that already carries a query keeps it, with service and scope appended after.
        if (url.Query.Length > 1)
            queries.Add(url.Query[1..]);
        if (fields.TryGetValue("service", out var service))
            queries.Add("service=" + System.Uri.EscapeDataString(service));
        // Without a scope in the challenge, pull access to the requested repository is asked for.
        queries.Add("scope=" + System.Uri.EscapeDataString(fields.GetValueOrDefault("scope") ?? "repository:" + repository + ":pull"));

        return new UriBuilder(url) { Query = string.Join("&", queries) }.Uri;
    }

    // === payload decoding ===

    /// <summary><c>token</c>, falling back to <c>access_token</c>: both spell the bearer token, this side takes either.</summary>
    public static string? DecodeToken(byte[] data)
    {
        if (Object(data) is not { } json)
            return null;

        return Text(json["token"]) ?? Text(json["access_token"]);
    }

    /// <summary>The architecture of every Linux entry of a manifest index, once each, <c>null</c> where the response is no index.</summary>
    public static List<string>? ArchitecturesOfIndex(byte[] data)
    {
        // Only a top-level manifests array makes an index; null tells the caller to try the
        // single-manifest paths.
        if (Object(data)?["manifests"] is not JsonArray manifests)
            return null;

        var architectures = new List<string>();
        foreach (var entry in manifests)
        {
            if (entry is not JsonObject item)
                continue;
            // Entries for other operating systems, attestations among them, are skipped.
            if (item["platform"] is not JsonObject platform || Text(platform["os"]) != "linux")
                continue;
            // Entries without a specific architecture, and architectures already listed.
            if (Text(platform["architecture"]) is not { } architecture || architecture == "unknown" || architectures.Contains(architecture))
                continue;

            architectures.Add(architecture);
        }

        return architectures;
    }

    /// <summary>The bare manifest or manifest list, <c>null</c> for anything else including an empty body.</summary>
    public static JsonObject? Manifest(byte[] data)
    {
        if (Object(data) is not { } root)
            return null;

        // schemaVersion alone is not enough; one of manifests, config or fsLayers must also be
        // present, which also lets the older fsLayers form through.
        return root.ContainsKey("schemaVersion") && (root.ContainsKey("manifests") || root.ContainsKey("config") || root.ContainsKey("fsLayers")) ? root : null;
    }

    /// <summary>The digest of a manifest's config blob, where one is named.</summary>
    public static string? ConfigDigest(byte[] data) => (Object(data)?["config"] as JsonObject) is { } config ? Text(config["digest"]) : null;

    /// <summary>Operating system and architecture out of a config blob, the system taken as Linux where none is named, and
    /// <c>null</c> where no architecture is named.</summary>
    public static (string Os, string Arch)? PlatformOfConfig(byte[] data) => Object(data) is { } fields && Text(fields["architecture"]) is { } architecture
        ? (Text(fields["os"]) ?? "linux", architecture) : null;

    /// <summary>Just the architecture, for callers that have no opinion about the operating system.</summary>
    public static string? ArchitectureOfConfig(byte[] data) => PlatformOfConfig(data) is ("linux", { } architecture) ? architecture : null;

    /// <summary>Tag names as they arrive, which is sorting's problem rather than here.</summary>
    public static List<string> DecodeTags(byte[] data) => TagPage(data) ?? [];

    /// <summary>One page of <c>/v2/&lt;name&gt;/tags/list</c>, <c>null</c> where the payload is no such page.</summary>
    public static List<string>? TagPage(byte[] data)
    {
        // A page needs a name or a tags field; an empty object is no tag page.
        if (Object(data) is not { } json || !(json.ContainsKey("name") || json.ContainsKey("tags")))
            return null;

        // A missing or null tags array gives an empty page, and so does an array holding any
        // non-string entry, rather than a partial list.
        return json["tags"] is JsonArray tags && tags.All(tag => Text(tag) is not null) ? tags.Select(tag => Text(tag)!).ToList() : [];
    }

    /// <summary>The path of the next page out of a <c>Link</c> header: other relations and anything offered without a path are
    /// not followed.</summary>
    public static string? NextPath(string? link)
    {
        if (link is null || !link.Contains("rel=\"next\"", System.StringComparison.Ordinal))
            return null;

        // The angle-bracketed target read is the one that comes just before the next relation, so
        // a header with several links follows only the next one.
        var start = link.LastIndexOf('<', link.IndexOf("rel=\"next\"", System.StringComparison.Ordinal));
        var end = start < 0 ? -1 : link.IndexOf('>', start);
        if (start < 0 || end < 0 || start >= end)
            return null;

        var target = link[(start + 1)..end];
        if (target.StartsWith('/'))
            return target;

        // An absolute next link keeps only its path and query; the host is always the one the
        // listing started on.
        return System.Uri.TryCreate(target, System.UriKind.Absolute, out var url) ? url.AbsolutePath + url.Query : null;
    }

    private static JsonObject? Object(byte[] data)
    {
        // Any non-object JSON, including an array or literal, gives null just as unparsable bytes
        // do.
        try { return JsonNode.Parse(data) as JsonObject; } catch (JsonException) { return null; }
    }

    private static string? Text(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    /// <summary>Signatures, attestations and SBOMs the registry publishes under a tag of their own, with their extensions.</summary>
    private static readonly Regex SignaturePattern = new(@"^sha256-[0-9a-f]{64}(\.(sig|att|sbom))?\z", RegexOptions.CultureInvariant);

    /// <summary>One <c>name="value"</c> pair out of a challenge.</summary>
    private static readonly Regex ChallengeField = new(@"([A-Za-z_]+)=""([^""]*)""", RegexOptions.CultureInvariant);

    /// <summary>A tag that starts with a version number, with or without a leading <c>v</c>.</summary>
    internal static bool IsVersionTag(string tag) =>
        tag.Length > 0 && (char.IsDigit(tag[0]) || tag[0] == 'v' && tag.Length > 1 && char.IsDigit(tag[1]));
}
