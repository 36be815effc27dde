/*
 * Builds and runs a single settings window: a list on the left whose rows come from the PaneItems
 * table, and a set of panes of which only the selected one is visible. ShowShared opens it by
 * reusing the open window or creating one. Selecting a row leads to PaneChosen, which calls Reveal
 * to swap visibility, set the title and refresh the Locations, AIAgents or License pane from their
 * sources. The shared licence store is watched through PropertyChanged until the window closes,
 * and ShowLicense in turn refreshes the restriction list and the agents lock. Location and agent
 * rows are rebuilt from scratch after each change, and location changes also make each open
 * LibraryWindow reload its machines.
 */
namespace DrataFen.Source.Windows.Settings;

using Microsoft.Win32;
using DrataFen.Source.Remote;
using DrataFen.Source.Service;
using DrataFen.Source.Windows.Layout;
using DrataFen.Source.Windows.Library;
using DrataFen.Source.Windows.Library.Machines;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Diagnostics = System.Diagnostics;
using System.Windows.Interop;
using System.Windows.Navigation;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Control = System.Windows.Controls.Control;
using Path = System.IO.Path;

// DrataFen's settings window: one pane per row of the list on its left.
public partial class AppSettingsWindow : ChromeWindow
{
	/// <summary>
	/// Sets the list order and each pane's text. Key is the resource key for the row text, its
	/// automation name and the title Reveal shows; Glyph names an image resource; Tint is the badge
	/// colour. A pane missing here makes the First calls in ShowPane and Reveal throw.
	/// </summary>
	private static readonly (SettingsPane Pane, string Key, string Glyph, Color Tint)[] PaneItems =
	[
		(SettingsPane.BaseOS, "BaseOS", "BaseOSGlyph", Color.FromRgb(142, 142, 147)),
		(SettingsPane.Locations, "SettingsLocations", "LocationsGlyph", Color.FromRgb(97, 85, 245)),
		(SettingsPane.VirtualMachines, "VirtualMachines", "VirtualMachinesGlyph", Color.FromRgb(0, 195, 208)),
		(SettingsPane.Remote, "RemoteControl", "RemoteGlyph", Color.FromRgb(52, 199, 89)),
		(SettingsPane.Containers, "Containers", "ContainersGlyph", Color.FromRgb(172, 127, 94)),
		(SettingsPane.AIAgents, "SettingsAgents", "AIAgentsGlyph", Color.FromRgb(203, 48, 224)),
		(SettingsPane.License, "License", "LicenseGlyph", Color.FromRgb(255, 141, 40)),
		(SettingsPane.About, "About", "AboutGlyph", Color.FromRgb(0, 136, 255)),
	];

	/// <summary>
	/// The one open instance, or null. The constructor is private, so windows are made only through
	/// ShowShared, which sets this; the window's Closed handler clears it.
	/// </summary>
	private static AppSettingsWindow? shown;

	/// <summary>
	/// A shared store outlives this window, so the constructor subscribes to it and Closed
	/// unsubscribes, letting the closed window go.
	/// </summary>
	private readonly LicenseStore licenses = LicenseStore.Shared;
	/// <summary>
	/// Maps each pane value to its element from the XAML; Reveal walks it to show one pane and
	/// collapse the rest.
	/// </summary>
	private readonly Dictionary<SettingsPane, FrameworkElement> panes;
	/// <summary>
	/// Filled only once SourceInitialized runs; Closed passes the same value to RemoteGuard.Remove.
	/// </summary>
	private nint handle;
	/// <summary>
	/// The lock state ShowAgentsLock last applied. It starts null, so the first call always
	/// applies, and later calls with an unchanged state return at once.
	/// </summary>
	private bool? agentsLocked;

