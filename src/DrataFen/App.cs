/*
 * Starts the application in one of several modes chosen from the command line. Helper modes come
 * first: the firewall rule, virtual machine platform, admin service, agent server, container
 * engine and machine service. Whichever claims the arguments ends the process with its own exit
 * code. Otherwise a second instance forwards to the primary one and quits. The primary instance
 * may block on license activation, then builds the library window and tray icon, listens for
 * messages from later instances and starts the remote, tunnel, agent, port forwarding and
 * container services. A background start may quit again, or keep running with only the tray icon.
 * OnExit stops those services, and Quit sets _quitting so that closing the window ends the
 * application instead of hiding it.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using DrataFen.Source.Agents;
using DrataFen.Source.Containers;
using DrataFen.Source.Machines;
using DrataFen.Source.Remote;
using DrataFen.Source.Remote.Computers;
using DrataFen.Source.Service;
using DrataFen.Source.Windows.Library;
using DrataFen.Source.Windows.Machine;

namespace DrataFen;

public partial class App : Application
{
	SingleInstanceApplication? _instance;
	TrayIcon? _tray;
	bool _quitting;
	bool _toldKeepsRunning;

	protected override async void OnStartup(StartupEventArgs e)
	{
		base.OnStartup(e);
		// The service name is the first argument that starts with "--", with all its leading
		// dashes removed, so "--containers" gives "containers". When no argument starts that way,
		// it is "DrataFen".
		string service = e.Args.FirstOrDefault(a => a.StartsWith("--", StringComparison.Ordinal))
			?.TrimStart('-') ?? nameof(DrataFen);
		Diagnostics.WatchCrashes(service, Dispatcher);
		// The user's language comes first: the agents' modes, the command line and the admin service speak it too.
		Locale.Load();
		// The handlers are tried in this order, and the first that claims the arguments decides
		// the exit code. For the firewall rule the code is 0 when the rule was allowed and 1
		// otherwise.
		if (WindowsFirewall.AddRuleIfAsked(e.Args, out bool allow))
		{
			Shutdown(allow ? 0 : 1);
			return;
		}
		if (VirtualMachinePlatform.HandleIfAsked(e.Args, out int platform))
		{
			Shutdown(platform);
			return;
		}
		if (AdminService.HandleIfAsked(e.Args, out int admin))
		{
			Shutdown(admin);
			return;
		}
		if (AgentServer.HandleIfAsked(e.Args, out int agent))
		{
			Shutdown(agent);
			return;
		}
		if (e.Args is ["--containers", ..])
		{
			CrashReports.StartInEngine();
			// Environment.Exit ends the process at once with the engine's result, without going
			// through Shutdown.
			Environment.Exit(DockerEngine.Run(e.Args));
			return;
		}
		if (MachineService.HandleIfAsked(e.Args, out int machine))
		{
			Shutdown(machine);
			return;
		}

		_instance = new SingleInstanceApplication();
		// Only the primary instance goes on. A failed forward is swallowed, so a secondary
		// instance always just shuts down.
		if (!_instance.IsPrimary)
		{
			try { await _instance.ForwardAsync(); }
			catch (Exception) { }
			Shutdown();
			return;
		}
		ThemeService.Start(e.Args);

		RemoteControl remote = RemoteControl.Shared;
		bool background = e.Args.Contains("--background");
		// forMachines is true only for a background start while at least one machine is set to
		// start at sign-in.
		bool forMachines = background && SignInStart.MachinesAtSignIn().Count > 0;
		// Activation is skipped only for a background start with remote control off, no sign-in
		// machines and no --containers-switch. If activation does not succeed, the application
		// quits before any window exists.
		if ((!background || remote.IsOn) || forMachines || e.Args.Contains("--containers-switch"))
		{
			LicenseKeyActivation.StartIfNeeded(CrashReports.Start);
			if (!LicenseKeyActivation.BlockUntilActivated())
			{
				Shutdown();
				return;
			}
		}
		remote.Ask = DrataFen.Source.Windows.Settings.AllowComputerWindow.Ask;
		var computers = LoadComputers(e.Args);
		var window = new LibraryWindow(computers);
		MainWindow = window;
		_tray = new TrayIcon(window.BringForward, () => remote.SetOn(false), Quit);
		_tray.IsVisible = remote.IsOn || forMachines;
		// Tray visibility is re-evaluated on every property change of the remote control, so the
		// rule stays the same as the line above.
		remote.PropertyChanged += (_, _) => _tray.IsVisible = remote.IsOn || forMachines;
		window.Closing += (_, closing) => KeepRunning(window, closing);
		window.IsVisibleChanged += StartUpdates;
		window.Closed += (_, _) => Shutdown();
		// Each message runs on the UI thread. The slice offsets 5, 4, 7 and 6 are the lengths of
		// the "open ", "new ", "cancel " and "close " prefixes. A message that matches no case, or
		// carries an unparsable Guid, does nothing.
		_instance.Listen(message => Dispatcher.InvokeAsync(() =>
		{
			if (message.StartsWith("open ", StringComparison.Ordinal) && Guid.TryParse(message[5..], out Guid open))
				window.OpenMachine(open);
			else if (message.StartsWith("new ", StringComparison.Ordinal)) window.MakeMachine(message[4..]);
			else if (message.StartsWith("cancel ", StringComparison.Ordinal) && Guid.TryParse(message[7..], out Guid cancel))
				window.CancelMaking(cancel);
			else if (message.StartsWith("close ", StringComparison.Ordinal) && Guid.TryParse(message[6..], out Guid close))
				MachineWindow.CloseFor(close);
			else if (message == "show") window.BringForward();
			else if (message is "containers on" or "containers off") ContainerService.Shared.Follow(ContainerService.Shared.Paths.IsTurnedOn);
		}).Task);
		remote.Resume();
		Tunnels.Shared.Watch(computers);
		ComputerAgents.Serve(computers);
		PortForwarding.Start();
		if (forMachines) SignInStart.StartMachines();
		ContainerService shared = ContainerService.Shared;
		shared.Launch();
		// There are three outcomes. A background container switch waits until it settles and then
		// quits unless containers must be stopped at quit. A plain background start updates the
		// sign-in start and quits. Anything else keeps running and shows the window unless the
		// tray alone is wanted.
		if (background && e.Args.Contains("--containers-switch") && !remote.IsOn && !forMachines)
		{
			await ContainerSwitch.Settled(shared);
			if (!shared.NeedsStopAtQuit) Shutdown();
		}
		else if (background && !remote.IsOn && !forMachines)
		{
			SignInStart.Update();
			Shutdown();
		}
		else
		{
			LicenseStore.Shared.Start();
			if (!background || !(remote.IsOn || forMachines)) window.Show();
		}
	}

	void KeepRunning(Window window, System.ComponentModel.CancelEventArgs closing)
	{
		// A close proceeds normally unless remote control is on and Quit has not been called. In
		// that case it is cancelled and the window is only hidden.
		if (_quitting || !RemoteControl.Shared.IsOn) return;
		closing.Cancel = true;
		window.Hide();
		// The "keeps running" notice is shown once per run, on the first hide.
		if (_toldKeepsRunning) return;
		_toldKeepsRunning = true;
		_tray?.Tell("KeepsRunning".Localized());
	}

	void StartUpdates(object sender, DependencyPropertyChangedEventArgs e)
	{
		if (e.NewValue is not true) return;
		((Window)sender).IsVisibleChanged -= StartUpdates;
		Updates.Start();
	}

	internal void Quit()
	{
		// The flag is set before Shutdown so that KeepRunning lets the window close instead of
		// hiding it.
		_quitting = true;
		Shutdown();
	}

	static ComputerStore LoadComputers(string[] arguments)
	{
		return ComputerStore.Load(FilePaths.Computers);
	}

	protected override void OnExit(ExitEventArgs e)
	{
		// Only the primary instance launched the container service, so only it stops it.
		if (_instance?.IsPrimary == true) ContainerService.Shared.StopAtExit();
		ComputerAgents.Stop();
		RemoteControl.Shared.Shutdown();
		Updates.Stop();
		_tray?.Dispose();
		_instance?.Dispose();
		base.OnExit(e);
	}
}
