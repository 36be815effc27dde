using System.Net.Sockets;

namespace DrataFen.Source.Remote.Ssh;

// Why a client connection failed.
internal sealed class SshClientException : Exception
{
	/// <summary>
	/// Broad category of the failure; the other members give detail.
	/// </summary>
	public SshClientFailure Kind { get; }
	public string? Code { get; }
	public string Detail { get; }
	/// <summary>
	/// Authentication methods involved, for reporting.
	/// </summary>
	public IReadOnlyList<string> Methods { get; }
	/// <summary>
	/// Null when the failure did not come from a socket.
	/// </summary>
	public SocketError? SocketError { get; }

	public SshClientException(SshClientFailure kind, string detail)
		: this(kind, detail, null, null, null)
	{
	}

	/// <summary>
	/// Code names what failed in words of its own, for a tunnel that failed ("signedOut", "http-403").
	/// </summary>
	public SshClientException(SshClientFailure kind, string detail, IReadOnlyList<string>? methods,
		SocketError? socketError, string? code)
		: base(detail.Length > 0 ? detail : kind.ToString())
	{
		Kind = kind;
		Detail = detail;
		Methods = methods ?? [];
		SocketError = socketError;
		Code = code;
	}
}
