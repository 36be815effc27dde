using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DrataFen.Source.Machines;
using DrataFen.Source.Windows.Layout;
using DrataFen.Source.Windows.Library.Machines;

namespace DrataFen.Source.Windows.Machine;

/// <summary>
/// A running machine's own window: its screen (Remote Desktop over the VM's session pipe for
/// Windows, DrataFen Display over a Hyper-V socket for Linux), DrataFen Tools' connection, the
/// files copied in and out, and the pipe the agents' tools act through.
/// </summary>
internal sealed partial class MachineWindow : ChromeWindow
{
	/// <summary>The open windows, by machine; only touched on the UI thread.</summary>
	private static readonly Dictionary<Guid, MachineWindow> Opened = [];

	private readonly string folder;
	private readonly HyperVMachineSettings settings;
	private readonly bool linux;
	private readonly GuestTools tools;
	private readonly ToolsPipe pipe;
	private readonly FileSharing files;
	private readonly RemoteDesktop? desktop;
	private readonly GuestDisplay? display;
	private readonly SharedFolderServer folders;
	private readonly Socket? devicesListener;
	private readonly Grid screen = new();
	private readonly Border mask;
	private readonly TextBlock maskMessage;
	private readonly DispatcherTimer maskIdle;
	private MaskState maskState;
	private readonly DispatcherTimer passwordCheck;
	private WriteableBitmap? picture;
	private readonly Image pictureView = new() { Stretch = Stretch.Uniform };
	private bool atConsole;
	/// <summary>Why the screen last disconnected, until it connects again.</summary>
	private string? screenLost;

	/// <summary>Opens the machine's window, or brings it forward when it's open.</summary>
	public static void Open(string folder)
	{
		var settings = HyperVMachineSettings.Load(folder);
		if (!Opened.TryGetValue(settings.Id, out var window))
		{
			window = new MachineWindow(folder, settings);
			Opened[settings.Id] = window;
			window.Show();
		}
		if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
		window.Activate();
	}

	/// <summary>Closes the machine's window, if it's open.</summary>
	public static void CloseFor(Guid machine)
	{
		if (Opened.TryGetValue(machine, out var window)) window.Close();
	}

	private MachineWindow(string folder, HyperVMachineSettings settings)
	{
		this.folder = folder;
		this.settings = settings;
		linux = File.Exists(Path.Combine(folder, "Linux.json"));
		Title = settings.Name;
		Width = 1024;
		Height = 700;

		maskMessage = new TextBlock { Foreground = Brushes.White, FontSize = 16, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 16) };
		var release = new Button { Content = Locale.Localized("MaskTakeBack"), HorizontalAlignment = HorizontalAlignment.Center, Padding = new Thickness(16, 4, 16, 4) };
		release.Click += (_, _) => SetMask(MaskState.Stopped, null, 0);
		mask = new Border
		{
			Background = new SolidColorBrush(Color.FromRgb(0x30, 0x30, 0x30)),
			Visibility = Visibility.Collapsed,
			Child = new StackPanel { Margin = new Thickness(16), Children = { maskMessage, release } },
		};
		maskIdle = new DispatcherTimer();
		maskIdle.Tick += (_, _) => SetMask(MaskState.Off, null, 0);
		// The mask is a band above the screen, which a disabled screen leaves to the agent: the
		// Remote Desktop control is a window of its own, which nothing of WPF can cover.
		DockPanel.SetDock(mask, Dock.Top);
		var layout = new DockPanel { Margin = new Thickness(0, Theme.LayoutMetrics.TitleBarHeight, 0, 0), Children = { mask, screen } };
		Content = layout;

