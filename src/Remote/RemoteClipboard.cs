using System.Text;
using System.Threading;

namespace DrataFen.Source.Remote;

/// <summary>
/// This PC's clipboard text as the link carries it: UTF-8 bytes. The clipboard is only reached from
/// an STA thread, so each call makes one.
/// </summary>
internal static class RemoteClipboard
{
    /// <summary>The clipboard's text, or null when it holds none.</summary>
    public static byte[]? Take()
    {
        byte[]? text = null;
        OnSta(() =>
        {
            if (System.Windows.Clipboard.ContainsText())
                text = Encoding.UTF8.GetBytes(System.Windows.Clipboard.GetText());
        });
        return text;
    }

    public static void Put(byte[] text) =>
        OnSta(() => System.Windows.Clipboard.SetText(Encoding.UTF8.GetString(text)));

    private static void OnSta(Action action)
    {
        Exception? failed = null;
        var thread = new Thread(() =>
        {
            // The clipboard may be held by another program for a moment: that is a failed exchange.
            try { action(); }
            catch (System.Runtime.InteropServices.ExternalException e) { failed = e; }
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (failed is not null) throw new IOException(failed.Message, failed);
    }
}
