using System;

namespace DrataFen.Source.Remote.Ssh;

/// <summary>
/// The peer broke the protocol, or the exchange can't go on; the connection ends with a
/// DISCONNECT that gives the reason.
/// </summary>
internal sealed class SshProtocolException : Exception
{
    public SshProtocolException(string message, SshDisconnectReason reason)
        : base(message)
    {
        this.Reason = reason;
    }

    // The reason as RFC 4253's number.

    public SshProtocolException(string message, int reason)
        : this(message, (SshDisconnectReason)reason)
    {
    }

    public SshDisconnectReason Reason { get; }
}

/// <summary>
/// The DISCONNECT reason codes of RFC 4253 §11.1 that DrataFen names.
/// </summary>
internal enum SshDisconnectReason : uint
{
    ProtocolError = 2,
    KeyExchangeFailed = 3,
    ServiceNotAvailable = 7,
    ByApplication = 11,
    NoMoreAuthMethodsAvailable = 14
}
