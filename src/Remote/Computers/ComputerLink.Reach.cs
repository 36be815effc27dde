using DrataFen.Source.Models;
using DrataFen.Source.Remote.Ssh;

namespace DrataFen.Source.Remote.Computers;

internal sealed partial class ComputerLink
{
    // The line to the computer, not yet signed in: through the tailnet, through Cloudflare with its access headers, or
    // straight to its address. It becomes this link's line, so Close ends it too.
    private SshClient Reach()
    {
        var (host, port) = Address.Parse(this.Computer.Host);
        SshClient line;
        try
        {
            line = this.Computer.Route switch
            {
                ComputerRoute.Tailscale => this.ThroughTailnet(host, port),
                ComputerRoute.Cloudflare => SshClient.StartThroughCloudflare(host, this.AccessHeaders(), ConnectTimeout, this.closing.Token),
                _ => SshClient.Start(host, port, ConnectTimeout, this.closing.Token),
            };
        }
        catch (SshClientException failure)
        {
            throw this.Failure(failure);
        }

        lock (this.sync)
        {
            // A Close while the line was being reached finds no line to end, so it is ended here.
            if (!this.isClosed)
            {
                this.ssh = line;
                return line;
            }
        }

        line.Close();
        throw this.Failure(new(SshClientFailure.Closed, ""));
    }

    // A plain SSH command on the computer, outside DrataFen's own channels: what a Mac's commands run through.
    public SshChannel Exec(string command)
    {
        SshClient? line;
        lock (this.sync)
        {
            line = this.isClosed ? null : this.ssh;
        }

        try
        {
            return (line ?? throw new SshClientException(SshClientFailure.Closed, "")).Exec(command, ChannelTimeout);
        }
        catch (SshClientException failure)
        {
            throw this.Failure(failure);
        }
    }
}