	private AppSettingsWindow()
	{
		this.InitializeComponent();
		this.panes = new()
		{
			[SettingsPane.BaseOS] = this.BaseOSPane,
			[SettingsPane.Locations] = this.LocationsPane,
			[SettingsPane.VirtualMachines] = this.VirtualMachinesPane,
			[SettingsPane.Remote] = this.RemotePane,
			[SettingsPane.Containers] = this.ContainersPane,
			[SettingsPane.AIAgents] = this.AIAgentsPane,
			[SettingsPane.License] = this.LicensePane,
			[SettingsPane.About] = this.AboutPane,
		};
		// Rows are added in table order, so the list shows PaneItems' order.
		foreach (var (pane, key, glyph, tint) in PaneItems)
		{
			this.PaneList.Items.Add(this.PaneRow(pane, key, glyph, tint));
		}

		this.AgentsSwitch.IsChecked = AppDefaults.AgentControl;
		this.GpuSwitch.IsChecked = AppDefaults.Gpu;
		this.UpdatesSwitch.IsChecked = Updates.ChecksAutomatically;
		var version = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";
		var build = Assembly.GetExecutingAssembly().GetName().Version?.Revision.ToString(CultureInfo.InvariantCulture) ?? "";
		this.Version.Text = string.Format(Locale.Localized("AboutVersion"), version.Split('+')[0], build);
		// Fills the licence cards and the crash-report switch before the first show; the handler
		// below keeps them current afterwards.
		this.ShowLicense();
		this.ShowCrashReports();
		// Kept in a local so Closed can unsubscribe this exact delegate.
		PropertyChangedEventHandler followLicense = (_, _) =>
		{
			this.ShowLicense();
			this.ShowCrashReports();
		};
		this.licenses.PropertyChanged += followLicense;
		// The native handle exists only after SourceInitialized, so registration with RemoteGuard
		// waits until then.
		this.SourceInitialized += (_, _) =>
		{
			this.handle = new WindowInteropHelper(this).Handle;
			RemoteGuard.Add(this.handle);
		};
		this.Closed += (_, _) =>
		{
			this.licenses.PropertyChanged -= followLicense;
			RemoteGuard.Remove(this.handle);
		};
		// Opens on the first pane; selecting its row shows it.
		this.ShowPane(SettingsPane.BaseOS);
		this.licenses.Check(false);
	}

	/// <summary>
	/// Restores a minimised window before activating it, or else creates one. In either case it
	/// then selects the requested pane.
	/// </summary>
	public static void ShowShared(Window? owner, SettingsPane? pane = null)
	{
		var window = shown;
		if (window is not null)
		{
			if (window.WindowState == WindowState.Minimized)
			{
				window.WindowState = WindowState.Normal;
			}

			window.Activate();
		}
		else
		{
			shown = new AppSettingsWindow();
			// The owner is set only when it is visible; a hidden owner is ignored and the window
			// stands on its own.
			if (owner is not null and { IsVisible: true })
			{
				shown.Owner = owner;
			}

			// Clearing the field on close lets the next call create a fresh window.
			shown.Closed += (_, _) => shown = null;
			shown.Show();
		}

		if (pane is { } open)
		{
			shown?.ShowPane(open);
		}
	}

