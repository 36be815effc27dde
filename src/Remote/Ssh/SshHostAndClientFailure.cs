/*
 * Declares what a host provides to SSH code: password and key sign-in checks, running a command on
 * a channel, and noting a line. Also lists the SSH client's failure kinds.
 */
using System.Net.Sockets;

namespace DrataFen.Source.Remote.Ssh;

interface ISshHost
{
    bool CheckPassword(string user, string password);
    string? KeySignIn(string user, byte[] blob);
    void Run(SshSession session, string command, SshChannel channel);
    void Note(string line);
}

enum SshClientFailure
{
    Unreachable,
    TimedOut,
    Dropped,
    Closed,
    Disconnected,
    NotSsh,
    NoCommonAlgorithm,
    BadHostKey,
    HostKeyChanged,
    SignIn,
    Protocol,
    Tunnel
}
