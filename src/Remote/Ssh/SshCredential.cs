namespace DrataFen.Source.Remote.Ssh;

// A way of logging in, tried in the order given.
internal abstract record SshCredential
{
	/// <summary>
	/// Tried as one password login.
	/// </summary>
	public sealed record Password(string Value) : SshCredential;

	/// <summary>
	/// Each candidate key is offered in list order.
	/// </summary>
	public sealed record Keys(IReadOnlyList<SshClientKey> Candidates) : SshCredential;
}
