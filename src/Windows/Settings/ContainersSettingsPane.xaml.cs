using System.Windows.Controls;

namespace DrataFen.Source.Windows.Settings;

public partial class ContainersSettingsPane : UserControl
{
	private readonly Containers.ContainerService service = Containers.ContainerService.Shared;
	private CancellationTokenSource? watching;
	private Containers.ContainerKernel? kernel;
	private string? kernelPhase;
	private bool readingLists;
	private DateTime listsRead = DateTime.MinValue;

	public ContainersSettingsPane()
	{
		InitializeComponent();
		var setup = service.DockerSetup;
		CommandsText.Text = string.Join(Environment.NewLine, setup.Commands);
		ProfileText.Text = setup.ProfileLine;
		var memory = Containers.ContainerService.MemoryRange;
		MemoryNote.Text = string.Format(Locale.Localized("ContainersRange"), memory.Item1, memory.Item2);
		var cpus = Containers.ContainerService.CpuRange;
		CpusNote.Text = string.Format(Locale.Localized("ContainersRange"), cpus.Item1, cpus.Item2);
		// Watching follows visibility, so a hidden pane stops listening, and Unloaded covers a
		// pane that is removed while still visible.
		IsVisibleChanged += (_, _) => { if (IsVisible) Follow(); else StopFollowing(); };
		Unloaded += (_, _) => StopFollowing();
	}

	private System.Windows.Window? Owner => System.Windows.Window.GetWindow(this);

	private void Follow()
	{
		// Follow is idempotent. IsVisibleChanged can fire more than once, and a second
		// subscription would make every change draw twice and start another watch.
		if (watching is not null) return;
		watching = new CancellationTokenSource();
		service.PropertyChanged += ServiceChanged;
		ShowNumbers();
		ShowState();
		service.Watch(watching.Token);
	}

	private void StopFollowing()
	{
		if (watching is null) return;
		// Unsubscribe before cancelling, so that no change raised while the watch winds down
		// reaches a pane that has stopped following.
		service.PropertyChanged -= ServiceChanged;
		watching.Cancel();
		watching = null;
	}

