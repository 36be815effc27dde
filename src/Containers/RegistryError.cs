namespace DrataFen.Source.Containers;

/// <summary>A failed registry fetch, by what went wrong.</summary>
internal abstract partial class RegistryError : System.Exception
{
    /// <summary>
    /// Each subclass builds its message from its own fields; the base only carries it.
    /// </summary>
    protected RegistryError(string message) : base(message) { }

    /// <summary>No manifest under the reference.</summary>
    public sealed partial class NotFound : RegistryError
    {
        /// <summary>
        /// The registry host as the caller named it, with any port.
        /// </summary>
        public string Registry { get; }
        /// <summary>
        /// The repository and tag, or just the repository where a tag list was fetched.
        /// </summary>
        public string Image { get; }
    }

    /// <summary>A manifest or token denied: private, or not to be had without credentials.</summary>
    public sealed partial class Denied : RegistryError
    {
        public string Registry { get; }
        public string Image { get; }
    }

    /// <summary>The connection failed outright.</summary>
    public sealed partial class Unreachable : RegistryError
    {
        /// <summary>
        /// Cancellation the caller requested is never turned into this error.
        /// </summary>
        public string Registry { get; }
    }

    /// <summary>Any HTTP status outside the 2xx range that is not 401, 403 or 404.</summary>
    public sealed partial class Other : RegistryError
    {
        public string Registry { get; }
        /// <summary>
        /// The raw HTTP status as received.
        /// </summary>
        public int Status { get; }
    }

    /// <summary>A 200 whose body is no manifest, manifest list or tag list at all.</summary>
    public sealed partial class NotRegistry : RegistryError
    {
        /// <summary>
        /// Also thrown when a manifest names neither an architecture nor a config digest.
        /// </summary>
        public string Registry { get; }
    }

    /// <summary>No Linux image to be had under the reference.</summary>
    public sealed partial class NotLinux : RegistryError
    {
        public string Registry { get; }
        public string Image { get; }
    }
}
