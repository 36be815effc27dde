namespace DrataFen.Source.Remote.Computers;

/// <summary>
/// Why a link to a computer's DrataFen remote wouldn't come up — enough to tell someone
/// what to do, and to know whether it was the network.
/// </summary>
internal sealed class ComputerLinkException(ComputerLinkException.Kinds kind, string message) : Exception(message)
{
    /// <summary>
    /// The reason class callers branch on; the message is for people and may be the remote's own
    /// words.
    /// </summary>
    public Kinds Kind { get; } = kind;

    /// <summary>
    /// True when the computer couldn't be reached or the link ended before an answer
    /// came.
    /// </summary>
    public bool IsNetwork => Kind is Kinds.Unreachable or Kinds.Ended;

    /// <summary>
    /// IsNetwork counts only Unreachable and Ended as network failures; a new kind counts as not
    /// network unless it's added there.
    /// </summary>
    public enum Kinds
    {
        /// <summary>
        /// The remote refused what was asked for, and said why.
        /// </summary>
        Refused,

        /// <summary>
        /// The remote refused while its sign-in window was up — the account was locked
        /// when this asked.
        /// </summary>
        LoginWindow,

        /// <summary>
        /// The computer's host key no longer matches — a different machine has since
        /// answered to the address.
        /// </summary>
        HostKeyChanged,

        /// <summary>
        /// Signing in to the computer is needed first.
        /// </summary>
        SignIn,

        /// <summary>
        /// No DrataFen remote answered — the network between them is down, DrataFen isn't
        /// running there, or the address wasn't theirs.
        /// </summary>
        Unreachable,

        /// <summary>
        /// They don't have DrataFen at all — the program to start wasn't found there.
        /// </summary>
        NotInstalled,

        /// <summary>
        /// The link ended before any answer came.
        /// </summary>
        Ended,

        /// <summary>
        /// The answer came but not from DrataFen — older than this one, or something
        /// else entirely answering at that address.
        /// </summary>
        Other
    }
}
