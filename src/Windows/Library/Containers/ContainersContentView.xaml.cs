using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DrataFen.Source.Containers;
using DrataFen.Source.Service;
using DrataFen.Source.Windows.Layout;
using DrataFen.Source.Windows.Settings;

namespace DrataFen.Source.Windows.Library.Containers;

public partial class ContainersContentView : UserControl
{
    // Below this width there isn't room for the pane, so it gives way to the
    // container info as a popover under the clicked row.
    const double PaneThreshold = 560;
    /// <summary>
    /// List column width used when no width has been saved yet; it matches the XAML column's
    /// starting width.
    /// </summary>
    const double DefaultListWidth = 340;
    /// <summary>
    /// The clamp range for the saved and dragged list width. It mirrors the XAML MinWidth and
    /// MaxWidth, which LaidOut puts back when the pane returns.
    /// </summary>
    const double MinimumListWidth = 300;
    const double MaximumListWidth = 520;
    const string ListWidthKey = "ContainersListWidth";
    /// <summary>
    /// Holds group keys such as "running project web". Toggle keeps at most the 100 most recently
    /// toggled keys.
    /// </summary>
    const string CollapsedKey = "ContainersCollapsedGroups";

    readonly ContainersStore store = ContainersStore.Shared;
    readonly ContainerService service = ContainerService.Shared;
    readonly ObservableCollection<object> entries = new();
    /// <summary>
    /// Row and heading models are cached by key so that Reload hands the ListBox the same objects
    /// again. It only moves or inserts entries whose reference changed.
    /// </summary>
    readonly Dictionary<string, ContainerRowModel> rows = new();
    readonly Dictionary<string, ContainerHeadingModel> headings = new();
    readonly ContainersActions actions;
    List<string> order = new();
    /// <summary>
    /// Group keys of projects the person has collapsed, loaded from and saved to app defaults.
    /// </summary>
    List<string> collapsed;       // group keys the person has collapsed
    /// <summary>
    /// Replaced only when at least one row is shown. While every group is collapsed, the last real
    /// order stays, so neighbour lookup still works after re-expanding.
    /// </summary>
    List<string> shownOrder = new(); // on-screen row order, to step the selection to a neighbour
    string selection;             // container id in the pane
    bool isShowing;
    /// <summary>
    /// Becomes true once the settle timer fires, or as soon as Update has something other than
    /// "nothing" to show. It never goes back to false, so the grace window happens once per view.
    /// </summary>
    bool isSettled;
    /// <summary>
    /// Set while code changes List.SelectedItem, so ListSelectionChanged ignores those changes
    /// instead of treating them as the person's choice.
    /// </summary>
    bool isReloading;
    DispatcherTimer settleTimer;
    static readonly TimeSpan SettleTime = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Null at first, so the first Update always applies visibilities whatever state it picks.
    /// </summary>
    string shownState; // "empty" | "list" | "loading" | "nothing": which content is up
    /// <summary>
    /// Starts true to match the XAML, where the pane column is visible. The first LaidOut below the
    /// threshold flips it.
    /// </summary>
    bool showsPane = true;
    double listWidth;
    EmptyContent emptyContent;

    public static bool CanCreate => false;

    public ContainersContentView()
    {
        InitializeComponent();
        List.ItemsSource = entries;

        collapsed = AppDefaults.Strings(CollapsedKey);
        // A stored width outside 300–520 is pulled into range. For example, a stored 900 becomes
        // 520, and a missing value gives 340.
        listWidth = Math.Clamp(AppDefaults.Number(ListWidthKey) ?? DefaultListWidth, MinimumListWidth, MaximumListWidth);
        ListColumn.Width = new GridLength(listWidth);

        actions = new ContainersActions
        {
            Start = id => Change(id, "ContainerCouldntStart", store => store.Start(id)),
            Stop = id => Change(id, "ContainerCouldntStop", store => store.Stop(id)),
            Restart = id => Change(id, "ContainerCouldntRestart", store => store.Restart(id)),
            Terminal = OpenTerminal,
            Settings = ShowSettings,
            Remove = AskToRemove,
            OpenPort = OpenPort,
        };
        // Both detail views share one action set, so pane and popover behave the same as the row
        // buttons.
        Details.Actions = actions;
        PopoverDetails.Actions = actions;

        // IsVisibleChanged can fire with an unchanged effective state, and VisibilityChanged
        // guards on isShowing. This keeps Changed subscriptions and BeginShowing/EndShowing calls
        // paired.
        IsVisibleChanged += (_, _) => VisibilityChanged();
    }

