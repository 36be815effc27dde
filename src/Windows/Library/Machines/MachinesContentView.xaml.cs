using System.Collections.ObjectModel;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;
using DrataFen.Source.Machines;
using DrataFen.Source.Remote;
using DrataFen.Source.Service;
using DrataFen.Source.Windows.Machine;
using DrataFen.Source.Windows.Settings;

namespace DrataFen.Source.Windows.Library.Machines;

// The Machines page of the library: the VMs in every location, each with Start/Shut Down on its row and the rest in
// its menu, and the VMs being made, with how far they are. Opening a VM's window lives in MachineWindow.
public partial class MachinesContentView : UserControl
{
	// The VMs this process is making, by id, with what stops each; shared by every library window.
	static readonly Dictionary<Guid, CancellationTokenSource> Making = [];

	readonly ObservableCollection<MachineRowModel> rows = [];
	readonly DispatcherTimer poll = new() { Interval = TimeSpan.FromSeconds(2) };
	bool polling;
	// The VMs' folders as Reload last found them.
	List<(string Folder, bool Made)> listed = [];

	public MachinesContentView()
	{
		InitializeComponent();
		List.ItemsSource = rows;
		Reload();
		// Hyper-V's states are followed while the page is on screen.
		poll.Tick += async (_, _) => await Poll();
		IsVisibleChanged += (_, _) => { if (IsVisible) { poll.Start(); _ = Poll(); } else poll.Stop(); };
	}

	// A VM can always be asked for: the service is installed when one is first started.
	public static bool CanCreate => true;

	// Whether this process is making a VM, whose base image mustn't go meanwhile.
	public static bool IsMaking => Making.Count > 0;

	// The rows again from the locations' folders; the rows of VMs being made here, or busy, stay as they are. One that
	// another process is making is read again, to be listed as a VM once it's made.
	void Reload()
	{
		var kept = rows.Where(row => Making.ContainsKey(row.Id) || row.IsBusy && !row.IsUnmade).ToList();
		rows.Clear();
		listed = MachineFolders.Machines();
		foreach (var (folder, made) in listed)
		{
			if (kept.FirstOrDefault(row => string.Equals(row.Folder, folder, StringComparison.OrdinalIgnoreCase)) is { } making)
			{
				rows.Add(making);
				continue;
			}
			try
			{
				if (MachineFolders.ReadNew(folder) is { } settings)
				{
					// Made by another process (a clone), or left behind by a make that stopped: its status says which.
					var row = MachineRowModel.Unmade(folder, settings);
					var status = MachineFolders.ReadStatus(folder);
					if (MachineFolders.IsBeingMade(folder)) row.Say(status?.Step ?? Locale.Localized("MakingPreparing"));
					else row.End(status is { Failed: true } ? status.Value.Step : Locale.Localized("MakingStopped"));
					rows.Add(row);
				}
				else if (made)
					rows.Add(new MachineRowModel(folder, HyperVMachineSettings.Load(folder)));
			}
			catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
			{
				Log.Error(e);
			}
		}
		_ = Poll();
	}

	// Each row takes the state Hyper-V has for it; a service that can't be asked leaves them as they are.
	async Task Poll()
	{
		if (polling) return;
		polling = true;
		try
		{
			// VMs that the agents or the command line made, cloned, moved or deleted come or go.
			if (!(await Task.Run(MachineFolders.Machines)).SequenceEqual(listed)) Reload();
			var started = await Task.Run(MachineService.List);
			foreach (var row in rows.Where(row => !row.IsUnmade).ToList())
			{
				var was = row.IsRunning;
				row.Update(started.FirstOrDefault(vm => vm.Id == row.Id)?.State);
				// Ubuntu's installer turns the VM off when it's done: started again, it goes on to make the account.
				if (was && !row.IsRunning && !row.IsBusy && LinuxMachine.InstallFinished(row.Folder)) _ = Start(row);
			}
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException or MachineServiceException or TimeoutException) { }
		finally { polling = false; }
	}

	public void ReloadFromSettings() => Reload();

	MachineRowModel? Find(Guid id) => rows.FirstOrDefault(row => row.Id == id);

