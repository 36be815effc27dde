/*
 * Enums for remote access: the kinds of activity that can be reported, the remote features that
 * can be named, and the phases of a tunnel, from Off through checking, download, login or approval
 * to Running, Stopped or Failed.
 */
namespace DrataFen.Source.Remote
{
    public enum ActivityKind
    {
        Connected,
        Refused,
        Allowed,
        Denied,
        Removed,
        Stopped,
        Received,
        Ran,
        Sent
    }

    public enum RemoteFeature
    {
        SeeScreen,
        Input,
        Commands,
        ReceiveFiles,
        AdminCommands,
        Restart,
        KeepAwake,
        Clipboard
    }

    public enum TunnelPhase
    {
        Off,
        Starting,
        Checking,
        Downloading,
        NeedsLogin,
        NeedsApproval,
        Running,
        Stopped,
        Failed
    }
}