    // Being on screen is enough to (re)load and to keep polling, whether the
    // window is open or not. Leaving the screen, or closing the window, stops it.
    void VisibilityChanged()
    {
        var visible = IsVisible;
        // Without this guard, a repeated notification would subscribe Update twice and unbalance
        // BeginShowing/EndShowing.
        if (visible == isShowing) return;

        isShowing = visible;
        if (visible)
        {
            // Subscribing before BeginShowing means a change raised while showing begins is not
            // missed.
            store.Changed += Update;
            store.BeginShowing();
            // Engine trouble starts clean-looking and gets a moment before the empty
            // state replaces it; a busy engine says what it's doing immediately.
            if (!isSettled && settleTimer is null)
            {
                settleTimer = new DispatcherTimer { Interval = SettleTime };
                settleTimer.Tick += (_, _) =>
                {
                    // The timer fires once. After that it only stops, and a later Update can stop
                    // it early too.
                    settleTimer?.Stop();
                    isSettled = true;
                    Update();
                };
                settleTimer.Start();
            }
            Update();
            FocusList();
        }
        else
        {
            // A popover left open would float over other content once this view has left the
            // screen.
            Popover.IsOpen = false;
            store.Changed -= Update;
            store.EndShowing();
        }
    }

    void Update()
    {
        // Store change events may still arrive after hiding. Ignoring them avoids rebuilding rows
        // nobody sees.
        if (!isShowing) return;

        // Rows are rebuilt before the state is chosen, because the choice depends on order.Count.
        Reload();

        var phase = store.Phase;
        var listEmpty = order.Count == 0;
        // Warming means the engine is starting, or running but without a first list yet. Only this
        // case may show "nothing" during the settle window.
        var warming = phase is ContainerPhase.Starting || phase is ContainerPhase.Running && !store.IsLoaded;

        // Only engine trouble is forgiven during the settle window. A failure to
        // list containers of a machine that looked perfectly healthy is reported now.
        string show;
        EmptyContent content = null;
        // Shows a blank view rather than a spinner or empty state for up to SettleTime while the
        // engine warms.
        if (!isSettled && warming)
            show = "nothing";
        else if (phase is not ContainerPhase.Running)
        {
            show = "empty";
            content = EmptyContentFor(phase);
        }
        else if (!store.IsLoaded)
            show = "loading";
        else if (listEmpty && store.LastError is { } listFailure)
        {
            // Any failure to list containers is reported; a transient glitch during
            // polling of a previously loaded list is hidden so the UI doesn't flap.
            show = "empty";
            content = new EmptyContent(
                Locale.Localized("ContainersListFailed"), listFailure,
                Locale.Localized("TryAgain"), store.Refresh,
                Locale.Localized("ContainersSettingsButton"), ShowContainersSettings);
        }
        else if (listEmpty)
        {
            show = "empty";
            content = new EmptyContent(
                Locale.Localized("ContainersNoneTitle"), Locale.Localized("ContainersNoneMessage"),
                Locale.Localized("ContainersSettingsButton"), ShowContainersSettings);
        }
        else show = "list";

        // Any real content ends the grace window at once. A later brief warming state then shows
        // its proper content instead of going blank.
        if (!isSettled && show != "nothing")
        {
            isSettled = true;
            settleTimer?.Stop();
        }

        // The empty content is refreshed on every update, even when the state stays "empty".
        // Download progress text changes this way without toggling visibility.
        if (content is not null) ShowEmpty(content);

        // Visibilities are only touched when the state changes, so polling doesn't keep resetting
        // focus or closing the popover.
        if (show != shownState)
        {
            shownState = show;
            Empty.Visibility = show == "empty" ? Visibility.Visible : Visibility.Collapsed;
            Split.Visibility = show == "list" ? Visibility.Visible : Visibility.Collapsed;
            Fade.Visibility = Split.Visibility;
            Loading.Visibility = show == "loading" ? Visibility.Visible : Visibility.Collapsed;
            // The popover belongs to list rows. It closes whenever the list isn't what is shown.
            if (show != "list") Popover.IsOpen = false;
            else FocusList(); // even when the data is already here and nothing else changes
        }

        var shown = ShownIds();
        // A selection is needed whenever rows are visible. Either nothing was chosen yet, or the
        // chosen container is no longer shown.
        if (show == "list" && shown.Count > 0 &&
            (selection is null || !shown.Contains(selection)))
        {
            // The selected one went away. Step to the nearest remaining one. A
            // collapsed group's containers aren't shown, so they never become the
            // selection here.
            string next = null;
            // The position in the previous on-screen order. −1 when nothing was selected or it was
            // never shown, which falls back to the first row.
            var gone = selection is null ? -1 : shownOrder.IndexOf(selection);
            if (gone >= 0)
            {
                // The following neighbour is preferred and the preceding one is the fallback.
                // Removing the middle of A,B,C selects C, and removing C of A,B,C selects B.
                next = shownOrder.Skip(gone + 1).FirstOrDefault(shown.Contains)
                    ?? shownOrder.Take(gone).LastOrDefault(shown.Contains);
            }
            Select(next ?? shown[0]);
        }
        else if (selection is not null && !order.Contains(selection))
        {
            // The container is still in order but hidden in a collapsed group, so it keeps its
            // selection.
            Select(null); // gone altogether: the pane has nothing to show
        }

        // Only actually-displayed rows count as the "shown order". When collapsed there
        // are none, but the real selected container is still in `order`, so its
        // neighbours are found after re-expanding.
        if (shown.Count > 0) shownOrder = shown;
    }

