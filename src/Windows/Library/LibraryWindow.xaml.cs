/*
 * Switches a library window among remote, machine and container views using a row of segment
 * buttons. It keeps a sliding selection marker, a remote-status dot and a trial button in step
 * with shared state. The constructor sets up the segments and subscribes to remote-control and
 * license changes, then shows the starting tab. ShowSection is the only setter of Tab and drives
 * the visible view, the New button and the marker position. Public methods bring the window
 * forward, switch tabs and pass machine requests to the machines view.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using DrataFen.Source.Remote;
using DrataFen.Source.Service;
using DrataFen.Source.Windows.Layout;
using DrataFen.Source.Windows.Library.Containers;
using DrataFen.Source.Windows.Library.Machines;
using DrataFen.Source.Windows.Library.Remote;
using DrataFen.Source.Windows.Settings;

namespace DrataFen.Source.Windows.Library;

public partial class LibraryWindow : ChromeWindow
{
	/// <summary>
	/// The constructor passes this starting value to ShowSection, so the views match it from the
	/// first frame.
	/// </summary>
	public LibraryTab Tab { get; private set; } = LibraryTab.Remote;

	public LibraryWindow(ComputerStore computers)
	{
		InitializeComponent();
		RemoteView.Store = computers;

		// An unavailable section gets a disabled button whose tooltip wraps its title in the
		// ComingSoon format.
		foreach ((var button, var section) in Segments)
		{
			button.Content = section.Title();
			button.IsEnabled = section.IsAvailable();
			button.ToolTip = section.IsAvailable() ? section.Title() : string.Format(Locale.Localized("ComingSoon"), section.Title());
		}

		// Any property change on the shared remote control refreshes the dot, and the direct call
		// sets its first look.
		RemoteControl.Shared.PropertyChanged += (_, _) => ShowRemoteDot();
		ShowRemoteDot();

		LicenseStore.Shared.LicenseChanged += ShowTrialButton;
		// Unsubscribing on close stops the shared license store from calling into this window
		// afterwards.
		Closed += (_, _) => LicenseStore.Shared.LicenseChanged -= ShowTrialButton;
		ShowTrialButton();

		// Layout passes can move the buttons, so the marker is placed again after each one.
		SectionSegments.LayoutUpdated += (_, _) => PlaceSelection();

		ShowSection(Tab);
	}

	(Button Button, LibraryTab Section)[] Segments => [(MachinesSegment, LibraryTab.Machines), (RemoteSegment, LibraryTab.Remote), (ContainersSegment, LibraryTab.Containers), (HubSegment, LibraryTab.Hub)];

	public void BringForward()
	{
		if (!IsVisible) Show();
		if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
		Activate();
	}

	public void ShowTab(LibraryTab tab)
	{
		// An unavailable tab is ignored and the current tab stays shown.
		if (tab.IsAvailable()) ShowSection(tab);
	}

	public void OpenMachine(Guid machine) => MachinesView.OpenMachine(machine);

	public void MakeMachine(string request) => MachinesView.MakeAsked(request);

	public void CancelMaking(Guid machine) => MachinesView.CancelMaking(machine);

	void ChooseSection(object sender, RoutedEventArgs e)
	{
		// Only a sender whose Tag holds an available LibraryTab switches sections.
		if ((sender as FrameworkElement)?.Tag is LibraryTab section && section.IsAvailable()) ShowSection(section);
	}

	void ShowSection(LibraryTab tab)
	{
		Tab = tab;
		RemoteView.Visibility = tab == LibraryTab.Remote ? Visibility.Visible : Visibility.Collapsed;
		MachinesView.Visibility = tab == LibraryTab.Machines ? Visibility.Visible : Visibility.Collapsed;
		ContainersView.Visibility = tab == LibraryTab.Containers ? Visibility.Visible : Visibility.Collapsed;

		// The Hub tab has no case here, so it falls back to the section title.
		var title = tab switch
		{
			LibraryTab.Machines => Locale.Localized("NewVirtualMachine"),
			LibraryTab.Remote => Locale.Localized("AddComputer"),
			LibraryTab.Containers => Locale.Localized("NewContainer"),
			_ => tab.Title()
		};

		// For Hub the New button is always disabled, so its tooltip gets the ComingSoon wording.
		NewButton.IsEnabled = tab switch
		{
			LibraryTab.Machines => MachinesContentView.CanCreate,
			LibraryTab.Remote => RemoteContentView.CanConnect,
			LibraryTab.Containers => ContainersContentView.CanCreate,
			_ => false
		};
		NewButton.ToolTip = NewButton.IsEnabled ? title : string.Format(Locale.Localized("ComingSoon"), title);
		AutomationProperties.SetName(NewButton, title);

		PlaceSelection();
	}

	void PlaceSelection()
	{
		var selected = Segments.First(pair => pair.Section == Tab).Button;
		// An unloaded button can't be measured, and the LayoutUpdated handler tries again on a
		// later pass.
		if (!selected.IsLoaded) return;

		// Maps the button's top-left corner into the segments panel; only X moves the marker, and
		// it is written only when it differs.
		var origin = selected.TransformToAncestor(SectionSegments).Transform(new Point());
		if (SectionSelectionOffset.X != origin.X) SectionSelectionOffset.X = origin.X;
	}

	void ShowRemoteDot()
	{
		var on = RemoteControl.Shared.IsOn;
		// A resource reference keeps the fill tied to the named brush if that resource is
		// replaced.
		RemoteDot.SetResourceReference(Shape.FillProperty, on ? "SystemGreenBrush" : "IconBrush");
		RemoteStatusButton.ToolTip = Locale.Localized(on ? "RemoteDotOn" : "RemoteDotOff");
	}

	void OpenRemoteControl(object sender, RoutedEventArgs e) => AppSettingsWindow.ShowShared(this, SettingsPane.Remote);

	void OpenSettings(object sender, RoutedEventArgs e) => AppSettingsWindow.ShowShared(this);

	void ShowTrialButton() => TrialButton.Visibility = LicenseStore.Shared.IsTrial ? Visibility.Visible : Visibility.Collapsed;

	void ShowTrial(object sender, RoutedEventArgs e) => TrialPopup.Show(TrialButton);

	public void ReloadMachines() => MachinesView.ReloadFromSettings();

	void PressNew(object sender, RoutedEventArgs e)
	{
		// On the containers tab, pressing New does nothing here even when the button is enabled.
		if (Tab == LibraryTab.Machines) MachinesView.New();
		else if (Tab == LibraryTab.Remote) RemoteView.AddComputer();
	}

	void MinimizeWindow(object sender, ExecutedRoutedEventArgs e) => SystemCommands.MinimizeWindow(this);

	void ToggleMaximizeWindow(object sender, ExecutedRoutedEventArgs e)
	{
		if (WindowState == WindowState.Maximized) SystemCommands.RestoreWindow(this);
		else SystemCommands.MaximizeWindow(this);
	}

	void CloseWindow(object sender, ExecutedRoutedEventArgs e) => SystemCommands.CloseWindow(this);
}