	// Opens the VM's window, starting the VM first when it's off; one the list doesn't have yet is looked for in the folders.
	public async void OpenMachine(Guid machine)
	{
		if (Find(machine) is null) Reload();
		if (Find(machine) is not { IsUnmade: false } row) return;
		if (!row.IsRunning && !await Start(row)) return;
		ShowWindow(row);
	}

	// The VM's own window.
	static void ShowWindow(MachineRowModel row) => MachineWindow.Open(row.Folder);

	// Copies the VM beside itself under a new name, listed as being made until its disk is copied.
	async void Clone(MachineRowModel row)
	{
		MachineClone.Plan plan;
		try { plan = MachineClone.Prepare(row.Folder, "", rows.Select(other => other.DisplayName)); }
		catch (Exception e) when (e is IOException or UnauthorizedAccessException or MachineServiceException)
		{
			MessageBox.Show(Window.GetWindow(this), e.Message, Locale.Localized("MachineClone"), MessageBoxButton.OK, MessageBoxImage.Warning);
			return;
		}
		var clone = MachineRowModel.Unmade(plan.Folder, plan.Settings);
		rows.Add(clone);
		using var cancel = new CancellationTokenSource();
		Making[plan.Settings.Id] = cancel;
		var lines = new List<string>();
		var percent = -1;
		try
		{
			await Task.Run(() => MachineClone.Make(plan, done =>
			{
				// Said once per percent, not per block copied.
				if ((int)(done * 100) is var now && now != percent)
				{
					percent = now;
					Dispatcher.BeginInvoke(() => clone.Say(string.Format(Locale.Localized("MachineCloningPercent"), now)));
				}
			}, line => { lock (lines) lines.Add($"{DateTime.Now:HH:mm:ss} {line}"); }, cancel.Token));
			Making.Remove(plan.Settings.Id);
			clone.Made();
			clone.Reload(HyperVMachineSettings.Load(plan.Folder));
			await Write(plan.Folder, "Make.log", lines);
		}
		catch (Exception e) when (e is OperationCanceledException or IOException or UnauthorizedAccessException or MachineServiceException)
		{
			// A clone that didn't come to be takes its folder with it.
			Making.Remove(plan.Settings.Id);
			rows.Remove(clone);
			if (e is not OperationCanceledException)
			{
				Log.Error(e);
				MessageBox.Show(Window.GetWindow(this), e.Message, Locale.Localized("MachineClone"), MessageBoxButton.OK, MessageBoxImage.Warning);
			}
		}
	}

	void RowDoubleClicked(object sender, MouseButtonEventArgs e)
	{
		if ((sender as FrameworkElement)?.DataContext is MachineRowModel { IsUnmade: false } row) OpenMachine(row.Id);
	}

	void ListKeyDown(object sender, KeyEventArgs e)
	{
		if (List.SelectedItem is not MachineRowModel row) return;
		if (e.Key == Key.Enter && !row.IsUnmade) OpenMachine(row.Id);
		else if (e.Key is Key.Delete or Key.Back) Delete(row);
		else return;
		e.Handled = true;
	}

	void PressPrimary(object sender, RoutedEventArgs e)
	{
		if ((sender as FrameworkElement)?.DataContext is MachineRowModel row) Primary(row);
	}

	// Shuts a running VM down; starts (or resumes) one that's off, and opens its window.
	async void Primary(MachineRowModel row)
	{
		if (row.IsUnmade || row.IsBusy) return;
		if (row.IsRunning) await ShutDown(row);
		else if (await Start(row)) ShowWindow(row);
	}