    /// <summary>
    /// Row ids in on-screen order. Headings and rows of collapsed groups are left out.
    /// </summary>
    List<string> ShownIds() =>
        entries.OfType<ContainerRowModel>().Select(row => row.Id).ToList();

    EmptyContent EmptyContentFor(ContainerPhase phase)
    {
        var settings = Locale.Localized("ContainersSettingsButton");
        // The phase picks the empty-state wording. Failed with NotStopped must come before the
        // general Failed case, or it would never match.
        return phase switch
        {
            ContainerPhase.Off =>
                new EmptyContent(Locale.Localized("ContainersOffTitle"), Locale.Localized("ContainersOffMessage"),
                    Locale.Localized("ContainersTurnOn"), () => service.IsEnabled = true,
                    settings, ShowContainersSettings),
            ContainerPhase.Downloading(var received, var expected, _) =>
                new EmptyContent(
                    Locale.Localized("ContainersDownloading"),
                    service.WaitsForNetwork ? Locale.Localized("ContainersWaitingForNetwork")
                        : expected > 0 ? string.Format(Locale.Localized("ContainersOf"),
                            ContainersSettingsPane.Bytes(received), ContainersSettingsPane.Bytes(expected))
                        : ContainersSettingsPane.Bytes(received),
                    settings, ShowContainersSettings, ShowsProgress: true),
            ContainerPhase.Unpacking =>
                new EmptyContent(Locale.Localized("ContainersUnpacking"), "", settings, ShowContainersSettings, ShowsProgress: true),
            ContainerPhase.Stopping =>
                new EmptyContent(Locale.Localized("ContainersStopping"), "", settings, ShowContainersSettings, ShowsProgress: true),
            ContainerPhase.Failed { Failure: ContainerFailure.NotStopped } failed =>
                new EmptyContent(Locale.Localized("ContainersDidntStop"), failed.Failure.SettingsText(service.Paths),
                    Locale.Localized("TryAgain"), service.TryAgain,
                    settings, ShowContainersSettings),
            ContainerPhase.Failed failed =>
                new EmptyContent(Locale.Localized("ContainersDidntStart"), failed.Failure.SettingsText(service.Paths),
                    Locale.Localized("TryAgain"), service.TryAgain,
                    settings, ShowContainersSettings),
            _ => new EmptyContent(Locale.Localized("ContainersStarting"), "", settings, ShowContainersSettings, ShowsProgress: true),
        };
    }

    void ShowEmpty(EmptyContent content)
    {
        emptyContent = content;
        Empty.Title = content.Title;
        Empty.Message = content.Message;
        Empty.ButtonTitle = content.First;
        Empty.SecondButtonTitle = content.Second;
        Empty.ShowsProgress = content.ShowsProgress;
    }

    /// <summary>
    /// A null action, as in the Cancel-less cases, makes the button press do nothing.
    /// </summary>
    void EmptyButtonPressed(object sender, EventArgs e) => emptyContent?.FirstAction?.Invoke();

    void EmptySecondButtonPressed(object sender, EventArgs e) => emptyContent?.SecondAction?.Invoke();

    void ShowContainersSettings() =>
        AppSettingsWindow.ShowShared(Window.GetWindow(this), SettingsPane.Containers);

    /// <summary>
    /// Second and SecondAction are optional. A missing second button title is passed as null to the
    /// view.
    /// </summary>
    sealed record EmptyContent(
        string Title, string Message, string First, Action FirstAction,
        string Second = null, Action SecondAction = null, bool ShowsProgress = false);

