namespace DrataFen.Source.Containers;

internal sealed partial class DockerAPIError
{
    public DockerAPIError(int status, string message)
        : base(message)
    {
        Status = status;
        // The exception's Message and EngineMessage hold the same text; equality and hashing use
        // EngineMessage and Status.
        EngineMessage = message;
    }
}
