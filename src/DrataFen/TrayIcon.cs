using System;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;

namespace DrataFen;

/// <summary>
/// The app's icon in the notification area, shown while the app keeps running without its window.
/// A click opens the window; its menu opens the window, turns remote control off or quits.
/// </summary>
public sealed class TrayIcon : IDisposable
{
	const int CallbackMessage = 0x8001; // WM_APP + 1
	const int AddIcon = 0, ModifyIcon = 1, DeleteIcon = 2;
	const int MessageFlag = 0x1, IconFlag = 0x2, TipFlag = 0x4, InfoFlag = 0x10;
	const int LeftButtonUp = 0x202, RightButtonUp = 0x205;
	readonly Action open;
	readonly Action remoteControlOff;
	readonly Action quit;
	readonly HwndSource window;
	readonly IntPtr icon;
	readonly bool ownsIcon;
	readonly int taskbarCreated = RegisterWindowMessage("TaskbarCreated");
	bool visible;

	public TrayIcon(Action open, Action remoteControlOff, Action quit)
	{
		this.open = open;
		this.remoteControlOff = remoteControlOff;
		this.quit = quit;
		// A message-only window receives the icon's clicks.
		window = new HwndSource(new HwndSourceParameters("DrataFen tray") { ParentWindow = new IntPtr(-3), WindowStyle = 0 });
		window.AddHook(Hook);
		// The program's own icon; Windows' application icon when the file has none.
		icon = Environment.ProcessPath is { } path ? ExtractIcon(IntPtr.Zero, path, 0) : IntPtr.Zero;
		ownsIcon = icon.ToInt64() > 1;
		if (!ownsIcon) icon = LoadIcon(IntPtr.Zero, new IntPtr(32512));
	}

	public bool IsVisible
	{
		get => visible;
		set
		{
			if (visible == value) return;
			visible = value;
			Notify(value ? AddIcon : DeleteIcon, Data(MessageFlag | IconFlag | TipFlag));
		}
	}

	/// <summary>Shows a note beside the icon; nothing while the icon is hidden.</summary>
	public void Tell(string balloon)
	{
		if (!visible) return;
		NotifyIconData data = Data(InfoFlag);
		data.Info = balloon;
		data.InfoTitle = "DrataFen";
		data.InfoFlags = 1; // NIIF_INFO
		Notify(ModifyIcon, data);
	}

	public void Dispose()
	{
		IsVisible = false;
		window.RemoveHook(Hook);
		window.Dispose();
		if (ownsIcon) DestroyIcon(icon);
	}

	NotifyIconData Data(int flags) => new()
	{
		Size = Marshal.SizeOf<NotifyIconData>(),
		Window = window.Handle,
		Id = 1,
		Flags = flags,
		CallbackMessage = CallbackMessage,
		Icon = icon,
		Tip = "DrataFen",
		Info = "",
		InfoTitle = ""
	};

	static void Notify(int message, NotifyIconData data) => Shell_NotifyIcon(message, ref data);

	IntPtr Hook(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
	{
		if (message == CallbackMessage)
		{
			int mouse = unchecked((int)lParam.ToInt64()) & 0xFFFF;
			if (mouse == LeftButtonUp) open();
			else if (mouse == RightButtonUp) ShowMenu();
			handled = true;
		}
		// Explorer restarted: its new notification area doesn't have the icon yet.
		else if (message == taskbarCreated && visible)
			Notify(AddIcon, Data(MessageFlag | IconFlag | TipFlag));
		return IntPtr.Zero;
	}

	void ShowMenu()
	{
		var menu = new ContextMenu { Placement = PlacementMode.MousePoint };
		menu.Items.Add(Item("TrayOpen", open));
		menu.Items.Add(Item("TrayRemoteControlOff", remoteControlOff));
		menu.Items.Add(new Separator());
		menu.Items.Add(Item("Quit", quit));
		// Without the foreground the menu wouldn't close when the user clicks elsewhere.
		SetForegroundWindow(window.Handle);
		menu.IsOpen = true;
	}

	static MenuItem Item(string key, Action action)
	{
		var item = new MenuItem { Header = key.Localized() };
		item.Click += (_, _) => action();
		return item;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	struct NotifyIconData
	{
		public int Size;
		public IntPtr Window;
		public int Id;
		public int Flags;
		public int CallbackMessage;
		public IntPtr Icon;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Tip;
		public int State;
		public int StateMask;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Info;
		public int TimeoutOrVersion;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string InfoTitle;
		public int InfoFlags;
		public Guid Item;
		public IntPtr BalloonIcon;
	}

	[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
	static extern bool Shell_NotifyIcon(int message, ref NotifyIconData data);

	[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
	static extern IntPtr ExtractIcon(IntPtr instance, string file, int index);

	[DllImport("user32.dll")]
	static extern IntPtr LoadIcon(IntPtr instance, IntPtr name);

	[DllImport("user32.dll")]
	static extern bool DestroyIcon(IntPtr icon);

	[DllImport("user32.dll")]
	static extern bool SetForegroundWindow(IntPtr window);

	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	static extern int RegisterWindowMessage(string name);
}