    // Rebuilds the rows from the store, keeping row and heading objects by key so a
    // reload during polling reads as "nothing moved".
    void Reload()
    {
        // Read once, so every row in this rebuild sees the same busy snapshot.
        var busy = store.BusyStates;
        var items = new List<object>();
        var ids = new List<string>();
        var listed = new HashSet<string>();
        var titled = new HashSet<string>();

        ContainerHeadingModel.Group(store.Containers, collapsed, items, ids,
            (key, title, project, isCollapsed, count) => Heading(key, title, project, isCollapsed, count, titled),
            (container, group) => Row(container, busy, group, listed));

        // Cached models for containers or headings no longer listed are dropped. A returning
        // container gets a fresh model.
        foreach (var id in rows.Keys.Where(id => !listed.Contains(id)).ToList()) rows.Remove(id);
        foreach (var key in headings.Keys.Where(key => !titled.Contains(key)).ToList()) headings.Remove(key);
        order = ids;

        isReloading = true;
        try
        {
            // Rows are moved rather than recreated, so the list keeps its scroll
            // and selection.
            for (var index = 0; index < items.Count; index++)
            {
                // Already in place. Reference equality is what lets unchanged rows stay untouched.
                if (index < entries.Count && ReferenceEquals(entries[index], items[index])) continue;

                var existing = -1;
                for (var search = index + 1; search < entries.Count; search++)
                {
                    if (!ReferenceEquals(entries[search], items[index])) continue;
                    existing = search;
                    break;
                }
                // Only later positions are searched, because everything before index already
                // matches items.
                if (existing >= 0) entries.Move(existing, index);
                else entries.Insert(index, items[index]);
            }
            while (entries.Count > items.Count) entries.RemoveAt(entries.Count - 1);

            // A selection hidden in a collapsed group leaves the list without a selected item but
            // keeps the field.
            var selected = selection is not null && rows.TryGetValue(selection, out var chosen) && entries.Contains(chosen)
                ? chosen : null;
            if (!ReferenceEquals(List.SelectedItem, selected)) List.SelectedItem = selected;
        }
        finally { isReloading = false; }
    }

    ContainerHeadingModel Heading(string key, string title, string project, bool isCollapsed, int count, HashSet<string> titled)
    {
        titled.Add(key);
        // One heading object per key for the life of the view. Title, collapse state and count are
        // refreshed each time.
        if (!headings.TryGetValue(key, out var heading)) headings[key] = heading = new ContainerHeadingModel(key, title, project);
        heading.Update(title, isCollapsed, count);
        return heading;
    }

    ContainerRowModel Row(
        ContainersStore.Container container,
        IReadOnlyDictionary<string, ContainersStore.Busy> busy, string group, HashSet<string> listed)
    {
        listed.Add(container.Id);
        // Containers with no busy entry get a null state.
        var state = busy.TryGetValue(container.Id, out var found) ? found : default(ContainersStore.Busy?);

        if (rows.TryGetValue(container.Id, out var row)) row.Update(container, state);
        else rows[container.Id] = row = new ContainerRowModel(container, state, group);
        // Group is reassigned even on cached rows, because a container can move into or out of a
        // project.
        row.Group = group;
        return row;
    }

    void Toggle(string key)
    {
        var wasCollapsed = collapsed.Contains(key);
        // Removes the key and adds it back only if it was expanded. This toggles it and moves it
        // to the end, so TakeLast keeps recent ones.
        collapsed.Remove(key);
        if (!wasCollapsed) collapsed.Add(key);
        collapsed = collapsed.TakeLast(100).ToList();
        // A failure to save the collapsed groups is ignored. The toggle still applies for this
        // session.
        try { AppDefaults.SetStrings(CollapsedKey, collapsed); } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }

