/*
 * Lets a channel pass finished packets to its connection and ask it to close that channel.
 */
namespace DrataFen.Source.Remote.Ssh;

internal interface ISshChannelOwner
{
    void Send(byte[] packet);

    void CloseChannel(SshChannel channel);
}
