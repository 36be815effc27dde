namespace DrataFen.Source.Containers;

// The constructors of each registry failure: the fields, and the message made from them.
internal abstract partial class RegistryError
{
    public sealed partial class NotFound
    {
        /// <summary>
        /// The registry and image go into the message as given, e.g. "r" and "i" read "r has no
        /// image i."
        /// </summary>
        public NotFound(string registry, string image) : base($"{registry} has no image {image}.")
        {
            Registry = registry;
            Image = image;
        }
    }

    public sealed partial class Denied
    {
        public Denied(string registry, string image) : base($"{registry} denied access to {image}.")
        {
            Registry = registry;
            Image = image;
        }
    }

    public sealed partial class Unreachable
    {
        public Unreachable(string registry) : base($"{registry} can't be reached.") => Registry = registry;
    }

    public sealed partial class Other
    {
        /// <summary>
        /// Status is kept beside the message, e.g. 502 reads "r answered 502."
        /// </summary>
        public Other(string registry, int status) : base($"{registry} answered {status}.")
        {
            Registry = registry;
            Status = status;
        }
    }

    public sealed partial class NotRegistry
    {
        public NotRegistry(string registry) : base($"{registry} isn't a registry of container images.") => Registry = registry;
    }

    public sealed partial class NotLinux
    {
        public NotLinux(string registry, string image) : base($"{image} on {registry} has no Linux image.")
        {
            Registry = registry;
            Image = image;
        }
    }
}