        // Collapsing can hide the selected container; reload first, then select the
        // nearest one that is still shown.
        var previousSelection = selection;
        Reload();
        var shownNow = ShownIds();
        // Only a selection that just got hidden needs moving. −1 means it is still visible or
        // there was none.
        var fallbackIndex = previousSelection is null || shownNow.Contains(previousSelection)
            ? -1 : order.IndexOf(previousSelection);
        if (fallbackIndex >= 0)
        {
            // Uses order, not shownOrder, because the hidden container still has a place in order.
            // Both neighbours may be hidden, and then it selects null.
            Select(order.Skip(fallbackIndex + 1).FirstOrDefault(shownNow.Contains)
                ?? order.Take(fallbackIndex).LastOrDefault(shownNow.Contains));
        }
        if (shownNow.Count > 0) shownOrder = shownNow;
    }

    // Selection doubles as what the delete shortcut removes, so the pane is
    // updated before the list is told.
    void Select(string id)
    {
        selection = id;
        // The pane is set before the list. Delete and the pane then already agree with the new id
        // when the list reacts.
        Details.ContainerID = id;

        // Hidden or unknown ids clear the list selection but still stay as the selection.
        var row = id is not null && rows.TryGetValue(id, out var found) && entries.Contains(found) ? found : null;
        isReloading = true;
        // Guarded so this change isn't read back as a user selection in ListSelectionChanged.
        try { List.SelectedItem = row; }
        finally { isReloading = false; }
        if (row is not null) List.ScrollIntoView(row);
    }

    void ListSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (isReloading) return;

        switch (List.SelectedItem)
        {
            case ContainerRowModel row:
                selection = row.Id;
                Details.ContainerID = row.Id;
                // The popover shows one container. Picking a different row closes it instead of
                // leaving stale details.
                if (Popover.IsOpen && PopoverDetails.ContainerID != row.Id) Popover.IsOpen = false;
                break;
            case ContainerHeadingModel:
                // Headings can't be selected. Reasserting the current selection puts the list back
                // on the row.
                Select(selection);
                break;
        }
    }

    void FocusList()
    {
        if (!IsVisible || Split.Visibility != Visibility.Visible) return;
        // Deferred to Input priority so the item containers exist before focus moves to the
        // selected row.
        Dispatcher.InvokeAsync(() =>
        {
            if (List.SelectedItem is not null &&
                List.ItemContainerGenerator.ContainerFromItem(List.SelectedItem) is ListBoxItem container)
                container.Focus();
            else
                List.Focus();
        }, DispatcherPriority.Input);
    }

    static ContainerRowModel RowOf(object sender) => (sender as FrameworkElement)?.DataContext as ContainerRowModel;

    void HeadingPressed(object sender, MouseButtonEventArgs e)
    {
        // Always marked handled, so pressing a heading never selects it. Only single presses on
        // project headings toggle.
        e.Handled = true;
        if (sender is FrameworkElement { DataContext: ContainerHeadingModel { IsProject: true } heading } && e.ClickCount == 1) Toggle(heading.Key);
    }

    void RowDoubleClicked(object sender, MouseButtonEventArgs e)
    {
        // Double-clicks on the row's own buttons are left to those buttons.
        if (e.ChangedButton != MouseButton.Left || RowOf(sender) is not { } row || IsOnButton(e.OriginalSource)) return;
        Open(row.Id);
    }

    // The narrow arrangement shows the container's info in a popover beneath the
    // clicked row. Deferred to the next dispatch so selection and focus work belong
    // to the list first.
    void RowClicked(object sender, MouseButtonEventArgs e)
    {
        if (showsPane || sender is not ListBoxItem item || RowOf(sender) is not { } row ||
            IsOnButton(e.OriginalSource)) return;

        Dispatcher.InvokeAsync(() =>
        {
            // Checked again after the deferral. A resize or collapse in between may have removed
            // the row or restored the pane.
            if (showsPane || !item.IsVisible) return;
            PopoverDetails.ContainerID = row.Id;
            Popover.PlacementTarget = item;
            // The card is the window height less 80, kept within 360–640. A 1000-high window gives
            // 640, a 600-high gives 520, and with no window it uses 600.
            PopoverCard.Height = Math.Min(Math.Max((Window.GetWindow(this)?.ActualHeight ?? 600) - 80, 360), 640);
            Popover.IsOpen = true;
        }, DispatcherPriority.Input);
    }

    void PopoverClosed(object sender, EventArgs e) => PopoverDetails.ContainerID = null;

    // The narrow arrangement keeps row presses for the popover, so list ●/| buttons
    // get their own handling.
    static bool IsOnButton(object source)
    {
        // Walks up from the pressed element. Content elements without a visual parent are followed
        // through the logical tree, and the walk stops at the row so outer buttons don't count.
        for (DependencyObject element = source as DependencyObject; element is not null; element = element is Visual
            ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element))
        {
            if (element is ButtonBase) return true;
            if (element is ListBoxItem) break;
        }
        return false;
    }

    void ListKeyDown(object sender, KeyEventArgs e)
    {
        if (List.SelectedItem is not ContainerRowModel row) return;
        switch (e.Key)
        {
            case Key.Enter:
                Open(row.Id);
                e.Handled = true;
                break;
            // Backspace also removes the selected container, the same as Delete.
            case Key.Delete or Key.Back:
                AskToRemove(row.Id);
                e.Handled = true;
                break;
        }
    }

    void PressPrimary(object sender, System.Windows.RoutedEventArgs e)
    {
        if (RowOf(sender) is not { } row) return;
        Select(row.Id);
        if (row.ShowsStop) actions.Stop(row.Id);
        else actions.Start(row.Id);
    }

    // "⋯" and right-click both open the row's ContextMenu. Right-click positions the
    // menu at the pointer.
    void OpenMenu(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is not FrameworkElement target || RowOf(sender) is not { } row) return;
        ShowMenu(row, target, PlacementMode.Bottom);
    }

    void RowMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (sender is not FrameworkElement target || RowOf(sender) is not { } row) return;
        e.Handled = true;
        ShowMenu(row, target, PlacementMode.MousePoint);
    }

    void ShowMenu(ContainerRowModel row, FrameworkElement target, PlacementMode placement)
    {
        Select(row.Id);
        if (store.Find(row.Id) is not { } container) return;
        var id = row.Id;
        var busy = store.BusyStates.TryGetValue(id, out var state) ? state : default(ContainersStore.Busy?);
        var working = busy is not null;
        // A container that is still starting can be stopped or removed, even though it counts as
        // busy.
        var startingNow = busy is ContainersStore.Busy.Starting; // can still be stopped
        var menu = new ContextMenu { PlacementTarget = target, Placement = placement };

        MenuItem Add(object header, bool isEnabled, Action action)
        {
            var item = new MenuItem { Header = header, IsEnabled = isEnabled };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
            return item;
        }
        if (container.IsRunning)
        {
            Add(Locale.Localized("ContainerStop"), !working || startingNow, () => actions.Stop(id));
            Add(Locale.Localized("ContainerRestart"), !working, () => actions.Restart(id));
        }
        else if (startingNow)
        {
            Add(Locale.Localized("ContainerStop"), true, () => actions.Stop(id));
        }
        else
        {
            Add(Locale.Localized("ContainerStart"), !working, () => actions.Start(id));
        }

        // Uses the exact Running state rather than IsRunning. The terminal is only offered for a
        // truly running container.
        var isRunning = container.State == ContainersStore.ContainerState.Running;
        Add(isRunning ? Locale.Localized("ContainerOpenTerminal")
                : TwoLines(Locale.Localized("ContainerOpenTerminal"), Locale.Localized("ContainerAvailableWhenRunning")),
            isRunning && !working, () => actions.Terminal(id));

        var links = container.Ports.Where(link => link.Url is not null).ToList();
        if (links.Count > 0 && isRunning)
        {
            menu.Items.Add(new Separator());
            foreach (var link in links)
            {
                // IPv6 hosts are put in brackets so the port stays separate, for example
                // [::1]:8080.
                var address = link.Host.Contains(':') ? $"[{link.Host}]:{link.PublicPort}" : $"{link.Host}:{link.PublicPort}";
                // Copied into a local so each menu item keeps its own URL.
                var url = link.Url;
                Add(string.Format(Locale.Localized("ContainerOpenPort"), address), true, () => actions.OpenPort(url));
            }
        }

        menu.Items.Add(new Separator());
        Add(Locale.Localized("ContainerSettingsEllipsis"), true, () => actions.Settings(id));
        Add(Locale.Localized("ContainerRemoveEllipsis"), !working || startingNow, () => actions.Remove(id));
        menu.IsOpen = true;
    }

    static StackPanel TwoLines(string title, string note)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = title });
        var detail = new TextBlock { Text = note, FontSize = 11, Opacity = 0.7 };
        panel.Children.Add(detail);
        return panel;
    }

    // Per the container's state: running opens a terminal into it and anything
    // stopped starts it, the same as the ● button. Paused, restarting and
    // shutting down aren't things this offers to meddle with.
    void Open(string id)
    {
        Select(id);
        // Busy containers are left alone, so a double-click can't stack a second action onto one
        // in progress.
        if (store.Find(id) is not { } container || store.BusyStates.ContainsKey(id)) return;
        switch (container.State)
        {
            case ContainersStore.ContainerState.Running:
                OpenTerminal(id);
                break;
            case ContainersStore.ContainerState.Created or ContainersStore.ContainerState.Exited or ContainersStore.ContainerState.Dead:
                actions.Start(id);
                break;
        }
    }

    /// <summary>
    /// Falls back to the short id once the container has left the store.
    /// </summary>
    string NameOf(string id) => store.Find(id)?.Name ?? DockerText.ShortID(id);
    Window Owner => Window.GetWindow(this);

    // Reports a failure in an alert rather than vanishing.
    async void Change(string id, string failureTitle, Func<ContainersStore, Task> change)
    {
        Select(id);
        // The name is taken before the change, while the container is still findable for the alert
        // text.
        var name = NameOf(id);
        try { await change(store); }
        catch (ContainersStore.Failure error)
        {
            AlertWindow.ShowError(Owner, string.Format(Locale.Localized(failureTitle), name), error.Message);
        }
    }

    // A shell into a running container. The container already has the tools it needs;
    // making DrataFen host them would defeat the point of containers.
    void OpenTerminal(string id)
    {
        Select(id);
        var name = NameOf(id);
        var shim = CodingAgent.Command;
        // The exec goes through the CodingAgent command, so its absence is reported instead of
        // opening a shell that fails.
        if (!File.Exists(shim))
        {
            // The offer says "whenever it's available", so an install that somehow
            // lost it says so rather than doing nothing.
            AlertWindow.ShowError(Owner, Locale.Localized("ContainerTerminalUnavailable"),
                string.Format(Locale.Localized("ContainerTerminalUnavailableMessage"), name));
            return;
        }

        // Only simple names go into the cmd line. Anything else uses the id, so no cmd
        // metacharacters reach the command.
        var target = System.Text.RegularExpressions.Regex.IsMatch(name, "^[A-Za-z0-9][A-Za-z0-9_.-]*$") ? name : id;
        // The title is what tells two such windows apart.
        var command = $"title {target} & \"{shim}\" containers exec {target} --pipe {service.Paths.PipeName} || pause";
        try
        {
            // The started process isn't tracked. Its handle is disposed right away.
            Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + command + "\"") { UseShellExecute = true })?.Dispose();
        }
        catch (System.ComponentModel.Win32Exception error)
        {
            AlertWindow.ShowError(Owner, Locale.Localized("ContainerTerminalUnavailable"), error.Message);
        }
    }

    void ShowSettings(string id)
    {
        if (store.Find(id) is null) return;
        Select(id);
        ContainerSettingsWindow.ShowFor(Owner, id);
    }

    void OpenPort(Uri url)
    {
        try { Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true })?.Dispose(); }
        catch (System.ComponentModel.Win32Exception) { }
    }

    // The image a container was made from, if nothing else made from it, and the
    // volumes its mounts point at that nothing else uses either. Going off
    // container.ImageID rather than the image's repository name, because the
    // container might have been built from an image that has since been retagged,
    // or be the very same image running two copies side by side.
    //
    // UsersOfImage always includes the very container being removed (it still exists
    // at the point this is asked), so a container with no siblings would otherwise
    // always find at least one "user" and the option would never appear.
    sealed record Leftovers(ContainersStore.Image Image, List<ContainersStore.Volume> Volumes)
    {
        /// <summary>
        /// A container counts as having no leftovers only when there is no sole-use image and no
        /// sole-use volumes.
        /// </summary>
        public bool IsEmpty => Image is null && Volumes.Count == 0;
    }

    Leftovers LeftoversOf(ContainersStore.Container container)
    {
        var image = store.Images.FirstOrDefault(candidate => candidate.Id == container.ImageID);
        // The image is only offered when no other container uses it.
        if (image is not null && store.UsersOfImage(image.Id).Any(user => user.Id != container.Id)) image = null;

        var names = container.Mounts.Where(mount => mount.Type == "volume" && mount.Name is not null)
            .Select(mount => mount.Name).ToHashSet();
        var volumes = store.Volumes.Where(volume => names.Contains(volume.Name)
            && store.UsersOfVolume(volume.Name).All(user => user.Id == container.Id)).ToList();

        return new Leftovers(image, volumes);
    }

    // Most containers leave nothing else of note behind, so the plain asking and the
    // same dialog as a running container are what most people see; cleaning up the
    // rest is one choice beside Cancel, not a second dialog to get through.
    void AskToRemove(string id)
    {
        Select(id);
        var busy = store.BusyStates.TryGetValue(id, out var state) ? state : default(ContainersStore.Busy?);
        // Other busy states, such as stopping or removing, make this do nothing.
        if (store.Find(id) is not { } container || busy is not (null or ContainersStore.Busy.Starting)) return;

        // Running or still starting needs a forced removal, which is a different question to ask.
        if (container.IsRunning || busy is ContainersStore.Busy.Starting)
        {
            AskToStopAndRemove(container, busy is ContainersStore.Busy.Starting);
            return;
        }

        var leftovers = LeftoversOf(container);
        var title = string.Format(Locale.Localized("ContainerRemoveTitle"), container.Name);
        var cancel = new AlertButton(Locale.Localized("Cancel"), null, true);

        if (leftovers.IsEmpty)
        {
            AlertWindow.Show(Owner, title, Locale.Localized("ContainerRemoveMessage"),
                [new AlertButton(Locale.Localized("Remove"), () => RemoveContainer(container, false), false), cancel]);
            return;
        }

        var everything = Locale.Localized("ContainerRemoveEverything");
        AlertWindow.Show(Owner, title, $"{Locale.Localized("ContainerRemoveKeeps")} {EverythingSentence(leftovers, everything)}", [
            new AlertButton(Locale.Localized("Remove"), () => RemoveContainer(container, false), false),
            new AlertButton(everything, () => RemoveContainer(container, false, leftovers), false),
            cancel,
        ]);
    }


    void AskToStopAndRemove(ContainersStore.Container container, bool isStarting = false)
    {
        var title = string.Format(Locale.Localized(isStarting ? "ContainerIsStarting" : "ContainerIsRunning"), container.Name);
        var stopAndRemove = new AlertButton(Locale.Localized("ContainerStopAndRemove"), () => RemoveContainer(container, true), false);
        var cancel = new AlertButton(Locale.Localized("Cancel"), null, true);

        var leftovers = LeftoversOf(container);
        if (leftovers.IsEmpty)
        {
            AlertWindow.Show(Owner, title, Locale.Localized("ContainerStopAndRemoveMessage"), [stopAndRemove, cancel]);
            return;
        }

        var everything = Locale.Localized("ContainerStopAndRemoveEverything");
        AlertWindow.Show(Owner, title, $"{Locale.Localized("ContainerStopAndRemoveKeeps")} {EverythingSentence(leftovers, everything)}", [
            stopAndRemove,
            new AlertButton(everything, () => RemoveContainer(container, true, leftovers), false),
            cancel,
        ]);
    }

    static string EverythingSentence(Leftovers leftovers, string button)
    {
        var includesImage = leftovers.Image is not null;
        var includesVolumes = leftovers.Volumes.Count > 0;
        var sentence = includesImage
            ? (includesVolumes ? Locale.Localized("ContainerEverythingBoth") : Locale.Localized("ContainerEverythingImage"))
            : Locale.Localized("ContainerEverythingVolumes");
        // The sentence names the button the person would press, whichever leftovers it covers.
        return string.Format(sentence, button);
    }

    async void RemoveContainer(ContainersStore.Container container, bool force, Leftovers leftovers = null)
    {
        // The third argument tells the store whether leftovers are wanted. Images and volumes are
        // removed here afterwards.
        try { await store.Remove(container.Id, force, leftovers is not null); }
        catch (ContainersStore.Failure error) when (error.Reason == ContainersStore.Reason.Running)
        {
            // It came back on its own between the confirmation and the answer.
            AskToStopAndRemove(container);
            return;
        }
        catch (ContainersStore.Failure error)
        {
            AlertWindow.ShowError(Owner, string.Format(Locale.Localized("ContainerCouldntRemove"), container.Name), error.Message);
            return;
        }

        if (leftovers is null) return;

        // Something already gone isn't a failure; only the first other failure is
        // reported.
        (string name, string message)? failed = null;
        async Task Attempt(string name, Func<Task> removal)
        {
            try { await removal(); }
            catch (ContainersStore.Failure error) when (error.Reason != ContainersStore.Reason.NotFound)
            {
                failed ??= (name, error.Message);
            }
            catch (ContainersStore.Failure) { } // already gone
        }

        // Volumes go before the image. A failure on one doesn't stop the rest.
        foreach (var volume in leftovers.Volumes) await Attempt(volume.ShortName, () => store.RemoveVolume(volume.Name));
        if (leftovers.Image is { } image) await Attempt(image.Name, () => store.RemoveImage(image.Id));

        if (failed is { } summary)
        {
            AlertWindow.ShowError(Owner, string.Format(Locale.Localized("ContainerCouldntRemove"), summary.name), summary.message);
        }
    }

    // Below the threshold the pane hasn't room to be on screen, so the container's
    // info is reached as a popover from the list.
    void LaidOut(object sender, SizeChangedEventArgs e)
    {
        var width = e.NewSize.Width;
        // True here means wide enough for the pane, at 560 or wider.
        var wide = width >= PaneThreshold;
        if (wide != showsPane)
        {
            showsPane = wide;
            Pane.Visibility = wide ? Visibility.Visible : Visibility.Collapsed;
            Splitter.Visibility = Pane.Visibility;
            if (wide)
            {
                Popover.IsOpen = false;
                // Restores the XAML limits, which the narrow arrangement had lifted.
                ListColumn.MaxWidth = MaximumListWidth;
                ListColumn.MinWidth = MinimumListWidth;
                PaneColumn.MinWidth = 240;
                PaneColumn.Width = new GridLength(1, GridUnitType.Star);
            }
            else
            {
                // When narrow, the list takes the whole width, so its limits and the pane's
                // minimum are removed.
                ListColumn.MaxWidth = double.PositiveInfinity;
                ListColumn.MinWidth = 0;
                PaneColumn.MinWidth = 0;
                PaneColumn.Width = new GridLength(0);
            }
        }

        ListColumn.Width = wide
            ? new GridLength(Math.Max(Math.Min(listWidth, width - 6 - 240), MinimumListWidth))
            : new GridLength(1, GridUnitType.Star);
    }

    void SplitterDragged(object sender, DragCompletedEventArgs e)
    {
        if (!showsPane) return;
        // Only drags in the wide arrangement are saved. The width is rounded and clamped, so 312.6
        // is stored as 313.
        listWidth = Math.Clamp(Math.Round(ListColumn.ActualWidth), MinimumListWidth, MaximumListWidth);
        ListColumn.Width = new GridLength(listWidth);
        try { AppDefaults.SetNumber(ListWidthKey, listWidth); } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
}