	// Starts a VM, or resumes one that's suspended; the service is installed (or brought up to date) first.
	async Task<bool> Start(MachineRowModel row)
	{
		if (row.IsBusy) return false;
		var lines = new List<string>();
		try
		{
			if (!VirtualMachinePlatform.IsOn)
			{
				// Hyper-V runs VMs on Windows' Virtual Machine Platform, turned on as for containers; it works once Windows restarts.
				row.Begin(MachineActivity.Starting);
				var on = await ContainersSettingsPane.TurnOnPlatform(Window.GetWindow(this));
				row.End();
				if (!on) return false;
			}
			if (!MachineService.IsCurrent)
			{
				row.Begin(MachineActivity.Installing);
				// Declined or failed, the VM stays off; Windows has said why.
				if (!await Task.Run(MachineService.Install))
				{
					row.End();
					return false;
				}
			}
			row.Begin(MachineActivity.Starting);
			await Task.Run(() =>
			{
				void Note(string line) { lock (lines) lines.Add($"{DateTime.Now:HH:mm:ss} {line}"); }
				LinuxMachine.BeforeStart(row.Folder, Note);
				MachineService.Start(row.Folder, Note);
			});
			row.Reload(HyperVMachineSettings.Load(row.Folder));
			row.End();
			return true;
		}
		catch (Exception e) when (e is IOException or MachineServiceException or TimeoutException or UnauthorizedAccessException or JsonException or InvalidDataException)
		{
			Failed(row, e);
			return false;
		}
		finally
		{
			await Write(row.Folder, "Engine.log", lines);
			await Poll();
		}
	}

	// Asks the guest to shut down; the row stays stopping until Hyper-V has it off.
	async Task ShutDown(MachineRowModel row)
	{
		row.Begin(MachineActivity.Stopping);
		try
		{
			await Task.Run(() =>
			{
				LinuxMachine.Stopping(row.Folder);
				MachineService.ShutDown(row.Id);
			});
		}
		catch (Exception e) when (e is IOException or MachineServiceException)
		{
			Failed(row, e);
		}
	}

	// A VM that didn't do as asked: it's free again, and the user is told why.
	void Failed(MachineRowModel row, Exception e)
	{
		Log.Error(e);
		row.End(e.Message);
		MessageBox.Show(Window.GetWindow(this), e.Message, row.DisplayName, MessageBoxButton.OK, MessageBoxImage.Warning);
	}

	// Saves its memory to a file and turns it off, to resume from there.
	async Task Suspend(MachineRowModel row)
	{
		row.Begin(MachineActivity.Stopping);
		var lines = new List<string>();
		try
		{
			await Task.Run(() => MachineService.Suspend(row.Id, row.Folder, line => { lock (lines) lines.Add($"{DateTime.Now:HH:mm:ss} {line}"); }));
		}
		catch (Exception e) when (e is IOException or MachineServiceException)
		{
			Failed(row, e);
		}
		await Write(row.Folder, "Engine.log", lines);
		await Poll();
	}

	void OpenMenu(object sender, RoutedEventArgs e)
	{
		if ((sender as FrameworkElement)?.DataContext is not MachineRowModel row) return;
		var menu = Menu(row);
		menu.PlacementTarget = (UIElement)sender;
		menu.Placement = PlacementMode.Bottom;
		menu.IsOpen = true;
	}

	void RowMenuOpening(object sender, ContextMenuEventArgs e)
	{
		if ((sender as FrameworkElement)?.DataContext is not MachineRowModel row) return;
		e.Handled = true;
		var menu = Menu(row);
		menu.PlacementTarget = (UIElement)sender;
		menu.Placement = PlacementMode.MousePoint;
		menu.IsOpen = true;
	}

	ContextMenu Menu(MachineRowModel row)
	{
		var menu = new ContextMenu();
		void Add(string title, bool enabled, Action act)
		{
			var item = new MenuItem { Header = title, IsEnabled = enabled };
			item.Click += (_, _) => act();
			menu.Items.Add(item);
		}
		if (row.IsUnmade)
		{
			// A VM being made here can be stopped; one that failed, or that another process left, can only go.
			Add(Locale.Localized("MakingCancel"), Making.ContainsKey(row.Id), () => CancelMaking(row.Id));
			Add(Locale.Localized("DeleteEllipsis"), !Making.ContainsKey(row.Id) && !MachineFolders.IsBeingMade(row.Folder), () => Delete(row));
			return menu;
		}
		var idle = !row.IsBusy && !row.IsRunning;
		Add(Locale.Localized("MachineOpen"), !row.IsBusy, () => OpenMachine(row.Id));
		Add(row.PrimaryToolTip, !row.IsBusy, () => Primary(row));
		Add(Locale.Localized("MachineSuspend"), row.CanSuspend, () => _ = Suspend(row));
		menu.Items.Add(new Separator());
		// A live snapshot starts the VM again itself: the row only follows it (its window connects again by itself).
		Add(Locale.Localized("MachineSnapshots"), !row.IsBusy, () => SnapshotsWindow.Open(Window.GetWindow(this), row,
			() => row.Reload(HyperVMachineSettings.Load(row.Folder)), () => _ = Poll()));
		Add(Locale.Localized("MachineClone"), idle && !row.IsSuspended, () => Clone(row));
		Add(Locale.Localized("MachineMoveTo"), idle && !row.IsSuspended, () => _ = Move(row));
		menu.Items.Add(new Separator());
		Add(Locale.Localized("DeleteEllipsis"), idle, () => Delete(row));
		return menu;
	}