	private void ServiceChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		if (e.PropertyName == nameof(Containers.ContainerService.Settings)) ShowNumbers();
		ShowState();
	}

	// Turn the watcher's facts into the rows you can see. Everything comes from `service`, so the
	// pane can die at any time and the engine goes on.
	private void ShowState()
	{
		var phase = service.Phase;
		Switch.IsChecked = service.IsEnabled;
		StatusText.Text = Status(phase);

		if (phase is Containers.ContainerPhase.Downloading downloading)
		{
			ProgressRow.Visibility = System.Windows.Visibility.Visible;
			Progress.IsIndeterminate = downloading.Total <= 0;
			// Math.Min caps the bar if more arrives than announced. For example, 150 of 100 bytes
			// shows as 1, not 1.5. An unknown total (≤ 0) shows an indeterminate bar instead.
			Progress.Value = downloading.Total > 0 ? Math.Min(1, downloading.Received / (double)downloading.Total) : 0;
			ProgressDetail.Visibility = System.Windows.Visibility.Visible;
			ProgressDetail.Text = DownloadDetail(downloading);
		}
		else if (phase is Containers.ContainerPhase.Unpacking unpacking)
		{
			ProgressRow.Visibility = System.Windows.Visibility.Visible;
			Progress.IsIndeterminate = false;
			Progress.Value = unpacking.Fraction;
			ProgressDetail.Visibility = System.Windows.Visibility.Collapsed;
		}
		else ProgressRow.Visibility = System.Windows.Visibility.Collapsed;

		var engine = phase is Containers.ContainerPhase.Running ? service.Engine : null;
		ContainersRow.Visibility = engine is null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
		if (engine is not null)
			ContainersText.Text = engine.ContainersRunning == 0
				? Locale.Localized("ContainersNoneRunning")
				: string.Format(Locale.Localized("ContainersRunningCount"), engine.ContainersRunning);
		MemoryUseRow.Visibility = engine?.Footprint is null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
		if (engine?.Footprint is { } footprint)
			MemoryUseText.Text = string.Format(Locale.Localized("ContainersOnThisPC"), Bytes(footprint));
		// A measured size of zero hides the row just like an unmeasured one. The text below is
		// still written when the size is zero, but nobody sees it.
		DiskRow.Visibility = service.DiskUsage is > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
		if (service.DiskUsage is { } diskBytes)
			DiskText.Text = string.Format(Locale.Localized("ContainersOnThisPC"), Bytes(diskBytes));
		FailureRow.Visibility = phase is Containers.ContainerPhase.Failed ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
		if (phase is Containers.ContainerPhase.Failed failed)
			FailureText.Text = failed.Failure.SettingsText(service.Paths);

		ShowService();
		ShowKernel(phase);

		MemoryPending.Visibility = service.MemoryIsPending ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
		CpusPending.Visibility = service.CpusArePending ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

		ShowDocker();

		ListsPanel.Visibility = phase is Containers.ContainerPhase.Running ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
		// ShowState runs on every property change the service raises, so the image and volume
		// lists are read again at most once every 5 seconds while running.
		if (phase is Containers.ContainerPhase.Running && DateTime.UtcNow - listsRead > TimeSpan.FromSeconds(5))
			ReadLists();
	}

	private static string Status(Containers.ContainerPhase phase) => Locale.Localized(phase switch
	{
		Containers.ContainerPhase.Off => "Off",
		Containers.ContainerPhase.Downloading => "ContainersDownloading",
		Containers.ContainerPhase.Unpacking => "ContainersUnpacking",
		Containers.ContainerPhase.Starting => "ContainersStarting",
		Containers.ContainerPhase.Running => "ContainersRunning",
		Containers.ContainerPhase.Stopping => "ContainersStopping",
		Containers.ContainerPhase.Failed { Failure: Containers.ContainerFailure.NotStopped } => "ContainersDidntStop",
		_ => "ContainersDidntStart",
	});

	private string DownloadDetail(Containers.ContainerPhase.Downloading downloading)
	{
		if (service.WaitsForNetwork) return Locale.Localized("ContainersWaitingForNetwork");
		var total = downloading.Total > 0
			? string.Format(Locale.Localized("ContainersOf"), Bytes(downloading.Received), Bytes(downloading.Total))
			: Bytes(downloading.Received);
		// !(Speed > 0) also catches NaN, which a plain Speed <= 0 would let through. In those
		// cases only the byte count is shown.
		return !(downloading.Speed > 0) ? total : $"{total} · {Bytes((long)downloading.Speed)}/s";
	}

	// Everything that stands between the switch and the engine running, in one place: Virtual
	// Machine Platform for the VM, and the service it needs. A host that can't be set up says
	// what's missing.
	private void ShowService()
	{
		// Platform comes first because the service check means nothing until the VM platform is
		// on. Both checks are made even while the switch is off, but the row only appears when it
		// is on.
		var message = !Service.VirtualMachinePlatform.IsOn ? "ContainersNeedPlatform"
			: !Machines.MachineService.IsCurrent ? (Machines.MachineService.IsInstalled ? "ContainersNeedServiceUpdate" : "ContainersNeedService")
			: null;
		ServiceRow.Visibility = message is not null && service.IsEnabled
			? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
		if (message is null) return;
		ServiceText.Text = Locale.Localized(message);
		ServiceButton.Content = Locale.Localized(message == "ContainersNeedPlatform" ? "ContainersTurnOnPlatform"
			: Machines.MachineService.IsInstalled ? "ContainersUpdateService" : "ContainersInstallService");
	}

	// Fix the host, then let the engine carry on from where it stopped.
	private async void UpdateService(object sender, System.Windows.RoutedEventArgs e)
	{
		ServiceButton.IsEnabled = false;
		try { await PrepareHost(); }
		finally { ServiceButton.IsEnabled = true; }
		// Redraw first so the row reflects what PrepareHost changed. Only a failed engine is
		// restarted, since one that never got that far picks up on its own or is off.
		ShowState();
		if (service.Phase is Containers.ContainerPhase.Failed)
			service.TryAgain();
	}

	// Everything running a container needs from the machine, asked once: Virtual Machine Platform
	// (a setting, and a restart), then the service.
	// Returns whether the container is worth turning on — `MachineService.Install()` says no when
	// the user declines the prompt, and that no has to reach the switch.
	private async Task<bool> PrepareHost()
	{
		if (!Service.VirtualMachinePlatform.IsOn)
		{
			if (System.Windows.MessageBox.Show(Owner, Locale.Localized("PlatformMessage"),
				Locale.Localized("PlatformTitle"), System.Windows.MessageBoxButton.OKCancel,
				System.Windows.MessageBoxImage.Information) != System.Windows.MessageBoxResult.OK
				|| !await TurnOnPlatform(Owner))
				return false;
		}
		if (Machines.MachineService.IsCurrent) return true;
		var reinstall = Machines.MachineService.IsInstalled;
		if (System.Windows.MessageBox.Show(Owner, Locale.Localized(reinstall ? "UpdateServiceMessage" : "InstallServiceMessage"),
			Locale.Localized(reinstall ? "UpdateServiceTitle" : "InstallServiceTitle"),
			System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Information)
			!= System.Windows.MessageBoxResult.OK)
			return false;
		// Install runs off the UI thread. A false result here covers both a declined elevation and
		// a failed install.
		if (await Task.Run(Machines.MachineService.Install)) return true;
		System.Windows.MessageBox.Show(Owner, Locale.Localized("InstallServiceFailed"), "DrataFen",
			System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
		return false;
	}

	// Turns Virtual Machine Platform on with Windows' approval, for the containers' VM and for starting a VM: whether it
	// works now. A failure is shown; a restart it needs first is offered.
	internal static async Task<bool> TurnOnPlatform(System.Windows.Window? owner)
	{
		var result = await Task.Run(Service.VirtualMachinePlatform.TurnOn);
		if (result.Declined) return false;
		if (!result.Done)
		{
			System.Windows.MessageBox.Show(owner, string.Format(Locale.Localized("PlatformFailed"), result.Code),
				Locale.Localized("PlatformTitle"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
			return false;
		}
		if (result.Restart)
		{
			if (System.Windows.MessageBox.Show(owner, Locale.Localized("PlatformRestart"),
				Locale.Localized("PlatformTitle"), System.Windows.MessageBoxButton.YesNo,
				System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes)
				System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("shutdown.exe", "/r /t 0")
					{ UseShellExecute = false, CreateNoWindow = true });
			// A restart is needed before the platform works, so the switch (or the VM) stays off even
			// if the restart was started.
			return false;
		}
		return true;
	}

	private async void SwitchClicked(object sender, System.Windows.RoutedEventArgs e)
	{
		var on = Switch.IsChecked == true;
		// Put the checkbox back to the stored state before any prompt or await. The box only
		// changes through service.IsEnabled below, so a declined prompt or a failed host setup
		// leaves the switch showing the truth.
		Switch.IsChecked = service.IsEnabled;   // the checkbox isn't the state — the file is
		if (!on && service.Phase is Containers.ContainerPhase.Running
			&& service.Engine is { } engine && engine.ContainersRunning > 0
			&& System.Windows.MessageBox.Show(Owner, string.Format(Locale.Localized("ContainersTurnOffMessage"), engine.ContainersRunning),
				Locale.Localized("ContainersTurnOffTitle"), System.Windows.MessageBoxButton.OKCancel,
				System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.OK)
			return;
		// The whole host, before the file — otherwise turning it on is a switch that never turns on.
		if (on && !await PrepareHost()) return;
		service.IsEnabled = on;
		ShowState();
	}

	private void TryAgain(object sender, System.Windows.RoutedEventArgs e) => service.TryAgain();

	private void ShowFolder(object sender, System.Windows.RoutedEventArgs e) => Explore(service.Paths.Root, false);

	// A failure points at the log that explains it. While there is none, show its folder.
	private void ShowLog(object sender, System.Windows.RoutedEventArgs e)
	{
		var log = service.Paths.Log;
		// The log is selected in Explorer only when it exists. Otherwise Explorer opens the folder
		// that will hold it.
		Explore(System.IO.File.Exists(log) ? log : System.IO.Path.GetDirectoryName(log)!, System.IO.File.Exists(log));
	}

	// Explorer answers its own "couldn't find that", and a machine without one says nothing at all.
	private static void Explore(string path, bool select)
	{
		try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", select ? $"/select,\"{path}\"" : $"\"{path}\"") { UseShellExecute = true }); }
		catch (Exception e) when (e is System.ComponentModel.Win32Exception || e is System.IO.IOException) { }
	}

	// Which kernel is running and when it was built, read again whenever the phase changes.
	private void ShowKernel(Containers.ContainerPhase phase)
	{
		// The kernel file is read again only when the phase name changes, not on every refresh.
		// The continuation runs on the UI thread and redraws with the phase current at that
		// moment. Because kernelPhase already matches, that redraw does not start another read.
		if (kernelPhase != phase.Name)
		{
			kernelPhase = phase.Name;
			var kernelPath = service.Paths.Kernel;
			Task.Run(() => Containers.ContainerKernel.Read(kernelPath))
				.ContinueWith(read =>
				{
					kernel = read.Result;
					ShowKernel(service.Phase);
				}, TaskScheduler.FromCurrentSynchronizationContext());
		}
		KernelRow.Visibility = kernel is null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
		if (kernel is not null)
			KernelText.Text = kernel.Built is { } built
				? string.Format(Locale.Localized("ContainersKernelBuilt"), kernel.Version, built.ToLocalTime().ToString("d", System.Globalization.CultureInfo.CurrentCulture))
				: kernel.Version;
	}

	// Only when the box isn't being edited: the watcher changes what the boxes *should* say as
	// much as you do, and rewriting one while you're typing loses your place in it.
	private void ShowNumbers()
	{
		var (lowGB, highGB) = Containers.ContainerService.MemoryRange;
		var (low, high) = Containers.ContainerService.CpuRange;
		if (!MemoryBox.IsKeyboardFocusWithin)
			MemoryBox.Text = Math.Clamp(service.Settings.MemoryMB / 1024, lowGB, highGB).ToString(System.Globalization.CultureInfo.CurrentCulture);
		if (!CpusBox.IsKeyboardFocusWithin)
			CpusBox.Text = Math.Clamp(service.Settings.Cpus, low, high).ToString(System.Globalization.CultureInfo.CurrentCulture);
	}

	private void NumberKey(object sender, System.Windows.Input.KeyEventArgs e)
	{
		// Only Enter saves here, and it is marked handled so the key goes no further. Leaving the
		// box saves through NumbersChanged.
		if (e.Key != System.Windows.Input.Key.Enter) return;
		SaveNumbers();
		e.Handled = true;
	}

	private void NumbersChanged(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e) => SaveNumbers();

	// Clamped to the allowed range and then shown back clamped, so the box never says a number
	// and the file holds a different one.
	private void SaveNumbers()
	{
		var (lowGB, highGB) = Containers.ContainerService.MemoryRange;
		var (low, high) = Containers.ContainerService.CpuRange;
		var settings = service.Settings;
		if (int.TryParse(MemoryBox.Text.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out var gigabytes))
			settings = settings with { MemoryMB = Math.Clamp(gigabytes, lowGB, highGB) * 1024 };
		if (int.TryParse(CpusBox.Text.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out var cpus))
			settings = settings with { Cpus = Math.Clamp(cpus, low, high) };
		// Settings are always written, even when neither box parsed. Writing raises a change that
		// also redraws the numbers.
		service.Settings = settings;
		MemoryBox.Text = (settings.MemoryMB / 1024).ToString(System.Globalization.CultureInfo.CurrentCulture);
		CpusBox.Text = settings.Cpus.ToString(System.Globalization.CultureInfo.CurrentCulture);
		ShowState();
	}

	// The Docker status comes from the service's watch, and the page says "reading…" until it has
	// an answer.
	private void ShowDocker()
	{
		var docker = service.Docker;
		if (docker is null)
		{
			DockerTitle.Text = "";
			DockerDetail.Text = Locale.Localized("ContainersDockerReading");
			DockerButton.Visibility = DockerRemove.Visibility = System.Windows.Visibility.Collapsed;
			return;
		}
		DockerTitle.Text = Locale.Localized(docker.State switch
		{
			Containers.DockerSetup.StatusInfo.StateInfo.NotSetUp => "ContainersDockerNotSetUp",
			Containers.DockerSetup.StatusInfo.StateInfo.Outdated => "ContainersDockerOutdated",
			_ => "ContainersDockerSetUp",
		});
		DockerDetail.Text = docker.State switch
		{
			Containers.DockerSetup.StatusInfo.StateInfo.NotSetUp => Locale.Localized("ContainersDockerNotSetUpDetail"),
			Containers.DockerSetup.StatusInfo.StateInfo.InUse => Locale.Localized("ContainersDockerInUseDetail"),
			Containers.DockerSetup.StatusInfo.StateInfo.OtherContext other => string.Format(Locale.Localized("ContainersDockerOtherDetail"), other.Name),
			_ => Locale.Localized(docker.Context == Containers.DockerSetup.StatusInfo.Entry.Outdated
				? "ContainersDockerContextOutdated" : "ContainersDockerBuilderOutdated"),
		};
		var changing = service.DockerChanging;
		DockerChanging.Visibility = changing is null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
		// The text is set even while the line is collapsed. Only its visibility depends on a
		// change being under way.
		DockerChanging.Text = Locale.Localized(changing == Containers.ContainerService.DockerChange.Removing
			? "ContainersDockerRemoving" : "ContainersDockerSettingUp");
		// One button at a time, and nothing while a change is running.
		var action = changing is not null ? null : docker.State switch
		{
			Containers.DockerSetup.StatusInfo.StateInfo.NotSetUp => "ContainersDockerSetUpButton",
			Containers.DockerSetup.StatusInfo.StateInfo.Outdated => "ContainersDockerUpdate",
			Containers.DockerSetup.StatusInfo.StateInfo.OtherContext => "ContainersDockerUse",
			_ => null,
		};
		DockerButton.Visibility = action is null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
		if (action is not null)
			DockerButton.Content = Locale.Localized(action);
		DockerRemove.Visibility = changing is null && docker.State is not Containers.DockerSetup.StatusInfo.StateInfo.NotSetUp
			? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

		// Warnings are rebuilt from scratch on every redraw, so one that is no longer true
		// disappears.
		DockerWarnings.Children.Clear();
		foreach (var warning in Warnings(docker))
		{
			var line = new TextBox
			{
				Text = warning,
				Margin = new System.Windows.Thickness(0, 8, 0, 0),
				FontSize = 12,
			};
			line.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "SettingsValue");
			line.SetResourceReference(Control.ForegroundProperty, "SystemOrangeBrush");
			DockerWarnings.Children.Add(line);
		}

		// The last outcome has to survive the status that replaced it — "Switched to Docker." is
		// what was asked for, and the page being honest about the state must not take it — but a
		// failure that reports what the status already does is the status, said twice.
		var result = service.LastDockerResult;
		// The last result is hidden only when it is a failure whose message equals ConfigProblem.
		// Warnings already shows that text, and it would otherwise appear twice.
		var shows = result is not null && (!result.Failed || result.Message != docker.ConfigProblem);
		DockerResultText.Visibility = shows ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
		if (shows && result is not null)
		{
			DockerResultText.Text = result.Message;
			DockerResultText.SetResourceReference(Control.ForegroundProperty, result.Failed ? "SystemOrangeBrush" : "SecondaryTextBrush");
		}
	}

	// The reasons the switch can't be used as it stands — things the app looked for and found
	// absent, so the page can tell somebody rather than letting the next docker command be the
	// first to say.
	private IEnumerable<string> Warnings(Containers.DockerSetup.StatusInfo docker)
	{
		if (docker.Docker is null)
			yield return Locale.Localized("ContainersNoDocker");
		else if (docker.MissingPlugins.Count > 0)
			yield return string.Format(Locale.Localized("ContainersNoPlugins"),
				string.Join(", ", docker.MissingPlugins.Select(plugin => "docker-" + plugin + ".exe")),
				System.IO.Path.Combine(service.DockerSetup.ConfigFolder, "cli-plugins"));
		if (docker.MissingCredentialHelper is { } helper)
			yield return string.Format(Locale.Localized("ContainersNoCredentialHelper"), helper, service.DockerSetup.ConfigFile);
		// A DOCKER_HOST that doesn't name this app's pipe overrides the context, so docker
		// commands would go elsewhere. An empty value is ignored.
		if (docker.DockerHost is { Length: > 0 } host && !host.Contains(service.Paths.PipeName, StringComparison.OrdinalIgnoreCase))
			yield return string.Format(Locale.Localized("ContainersDockerHostSet"), host);
		if (docker.ConfigProblem is { } unreadable)
			yield return unreadable;
	}

	// Asks before replacing another engine's setup.
	private void DockerButtonClicked(object sender, System.Windows.RoutedEventArgs e)
	{
		var docker = service.Docker;
		if (docker is null) return;
		// Yes replaces the other engine's login as well, No keeps it, and Cancel does nothing.
		if (docker.State is Containers.DockerSetup.StatusInfo.StateInfo.NotSetUp && docker.OtherEngine is { } other)
		{
			var answer = System.Windows.MessageBox.Show(Owner, string.Format(Locale.Localized("ContainersDockerReplaceMessage"), other),
				Locale.Localized("ContainersDockerReplaceTitle"), System.Windows.MessageBoxButton.YesNoCancel, System.Windows.MessageBoxImage.Question);
			if (answer == System.Windows.MessageBoxResult.Cancel) return;
			service.SetUpDocker(replaceLogin: answer == System.Windows.MessageBoxResult.Yes);
		}
		else if (docker.State is Containers.DockerSetup.StatusInfo.StateInfo.NotSetUp
			or Containers.DockerSetup.StatusInfo.StateInfo.OtherContext)
			service.SetUpDocker(replaceLogin: true);
		else if (docker.State is Containers.DockerSetup.StatusInfo.StateInfo.Outdated)
			service.SetUpDocker(replaceLogin: docker.CurrentContext == "dratafen");
	}

	private void RemoveDocker(object sender, System.Windows.RoutedEventArgs e) => service.RemoveDocker();

	private void ToggleCommands(object sender, System.Windows.RoutedEventArgs e)
		=> CommandsPanel.Visibility = CommandsPanel.Visibility == System.Windows.Visibility.Visible
			? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

	// For somebody who wants to know what was done to their Docker setup, or to undo it by hand.
	private void CopyCommands(object sender, System.Windows.RoutedEventArgs e)
	{
		try
		{
			// The clipboard can be held by another process. In that case the COMException is
			// swallowed and the button keeps its label.
			System.Windows.Clipboard.SetText(CommandsText.Text + Environment.NewLine + ProfileText.Text);
			CopyButton.Content = Locale.Localized("Copied");
		}
		catch (System.Runtime.InteropServices.COMException) { }
	}

	// What is on this machine: the images `docker build` and `docker pull` leave behind, and the
	// volumes that hold a database's files. Reading them means asking the engine, so it only
	// happens while it's running.
	private async void ReadLists()
	{
		// Only one read in flight at a time. A late result from an older read would otherwise
		// overwrite a newer one.
		if (readingLists) return;
		readingLists = true;
		// Stamp the read time at the start, not the end. A slow or failing read still holds off
		// the next one for the full 5 seconds instead of being retried on every change.
		listsRead = DateTime.UtcNow;
		var pipe = service.Paths.PipeName;
		try
		{
			var (images, volumes) = await Task.Run(() =>
			{
				var images = Containers.DockerClient.Request("GET", "/images/json", pipe, null, null, 10)
					.Check(false).Decode<List<Containers.DockerImageSummary>>();
				var volumes = Containers.DockerClient.Request("GET", "/volumes", pipe, null, null, 10)
					.Check(false).Decode<Containers.DockerVolumeList>().Volumes ?? [];
				return (images, volumes);
			});
			ShowImages(images);
			ShowVolumes(volumes);
			ListProblem.Visibility = System.Windows.Visibility.Collapsed;
		}
		catch (Exception problem) when (problem is Containers.DockerClientError or Containers.DockerAPIError
			or System.IO.IOException or System.Text.Json.JsonException)
		{
			ListProblem.Text = problem.Message;
			ListProblem.Visibility = System.Windows.Visibility.Visible;
		}
		finally { readingLists = false; }
	}

	private void ShowImages(IReadOnlyList<Containers.DockerImageSummary> images)
	{
		ImageRows.Children.Clear();
		NoImages.Visibility = images.Count == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
		foreach (var image in images.OrderBy(image => image.Name, StringComparer.CurrentCultureIgnoreCase))
			ImageRows.Children.Add(Row(image.Title, image.Size is { } bytes ? Bytes(bytes) : "",
				() => Remove("/images/" + Uri.EscapeDataString(image.Id ?? image.Name), image.Name)));
	}

	private void ShowVolumes(IReadOnlyList<Containers.DockerVolumeSummary> volumes)
	{
		VolumeRows.Children.Clear();
		NoVolumes.Visibility = volumes.Count == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
		// Named ones first: they're what somebody had in mind, anonymous ones are scratch space.
		foreach (var volume in volumes.OrderBy(volume => volume.IsAnonymous).ThenBy(volume => volume.Name, StringComparer.CurrentCultureIgnoreCase))
			VolumeRows.Children.Add(Row(volume.ShortName,
				volume.CreatedDate is { } created ? created.ToLocalTime().ToString("d", System.Globalization.CultureInfo.CurrentCulture) : "",
				() => Remove("/volumes/" + Uri.EscapeDataString(volume.Name ?? ""), volume.ShortName)));
	}

	private System.Windows.Controls.Grid Row(string title, string detail, Action remove)
	{
		var row = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 3, 0, 3) };
		row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
		row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
		row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
		row.Children.Add(new TextBlock
		{
			Text = title, FontSize = 13, VerticalAlignment = System.Windows.VerticalAlignment.Center,
			TextTrimming = System.Windows.TextTrimming.CharacterEllipsis, ToolTip = title,
		});
		var detailText = new TextBlock
		{
			Text = detail, FontSize = 12, Margin = new System.Windows.Thickness(12, 0, 0, 0),
			VerticalAlignment = System.Windows.VerticalAlignment.Center,
		};
		detailText.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
		System.Windows.Controls.Grid.SetColumn(detailText, 1);
		row.Children.Add(detailText);
		var button = new Button { Content = Locale.Localized("Remove"), Margin = new System.Windows.Thickness(12, 0, 0, 0) };
		button.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "SmallPushButtonStyle");
		button.Click += (_, _) => remove();
		System.Windows.Controls.Grid.SetColumn(button, 2);
		row.Children.Add(button);
		return row;
	}

	// Confirmed first, since removing can't be undone from here.
	private async void Remove(string path, string name)
	{
		if (System.Windows.MessageBox.Show(Owner, string.Format(Locale.Localized("ContainersRemoveMessage"), name),
			Locale.Localized("Remove"), System.Windows.MessageBoxButton.OKCancel,
			System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.OK) return;
		var pipe = service.Paths.PipeName;
		try
		{
			await Task.Run(() => Containers.DockerClient.Request("DELETE", path, pipe, null, null, 60).Check(false));
			ListProblem.Visibility = System.Windows.Visibility.Collapsed;
		}
		catch (Exception problem) when (problem is Containers.DockerClientError or Containers.DockerAPIError or System.IO.IOException)
		{
			// The error body is the one that says what to do about it — a container still using
			// the volume, or an image that other tags build on — rather than the status line.
			ListProblem.Text = problem is Containers.DockerAPIError api ? api.EngineMessage : problem.Message;
			ListProblem.Visibility = System.Windows.Visibility.Visible;
		}
		// Resetting to MinValue makes the 5‑second check in ShowState pass at once. ReadLists runs
		// regardless, because its only guard is readingLists.
		listsRead = DateTime.MinValue;   // Don't wait out the quiet period after an edit of your own.
		ReadLists();
		// The disk figure is measured after the removal, whether it succeeded or not, so DiskRow
		// reflects what the engine kept.
		await service.MeasureDisk();
	}

	// Windows's own units (1024) aren't what anyone expects to see on a download size.
	internal static string Bytes(long bytes)
	{
		string[] units = ["B", "KB", "MB", "GB", "TB"];
		double value = bytes;
		int unit = 0;
		while (value >= 1000 && unit < units.Length - 1) { value /= 1000; unit++; }
		// Decimal steps of 1000 are used. For example, 999 gives "999 B", 1,536,000 gives "1.5 MB"
		// and 12,345,678 gives "12 MB". Values past TB stay in TB, so 5,000 TB shows as "5000 TB".
		return unit == 0 ? $"{bytes} B" : value.ToString(value < 10 ? "0.0" : "0", System.Globalization.CultureInfo.CurrentCulture) + " " + units[unit];
	}
}