	// A row of the list: the pane's own glyph on its own coloured roundrect, then its name.
	private ListBoxItem PaneRow(SettingsPane pane, string titleKey, string glyph, Color tint)
	{
		// Moves each channel 18% of the way toward white. For R 97: 97 + (158 × 0.18) = 125.44,
		// which the cast cuts to 125.
		Color Lighter(Color color) => Color.FromRgb(
			(byte)(color.R + ((255 - color.R) * 0.18)),
			(byte)(color.G + ((255 - color.G) * 0.18)),
			(byte)(color.B + ((255 - color.B) * 0.18)));
		// The angle of 90 runs the gradient top to bottom, from the lighter tint to the tint.
		// FindResource throws if the glyph key is missing.
		var icon = new Border
		{
			Width = 22, Height = 22, CornerRadius = new(6), VerticalAlignment = VerticalAlignment.Center,
			Background = new LinearGradientBrush(Lighter(tint), tint, 90),
			Child = new Image { Width = 14, Height = 14, Source = (ImageSource)this.FindResource(glyph) },
		};
		var title = new TextBlock { Margin = new(10, 0, 0, 0), FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
		// A resource reference, not a copied string, so the text follows the current string
		// resources.
		title.SetResourceReference(TextBlock.TextProperty, titleKey);
		var content = new StackPanel { Orientation = Orientation.Horizontal };
		content.Children.Add(icon);
		content.Children.Add(title);
		// Tag carries the pane so ShowPane and PaneChosen can map a row back to it.
		var item = new ListBoxItem { Content = content, Tag = pane };
		item.SetResourceReference(AutomationProperties.NameProperty, titleKey);
		return item;
	}

	private void ShowPane(SettingsPane pane)
	{
		// First throws when the pane has no row.
		var row = this.PaneList.Items.OfType<ListBoxItem>().First(item => (SettingsPane)item.Tag == pane);
		if (!Equals(this.PaneList.SelectedItem, row))
		{
			// Selecting the row shows the pane.
			this.PaneList.SelectedItem = row;
		}
		else
		{
			// Re-selecting the current row raises no selection change, so the pane is revealed
			// directly to refresh it anyway.
			this.Reveal(pane);
		}
	}

	/// <summary>
	/// A selected row reveals its pane. If the selection is cleared, the row just removed is
	/// selected again, so the list is never left with nothing chosen.
	/// </summary>
	private void PaneChosen(object sender, SelectionChangedEventArgs e)
	{
		if (this.PaneList.SelectedItem is ListBoxItem { Tag: SettingsPane pane })
		{
			this.Reveal(pane);
		}
		else if (e.RemovedItems.Count > 0)
		{
			this.PaneList.SelectedItem = e.RemovedItems[0];
		}
	}

	private void Reveal(SettingsPane pane)
	{
		foreach (var (key, panel) in this.panes)
		{
			panel.Visibility = key == pane ? Visibility.Visible : Visibility.Collapsed;
		}

		// The title uses the same resource key as the row.
		this.PaneTitle.SetResourceReference(TextBlock.TextProperty, PaneItems.First(item => item.Pane == pane).Key);
		// Only these three panes reread their sources on each reveal; the others keep what was set
		// at construction or by their own handlers.
		switch (pane)
		{
			case SettingsPane.Locations:
				this.ShowLocations();
				break;
			case SettingsPane.AIAgents:
				this.ShowAgents();
				break;
			case SettingsPane.License:
				// DrataFen.key changes out of band, so reopening the pane reads the file again rather than waiting for the next remote call.
				LicenseKeyActivation.ReloadManagedKey();
				this.ShowLicense();
				// A trial without a required managed key puts the focus in the key box.
				if (this.licenses.IsTrial && LicenseKeyActivation.ManagedKey is not { IsRequired: true })
				{
					// Queued at Loaded priority so focus is set after the pane that was just made
					// visible has been laid out; a collapsed box cannot take focus.
					this.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => this.LicenseKeyBox.Focus());
				}

				break;
		}
	}

	// The licence pane: the activated card when there is one, the managed-key card when a required key is waiting, else the key entry card.
	private void ShowLicense()
	{
		// Exactly one card is visible. A licence shows Licensed. No licence with a required
		// managed key shows ManagedRequired. No licence otherwise shows Unlicensed.
		var license = this.licenses.License;
		var managedKey = LicenseKeyActivation.ManagedKey;
		var managed = this.licenses.IsManaged;
		var required = license is null && managedKey is { IsRequired: true };
		this.Licensed.Visibility = license is null ? Visibility.Collapsed : Visibility.Visible;
		this.ManagedRequired.Visibility = required ? Visibility.Visible : Visibility.Collapsed;
		this.Unlicensed.Visibility = license is null && !required ? Visibility.Visible : Visibility.Collapsed;
		this.LicenseEmail.Text = license?.Email ?? "";
		this.LicenseUntil.Text = license?.UpdatesAvailableUntil ?? "";
		// Both the shared title and its value show only when the licence is stored at the shared
		// location.
		this.LicenseSharedTitle.Visibility = this.LicenseShared.Visibility = this.licenses.Location == LicenseLocation.Shared ? Visibility.Visible : Visibility.Collapsed;
		this.LicensedDetail.SetResourceReference(TextBlock.TextProperty, managed ? "LicenseManagedDetail" : "LicenseActivatedDetail");
		// The row of licence actions goes where the company manages the licence.
		this.LicenseActions.Visibility = managed ? Visibility.Collapsed : Visibility.Visible;
		// The managed key is only ever shown masked here.
		this.ManagedKeyText.Text = managedKey is null ? "" : LicenseKeyFile.Masked(managedKey.Key);
		this.ManagedActivateButton.IsEnabled = !this.licenses.IsBusy;
		this.ManagedSpinner.Visibility = this.licenses.IsBusy ? Visibility.Visible : Visibility.Collapsed;
		// Written only when it differs, so a redraw does not replace text being typed or reset the
		// caret.
		if (this.LicenseKeyBox.Text != this.licenses.Key)
		{
			this.LicenseKeyBox.Text = this.licenses.Key;
		}

		this.LicenseKeyPrompt.Visibility = this.LicenseKeyBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
		// Activate needs an idle store and a key with some non-blank character; a key of only
		// spaces keeps it off.
		this.ActivateButton.IsEnabled = !this.licenses.IsBusy && this.licenses.Key.Trim().Length > 0;
		this.DeactivateButton.IsEnabled = !this.licenses.IsBusy;
		this.ActivateSpinner.Visibility = this.DeactivateSpinner.Visibility = this.licenses.IsBusy ? Visibility.Visible : Visibility.Collapsed;
		this.LicenseProblem.Text = this.licenses.Problem ?? "";
		this.LicenseProblemRow.Visibility = this.licenses.Problem is null ? Visibility.Collapsed : Visibility.Visible;
		// The manager button appears only for an out-of-seats problem.
		this.ProblemManagerButton.Visibility = this.licenses.IsOutOfSeats ? Visibility.Visible : Visibility.Collapsed;
		this.ShowRestrictions();
		this.ShowAgentsLock();
	}

