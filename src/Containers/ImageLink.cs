using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DrataFen.Source.Containers;

/// <summary>
/// Represents a pull target in its three fundamental parts.
/// </summary>
/// <param name="Registry">
/// The registry host or <c>null</c> to refer to Docker Hub.
/// </param>
/// <param name="Repository">
/// Always applies.
/// Docker Hub's implicit <c>library/</c> namespace is made explicit.
/// </param>
/// <param name="Tag">
/// The tag or <c>null</c> for <c>latest</c>.
/// </param>
internal sealed record ImageLink(string Registry, string Repository, string Tag)
{
    /// <summary>The hosts Docker treats as its own registry.</summary>
    public static readonly IReadOnlySet<string> DockerHubHosts = new HashSet<string>(
        ["docker.io", "index.docker.io", "registry-1.docker.io", "registry.hub.docker.com"],
        StringComparer.Ordinal);

    private static readonly Regex ComponentPattern = new(
        @"^[a-z0-9]+((\.|_|__|-+)[a-z0-9]+)*\z",
        RegexOptions.CultureInvariant);

    private static readonly Regex TagPattern = new(
        @"^[A-Za-z0-9_][A-Za-z0-9_.-]{0,127}\z",
        RegexOptions.CultureInvariant);

    private static readonly Regex RegistryPattern = new(
        @"^[a-z0-9]([a-z0-9.-]*[a-z0-9])?(:[0-9]{1,5})?\z",
        RegexOptions.CultureInvariant);

