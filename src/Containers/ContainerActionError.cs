/*
 * Gives each way a container action can fail its own exception type, all nested under one abstract
 * base that derives from Exception. Callers can catch the base type and then match the nested type
 * to read its details. Most types pass a fixed sentence up as Exception.Message and keep the
 * specifics, such as a name, status or engine text, in read-only properties set once from their
 * primary constructor parameters. BadArgument and Io differ: the text their caller supplies
 * becomes the Message and is also kept as Text.
 */
namespace DrataFen.Source.Containers;

// What a container action reports when it fails. Messages read as from a person.
internal abstract class ContainerActionError(string message) : Exception(message)
{
    public sealed class EngineOff() : ContainerActionError("Containers is off.");

    /// <summary>
    /// Keeps the ContainerEngineState that was seen, so a caller can explain the cause while
    /// Message stays the same for every state.
    /// </summary>
    public sealed class EngineNotReady(ContainerEngineState state) : ContainerActionError("DrataFen's container engine isn't answering.")
    {
        public ContainerEngineState State { get; } = state;
    }

    public sealed class NoSuchContainer(string name) : ContainerActionError("There's no such container.")
    {
        public string Name { get; } = name;
    }

    public sealed class NoSuchImage(string name) : ContainerActionError("There's no such image.")
    {
        public string Name { get; } = name;
    }

    public sealed class NoSuchVolume(string name) : ContainerActionError("There's no such volume.")
    {
        public string Name { get; } = name;
    }

    public sealed class NotRunning(string name) : ContainerActionError("That container isn't running.")
    {
        public string Name { get; } = name;
    }

    public sealed class Running(string name) : ContainerActionError("That container is running.")
    {
        public string Name { get; } = name;
    }

    public sealed class NameInUse(string name) : ContainerActionError("That name is already in use.")
    {
        public string Name { get; } = name;
    }

    public sealed class InUse(ContainerResource kind, string name, IReadOnlyList<string> users, bool running) : ContainerActionError("That's still in use.")
    {
        public ContainerResource Kind { get; } = kind;
        public string Name { get; } = name;
        /// <summary>
        /// A null list becomes an empty one, so callers can enumerate Users without a null check.
        /// </summary>
        public IReadOnlyList<string> Users { get; } = users ?? [];
        public bool Running { get; } = running;
    }

    public sealed class StartFailed(string name, string? message, bool removed) : ContainerActionError("The container didn't start.")
    {
        public string Name { get; } = name;
        /// <summary>
        /// The engine's own wording, which may be null, is kept apart from the fixed Message meant
        /// for a person.
        /// </summary>
        public string? EngineMessage { get; } = message;
        public bool Removed { get; } = removed;
    }

    public sealed class PullFailed(string name, string? message) : ContainerActionError("The image couldn't be downloaded.")
    {
        public string Name { get; } = name;
        public string? EngineMessage { get; } = message;
    }

    /// <summary>
    /// Neither Status nor EngineMessage appears in Message, so a caller must read them to show
    /// more.
    /// </summary>
    public sealed class Refused(int status, string? message) : ContainerActionError("The container engine refused that.")
    {
        public int Status { get; } = status;
        public string? EngineMessage { get; } = message;
    }

    /// <summary>
    /// Takes no details; the message alone says the engine belongs to an older DrataFen.
    /// </summary>
    public sealed class OutdatedEngine() : ContainerActionError("The container engine is an older DrataFen's.");

    public sealed class UnknownJob(string id) : ContainerActionError("There's no such job.")
    {
        public string Id { get; } = id;
    }

    public sealed class TooManyJobs(int count) : ContainerActionError("There are too many jobs running.")
    {
        public int Count { get; } = count;
    }

    public sealed class NotCancellable(ContainerJobKind kind) : ContainerActionError("That job can't be cancelled.")
    {
        public ContainerJobKind Kind { get; } = kind;
    }

    /// <summary>
    /// Unlike most types here, the given text is both Message and Text, so it must already read
    /// well to a person.
    /// </summary>
    public sealed class BadArgument(string text) : ContainerActionError(text)
    {
        public string Text { get; } = text;
    }

    public sealed class TimedOut() : ContainerActionError("The container engine didn't answer in time.");

    public sealed class Io(string text) : ContainerActionError(text)
    {
        public string Text { get; } = text;
    }

    /// <summary>
    /// Wraps a DockerHubError unchanged, and Registry below does the same for a RegistryError.
    /// </summary>
    public sealed class Hub(DockerHubError error) : ContainerActionError("Docker Hub reported a problem.")
    {
        public DockerHubError Error { get; } = error;
    }

    public sealed class Registry(RegistryError error) : ContainerActionError("The registry reported a problem.")
    {
        public RegistryError Error { get; } = error;
    }
}