	// What the signed licence switches off, one row per feature.
	private void ShowRestrictions()
	{
		// Rebuilt each time. With no policy, or nothing disabled, no rows are added and the
		// section is hidden.
		this.RestrictionRows.Children.Clear();
		if (this.licenses.Policy is { } policy)
		{
			foreach (var feature in LicensePolicy.Features.Where(policy.IsDisabled))
			{
				// The first row has no top margin; each later row has 2.
				this.RestrictionRows.Children.Add(new TextBlock
				{
					Text = LicensePolicy.Title(feature), FontSize = 13,
					TextAlignment = TextAlignment.Right,
					HorizontalAlignment = HorizontalAlignment.Right,
					Margin = new(0, this.RestrictionRows.Children.Count == 0 ? 0 : 2, 0, 0),
				});
			}
		}

		this.Restrictions.Visibility = this.RestrictionRows.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
	}

	// The agents default and the agent rows, turned off where the licence says so — the rows stay visible and name why.
	private void ShowAgentsLock()
	{
		var locked = LicensePolicy.IsOff(LicenseFeature.Agents);
		// ShowLicense calls this on every licence redraw, so an unchanged state returns early and
		// the agent rows are not rebuilt needlessly.
		if (this.agentsLocked == locked)
		{
			return;
		}

		this.agentsLocked = locked;
		var footerKey = locked ? "LicenseFeatureLocked" : "SettingsAgentsDetail";
		// When locked, both texts use the same locked message.
		var key = locked ? "LicenseFeatureLocked" : "SettingsDefaultAgentsDetail";
		this.AgentsFooter.SetResourceReference(TextBlock.TextProperty, footerKey);
		this.AgentsDefaultDetail.SetResourceReference(TextBlock.TextProperty, key);
		this.AgentsSwitch.IsEnabled = !locked;
		// Rows are rebuilt here only while the pane is visible; otherwise Reveal rebuilds them
		// when the pane next opens.
		if (this.AIAgentsPane.IsVisible)
		{
			this.ShowAgents();
		}
	}

	private void ActivateManagedKey(object sender, RoutedEventArgs e) => LicenseKeyActivation.ActivateByHand();

	// The key field keeps the licence store's draft.
	private void LicenseKeyChanged(object sender, TextChangedEventArgs e)
	{
		// The store keeps the draft, and ShowLicense copies it back into the box on redraw.
		this.licenses.Key = this.LicenseKeyBox.Text;
		this.LicenseKeyPrompt.Visibility = this.LicenseKeyBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
	}

