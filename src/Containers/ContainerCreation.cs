using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace DrataFen.Source.Containers;

/// <summary>
/// Turning what the user typed into what gets sent to containerd. The wizard promises nothing about its contents, so
/// every question the server might refuse is decided here.
/// </summary>
internal static class ContainerCreation
{
    /// <summary>
    /// The first port that needs no right to bind: without elevation every port below this one costs the user
    /// something.
    /// </summary>
    public const int LowestHostPort = 1024;

    private static readonly Regex DeniedPattern = new(@":([0-9]+) failed: permission denied", RegexOptions.CultureInvariant);

    private static readonly Regex AllocatedPattern = new(
        @":([0-9]+)(?:-[0-9]+)? failed: port is already allocated(?: \(([^)]*)\))?", RegexOptions.CultureInvariant);

    /// <summary>
    /// The image with a tag, unless what was typed is complete on its own: a tag on the last path element, or a digest.
    /// A colon in the registry part is the port and cannot be mistaken for one.
    /// </summary>
    public static string Image(string reference, string tag)
    {
        // For an empty or all-slash reference the element is empty, so a non-empty tag is
        // appended.
        string element = reference.Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "";
        // An empty tag leaves the reference as typed, so the daemon applies its own default.
        return !reference.Contains('@') && !element.Contains(':') && tag.Length > 0 ? $"{reference}:{tag}" : reference;
    }