		tools = new GuestTools(settings.Id, Log, linux);
		files = new FileSharing(settings.Id, Log);
		tools.Connected += () => Dispatcher.InvokeAsync(() => files.Connect(tools));
		// The kept password is checked as DrataFen Tools connect, and hourly while they are.
		tools.Connected += () => Dispatcher.InvokeAsync(CheckPassword);
		passwordCheck = new DispatcherTimer { Interval = TimeSpan.FromHours(1) };
		passwordCheck.Tick += async (_, _) => { if (tools.IsConnected) await CheckPassword(); };
		passwordCheck.Start();
		tools.Disconnected += () => Dispatcher.InvokeAsync(() => files.Connect(null));
		layout.Children.Insert(1, ShareClipboard());
		FileSharing.CleanUp();
		// The PC's GPU driver goes into a VM that has the GPU, as its DrataFen Tools connect.
		tools.Connected += () => { if (settings.Gpu) _ = GpuDriver.Put(settings.Id, tools, linux, Log); };
		try { tools.Start(); }
		catch (SocketException failed) { Log("DrataFen Tools' connection couldn't be listened for: " + failed.Message); }
		pipe = new ToolsPipe(settings.Id, tools, Log);
		pipe.Start();
		Activated += (_, _) => files.Activate(true);
		Deactivated += (_, _) => files.Activate(false);
		AllowDrop = true;
		Drop += (_, dropped) =>
		{
			if (dropped.Data.GetData(DataFormats.FileDrop) is string[] items && files.TakesDrops) files.Dropped(items);
		};