    private static readonly Regex LanguagePattern = new(
        @"^[a-z]{2}-[a-z]{2}\z",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// The bare reference, as Docker names it.
    /// </summary>
    public string Reference =>
        this.Registry is { } registry
            ? registry + "/" + this.Repository
            : this.Repository.StartsWith("library/", StringComparison.Ordinal)
                ? this.Repository["library/".Length..]
                : this.Repository;

    /* Parsing */

    /// <summary>
    /// Parses any pull target the user can plausibly be pointing at: a page on the site it hosts, a
    /// <c>docker</c>/<c>podman</c>/<c>nerdctl pull</c> command line, or a bare reference.
    /// <para>
    /// A reference that names neither a registry nor a tag is only accepted when it came from a pull
    /// command line, from a page, or explicitly names a Docker Hub host.
    /// </para>
    /// </summary>
    public static ImageLink Parse(string text)
    {
        // Splitting on a null separator array splits on any whitespace, so tabs and newlines in a
        // pasted command separate words as spaces do.
        var words = text.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries).ToList();

        var isPull = false;

        /* A leading shell sigil would pass for the token I want. */
        if (words.Count > 0 && words[0] is "$" or "sudo")
        {
            words.RemoveAt(0);
        }

        /* A pull command line yields the image it pulls. */
        if (words.Count >= 3 && words[0].ToLowerInvariant() is "docker" or "podman" or "nerdctl")
        {
            // "docker image pull" and "docker pull" both put "pull" next. Lowercasing lets "Docker
            // PULL" match too.
            var command = words.Skip(words[1].ToLowerInvariant() == "image" ? 2 : 1).ToList();

            if (command.FirstOrDefault()?.ToLowerInvariant() != "pull")
            {
                return null;
            }
            command.RemoveAt(0);

            /* A pull line runs to the end of the command it is on. */
            var lineEnd = command.FindIndex(word => word is "&&" or "||" or ";" or "|");
            if (lineEnd >= 0)
            {
                command = command.GetRange(0, lineEnd);
            }

            /* The target is the first word the pull doesn't itself own: an option, or the value of the
             * option just passed. */
            var image = (string)null;
            for (var i = 0; i < command.Count; i++)
            {
                if (command[i] == "--platform")
                {
                    // "--platform" takes its value as the next word, and that word is skipped so
                    // it is not mistaken for the image. Other options are assumed to be plain
                    // flags or to use "--opt=value".
                    i += 1;
                }
                else if (command[i].StartsWith('-'))
                {
                    continue;
                }
                else
                {
                    // Only the first non-option word is used. Any trailing arguments are ignored
                    // rather than rejected.
                    image = command[i];
                    break;
                }
            }
            if (image is null)
            {
                return null;
            }

            // From here on the pull target goes through the same single-token path as a pasted
            // reference. isPull lets a bare name like "nginx" through the final check.
            words = [image];
            isPull = true;
        }

        // More than one leftover word, or none, is not a reference. This covers non-pull commands
        // with three or more words, and whitespace-only input.
        if (words.Count != 1)
        {
            return null;
        }

        var token = words[0];

        /* A reference that spells out a Docker Hub host is meant as one. */
        if (token.Split('/', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.ToLowerInvariant()
            is { } host
            && DockerHubHosts.Contains(host))
        {
            // An explicit Docker Hub host counts as intent, so "docker.io/nginx" is accepted
            // although FromReference strips the host and leaves neither registry nor tag.
            isPull = true;
        }

        /* A URL names a page, and a page is looked up on the site that owns it; a page that points at
         * nothing is not a pull target. */
        if (Uri.TryCreate(token, UriKind.Absolute, out var url) && url.Scheme is "https" or "http")
        {
            switch (ImageLink.FromPage(url))
            {
                case PageTarget.Link link:
                    // A page that names the image directly is already parsed and skips the
                    // bare-name check.
                    return link.Value;
                case PageTarget.Reference reference:
                    token = reference.Text;
                    // A page-derived reference is trusted as intentional even when it names no
                    // tag.
                    isPull = true;
                    break;
                default:
                    return null;
            }
        }

        var parsed = ImageLink.FromReference(token);

        if (parsed is null)
        {
            return null;
        }

        // A bare name with no registry and no tag is too ambiguous to accept from free text, since
        // it could be any word.
        if (parsed.Registry is null
            && parsed.Tag is null
            && !isPull)
        {
            return null;
        }

        return parsed;
    }

    /* Producing the three fundamental parts from user input.
     *
     *     reference   := [REGISTRY[:PORT]/] component(/component)* [:TAG]
     *
     * The first component is taken as the registry when it holds a dot or a colon or is "localhost".
     * Docker Hub hosts are normalized to a null registry.
     */
    public static ImageLink FromReference(string text, bool ignoringDigest = false)
    {
        if (ignoringDigest)
        {
            // With a digest allowed, everything from the first '@' on is dropped, so
            // "app:1.0@sha256:..." keeps "app:1.0". Input that starts with '@' leaves nothing and
            // is rejected below as empty.
            text = text.Split('@', 2, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        }

        // A digest left in the text is rejected, because the record has no place to hold one.
        if (text.Contains('@') || text.Length == 0 || text.Length > 512)
        {
            return null;
        }

        /* Tag */
        var path = text;
        var tag = (string)null;
        var colon = path.LastIndexOf(':');
        // A colon counts as a tag separator only when no slash follows it, so the port in
        // "host:5000/app" stays with the registry while "host:5000/app:1.0" yields tag "1.0".
        if (colon >= 0 && !path[colon..].Contains('/'))
        {
            tag = path[(colon + 1)..];
            path = path[..colon];
        }

        var components = path.Split('/').ToList();

        /* Registry */
        var registry = (string)null;
        // A single component is never a registry, even "localhost" or a dotted name, so "foo.bar"
        // is read as a Docker Hub repository.
        if (components.Count > 1
            && (components[0].Contains('.') || components[0].Contains(':') || components[0] == "localhost"))
        {
            registry = components[0].ToLowerInvariant();
            components.RemoveAt(0);
        }

        // Hosts are normalized before validation, so "docker.io/nginx" comes out as registry null
        // and repository "library/nginx", the same result as "nginx:latest" minus the tag.
        if (registry is not null && ImageLink.DockerHubHosts.Contains(registry))
        {
            registry = null;
        }

        /* Validation */
        if (components.Count == 0
            || !components.All(part => ImageLink.ComponentPattern.IsMatch(part)))
        {
            return null;
        }

        if (tag is not null && !ImageLink.TagPattern.IsMatch(tag))
        {
            return null;
        }

        if (registry is not null && !ImageLink.RegistryPattern.IsMatch(registry))
        {
            return null;
        }

        /* Docker's implicit library/ namespace, made explicit on the way in. */
        if (registry is null && components.Count == 1)
        {
            // Only one-component Docker Hub names get the prefix, so "user/app" stays as written.
            // Reference strips it again for display.
            components.Insert(0, "library");
        }

        return new ImageLink(registry, string.Join("/", components), tag);
    }

    /* A page that names the image directly. */
    private static ImageLink.PageTarget BareReference(string repository, string tag = null)
    {
        var link = ImageLink.FromReference(repository + (tag == null ? "" : ":" + tag));

        if (link is null)
        {
            return null;
        }

        return new ImageLink.PageTarget.Link(link);
    }

    /* Maps a page on a known site to what it shows; any other site is taken as a registry host. */
    private static ImageLink.PageTarget FromPage(Uri url)
    {
        var host = url.Host.ToLowerInvariant();
        // Some absolute URIs, such as file URIs, can have an empty host, and they name nothing.
        if (host.Length == 0) return null;

        var path = url.AbsolutePath
            .Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(System.Uri.UnescapeDataString)
            .ToList();

        switch (host)
        {
            /* Docker Hub renders an image's own page, and layers pages that also name a tag. */
            case "hub.docker.com":
            case "www.hub.docker.com":
                // "_" and "library" mark official images. They collapse to the bare name so
                // FromReference adds "library/" back.
                string HubRepository(string @namespace, string name) =>
                    @namespace == "_" || @namespace == "library" ? name : @namespace + "/" + name;

                if (path.Count >= 2 && path[0] == "_")
                {
                    return ImageLink.BareReference(path[1]);
                }
                if (path.Count >= 3 && path[0] == "r")
                {
                    return ImageLink.BareReference(path[1] + "/" + path[2]);
                }
                if (path.Count >= 4 && path[0] == "repository" && path[1] == "docker")
                {
                    return ImageLink.BareReference(path[2] + "/" + path[3]);
                }
                // Newer layers URLs repeat the name: /layers/NS/NAME/NAME/TAG. When path[1] equals
                // path[3], the extra segment is skipped.
                if (path.Count >= 5 && path[0] == "layers" && path[1] == path[3])
                {
                    return ImageLink.BareReference(HubRepository(path[2], path[3]), path[4]);
                }
                if (path.Count >= 4 && path[0] == "layers")
                {
                    return ImageLink.BareReference(HubRepository(path[1], path[2]), path[3]);
                }
                return null;

            case "github.com":
            case "www.github.com":
                /* github.com/OWNER/REPOSITORY/pkgs/container/PACKAGE
                 * github.com/orgs/ORG/packages/container/package/PACKAGE */
                if (path.Count >= 5 && path[2] == "pkgs" && path[3] == "container")
                {
                    // GHCR requires lowercase names, while GitHub page paths keep the owner's
                    // casing.
                    return new ImageLink.PageTarget.Reference(
                        ("ghcr.io/" + path[0] + "/" + path[4]).ToLowerInvariant());
                }
                if (path.Count >= 6
                    && path[0] is "orgs" or "users"
                    && path[2] == "packages" && path[3] == "container" && path[4] == "package")
                {
                    return new ImageLink.PageTarget.Reference(
                        ("ghcr.io/" + path[1] + "/" + path[5]).ToLowerInvariant());
                }
                return null;

            /* quay.io/repository/NAMESPACE/NAME; other quay.io pages are treated like any other site. */
            case "quay.io" when path.FirstOrDefault() == "repository" && path.Count >= 3:
                return new ImageLink.PageTarget.Reference("quay.io/" + path[1] + "/" + path[2]);

            /* gallery.ecr.aws/REPOSITORY[/tag/TAG] */
            case "gallery.ecr.aws":
                if (path.Count < 2)
                {
                    return null;
                }
                // A path such as "/ns/app/tag/1.0" passes through unchanged, so the "tag" segment
                // ends up as a component and the reference is read with repository
                // "ns/app/tag/1.0". It does not become a tag.
                return new ImageLink.PageTarget.Reference("public.ecr.aws/" + string.Join("/", path));

            /* mcr.microsoft.com/artifact/mar/REPOSITORY/CATEGORY/TAG (new)
             * mcr.microsoft.com/product/REPOSITORY/CATEGORY/TAG (old): */
            case "mcr.microsoft.com":
                // This is the same list as path, not a copy, so removals here change path as well.
                var MCRPath = path;
                /* A leading locale segment is dropped. */
                if (MCRPath.Count > 0 && ImageLink.LanguagePattern.IsMatch(MCRPath[0].ToLowerInvariant()))
                {
                    MCRPath.RemoveAt(0);
                }
                if (MCRPath.Count > 2 && MCRPath[0] == "artifact" && MCRPath[1] == "mar")
                {
                    MCRPath.RemoveRange(0, 2);
                    // MCRPath.Count > 2 held before two segments were removed, so at least one
                    // segment is left and [^1] is in range.
                    if (MCRPath[^1] is "tags" or "about" or "overview")
                    {
                        MCRPath.RemoveAt(MCRPath.Count - 1);
                    }
                }
                else if (MCRPath.Count > 1 && MCRPath[0] == "product")
                {
                    MCRPath.RemoveAt(0);
                    if (MCRPath[^1] is "tags" or "about" or "overview")
                    {
                        MCRPath.RemoveAt(MCRPath.Count - 1);
                    }
                }

                if (MCRPath.Count == 0)
                {
                    return null;
                }
                // A path that matched neither MCR form passes through whole, and FromReference
                // then judges it.
                return new ImageLink.PageTarget.Reference("mcr.microsoft.com/" + string.Join("/", MCRPath));

            /* Unknown sites are taken as registries under their own host. */
            default:
                if (path.Count == 0)
                {
                    return null;
                }
                // A non-default port is kept so the reference points at the same registry
                // endpoint, for example "host:8443/app".
                var port = url.IsDefaultPort ? "" : ":" + url.Port.ToString(
                    System.Globalization.CultureInfo.InvariantCulture);

                return new ImageLink.PageTarget.Reference(
                    host + port + "/" + string.Join("/", path));
        }
    }

    /// <summary>
    /// The web page for the given repository on registries that have a known one
    /// (Microsoft, Quay and the Amazon ECR public gallery), otherwise <c>null</c>.
    /// </summary>
    public static Uri Page(string registry, string repository) =>
        registry switch
        {
            "mcr.microsoft.com" => "https://mcr.microsoft.com/artifact/mar/" + repository,
            "quay.io" => "https://quay.io/repository/" + repository,
            "public.ecr.aws" => "https://gallery.ecr.aws/" + repository,
            _ => null
        } is { } result && Uri.TryCreate(result, UriKind.Absolute, out var canonicalPage) ? canonicalPage : null;

    /// <summary>
    /// What a page on a site points at.
    /// </summary>
    private abstract record PageTarget
    {
        /// <summary>An image named directly by the page.</summary>
        public sealed record Link(ImageLink Value) : PageTarget;

        /// <summary>A reference still to be parsed.</summary>
        public sealed record Reference(string Text) : PageTarget;
    }
}
