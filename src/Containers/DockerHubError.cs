namespace DrataFen.Source.Containers;

/// <summary>
/// What can keep Docker Hub from answering: no connection to it, its refusal for too much traffic, or any
/// other answer it won't give.
/// </summary>
internal abstract class DockerHubError : Exception
{
	/// <summary>
	/// Each case carries its own message, written to be shown to the user as it is.
	/// </summary>
	protected DockerHubError(string message) : base(message) { }

	/// <summary>
	/// Docker Hub couldn't be reached at all.
	/// </summary>
	public sealed class Unreachable : DockerHubError
	{
		/// <summary>
		/// Raised when no answer arrived at all, as distinct from an answer that refused.
		/// </summary>
		public Unreachable() : base("Docker Hub can't be reached. Check this PC's connection, then try again.") { }
	}

	/// <summary>
	/// Hub's own refusal: too much traffic from this address, asking again before it lets up.
	/// <see cref="RetryAfter"/> is Hub's hint, when it gave one.
	/// </summary>
	public sealed class RateLimited : DockerHubError
	{
		/// <summary>
		/// The message stays the same whether or not a hint was given. Callers that want a delay
		/// should read RetryAfter.
		/// </summary>
		public RateLimited(int? retryAfter) : base("Docker Hub asks DrataFen to wait a minute. Try again then.")
		{
			RetryAfter = retryAfter;
		}

		/// <summary>
		/// Null when Hub's answer gave no hint.
		/// </summary>
		public int? RetryAfter { get; }
	}

	/// <summary>
	/// Any other answer Hub won't give, with the status it came back with.
	/// </summary>
	public sealed class Other(int status) : DockerHubError("Docker Hub couldn't answer. Try again in a moment.")
	{
		/// <summary>
		/// The status Hub answered with, kept for callers and not shown in the message.
		/// </summary>
		public int Status { get; } = status;
	}
}