	// Moves the VM's folder to a location the user picks (added to the locations).
	async Task Move(MachineRowModel row)
	{
		var dialog = new OpenFolderDialog { Multiselect = false };
		if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
		var lines = new List<string>();
		try
		{
			var plan = MachineMove.Prepare(row.Folder, dialog.FolderName);
			row.Begin(MachineActivity.Moving);
			// The row says it's moving; how far isn't shown on a VM's row.
			var moved = await Task.Run(() => MachineMove.Move(plan, _ => { }, line => { lock (lines) lines.Add($"{DateTime.Now:HH:mm:ss} {line}"); }, CancellationToken.None));
			row.End();
			await Write(moved, "Engine.log", lines);
			Reload();
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException or MachineServiceException)
		{
			if (row.IsBusy) Failed(row, e);
			else MessageBox.Show(Window.GetWindow(this), e.Message, Locale.Localized("MachineMoveTo"), MessageBoxButton.OK, MessageBoxImage.Warning);
		}
	}

	// Moves the VM's folder, its disk with it, to the Recycle Bin, and forgets its account.
	void Delete(MachineRowModel row)
	{
		if (row.IsBusy && !row.IsFailed || row.IsRunning || Making.ContainsKey(row.Id)) return;
		if (MessageBox.Show(Window.GetWindow(this), string.Format(Locale.Localized("MachineDeleteMessage"), row.DisplayName),
			Locale.Localized("Delete"), MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
			return;
		try
		{
			if (!MachineFolders.Recycle(row.Folder, new WindowInteropHelper(Window.GetWindow(this)).Handle)) return;
			MachineAccount.Delete(row.Id);
			SignInStart.Update();
			rows.Remove(row);
		}
		catch (System.ComponentModel.Win32Exception e)
		{
			MessageBox.Show(Window.GetWindow(this), e.Message, Locale.Localized("Delete"), MessageBoxButton.OK, MessageBoxImage.Warning);
		}
	}

	// The New menu: Windows 11 and Ubuntu from the images kept in Base OS (Windows from Microsoft, Ubuntu from Canonical,
	// when there's none), or any ISO.
	public void New()
	{
		var menu = new ContextMenu { Placement = PlacementMode.MousePoint };
		void Add(string title, Action act)
		{
			var item = new MenuItem { Header = title };
			item.Click += (_, _) => act();
			menu.Items.Add(item);
		}
		Add(Locale.Localized("NewWindows"), () => NewFrom(BaseImage.Windows().FirstOrDefault()?.File, false));
		Add(LinuxMedia.Name(UbuntuEdition.Desktop, "").TrimEnd(), () => NewFrom(BaseImage.Ubuntu(UbuntuEdition.Desktop)?.File, true, UbuntuEdition.Desktop));
		Add(LinuxMedia.Name(UbuntuEdition.Server, "").TrimEnd(), () => NewFrom(BaseImage.Ubuntu(UbuntuEdition.Server)?.File, true, UbuntuEdition.Server));
		menu.Items.Add(new Separator());
		Add(Locale.Localized("NewFromFile"), () => NewFrom(null, null));
		menu.IsOpen = true;
	}

	// A VM from an image, or from an ISO the user chooses; which system it is comes from the ISO itself.
	void NewFrom(string? file, bool? linux, UbuntuEdition edition = UbuntuEdition.Desktop)
	{
		if (file is null && linux is null)
		{
			var dialog = new OpenFileDialog { Filter = "ISO|*.iso" };
			if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
			file = dialog.FileName;
		}
		var ubuntu = file is null ? null : LinuxMedia.Identify(file);
		if (ubuntu is null && linux == true && file is not null)
		{
			MessageBox.Show(Window.GetWindow(this), string.Format(Locale.Localized("NewMachineIsoProblem"), Path.GetFileName(file)),
				Locale.Localized("NewVirtualMachine"), MessageBoxButton.OK, MessageBoxImage.Warning);
			return;
		}
		var isLinux = ubuntu is not null || linux == true;
		var suggestion = Locale.Localized(isLinux ? "NewMachineSuggestedLinuxName" : "NewMachineSuggestedName");
		var name = suggestion;
		for (var tried = 2; rows.Any(row => string.Equals(row.DisplayName, name, StringComparison.CurrentCultureIgnoreCase)); tried++)
			name = $"{suggestion} {tried}";
		var request = MachineRequest.Default(name, isLinux, file, ubuntu?.Edition ?? edition, FilePaths.Machines);
		_ = Make(request with { UbuntuVersion = ubuntu?.Version });
	}

	// The agents' "new" message: a VM made as create_vm asked, which it then follows in the list.
	public void MakeAsked(string request)
	{
		try { _ = Make(MachineRequest.Read(request)); }
		catch (Exception e) when (e is FormatException or JsonException or InvalidOperationException) { Log.Error(e); }
	}

	public void CancelMaking(Guid machine)
	{
		if (Making.TryGetValue(machine, out var cancel)) cancel.Cancel();
	}

	// Makes the VM in a folder of its own, marked as being made until it's whole, then starts it so that it installs.
	async Task Make(MachineRequest request)
	{
		string folder;
		FileStream claim;
		var settings = request.Settings();
		try
		{
			if (MachineFolders.LocationProblem(request.Location) is { } problem) throw new IOException(problem);
			Directory.CreateDirectory(request.Location);
			if (!MachineFolders.Locations().Contains(request.Location, StringComparer.OrdinalIgnoreCase))
				MachineFolders.AddLocation(request.Location);
			folder = MachineFolders.NewFolder(request.Location, request.Name);
			Directory.CreateDirectory(folder);
			claim = MachineFolders.Claim(folder);
			MachineFolders.WriteNew(folder, settings);
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{
			Log.Error(e);
			MessageBox.Show(Window.GetWindow(this), e.Message, Locale.Localized("NewVirtualMachine"), MessageBoxButton.OK, MessageBoxImage.Warning);
			return;
		}

		var row = MachineRowModel.Unmade(folder, settings);
		rows.Add(row);
		using var cancel = new CancellationTokenSource();
		Making[settings.Id] = cancel;
		var lines = new List<string>();
		void Say(string status)
		{
			MachineFolders.WriteStatus(folder, status);
			Dispatcher.BeginInvoke(() => row.Say(status));
		}
		void Note(string line) { lock (lines) lines.Add($"{DateTime.Now:HH:mm:ss} {line}"); }
		try
		{
			Say(Locale.Localized("MakingPreparing"));
			// Windows with no file comes from the image kept in Base OS, or from Microsoft, kept there for the next VM.
			var windows = request.Linux ? null : request.File ?? BaseImage.Windows().FirstOrDefault()?.File ?? (await Download(Say, cancel.Token)).File;
			// So does Ubuntu, from the image of its edition, or from Canonical.
			var linux = !request.Linux ? null : request.File ?? BaseImage.Ubuntu(request.Edition)?.File ?? (await DownloadUbuntu(request.Edition, Say, cancel.Token)).File;
			// A .wim or .esd goes onto the disk through the service, which must be there first.
			if (windows is not null && !ImageFile.IsIso(windows) && !MachineService.IsCurrent)
			{
				Say(Locale.Localized("InstallingService"));
				if (!await Task.Run(MachineService.Install)) throw new IOException(Locale.Localized("InstallServiceFailed"));
			}
			var made = await Task.Run(() =>
			{
				var bytes = (ulong)request.DiskGB << 30;
				if (windows is not null)
					return WindowsMachine.Make(folder, settings, windows, request.WindowsEdition, bytes, request.User, request.Password, Note);
				var iso = linux ?? throw new IOException(Locale.Localized("NewMachineNoImage"));
				var ubuntu = LinuxMedia.Identify(iso) ?? throw new IOException(string.Format(Locale.Localized("NewMachineIsoProblem"), Path.GetFileName(iso)));
				return LinuxMachine.Make(folder, settings, iso, ubuntu, bytes, request.User, request.Password, MachineRequest.KeyboardLayout(),
					Say, Note, cancel.Token);
			}, cancel.Token);
			MachineOptions.SetAllowsAgents(folder, request.AgentControl);
			// Machine.json is there: taking New.json and the marks away makes it a VM like any other.
			File.Delete(Path.Combine(folder, MachineFolders.NewFile));
			MachineFolders.WriteStatus(folder, null);
			claim.Dispose();
			Making.Remove(settings.Id);
			row.Made();
			row.Reload(made);
			await Write(folder, "Make.log", lines);
			if (await Start(row)) ShowWindow(row);
		}
		catch (OperationCanceledException)
		{
			// A VM that was never made leaves nothing behind, its account neither.
			claim.Dispose();
			Making.Remove(settings.Id);
			rows.Remove(row);
			try
			{
				MachineAccount.Delete(settings.Id);
				Directory.Delete(folder, true);
			}
			catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception) { Log.Error(e); }
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or JsonException or System.ComponentModel.Win32Exception
			or MachineServiceException or HttpRequestException or InvalidOperationException)
		{
			Log.Error(e);
			Note(e.Message);
			MachineFolders.WriteStatus(folder, e.Message, failed: true);
			claim.Dispose();
			Making.Remove(settings.Id);
			row.End(e.Message);
			await Write(folder, "Make.log", lines);
		}
	}

	// The latest Windows 11 from Microsoft's catalog, kept in Base OS; the same one kept already is used as it is.
	static async Task<BaseImage> Download(Action<string> say, CancellationToken cancel)
	{
		using var http = new HttpClient();
		var download = await WindowsMedia.Latest(http, cancel);
		if (BaseImage.Of(download) is { } kept) return kept;
		var path = BaseImage.Downloading(download);
		var percent = -1;
		await WindowsMedia.Get(http, download, path, (have, total, _) =>
		{
			// Said once per percent, not per block downloaded.
			if ((int)(have * 100 / total) is var now && now != percent)
			{
				percent = now;
				say(string.Format(Locale.Localized("MakingDownloadingWindows"), now));
			}
		}, say, cancel);
		return BaseImage.Keep(path, download);
	}

	// Ubuntu's newest LTS of an edition from Canonical's release folder, checked against its SHA256SUMS and kept in Base OS.
	static async Task<BaseImage> DownloadUbuntu(UbuntuEdition edition, Action<string> say, CancellationToken cancel)
	{
		using var http = new HttpClient();
		var sums = await http.GetStringAsync(new Uri(LinuxMedia.ReleaseFolder(LinuxMedia.LatestVersion), "SHA256SUMS"), cancel);
		var download = LinuxMedia.Download(edition, LinuxMedia.LatestVersion, sums);
		if (BaseImage.OfUbuntu(download) is { } kept) return kept;
		using (var head = await http.SendAsync(new HttpRequestMessage(HttpMethod.Head, download.Url), cancel))
			download = download with { Size = head.EnsureSuccessStatusCode().Content.Headers.ContentLength ?? throw new IOException($"{download.Url} has no size.") };
		var path = BaseImage.Downloading(download);
		var name = LinuxMedia.Name(edition, LinuxMedia.LatestVersion);
		var percent = -1;
		await WindowsMedia.Get(http, download, path, (have, total, _) =>
		{
			if ((int)(have * 100 / total) is var now && now != percent)
			{
				percent = now;
				say(string.Format(Locale.Localized("MakingDownloadingUbuntu"), name, now));
			}
		}, say, cancel);
		return BaseImage.KeepUbuntu(path, download, edition, LinuxMedia.Identify(path)?.Version ?? LinuxMedia.LatestVersion);
	}

	// Adds lines to one of the VM's logs; a log that can't be written loses them.
	static async Task Write(string folder, string log, List<string> lines)
	{
		if (lines.Count == 0) return;
		try { await File.AppendAllLinesAsync(Path.Combine(folder, log), lines); }
		catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
	}
}
