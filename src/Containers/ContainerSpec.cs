using System.Collections.Generic;

namespace DrataFen.Source.Containers;

/// <summary>The neutral container-creation description.</summary>
internal sealed record ContainerSpec
{
    /// <summary>
    /// Every other setting starts empty, null or false.
    /// </summary>
    public ContainerSpec(string image)
    {
        Image = image;
    }

    public string Image { get; set; }
    public string? Name { get; set; }
    public IReadOnlyList<string>? Command { get; set; }
    public IReadOnlyList<string>? Entrypoint { get; set; }
    /// <summary>
    /// Entries are kept as given, in order.
    /// </summary>
    public List<string> Environment { get; set; } = new();
    public string? WorkingDir { get; set; }
    public string? User { get; set; }

    public List<Port> Ports { get; set; } = new();
    public List<Folder> Folders { get; set; } = new();
    public List<Volume> Volumes { get; set; } = new();

    public string? Network { get; set; }
    /// <summary>
    /// Set when the network named in Network should be created by this call.
    /// </summary>
    public bool MakesNetwork { get; set; }
    public string? Platform { get; set; }
    public RestartPolicy? Restart { get; set; }
    public Dictionary<string, string> Labels { get; set; } = new();

    public bool AutoRemove { get; set; }
    public bool Tty { get; set; }
    public bool OpenStdin { get; set; }
    public bool KeepsInputOpen { get; set; }
    public bool PublishAll { get; set; }

    /// <summary>
    /// Every declared port that has no host port: the engine picks one
    /// (`-P` / an all-zero `HostConfig` entry) and the runtime learns it by
    /// inspecting the running container.
    /// </summary>
    public bool AutoPorts { get; set; }

    /// <summary>Remove any container already holding <see cref="Name"/> first.</summary>
    public bool GalleryNamed { get; set; }

    public TerminalSize? ConsoleSize { get; set; }

    /// <summary>Inner terminal size (`console_size`).</summary>
    public readonly record struct TerminalSize(int Rows, int Columns);

    /// <summary>A published port; <see cref="HostPort"/> is null when the engine should choose (Podman).</summary>
    public sealed record Port
    {
        /// <summary>
        /// Protocol defaults to "tcp"; a null host IP leaves the binding address to the engine.
        /// </summary>
        public Port(int containerPort, int? hostPort = null, string protocol = "tcp", string? hostIP = null)
        {
            ContainerPort = containerPort;
            HostPort = hostPort;
            Protocol = protocol;
            HostIP = hostIP;
        }

        public int ContainerPort { get; init; }
        public int? HostPort { get; init; }
        public string Protocol { get; init; }
        public string? HostIP { get; init; }
    }

    /// <summary>A host folder mounted into the container; <see cref="ContainerPath"/> defaults to <see cref="Path"/>.</summary>
    public sealed record Folder
    {
        public Folder(string path, string? containerPath = null, bool readOnly = false)
        {
            Path = path;
            ContainerPath = containerPath;
            ReadOnly = readOnly;
        }

        public string Path { get; init; }
        public string? ContainerPath { get; init; }
        public bool ReadOnly { get; init; }
    }

    /// <summary>A named volume. A host path passed to this call is mounted as a bind, never named.</summary>
    public sealed record Volume
    {
        public Volume(string name, string containerPath, bool readOnly = false)
        {
            Name = name;
            ContainerPath = containerPath;
            ReadOnly = readOnly;
        }

        public string Name { get; init; }
        public string ContainerPath { get; init; }
        public bool ReadOnly { get; init; }
    }

    /// <summary>
    /// How the engine restarts the container after it exits, with an optional retry limit.
    /// </summary>
    public sealed record RestartPolicy
    {
        public RestartPolicy(RestartPolicy.NameInfo name, int? maximumRetries = null)
        {
            Name = name;
            MaximumRetries = maximumRetries;
        }

        public RestartPolicy.NameInfo Name { get; init; }
        public int? MaximumRetries { get; init; }

        public enum NameInfo
        {
            No,
            Always,
            UnlessStopped,
            OnFailure,
        }

        /// <summary>`name` or `on-failure:maximum-retries` (Podman's compact form).</summary>
        public static RestartPolicy? Parse(string text)
        {
            // Splits only at the first colon, so "on-failure:3" gives ["on-failure", "3"] and any
            // later colons stay in the count text, where the parse fails. RemoveEmptyEntries drops
            // an empty half, so "on-failure:" reads like the bare name and ":3" like the count
            // alone.
            string[] split = text.Split(':', 2, System.StringSplitOptions.RemoveEmptyEntries);
            // An empty string yields no parts; that and any name ContainerRawValues does not
            // recognise return null rather than throwing.
            RestartPolicy.NameInfo? name = split.Length is 0 ? null : ContainerRawValues.RestartPolicyNameFrom(split[0]);
            if (name is null)
            {
                return null;
            }

            // A bare name such as "unless-stopped" leaves MaximumRetries null.
            if (split.Length is 1)
            {
                return new RestartPolicy(name.Value);
            }

            // A count is accepted only after on-failure: "always:3" is null. The count must be a
            // non-negative integer in invariant culture, so "on-failure:5" gives five retries
            // while "on-failure:-1" or "on-failure:x" give null.
            return name is NameInfo.OnFailure &&
                int.TryParse(split[1], System.Globalization.NumberStyles.AllowLeadingSign,
                    System.Globalization.CultureInfo.InvariantCulture, out int retries) && retries >= 0
                ? new RestartPolicy(NameInfo.OnFailure, retries)
                : null;
        }
    }
}