	// Return in the key box does what the Activate button does.
	private void LicenseKeyDown(object sender, KeyEventArgs e)
	{
		if (e.Key != Key.Return)
		{
			return;
		}

		// Marked handled even when activation is unavailable, so Return goes no further.
		e.Handled = true;
		// Checking the button's enabled state makes Return follow the same busy and empty-key
		// rules as the button.
		if (this.ActivateButton.IsEnabled)
		{
			this.licenses.Activate();
		}
	}

	private void ActivateLicense(object sender, RoutedEventArgs e) => this.licenses.Activate();

	private void DeactivateLicense(object sender, RoutedEventArgs e) => this.licenses.Deactivate();

	// The licence actions open their pages.
	private void OpenLicenseManager(object sender, RoutedEventArgs e) => LicensePages.Open("https://vendor.example/license-manager/access-link");

	private void ExtendSeats(object sender, RoutedEventArgs e)
	{
		// Does nothing without an activated licence; the order page is built from that licence's
		// key.
		if (this.licenses.License is { } license)
		{
			LicensePages.Open(LicensePages.Order("extend-seats", license.LicenseKey));
		}
	}

	private void RenewLicense(object sender, RoutedEventArgs e)
	{
		if (this.licenses.License is { } license)
		{
			LicensePages.Open(LicensePages.Order("renew-license", license.LicenseKey));
		}
	}

	private void BuyLicense(object sender, RoutedEventArgs e) => LicensePages.Open("https://vendor.example/pricing");

	// The agreement links hand their URL on to be opened.
	private void OpenLink(object sender, RequestNavigateEventArgs e)
	{
		// Handled so the link does not navigate itself; the URI is passed on whole.
		e.Handled = true;
		LicensePages.Open(e.Uri.AbsoluteUri);
	}

	// Settings → Default VM Settings: what a new machine is seeded with when its bundle has no settings of its own.
	private void DefaultsChanged(object sender, RoutedEventArgs e)
	{
		// Both switches are saved together, whichever one changed, and an unset switch counts as
		// off. A failed write is reported, but the switch keeps its new position.
		try
		{
			AppDefaults.Save(
				this.AgentsSwitch.IsChecked.GetValueOrDefault(),
				this.GpuSwitch.IsChecked.GetValueOrDefault());
		}
		catch (Exception error) when (error is IOException or UnauthorizedAccessException)
		{
			MessageBox.Show(this, error.Message, Locale.Localized("DrataFenSettings"), MessageBoxButton.OK, MessageBoxImage.Warning);
		}
	}

	private void UpdatesChanged(object sender, RoutedEventArgs e) => Updates.ChecksAutomatically = this.UpdatesSwitch.IsChecked.GetValueOrDefault();

	private void CheckForUpdates(object sender, RoutedEventArgs e) => Updates.CheckNow();

	// Crash-report collection: off and disabled while locked, otherwise the user's own choice.
	private void ShowCrashReports()
	{
		// While locked, the switch is forced off and disabled whatever the stored choice is.
		var locked = CrashReports.IsLocked;
		this.CrashReportsSwitch.IsChecked = !locked && !CrashReports.IsTurnedOff;
		this.CrashReportsSwitch.IsEnabled = !locked;
		this.CrashReportsDetail.SetResourceReference(TextBlock.TextProperty, locked ? "LicenseFeatureLocked" : "AboutCrashReportsDetail");
	}

	/// <summary>
	/// Stores the inverse: a checked switch writes false to CrashReportsDisabled.
	/// </summary>
	private void CrashReportsChanged(object sender, RoutedEventArgs e) => AppDefaults.SetFlag("CrashReportsDisabled", !this.CrashReportsSwitch.IsChecked.GetValueOrDefault());