    /// <summary>
    /// The running name for an image before anything taken is known, so the form can show what the user will get
    /// while they are still typing.
    /// </summary>
    public static string BaseName(string reference)
    {
        string? curated = ContainerGallery.Known(reference)?.ContainerName;
        if (curated is not null)
        {
            return curated;
        }

        // Dropping the digest before the tag matters: a digest is written as name@sha256:..., and the colon is in it
        string repository = reference.Split('@', 2, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? reference;
        // A colon after the last slash is a tag; one before it belongs to a registry port, so
        // "host:5000/app" keeps its name whole.
        int separator = repository.LastIndexOf(':');
        if (separator >= 0 && !repository[separator..].Contains('/'))
        {
            repository = repository[..separator];
        }

        string basename = repository.Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "";
        // An unusable final element, such as one starting with a dot or holding other characters,
        // falls back to a fixed name so the form always has something valid.
        return IsValidName(basename) ? basename : "container";
    }

    /// <summary>
    /// Working out a running name. Suffixing with whatever makes it free is what lets the same image run twice without
    /// the user having to come up with a name of their own.
    /// </summary>
    public static string Name(string reference, IReadOnlySet<string> taken)
    {
        string basename = BaseName(reference);
        if (!taken.Contains(basename))
        {
            return basename;
        }

        int number = 2;
        // Numbering starts at 2 so the unsuffixed name reads as the first; for "nginx" with
        // "nginx" and "nginx-2" taken, the result is "nginx-3".
        while (taken.Contains($"{basename}-{number.ToString(CultureInfo.InvariantCulture)}"))
        {
            number++;
        }

        return $"{basename}-{number.ToString(CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// A name containerd will accept. Docker's rule, and what the wizard's running name has to satisfy.
    /// </summary>
    public static bool IsValidName(string name)
        => name.Length > 0 && char.IsAsciiLetterOrDigit(name[0]) && name.All(character =>
            char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_');

    /// <summary>
    /// The host port to try first for a container port: the same number, or 8000 above it for ports that need a right
    /// to bind.
    /// </summary>
    public static int PreferredHostPort(int containerPort)
        => containerPort < LowestHostPort ? containerPort + 8000 : containerPort;

    /// <summary>
    /// A preferred host port for a dynamic publication request, or null if the preferred port is unavailable.
    /// </summary>
    public static int? HostPort(int containerPort, bool udp, IReadOnlySet<int> reserved, Func<int, bool, bool> isFree)
    {
        int preferred = PreferredHostPort(containerPort);
        // A container port of 57536 or above, below 1024 plus 8000, cannot exceed 65535; only
        // ports between 1024 and 65535 themselves map to themselves, so this check mainly guards a
        // preferred port from a low one and stays for any caller value.
        return preferred <= 65535 && !reserved.Contains(preferred) && isFree(preferred, udp) ? preferred : null;
    }

    /// <summary>
    /// The ports the container is published on, one entry per exposed port.
    /// </summary>
    public static List<Port> Ports(IReadOnlyList<string> exposed, IReadOnlyList<PortChoice> choices,
        IReadOnlySet<int> reserved, Func<int, bool, bool> isFree)
    {
        // Honour a valid requested host port first, so that the ports chosen afterwards keep clear of it.
        IDictionary<string, int?> published = new Dictionary<string, int?>();
        HashSet<string> used = new();
        foreach (PortChoice choice in choices)
        {
            int container = choice.ContainerPort;
            // A container port out of range, or a second choice for the same connection, is
            // skipped; the first choice for a connection wins.
            if (container < 1 || container > 65535 || published.ContainsKey(choice.Key))
            {
                continue;
            }

            int? host = null;
            // The host port is recorded in used under its own protocol, so 8080/tcp and 8080/udp
            // can both be requested, while a second request for 8080/tcp on another container port
            // falls back to a daemon-chosen port.
            if (choice.HostPort is int requested && requested is >= 1 and <= 65535 && !reserved.Contains(requested) &&
                used.Add(new PortChoice(requested, choice.Udp).Key))
            {
                host = requested;
            }

            // A null here still publishes the port, with an empty host port, and also stops the
            // exposed-port pass from choosing a number for it.
            published[choice.Key] = host;
        }

        // Ports at or above 1024 are placed first, so a low port moved up by 8000 cannot take the
        // number a higher exposed port would have kept as itself; 80 becomes 8080, but only after
        // 8080/tcp has had its turn.
        foreach ((int container, bool udp) in exposed.Select(Parse).OfType<(int, bool)>()
            .OrderBy(port => port.Item1 < LowestHostPort ? 1 : 0).ThenBy(port => port.Item1))
        {
            string key = new PortChoice(container, udp).Key;
            if (published.ContainsKey(key))
            {
                continue;
            }

            // The extra check against used keeps two exposed ports from being given the same host
            // port in one request, since isFree only sees what is bound now.
            int? host = HostPort(container, udp, reserved, (candidate, isUdp) =>
                !used.Contains(new PortChoice(candidate, isUdp).Key) && isFree(candidate, isUdp));
            if (host is int chosen)
            {
                used.Add(new PortChoice(chosen, udp).Key);
            }

            published[key] = host;
        }

        IEnumerable<Port> result = published.Select(pair => new Port(pair.Key, pair.Value));
        // The lookup recomputes the same Parse result as the key; every key here came from
        // PortChoice.Key, so Parse never returns null and the ! cannot throw.
        return result.OrderBy(port => Parse(port.Key)!.Value.ContainerPort).ThenBy(port => Parse(port.Key)!.Value.Udp ? 1 : 0).ToList();
    }

    /// <summary>
    /// "80/tcp" into its number and protocol, or null for what the image description's exposed-port section can hold
    /// but this application has nothing to publish: ports beyond the 16 bit range, or protocols other than tcp and udp.
    /// </summary>
    public static (int ContainerPort, bool Udp)? Parse(string port)
    {
        string[] parts = port.Split('/', 2, StringSplitOptions.RemoveEmptyEntries);
        // A leading sign is accepted, but "-80" then fails the range check and "+80" is read as
        // 80.
        if (parts.Length == 0 || !int.TryParse(parts[0], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int number) ||
            number is < 1 or > 65535)
        {
            return null;
        }

        // A missing protocol means tcp, and case is ignored, so "53/UDP" is udp.
        string protocol = parts.Length > 1 ? parts[1].ToLowerInvariant() : "tcp";
        return protocol is "tcp" or "udp" ? (number, protocol == "udp") : null;
    }

    /// <summary>
    /// Best effort: nothing between here and the container being started takes a reservation, so the actual bind is
    /// where this is settled. Checking it still matters, because a claimed port produces a daemon message while this
    /// produces buttons. The active listeners are looked at first, then the port is bound on both loopback addresses.
    /// </summary>
    public static bool IsFree(int port, bool udp)
    {
        if (port < 1 || port > 65535)
        {
            return false;
        }

        try
        {
            IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();
            IPEndPoint[] listeners = udp ? properties.GetActiveUdpListeners() : properties.GetActiveTcpListeners();
            // Only listeners on loopback or a wildcard address block the port; one on a specific
            // external address is left for the bind test to judge.
            if (listeners.Any(endpoint => endpoint.Port == port && (IPAddress.IsLoopback(endpoint.Address) ||
                endpoint.Address.Equals(IPAddress.Any) || endpoint.Address.Equals(IPAddress.IPv6Any))))
            {
                return false;
            }
        }
        catch (NetworkInformationException)
        {
        }

        // Both loopback families must bind, because a publication on all addresses would clash
        // with a listener on either of them.
        return CanListen(IPAddress.Loopback, port, udp) && CanListen(IPAddress.IPv6Loopback, port, udp);
    }

    /// <summary>
    /// Tries to take the port, and passes when the check cannot: opening the socket raising a socket error rather than
    /// being refused says nothing, since this is advice about a port the bind settles in full anyway.
    /// </summary>
    private static bool CanListen(IPAddress address, int port, bool udp)
    {
        bool ipv6 = address.AddressFamily == AddressFamily.InterNetworkV6;
        Socket socket;
        try
        {
            socket = new Socket(address.AddressFamily, udp ? SocketType.Dgram : SocketType.Stream, udp ? ProtocolType.Udp : ProtocolType.Tcp);
        }
        catch (SocketException)
        {
            return true;
        }

        using (socket)
        {
            try
            {
                if (ipv6)
                {
                    // An IPv6 wildcard registration can overlap the IPv4 wildcard registration
                    socket.DualMode = false;
                }

                socket.Bind(new IPEndPoint(address, port));
                if (!udp)
                {
                    socket.Listen(1);
                }

                return true;
            }
            catch (SocketException exception)
            {
                // A missing IPv6 loopback address means the machine has no IPv6 to clash with, so
                // it counts as free; any other bind error on either family means taken.
                return ipv6 && exception.SocketErrorCode == SocketError.AddressNotAvailable;
            }
        }
    }

    /// <summary>
    /// Whose port the daemon said it had taken, when the message is that.
    /// </summary>
    public static int? AllocatedPort(string message)
    {
        (int Port, string? Holder)? failure = BindFailure(message);
        // Any allocated-port message with or without a holder counts; only the permission refusal,
        // tagged by BindFailure with this fixed text, is left to ReservedPort.
        return failure is { Holder: not "Permission denied" } ? failure.Value.Port : null;
    }

    /// <summary>
    /// Whose port the daemon said it had refused, when the message is that.
    /// </summary>
    public static int? ReservedPort(string message)
    {
        (int Port, string? Holder)? failure = BindFailure(message);
        return failure is { Holder: "Permission denied" } ? failure.Value.Port : null;
    }

    /// <summary>
    /// The daemon's two bind failures, as the port it was given and whose it said it was. The message's format is a
    /// contract with nobody, and these are the only places it is read.
    /// </summary>
    private static (int Port, string? Holder)? BindFailure(string message)
    {
        Match denied = DeniedPattern.Match(message);
        // The permission refusal is tried first, since its message carries no holder and would
        // otherwise read as an allocation with a null holder.
        if (denied.Success && int.TryParse(denied.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int deniedPort))
        {
            return (deniedPort, "Permission denied");
        }

        Match allocated = AllocatedPattern.Match(message);
        // The optional range suffix in the pattern is skipped, so for ":8080-8081 failed" the port
        // reported is 8080.
        return allocated.Success && int.TryParse(allocated.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int allocatedPort)
            ? (allocatedPort, allocated.Groups[2].Success ? allocated.Groups[2].Value : null)
            : null;
    }

    /// <summary>
    /// What the wizard asks for: the image, optionally its tag and running name, and the variables and ports.
    /// </summary>
    public sealed record Request
    {
        public Request(string reference, string? tag = null, string? name = null,
            IReadOnlyList<Variable>? environment = null, IReadOnlyList<PortChoice>? ports = null)
        {
            Reference = reference;
            Tag = tag;
            Name = name;
            Environment = environment ?? [];
            Ports = ports ?? [];
        }

        public string Reference { get; init; }
        public string? Tag { get; init; }
        public string? Name { get; init; }
        public IReadOnlyList<Variable> Environment { get; init; }
        public IReadOnlyList<PortChoice> Ports { get; init; }

        /// <summary>
        /// The lists would be compared by reference, so this compares what they hold.
        /// </summary>
        public bool Equals(Request? other)
            => other is not null && Reference == other.Reference && Tag == other.Tag && Name == other.Name &&
                Environment.SequenceEqual(other.Environment) && Ports.SequenceEqual(other.Ports);

        /// <summary>
        /// Only the list lengths are hashed, which stays consistent with comparing their contents.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(Reference, Tag, Name, Environment.Count, Ports.Count);
    }

    /// <summary>
    /// One requested variable.
    /// </summary>
    public readonly record struct Variable(string Name, string Value);

    /// <summary>
    /// One port's two decisions: which connection to take, and whether the user minds what it is published on. Unlike
    /// <see cref="Port"/>, this one records whether a host port was asked for at all, which is what stops an image's
    /// advice from turning into a requirement once it has been taken away.
    /// </summary>
    public readonly record struct PortChoice
    {
        public PortChoice(int containerPort, bool udp = false, int? hostPort = null)
        {
            ContainerPort = containerPort;
            Udp = udp;
            HostPort = hostPort;
        }

        public int ContainerPort { get; init; }
        public bool Udp { get; init; }
        public int? HostPort { get; init; }

        /// <summary>
        /// The exposed-port key for this connection, as containerd's image description records it.
        /// </summary>
        public string Key => ContainerPort.ToString(CultureInfo.InvariantCulture) + (Udp ? "/udp" : "/tcp");
    }

    /// <summary>
    /// A container's ports, as what they are published on: the connection its image describes and the user takes as
    /// given, the same connection with the wizard's number attached, a number the user typed or one the wizard chose.
    /// </summary>
    public readonly record struct Port(string Key, int? HostPort);

    /// <summary>
    /// Progress over the layers of one pull: which layers are complete, and how many bytes have arrived of the
    /// announced total.
    /// </summary>
    public sealed record LayerCount
    {
        private HashSet<string> done = new();
        private Dictionary<string, long> received = new();
        private long totalBytes;

        public LayerCount()
        {
        }

        /// <summary>
        /// A copy with collections of its own, so that changing the copy leaves the original as it was.
        /// </summary>
        private LayerCount(LayerCount original)
        {
            // The generated record copy would share these collections; copying them keeps the
            // with-expression result independent.
            done = new HashSet<string>(original.done);
            received = new Dictionary<string, long>(original.received);
            totalBytes = original.totalBytes;
        }

        public int Count => done.Count;

        /// <summary>
        /// The share received so far, or null while no total has been announced.
        /// </summary>
        public double? Fraction => totalBytes > 0 ? Math.Min((double)received.Values.Sum() / totalBytes, 1) : null;

        /// <summary>
        /// Counts a message's layer if this is the first message to name it as having reached the device.
        /// </summary>
        public bool Add(DockerProgressMessage message)
        {
            // The announced total ends the handling of a message; a message carrying it counts no
            // layer.
            if (message.Aux?.DownloadBytes is long bytes)
            {
                totalBytes = bytes;
                return false;
            }

            string? layer = message.Id;
            if (layer is not { Length: > 0 })
            {
                return false;
            }

            if (message.Status == "Downloading" && message.ProgressDetail?.Current is long current)
            {
                // The latest figure replaces the last, since each reading is the layer's running
                // total rather than an increment.
                received[layer] = current;
                return false;
            }

            // A layer reported complete several times, for instance once downloaded and again once
            // pulled, is counted once because the set refuses the repeat.
            return message.Status is "Already exists" or "Download complete" or "Pull complete" ? done.Add(layer) : false;

        }

        /// <summary>
        /// The collections would be compared by reference, so this compares what they hold.
        /// </summary>
        public bool Equals(LayerCount? other)
            => other is not null && done.SetEquals(other.done) && DockerEquality.Same(received, other.received) &&
                totalBytes == other.totalBytes;

        public override int GetHashCode() => HashCode.Combine(done.Count, received.Count, totalBytes);
    }

    /// <summary>
    /// The container-create request as the daemon expects it.
    /// </summary>
    public sealed record Body
    {
        public Body()
        {
        }

        [JsonPropertyName("Image")] public required string Image { get; init; }
        [JsonPropertyName("Env")] public IReadOnlyList<string> Env { get; init; } = [];
        [JsonPropertyName("ExposedPorts")] public IReadOnlyDictionary<string, DockerEmpty> ExposedPorts { get; init; } = new Dictionary<string, DockerEmpty>();
        [JsonPropertyName("HostConfig")] public HostConfigInfo HostConfig { get; init; } = new();
        [JsonPropertyName("Tty")] public bool Tty { get; init; } = true;

        [JsonPropertyName("OpenStdin")] public bool OpenStdin { get; init; } = true;

        /// <summary>
        /// The collections would be compared by reference, so this compares what they hold.
        /// </summary>
        public bool Equals(Body? other)
            => other is not null && Image == other.Image && Env.SequenceEqual(other.Env) &&
                DockerEquality.Same(ExposedPorts, other.ExposedPorts) && HostConfig == other.HostConfig &&
                Tty == other.Tty && OpenStdin == other.OpenStdin;

        public override int GetHashCode() => HashCode.Combine(Image, Env.Count, ExposedPorts.Count, Tty, OpenStdin);

        /// <summary>
        /// Container's host config JSON serialisation.
        /// </summary>
        public sealed record HostConfigInfo
        {
            /// <summary>
            /// Host ports keyed by the ports the container exposes ("80/tcp"). An empty host port asks for any free one.
            /// </summary>
            [JsonPropertyName("PortBindings")]
            public IReadOnlyDictionary<string, IReadOnlyList<Binding>> PortBindings { get; init; }
                = new Dictionary<string, IReadOnlyList<Binding>>();

            /// <summary>
            /// The dictionary would be compared by reference, so this compares its keys and bindings.
            /// </summary>
            public bool Equals(HostConfigInfo? other)
                => other is not null && PortBindings.Count == other.PortBindings.Count && PortBindings.All(pair =>
                    other.PortBindings.TryGetValue(pair.Key, out IReadOnlyList<Binding>? bindings) &&
                    pair.Value.SequenceEqual(bindings));

            public override int GetHashCode() => PortBindings.Count;
        }

        /// <summary>
        /// A container's port binding JSON serialisation.
        /// </summary>
        public sealed record Binding
        {
            /// <summary>
            /// The host address to listen on. Empty means the container runtime's own choice (all addresses).
            /// </summary>
            [JsonPropertyName("HostIp")] public string? HostIP { get; init; } = "";
            [JsonPropertyName("HostPort")] public required string HostPort { get; init; }
        }
    }

    /// <summary>
    /// A random password meeting the server's complexity rule: more than six characters, with upper case, lower case
    /// and a digit. The candidates are thrown away until that is true, which at this length is almost always already
    /// the case.
    /// </summary>
    public static string Password()
    {
        while (true)
        {
            string result = RandomNumberGenerator.GetString(
                "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789", length: 20);
            // With 20 characters from 62, a candidate lacking a whole class is rare, so the loop
            // almost always ends at once.
            if (result.Any(char.IsAsciiLetterUpper) && result.Any(char.IsAsciiLetterLower) && result.Any(char.IsAsciiDigit))
            {
                return result;
            }
        }
    }

    public static Body MakeBody(string image, IReadOnlyList<Variable> environment, IReadOnlyList<Port> ports)
    {
        List<string> env = [];
        foreach ((string name, string value) in environment)
        {
            // Blank names are left out.
            string key = name.Trim();
            // Names are trimmed but values are not; a variable whose name is only spaces is
            // dropped, and duplicate names are all sent in order.
            if (key.Length > 0)
            {
                env.Add($"{key}={value}");
            }
        }

        HashSet<string> exposed = [];
        Dictionary<string, IReadOnlyList<Body.Binding>> bindings = [];
        foreach ((string key, int? hostPort) in ports)
        {
            exposed.Add(key);

            // Repeated keys stay exposed once, and only the first entry's host port is bound.
            if (bindings.ContainsKey(key))
            {
                continue;
            }

            // A null host port becomes an empty string, which asks the daemon for any free port
            // instead of leaving the connection unpublished.
            bindings[key] = [new Body.Binding { HostPort = hostPort?.ToString(CultureInfo.InvariantCulture) ?? "" }];
        }

        return new Body
        {
            Image = image,
            Env = env,
            ExposedPorts = exposed.ToDictionary(port => port, port => default(DockerEmpty)),
            HostConfig = new Body.HostConfigInfo { PortBindings = bindings }
        };
    }
}
