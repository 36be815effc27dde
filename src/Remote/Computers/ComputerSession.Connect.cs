using System.Threading;
using DrataFen.Source.Models;
using DrataFen.Source.Remote.Ssh;

namespace DrataFen.Source.Remote.Computers;

internal sealed partial class ComputerSession
{
    /// On the connecting thread: a computer whose host key isn't kept yet is asked about first;
    /// otherwise the link signs in, asks the control channel's hello, opens the screen (watching at
    /// this size) and the input, starts the readers, and hands all of it to the session.
    private void Connect(Computer computer, int current, (int Width, int Height) size)
    {
        ComputerLink? opened = null;
        try
        {
            if (computer.HostKey.Length == 0)
            {
                var fingerprint = ComputerLink.ReadHostKey(computer);
                OnUi(current, () => AskTrust(fingerprint));
                return;
            }
            opened = new ComputerLink(computer, Credential(computer)) { Log = RemoteLog.Write };
            // Adopted before it connects, so closing the session closes a link that is still connecting.
            if (!Adopt(opened, current))
            {
                opened.Close();
                return;
            }
            var controlChannel = opened.Connect();
            var hello = ComputerHello.Ask(controlChannel) ?? throw controlChannel.Ended();
            var screenChannel = opened.Open("screen");
            screenChannel.Send($"watch on {size.Width} {size.Height}");
            LinkChannel? inputChannel = null;
            string? inputProblem = null;
            // A computer that lets itself be seen but not driven says so on the input channel.
            try { inputChannel = opened.Open("input"); }
            catch (ComputerLinkException refused) when (refused.Kind == ComputerLinkException.Kinds.Refused) { inputProblem = refused.Message; }

            Reader("screen", () => ScreenReader.Read(screenChannel, Picture, happened => Screen(happened, current)));
            if (inputChannel is not null) Reader("input", () => ReadRefusals(inputChannel, current));
            Reader("control", () => WatchEnd(controlChannel, current));
            OnUi(current, () => Connected(hello, controlChannel, screenChannel, inputChannel, inputProblem));
        }
        catch (ComputerLinkException failure)
        {
            opened?.Close();
            OnUi(current, () => Fail(failure.Message, failure.IsNetwork, failure.Kind == ComputerLinkException.Kinds.HostKeyChanged));
        }
        catch (SshKeyFileException failure)
        {
            opened?.Close();
            OnUi(current, () => Fail(failure.Message, network: false));
        }
    }

    private static void Reader(string name, Action read) =>
        new Thread(() => read()) { IsBackground = true, Name = "DrataFen computer " + name }.Start();
}