	private void ShowLocations()
	{
		// Rebuilt from scratch, one row per location, in the order Locations returns them.
		this.LocationRows.Children.Clear();
		foreach (var location in MachineFolders.Locations())
		{
			// DrataFen's own store can't be removed; the other folders count as connected only while they exist.
			var own = string.Equals(location, FilePaths.Machines, StringComparison.OrdinalIgnoreCase);
			var connected = Directory.Exists(location);
			// Rows are spaced 12 apart, with no space above the first.
			var grid = new Grid { Margin = new(0, this.LocationRows.Children.Count == 0 ? 0 : 12, 0, 0) };
			grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
			grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
			grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
			// The folder badge: purple when connected, grey when not.
			var badge = new Border
			{
				Width = 28, Height = 28, Margin = new(0, 0, 12, 0), CornerRadius = new(7), VerticalAlignment = VerticalAlignment.Center,
				Background = new SolidColorBrush(connected ? Color.FromRgb(97, 85, 245) : Color.FromRgb(142, 142, 147)),
				Child = new Image { Width = 17, Height = 17, Source = (ImageSource)this.FindResource("FolderGlyph") },
			};
			grid.Children.Add(badge);
			var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
			// Trimming the trailing separator lets GetFileName return the last folder's name. For
			// a drive root such as C:\ it is still empty, so the full path is shown instead.
			var folder = Path.GetFileName(Path.TrimEndingDirectorySeparator(location));
			stack.Children.Add(new TextBlock
			{
				// The folder's own name, or the whole path where it has none.
				Text = own ? "DrataFen" : folder.Length > 0 ? folder : location,
				FontSize = 13, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis,
			});
			// Folders that are not connected are not scanned and count as zero.
			var machines = connected ? Machines(location) : 0;
			var detail = new TextBlock
			{
				Text = connected ? string.Format(
					Locale.Localized(machines == 1 ? "LocationVMsOne" : "LocationVMs"),
					machines,
					location) : string.Format(Locale.Localized("LocationNotConnected"), location),
				FontSize = 12, Margin = new(0, 2, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = location,
			};
			detail.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
			stack.Children.Add(detail);
			Grid.SetColumn(stack, 1);
			grid.Children.Add(stack);
			var more = new Button { Margin = new(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Content = new Image { Width = 16, Height = 16, Source = (ImageSource)this.FindResource("EllipsisIcon") } };
			more.SetResourceReference(StyleProperty, "RowButtonStyle");
			more.SetResourceReference(ToolTipProperty, "More");
			more.SetResourceReference(AutomationProperties.NameProperty, "More");
			// Captures this row's location and flags, so the menu acts on the row that was
			// clicked.
			more.Click += (_, _) => this.LocationMenu(more, location, own, connected);
			Grid.SetColumn(more, 2);
			grid.Children.Add(more);
			this.LocationRows.Children.Add(grid);
		}
	}

	// How many VM bundles are there — a top-level folder holding a Machine.json, each one VM.
	private static int Machines(string location)
	{
		try
		{
			// Counts only direct subfolders holding a Machine.json; deeper levels are not
			// searched. With A/Machine.json and an empty B, the count is 1. An error while
			// enumerating counts as 0.
			return Directory.EnumerateDirectories(location).Count(folder => File.Exists(Path.Combine(folder, "Machine.json")));
		}
		catch (Exception error) when (error is IOException or UnauthorizedAccessException)
		{
			return 0;
		}
	}

	// Each library location's menu: Show in Explorer, plus, for any folder but DrataFen's own, Remove.
	private void LocationMenu(Button more, string location, bool own, bool connected)
	{
		var menu = new ContextMenu { PlacementTarget = more, Placement = PlacementMode.Bottom };
		// Greyed out when the folder is missing.
		var reveal = new MenuItem { Header = Locale.Localized("ShowInExplorer"), IsEnabled = connected };
		reveal.Click += (_, _) =>
		{
			try
			{
				// The quotes keep a path with spaces as one argument. A failed start is ignored.
				Diagnostics.Process.Start(new Diagnostics.ProcessStartInfo("explorer.exe", '"' + location + '"') { UseShellExecute = true });
			}
			catch (Exception error) when (error is Win32Exception or IOException)
			{
			}
		};
		menu.Items.Add(reveal);
		if (!own)
		{
			var remove = new MenuItem { Header = Locale.Localized("SettingsRemoveLocation") };
			remove.Click += (_, _) => this.RemoveLocation(location);
			menu.Items.Add(remove);
		}

		// Opened directly and placed below the clicked button.
		menu.IsOpen = true;
	}

	// Choose a folder and add it as a library location. A pick the scan rejects says why.
	private void AddLocation(object sender, RoutedEventArgs e)
	{
		var dialog = new OpenFolderDialog { Multiselect = false };
		// Anything but a confirmed pick returns without changes.
		if (dialog.ShowDialog(this) != true)
		{
			return;
		}

		// A non-null problem text is shown and nothing is added.
		var problem = MachineFolders.LocationProblem(dialog.FolderName);
		if (problem is not null)
		{
			MessageBox.Show(this, problem, Locale.Localized("SettingsLocations"), MessageBoxButton.OK, MessageBoxImage.Warning);
			return;
		}

		try
		{
			// A failed add is reported, yet the rows and library windows are still refreshed
			// below.
			MachineFolders.AddLocation(dialog.FolderName);
		}
		catch (Exception error) when (error is IOException or UnauthorizedAccessException)
		{
			MessageBox.Show(this, error.Message);
		}

		this.ShowLocations();
		LibraryChanged();
	}

	private void RemoveLocation(string location)
	{
		// Only OK goes on to remove.
		if (MessageBox.Show(this, string.Format(Locale.Localized("SettingsRemoveLocationMessage"), location), Locale.Localized("SettingsRemoveLocation"), MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
		{
			return;
		}

		try
		{
			MachineFolders.RemoveLocation(location);
		}
		catch (Exception error) when (error is IOException or UnauthorizedAccessException)
		{
			MessageBox.Show(this, error.Message);
		}

		this.ShowLocations();
		LibraryChanged();
	}

	private static void LibraryChanged()
	{
		// Every open LibraryWindow reloads so it matches the changed locations.
		foreach (var window in Application.Current.Windows.OfType<LibraryWindow>())
		{
			window.ReloadMachines();
		}
	}

	// The fixed rows, each name with the state of its setup here; installed agents first.
	private void ShowAgents()
	{
		this.AgentRows.Children.Clear();
		// OrderBy is stable, so installed agents come first and each group keeps CodingAgent.All's
		// order.
		foreach (var agent in CodingAgent.All.OrderBy(agent => agent.Installed ? 0 : 1))
		{
			// Read once per row and used for the text, the button and the click, so a click acts
			// on the state that was shown.
			var setup = agent.Setup();
			var grid = new Grid { Margin = new(0, this.AgentRows.Children.Count == 0 ? 0 : 6, 0, 0) };
			grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
			grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
			var stack = new StackPanel();
			stack.Children.Add(new TextBlock { Text = agent.Title, FontSize = 13 });
			var status = new TextBlock
			{
				Text = Locale.Localized(setup switch
				{
					AgentSetup.Current => "AgentSetUp",
					AgentSetup.Outdated => "AgentOutdated",
					_ => agent.Installed ? "AgentNotSetUp" : "AgentNotFound",
				}),
				FontSize = 12,
			};
			status.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
			stack.Children.Add(status);
			grid.Children.Add(stack);
			var button = new Button
			{
				Content = Locale.Localized(setup switch { AgentSetup.Current => "AgentRemove", AgentSetup.Outdated => "AgentUpdate", _ => "AgentSetUpButton" }),
				Margin = new(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
			};
			button.SetResourceReference(StyleProperty, "SmallPushButtonStyle");
			// Removing stays possible under a licence lock; setting up or updating does not.
			button.IsEnabled = setup == AgentSetup.Current || !LicensePolicy.IsOff(LicenseFeature.Agents);
			// Current means the click removes; Outdated or not set up means it sets up, which also
			// updates.
			button.Click += (_, _) => this.Change(agent, setup == AgentSetup.Current);
			Grid.SetColumn(button, 1);
			grid.Children.Add(button);
			this.AgentRows.Children.Add(grid);
		}
	}

	// Set up or remove, then refresh the rows; a file it couldn't handle is named in the notice under the list.
	private void Change(CodingAgent agent, bool remove)
	{
		// Hidden before each attempt so an old failure does not linger after a success.
		this.AgentProblem.Visibility = Visibility.Collapsed;
		try
		{
			if (remove)
			{
				agent.Remove();
			}
			else
			{
				agent.SetUp();
			}
		}
		catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
		{
			this.AgentProblem.Text = string.Format(Locale.Localized("AgentFailed"), agent.Title, agent.File, error.Message);
			this.AgentProblem.Visibility = Visibility.Visible;
		}

		// Rebuilt even after a failure, so the rows show the state the files are now in.
		this.ShowAgents();
	}
}