		if (linux)
		{
			// DrataFen Display in the guest connects to the host, on the display's own service.
			display = new GuestDisplay(Log);
			screen.Children.Add(pictureView);
			display.FrameCame += () => Dispatcher.InvokeAsync(Paint);
			TakeInput();
		}
		else
		{
			desktop = new RemoteDesktop();
			desktop.Configure(MachineSound.Read(folder) ?? MachineSound.Default);
			screen.Children.Add(new ControlHost(desktop.Control));
			desktop.Disconnected += why =>
			{
				if (why is null) return;
				// Said once, not again for each try while the VM is off.
				if (why != screenLost) Log("The VM's screen disconnected: " + why);
				screenLost = why;
				// Restarted, reverted or snapshotted live, the VM runs again: the screen connects again once it does.
				Task.Delay(TimeSpan.FromSeconds(2)).ContinueWith(_ => Dispatcher.InvokeAsync(Connect));
			};
			// Remote Desktop takes a size only once it's connected.
			desktop.Connected += () => { screenLost = null; Dispatcher.InvokeAsync(Fit); };
			Loaded += (_, _) => Connect();
		}
		screen.SizeChanged += (_, _) => Fit();
		tools.Connected += () => Dispatcher.InvokeAsync(Fit);
		tools.SessionChanged += started => { if (started) Dispatcher.InvokeAsync(Fit); };
		folders = new SharedFolderServer(folder, Log);
		devicesListener = ListenForDevices();
	}

	/// <summary>The VM's screen follows the window's size, in the PC's pixels.</summary>
	private void Fit()
	{
		var dpi = VisualTreeHelper.GetDpi(this);
		int width = (int)(screen.ActualWidth * dpi.DpiScaleX), height = (int)(screen.ActualHeight * dpi.DpiScaleY), scale = (int)(dpi.DpiScaleX * 100);
		if (width == 0 || height == 0) return;
		if (display is not null)
		{
			display.RequestSize(width, height);
			tools.SetSessionDisplay(width, height, scale);
		}
		else
		{
			desktop!.Resize(width, height, scale);
			// At its console the VM's display keeps its own size, which DrataFen Tools in it set.
			if (atConsole) tools.SetDisplay(width, height, scale);
		}
	}

	/// <summary>Connects the screen: signed in with the account DrataFen keeps, unless the VM signs in at its console.</summary>
	private void Connect()
	{
		atConsole = MachineSignIn.AtConsole(folder);
		RemoteDesktop.Session? session = null;
		if (!atConsole && MachineAccount.Load(settings.Id) is { } account)
			session = new(settings.Width, settings.Height, 100, account.User, account.Password,
				$"0x{System.Globalization.CultureInfo.CurrentCulture.KeyboardLayoutId:X8}");
		desktop!.Connect(atConsole ? HyperVMachine.ConsolePipeFor(settings.Id) : HyperVMachine.EnhancedPipeFor(settings.Id), session);
	}

	/// <summary>
	/// Takes the guest's devices' connections until the window closes: DrataFen Display's and the
	/// shared folders', each known by the hello it opens with.
	/// </summary>
	private Socket? ListenForDevices()
	{
		var socket = new Socket((AddressFamily)34, SocketType.Stream, (ProtocolType)1);
		try
		{
			socket.Bind(new GuestTools.HyperVEndPoint(settings.Id, HyperVMachine.DisplayService));
			socket.Listen(4);
		}
		catch (SocketException failed)
		{
			socket.Dispose();
			Log("The VM's display and shared folders couldn't be listened for: " + failed.Message);
			return null;
		}
		new Thread(() =>
		{
			while (true)
			{
				Socket accepted;
				try { accepted = socket.Accept(); }
				catch (Exception e) when (e is SocketException or ObjectDisposedException) { return; }
				new Thread(() => Serve(accepted)) { IsBackground = true, Name = "The VM's devices" }.Start();
			}
		}) { IsBackground = true, Name = "The VM's devices' connections" }.Start();
		return socket;
	}

	/// <summary>Serves one of the guest's devices, as its hello says, until it ends.</summary>
	private void Serve(Socket accepted)
	{
		var hello = new byte[16];
		try { GuestDevices.Read(accepted, hello); }
		catch (Exception e) when (e is SocketException or IOException) { accepted.Dispose(); return; }
		var magic = BitConverter.ToUInt32(hello, 0);
		if (magic == GuestDisplay.Hello && display is not null) display.Serve(accepted, hello);
		else if (magic == SharedFolderServer.Hello && BitConverter.ToUInt32(hello, 4) == 0) folders.Serve(accepted, hello);
		else accepted.Dispose();
	}

	/// <summary>Draws what DrataFen Display changed.</summary>
	private void Paint()
	{
		display!.Paint((pixels, width, height, resized, changed) =>
		{
			if (resized || picture is null)
			{
				picture = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, null);
				pictureView.Source = picture;
				changed = new Int32Rect(0, 0, width, height);
			}
			picture.WritePixels(changed, pixels, width * 4, changed.X * 4 + changed.Y * width * 4);
		});
	}

	protected override void OnClosed(EventArgs e)
	{
		Opened.Remove(settings.Id);
		pipe.Dispose();
		files.End();
		tools.Dispose();
		desktop?.Dispose();
		display?.Dispose();
		devicesListener?.Dispose();
		maskIdle.Stop();
		passwordCheck.Stop();
		base.OnClosed(e);
	}

	/// <summary>Puts a line in the machine's window log.</summary>
	private void Log(string line)
	{
		try { File.AppendAllText(Path.Combine(folder, "Window.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}"); }
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
	}

	/// <summary>Hosts the Remote Desktop control's window in the window's content.</summary>
	private sealed class ControlHost(nint control) : HwndHost
	{
		protected override HandleRef BuildWindowCore(HandleRef parent)
		{
			AtlAxWinInit();
			var window = CreateWindowEx(0, "AtlAxWin", null, 0x40000000 | 0x10000000, 0, 0, 1, 1, parent.Handle, 0, 0, 0);
			Marshal.ThrowExceptionForHR(AtlAxAttachControl(control, window, out _));
			return new HandleRef(this, window);
		}

		protected override void DestroyWindowCore(HandleRef window) => DestroyWindow(window.Handle);

		[DllImport("atl.dll")] private static extern bool AtlAxWinInit();
		[DllImport("atl.dll")] private static extern int AtlAxAttachControl(nint control, nint window, out nint container);
		[DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern nint CreateWindowEx(int extended, string type, string? name, int style, int x, int y, int width, int height, nint parent, nint menu, nint instance, nint parameter);
		[DllImport("user32.dll")] private static extern bool DestroyWindow(nint window);
	}

	/// <summary>The open window of a machine, on its UI thread; none answers as the result an agent reads.</summary>
	private static Task<T> On<T>(Guid machine, Func<MachineWindow, Task<T>> act, Func<T> closed) =>
		Application.Current.Dispatcher.InvokeAsync(() => Opened.TryGetValue(machine, out var window) ? act(window) : Task.FromResult(closed())).Task.Unwrap();

	private static JsonObject Result(string result, string? message = null) => new() { ["result"] = result, ["message"] = message };

	private static JsonObject WindowClosed() => Result("failed", "The VM's window closed.");

	// --- the tools pipe's requests ---------------------------------------------------------------

	/// <summary>Presses keys and types text through the window, as the VM's keyboard would: these reach prompts that input from inside the VM doesn't.</summary>
	public static Task<JsonObject> KeysIn(Guid machine, List<string> lines) =>
		On(machine, window => window.Keys(lines), () => new JsonObject { ["ok"] = false, ["error"] = "The VM's window closed." });

	/// <summary>Whether the password DrataFen keeps opens the VM's account, as DrataFen Tools in it say; the result is put on file.</summary>
	public static Task<JsonObject> CheckPasswordIn(Guid machine) => On(machine, window => window.CheckPassword(), WindowClosed);

	/// <summary>Signs in at Windows' lock screen with the password DrataFen keeps.</summary>
	public static Task<JsonObject> SignInIn(Guid machine) => On(machine, window => window.SignIn(), WindowClosed);

	/// <summary>Types the password DrataFen keeps into the credential prompt that has the keyboard, then Return when asked.</summary>
	public static Task<JsonObject> TypePasswordIn(Guid machine, bool submit) => On(machine, window => window.TypePassword(submit), WindowClosed);

	/// <summary>Types text through the window, as the VM's keyboard would, then a key to submit it when asked: Return unless another is named.</summary>
	public static Task<JsonObject> TypeTextIn(Guid machine, string text, bool submit, string? returnKey) =>
		KeysIn(machine, submit ? ["text " + text, "key " + (returnKey ?? "enter")] : ["text " + text]);

	/// <summary>Masks the screen against the user's input while an agent works, or takes the mask off: the state it's in.</summary>
	public static string MaskIn(Guid machine, bool on, string? message, int idleSeconds) =>
		On(machine, window => Task.FromResult(window.SetMask(on ? MaskState.On : MaskState.Off, message, idleSeconds)), () => "off").Result;

	/// <summary>The agent is still at work: a mask that goes by itself when the agent is quiet waits its time again. The state it's in.</summary>
	public static string MaskTouched(Guid machine) =>
		On(machine, window => Task.FromResult(window.TouchMask()), () => "off").Result;

	/// <summary>Shows, minimizes, closes or fills the screen with the window; null when done, else why not.</summary>
	public static string? WindowAction(Guid machine, string action) =>
		On(machine, window => Task.FromResult(window.Act(action)), () => (string?)"The VM's window closed.").Result;

	/// <summary>Sends DrataFen Tools to the VM again; null when they're on their way, else why not.</summary>
	public static string? ReinstallToolsIn(Guid machine) =>
		On(machine, window => Task.FromResult(window.ReinstallTools()), () => (string?)"The VM's window closed.").Result;

	private string SetMask(MaskState state, string? message, int idleSeconds)
	{
		// A user who took input back keeps it until an agent masks again.
		mask.Visibility = state == MaskState.On ? Visibility.Visible : Visibility.Collapsed;
		screen.IsEnabled = state != MaskState.On;
		maskMessage.Text = message ?? Locale.Localized("MaskMessage");
		maskIdle.Stop();
		if (state == MaskState.On && idleSeconds > 0)
		{
			// The mask goes by itself once the agent has been quiet this long.
			maskIdle.Interval = TimeSpan.FromSeconds(idleSeconds);
			maskIdle.Start();
		}
		maskState = state;
		return state.ToString().ToLowerInvariant();
	}

	private string TouchMask()
	{
		if (maskIdle.IsEnabled)
		{
			maskIdle.Stop();
			maskIdle.Start();
		}
		return maskState.ToString().ToLowerInvariant();
	}

	private string? Act(string action)
	{
		switch (action)
		{
			case "show":
				if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
				Activate();
				return null;
			case "minimize": WindowState = WindowState.Minimized; return null;
			case "close": Close(); return null;
			case "fullScreen": WindowStyle = WindowStyle.None; WindowState = WindowState.Maximized; Activate(); return null;
			case "exitFullScreen": WindowStyle = WindowStyle.SingleBorderWindow; WindowState = WindowState.Normal; return null;
			default: return $"Unknown window action \"{action}\": show, minimize, close, fullScreen or exitFullScreen.";
		}
	}

	private string? ReinstallTools()
	{
		var source = linux ? LinuxTools.Folder : WindowsDisk.Tools;
		if (source is null) return "DrataFen's own copy of DrataFen Tools isn't there to send.";
		try
		{
			return tools.Update(source) ? null
				: tools.IsConnected ? $"DrataFen Tools {tools.Version} in the VM can't take an update: install them again from the VM's tools disc."
				: "DrataFen Tools in the VM aren't connected.";
		}
		catch (Exception failed) when (failed is IOException or UnauthorizedAccessException) { return failed.Message; }
	}

	private async Task<JsonObject> CheckPassword()
	{
		if (MachineAccount.Load(settings.Id) is not { } account) return Result("notKept", "DrataFen keeps no password for this VM.");
		if (!tools.IsConnected) return Result("notConnected", "DrataFen Tools in the VM aren't connected.");
		try
		{
			var answer = await tools.CheckAccount(account.User, account.Password);
			var result = (string?)answer["result"] ?? "uncheckable";
			var reason = (string?)answer["reason"];
			MachineOptions.SetPasswordCheck(folder, result, reason);
			return Result(result, reason);
		}
		catch (Exception failed) when (failed is IOException or TimeoutException) { return Result("failed", failed.Message); }
	}

	/// <summary>Why the kept password can't be typed, as the result an agent reads, or null when it can.</summary>
	private JsonObject? PasswordProblem(out (string User, string Password) account)
	{
		account = default;
		if (linux) return Result("unsupported", "DrataFen types the password in Windows VMs only.");
		if (MachineAccount.Load(settings.Id) is not { } kept) return Result("noPassword", "DrataFen keeps no password for this VM.");
		account = kept;
		var check = MachineOptions.PasswordCheck(folder);
		if (check.Result == "differs" || check.SignInFailed)
			return Result("passwordOutOfDate", "The password DrataFen keeps didn't open the VM's account last time: the user updates it in the VM's Settings.");
		return null;
	}

	/// <summary>What asks in the VM, as DrataFen Tools read its screen: uac, secure, lock, sign-in or none.</summary>
	private async Task<string?> Prompt()
	{
		try { return (string?)(await tools.Tree(new JsonObject { ["window"] = "0", ["limit"] = 1, ["shell"] = false }))["prompt"]?["kind"]; }
		catch (IOException) { return null; }
	}

	private async Task<JsonObject> SignIn()
	{
		if (PasswordProblem(out var account) is { } problem) return problem;
		// DrataFen Tools connect once someone has signed in; connected, the lock screen is all that's left.
		if (tools.IsConnected && await Prompt() is not ("lock" or "sign-in")) return Result("notLocked", "Windows in the VM isn't locked: nothing was typed.");
		var connected = new TaskCompletionSource();
		Action done = () => connected.TrySetResult();
		tools.Connected += done;
		try
		{
			await Keys(["key space", "wait 1000", "text " + account.Password, "key enter"]);
			// Windows takes a while to sign in and start DrataFen Tools.
			if (tools.IsConnected && await Prompt() is not ("lock" or "sign-in") || await Task.WhenAny(connected.Task, Task.Delay(TimeSpan.FromSeconds(60))) == connected.Task)
				return Result("signedIn");
		}
		finally { tools.Connected -= done; }
		MachineOptions.SetSignInFailed(folder);
		return Result("stillLocked", "Windows is still locked: DrataFen won't type the password again until the user updates it.");
	}

	private async Task<JsonObject> TypePassword(bool submit)
	{
		if (PasswordProblem(out var account) is { } problem) return problem;
		if (!tools.IsConnected) return Result("notConnected", "DrataFen Tools in the VM aren't connected.");
		switch (await Prompt())
		{
			case "lock" or "sign-in": return Result("locked", "Windows is locked: dratafen_sign_in signs in.");
			case not ("uac" or "secure"): return Result("notFocused", "No credential prompt has the keyboard in the VM: nothing was typed.");
		}
		List<string> lines = ["text " + account.Password];
		if (submit) lines.Add("key enter");
		if (await Keys(lines) is { } failed && failed["error"] is not null) return Result("failed", (string?)failed["error"]);
		if (!submit) return Result("typed");
		await Task.Delay(2000);
		return await Prompt() is "uac" or "secure" ? Result("stillAsking", "The prompt still asks: the password may not be the account's.") : Result("accepted");
	}
}
