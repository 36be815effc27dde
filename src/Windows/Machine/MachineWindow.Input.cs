using System.IO;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DrataFen.Source.Windows.Remote;

namespace DrataFen.Source.Windows.Machine;

internal sealed partial class MachineWindow
{
	/// <summary>The user's keys on their way into a Linux VM, one line after another.</summary>
	private Task typing = Task.CompletedTask;

	/// <summary>
	/// Gives a Linux VM's screen the PC's mouse and keyboard, through DrataFen Tools in the VM, and
	/// the look of the VM's pointer, from DrataFen Display.
	/// </summary>
	private void TakeInput()
	{
		pictureView.Focusable = true;
		pictureView.MouseDown += (_, e) => { pictureView.Focus(); pictureView.CaptureMouse(); Point(e); };
		pictureView.MouseUp += (_, e) => { Point(e); if (e.LeftButton != MouseButtonState.Pressed && e.RightButton != MouseButtonState.Pressed) pictureView.ReleaseMouseCapture(); };
		pictureView.MouseMove += (_, e) => Point(e);
		pictureView.PreviewKeyDown += (_, e) => e.Handled = Press(e, true);
		pictureView.PreviewKeyUp += (_, e) => e.Handled = Press(e, false);
		// What the keys type goes as text, in the PC's keyboard layout.
		pictureView.TextInput += (_, e) => { if (e.Text.Length > 0 && !char.IsControl(e.Text[0])) Type("text " + e.Text); };
		display!.PointerChanged += pointer => Dispatcher.InvokeAsync(() =>
		{
			if (!pointer.Shows) { pictureView.Cursor = Cursors.None; return; }
			var png = Png(BitmapSource.Create(pointer.Width, pointer.Height, 96, 96, PixelFormats.Bgra32, null, pointer.Pixels, pointer.Width * 4));
			using var file = new MemoryStream(ComputerWindow.CursorFile(png, pointer.Width, pointer.Height, pointer.HotX, pointer.HotY));
			try { pictureView.Cursor = new Cursor(file); }
			catch (Exception error) when (error is ArgumentException or IOException or NotSupportedException) { }
		});
	}

	/// <summary>Where the mouse is on the VM's screen, in its pixels, with the buttons held.</summary>
	private void Point(MouseEventArgs e)
	{
		if (picture is null || pictureView.ActualWidth <= 0 || pictureView.ActualHeight <= 0) return;
		var at = e.GetPosition(pictureView);
		var buttons = (e.LeftButton == MouseButtonState.Pressed ? 1 : 0) | (e.RightButton == MouseButtonState.Pressed ? 2 : 0)
			| (e.MiddleButton == MouseButtonState.Pressed ? 4 : 0);
		tools.Pointer(Math.Clamp((int)(at.X * picture.PixelWidth / pictureView.ActualWidth), 0, picture.PixelWidth - 1),
			Math.Clamp((int)(at.Y * picture.PixelHeight / pictureView.ActualHeight), 0, picture.PixelHeight - 1), buttons, false);
	}

	/// <summary>Presses a key in the VM, by its name in the agents' input language; keys that type go as text unless Ctrl, Alt or Windows is held.</summary>
	private bool Press(KeyEventArgs e, bool down)
	{
		var key = e.Key == Key.System ? e.SystemKey : e.Key;
		var types = (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Windows)) == 0;
		var name = key switch
		{
			>= Key.A and <= Key.Z when !types => ((char)('a' + (key - Key.A))).ToString(),
			>= Key.D0 and <= Key.D9 when !types => ((char)('0' + (key - Key.D0))).ToString(),
			Key.Space when !types => "space",
			>= Key.F1 and <= Key.F24 => "f" + (key - Key.F1 + 1),
			Key.LeftCtrl or Key.RightCtrl => "ctrl", Key.LeftShift or Key.RightShift => "shift",
			Key.LeftAlt or Key.RightAlt => "alt", Key.LWin or Key.RWin => "win",
			Key.Return => "enter", Key.Tab => "tab", Key.Escape => "escape", Key.Back => "backspace",
			Key.Delete => "delete", Key.Insert => "insert", Key.Home => "home", Key.End => "end",
			Key.PageUp => "pageup", Key.PageDown => "pagedown", Key.Left => "left", Key.Up => "up", Key.Right => "right", Key.Down => "down",
			_ => null,
		};
		if (name is null) return false;
		Type((down ? "keydown " : "keyup ") + name);
		return true;
	}

	/// <summary>Sends a line of input to DrataFen Tools in the VM once those before it went.</summary>
	private void Type(string line) => typing = typing.ContinueWith(async _ =>
	{
		try { await tools.Input([line]); }
		// Keys pressed before DrataFen Tools connect go nowhere.
		catch (IOException) { }
	}, TaskScheduler.Default).Unwrap();
}
