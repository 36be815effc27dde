using System.Net.Sockets;

namespace DrataFen.Source.Remote.Ssh;

// Why a client connection failed.
internal sealed class SshClientException : Exception
{
	/// <summary>
	/// Broad category of the failure; the other members give detail.
	/// </summary>
	public SshClientFailure Kind { get; }
	public string Code { get; }
	public string Detail { get; }
	/// <summary>
	/// Authentication methods involved, for reporting.
	/// </summary>
	public IReadOnlyList<string> Methods { get; }
	/// <summary>
	/// Null when the failure did not come from a socket.
	/// </summary>
	public SocketError? SocketError { get; }
}
