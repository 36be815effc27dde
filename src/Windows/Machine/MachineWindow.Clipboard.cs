using System.Collections.Specialized;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using DrataFen.Source.Service;

namespace DrataFen.Source.Windows.Machine;

internal sealed partial class MachineWindow
{
	private const int ClipboardUpdate = 0x031D;

	/// <summary>The PC's clipboard as the VM last had it, by its sequence number: what came from the VM, or went to it.</summary>
	private uint pasted;

	/// <summary>Whether the licence lets the clipboard, and the files on it, go between the PC and the VM.</summary>
	private static bool SharesClipboard => !LicensePolicy.IsOff(LicenseFeature.Clipboard);

	/// <summary>
	/// Joins the PC's clipboard and the VM's through DrataFen Tools: what's copied in the VM comes to
	/// the PC; the PC's text or picture goes in as the window comes forward, its files through
	/// FileSharing. Gives the bar that shows a copy of files under way.
	/// </summary>
	private DockPanel ShareClipboard()
	{
		tools.CopiedText += text => Dispatcher.InvokeAsync(() => FromVm(() => Clipboard.SetText(text)));
		tools.CopiedImage += png => Dispatcher.InvokeAsync(() => FromVm(() => Clipboard.SetImage(BitmapFrame.Create(new MemoryStream(png)))));
		tools.CopiedFiles += offer => Dispatcher.InvokeAsync(() => { if (SharesClipboard) files.CopiedInVm(tools, offer); });
		files.Arrived = (_, arrived) =>
		{
			var list = new StringCollection();
			list.AddRange([.. arrived]);
			return FromVm(() => Clipboard.SetFileDropList(list));
		};
		Activated += (_, _) => PasteIn();
		// A Linux VM's desktop session that comes takes the PC's clipboard afresh.
		tools.SessionChanged += started => Dispatcher.InvokeAsync(() => { if (started && IsActive) { pasted = 0; PasteIn(); } });
		SourceInitialized += (_, _) =>
		{
			var source = (HwndSource)PresentationSource.FromVisual(this);
			source.AddHook(Hook);
			AddClipboardFormatListener(source.Handle);
		};

		var progress = new ProgressBar { Height = 4, Maximum = 1, Margin = new Thickness(0, 0, 8, 0) };
		var cancel = new Button { Content = Locale.Localized("Cancel"), Padding = new Thickness(12, 2, 12, 2) };
		cancel.Click += (_, _) => files.Cancel();
		DockPanel.SetDock(cancel, Dock.Right);
		var bar = new DockPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(8, 4, 8, 4), Children = { cancel, progress } };
		DockPanel.SetDock(bar, Dock.Bottom);
		files.Changed += copy =>
		{
			bar.Visibility = copy is null ? Visibility.Collapsed : Visibility.Visible;
			if (copy is not null) progress.Value = copy.Done;
		};
		return bar;
	}

	/// <summary>Puts what was copied in the VM on the PC's clipboard, on the window's thread: whether it went.</summary>
	private bool FromVm(Action put)
	{
		if (!SharesClipboard) return false;
		try { put(); }
		catch (ExternalException) { return false; }
		pasted = GetClipboardSequenceNumber();
		return true;
	}

	/// <summary>Puts the PC's text or picture on the VM's clipboard, when it changed since the VM last had it.</summary>
	private void PasteIn()
	{
		var sequence = GetClipboardSequenceNumber();
		if (!SharesClipboard || !tools.CanPaste || sequence == pasted) return;
		try
		{
			if (Clipboard.ContainsText()) tools.Paste(Clipboard.GetText());
			else if (!Clipboard.ContainsFileDropList() && Clipboard.GetImage() is { } image) tools.Paste(Png(image));
			pasted = sequence;
		}
		catch (ExternalException) { }
	}

	/// <summary>A picture as the bytes of a PNG file.</summary>
	private static byte[] Png(BitmapSource picture)
	{
		var encoder = new PngBitmapEncoder { Frames = { BitmapFrame.Create(picture) } };
		using var png = new MemoryStream();
		encoder.Save(png);
		return png.ToArray();
	}

	/// <summary>The PC's clipboard changed: files on it wait for the VM, and anything else makes those copied before stale.</summary>
	private nint Hook(nint window, int message, nint wParam, nint lParam, ref bool handled)
	{
		if (message != ClipboardUpdate) return 0;
		try
		{
			if (SharesClipboard && Clipboard.ContainsFileDropList())
				files.CopiedOnPc([.. Clipboard.GetFileDropList().Cast<string>()], GetClipboardSequenceNumber());
			else files.CopiedOnPc();
		}
		catch (ExternalException) { files.CopiedOnPc(); }
		return 0;
	}

	[DllImport("user32.dll", SetLastError = true)]
	private static extern bool AddClipboardFormatListener(nint window);

	[DllImport("user32.dll")]
	private static extern uint GetClipboardSequenceNumber();
}
