/*
 * Exception that carries nothing beyond the message it is given.
 */
namespace DrataFen.Source.Containers;

internal sealed class ContainerToolFailure : Exception
{
    public ContainerToolFailure(string message) : base(message)
    {
    }
}
