using DrataFen.Source.Containers;

namespace DrataFen.Source.Agents;

internal static partial class CommandLine
{
	/// <summary>An <c>--exec</c> request: the container, its command, and the pipe to carry it out.</summary>
	/// <remarks><paramref name="Command" /> empty means the container's shell.</remarks>
	private sealed record ContainersExec(string Container, IReadOnlyList<string> Command, string Pipe);
}
