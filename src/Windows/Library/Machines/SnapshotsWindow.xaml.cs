/*
 * A dialog that lists a machine's disk snapshots and lets the user take, revert, rename or delete
 * them. ShowRows rebuilds the whole list from MachineSnapshots.List each time and sets every
 * button's enabled state from the machine's running and busy flags and from this window's own busy
 * flag. Each change goes through Run, which marks the window busy and redraws, collects
 * timestamped log lines, saves them, calls the changed callback and redraws again with any failure
 * shown. While open, the window follows the row's PropertyChanged events on the dispatcher, and it
 * stops following them when closed.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using DrataFen.Source.Windows.Layout;

namespace DrataFen.Source.Windows.Library.Machines;

// The snapshots of a machine's disk. Taking one while it runs keeps it running; every other change
// waits until it is off, because a running machine is writing its disk. Reverting a
// snapshot offers to save the present disk first, in case the change was a mistake.
public partial class SnapshotsWindow : ChromeWindow {
    private readonly MachineRowModel row;
    private readonly Action changed;
    private readonly Action resumed;
    /// <summary>
    /// busy is true while Run is in progress. renaming is true while an in-place name box is open,
    /// so that RowChanged does not rebuild the list and throw the box away.
    /// </summary>
    private bool busy, renaming;
    /// <summary>
    /// The running and busy pair that the list was last drawn for; RowChanged compares against it
    /// so that other property changes do not cause a rebuild.
    /// </summary>
    private (bool Running, bool Busy) shown;

    private SnapshotsWindow(MachineRowModel row, Action changed, Action resumed) {
        InitializeComponent();
        this.row = row;
        this.changed = changed;
        this.resumed = resumed;
        Heading.Text = string.Format(Locale.Localized("SnapshotsOf"), row.DisplayName);
        // The default name is the current local date and time in the culture's short "g" format.
        NewName.Text = DateTime.Now.ToString("g", CultureInfo.CurrentCulture);
        row.PropertyChanged += RowChanged;
        // Unsubscribing on Closed stops a closed window from still being redrawn by the row's
        // events.
        Closed += (_, _) => row.PropertyChanged -= RowChanged;
        ShowRows();
    }

    // Shows the snapshots of a machine until the window is closed.
    public static void Open(Window owner, MachineRowModel row, Action changed, Action resumed) =>
        new SnapshotsWindow(row, changed, resumed) { Owner = owner }.ShowDialog();

    // Follows the machine while the page is open, unless a name is being edited.
    private void RowChanged(object? sender, PropertyChangedEventArgs e) => Dispatcher.BeginInvoke(() =>
        { if (!renaming && (row.IsRunning, row.IsBusy) != shown) ShowRows(); });

    // Whether anything on this page may change: taking one while the machine runs is allowed too.
    private bool Changeable => !row.IsRunning && !row.IsBusy && !busy;

    // Whether a snapshot may be taken while the machine runs or is suspended.
    private bool CanTakeRunning => row.IsUp && !row.Settings.Gpu && !busy;

    /// <summary>
    /// Clears renaming because rebuilding discards any open name box along with its row.
    /// </summary>
    private void ShowRows() {
        shown = (row.IsRunning, row.IsBusy);
        renaming = false;
        Rows.Children.Clear();
        (var snapshots, var current) = MachineSnapshots.List(row.Folder);
        Note.Text = Locale.Localized(row.Settings.Gpu ? "SnapshotWhileRunning" : "SnapshotWhileRunningLive");
        Note.Visibility = row.IsRunning ? Visibility.Visible : Visibility.Collapsed;
        // Take is enabled if either the offline path or the live path is allowed; Take then picks
        // the path itself.
        TakeButton.IsEnabled = Changeable || CanTakeRunning;
        if (snapshots.Count == 0) {
            Rows.Children.Add(new TextBlock {
                Style = (Style)FindResource("SettingsDetail"),
                Text = Locale.Localized("SnapshotsNone")
            });
            return;
        }
        foreach (var snapshot in snapshots) {
            // This local row shadows the field, which is why the machine is reached as this.row
            // below. Every row but the first gets a 12 unit gap above it.
            var row = new Grid { Margin = new Thickness(0, Rows.Children.Count == 0 ? 0 : 12, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var text = new StackPanel();
            var title = new TextBlock {
                Style = (Style)FindResource("SettingsTitle"),
                FontSize = 13,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Text = snapshot.Id == current
                    ? string.Format(Locale.Localized("SnapshotNow"), snapshot.Name)
                    : snapshot.Name
            };
            text.Children.Add(title);
            text.Children.Add(new TextBlock {
                Style = (Style)FindResource("SettingsDetail"),
                Text = string.Format(Locale.Localized(snapshot.Suspended
                        ? "SnapshotDetailSuspended" : "SnapshotDetail"),
                    snapshot.Created.ToString("g", CultureInfo.CurrentCulture),
                    WindowsMedia.Bytes(MachineSnapshots.Size(this.row.Folder, snapshot.Id)))
            });
            row.Children.Add(text);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(buttons, 1);
            buttons.Children.Add(Button("RevertSnapshot", () => Revert(snapshot)));
            buttons.Children.Add(Button("RenameSnapshot", () => Rename(snapshot, text, title)));
            buttons.Children.Add(Button("DeleteSnapshot", () => Delete(snapshot)));
            row.Children.Add(buttons);
            Rows.Children.Add(row);
        }
    }

    private Button Button(string key, Action action) {
        var button = new Button {
            Margin = new Thickness(8, 0, 0, 0),
            Style = (Style)FindResource("SmallPushButtonStyle"),
            Content = Locale.Localized(key),
            IsEnabled = Changeable
        };
        button.Click += (_, _) => action();
        return button;
    }

    // Selects the new name, so typing replaces it.
    private void NewNameFocused(object sender, KeyboardFocusChangedEventArgs e) => NewName.SelectAll();

    private void NewNameKeyDown(object sender, KeyEventArgs e) {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        // Enter in the name box acts like the Take button.
        Take(sender, e);
    }

    private async void Take(object sender, RoutedEventArgs e) {
        var name = NewName.Text;
        // The live path is tried first. resumed is called once Run returns, whether or not the
        // snapshot was taken.
        if (CanTakeRunning) {
            var taken = await Run(log => MachineSnapshots.TakeRunning(row.Folder, row.Id, name, log));
            resumed();
            // The name is reset only on success, so a failed name stays in the box to try again.
            if (taken)
                NewName.Text = DateTime.Now.ToString("g", CultureInfo.CurrentCulture);
            return;
        }
        // Needed because Enter can reach Take even while the button is disabled.
        if (!Changeable) return;
        if (await Run(log => MachineSnapshots.Take(row.Folder, name, log)))
            NewName.Text = DateTime.Now.ToString("g", CultureInfo.CurrentCulture);
    }

    private async void Revert(MachineSnapshot snapshot) {
        if (!Changeable) return;
        var answer = MessageBox.Show(this,
            string.Format(Locale.Localized("SnapshotRevertMessage"), row.DisplayName, snapshot.Name),
            Locale.Localized("RevertSnapshot"), MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        // Yes saves the present disk before reverting, No reverts without saving, and Cancel
        // stops.
        if (answer == MessageBoxResult.Cancel) return;
        await Run(async log => {
            // Both steps share one Run, so they share one busy period and one log; if taking the
            // snapshot throws, the revert is skipped.
            if (answer == MessageBoxResult.Yes)
                await MachineSnapshots.Take(row.Folder,
                    string.Format(Locale.Localized("SnapshotBeforeRevert"), snapshot.Name), log);
            await MachineSnapshots.Revert(row.Folder, snapshot.Id, log);
        });
    }

    private async void Delete(MachineSnapshot snapshot) {
        if (!Changeable) return;
        if (MessageBox.Show(this, string.Format(Locale.Localized("SnapshotDeleteMessage"), snapshot.Name),
                Locale.Localized("DeleteSnapshot"), MessageBoxButton.OKCancel, MessageBoxImage.Question)
            != MessageBoxResult.OK) return;
        await Run(log => MachineSnapshots.Delete(row.Folder, snapshot.Id, log));
    }

    // Edits the name in place; Enter keeps it, Escape cancels.
    private void Rename(MachineSnapshot snapshot, StackPanel text, TextBlock title) {
        if (!Changeable) return;
        var field = new TextBox { Text = snapshot.Name, MaxLength = 128 };
        // The title is replaced by the box at the same index, so the detail line stays below it.
        var position = text.Children.IndexOf(title);
        text.Children.RemoveAt(position);
        text.Children.Insert(position, field);
        renaming = true;
        // Focus is deferred to Input priority so that it happens after the new box has been laid
        // out.
        Dispatcher.BeginInvoke(() => { field.Focus(); field.SelectAll(); }, DispatcherPriority.Input);
        // done makes Finish run once: after Enter, the rebuild removes the box, which raises
        // LostKeyboardFocus and would otherwise call Finish(true) a second time.
        var done = false;
        async void Finish(bool keep) {
            if (done) return;
            done = true;
            var name = field.Text.Trim();
            // The name is trimmed first, so "  Disk  " for a snapshot named "Disk" counts as
            // unchanged. An empty or unchanged name just redraws and restores the title.
            if (keep && name.Length > 0 && name != snapshot.Name) {
                // Run already redraws the list, so a failure needs no further step here. The
                // rename writes no log lines.
                if (!await Run(_ => MachineSnapshots.Rename(row.Folder, snapshot.Id, name)))
                    return;
            } else ShowRows();
        }
        field.KeyDown += (_, e) => { if (e.Key is Key.Enter or Key.Escape) { e.Handled = true; Finish(e.Key == Key.Enter); } };
        // Leaving the field keeps the name.
        field.LostKeyboardFocus += (_, _) => Finish(true);
    }

    // Runs a change, showing what it does and any failure in the window itself.
    private async Task<bool> Run(Func<Action<string>, Task> change) {
        // Access is locked because the change may call the log callback from other threads.
        var lines = new List<string>();
        string? failure = null;
        busy = true;
        // Redrawn so that every button shows as disabled while the change runs.
        ShowRows();
        try {
            // Each line gets a local HH:mm:ss prefix, for example "14:05:09 text".
            await change(line => { lock (lines) lines.Add($"{DateTime.Now:HH:mm:ss} {line}"); });
        } catch (Exception e) {
            Log.Error(e);
            // The exception is not rethrown; its message is shown in Problem, and the false result
            // tells the caller it failed.
            failure = e.Message;
        }
        busy = false;
        try {
            // The collected lines are saved even when the change failed.
            await MachineSnapshots.SaveCommands(row.Folder, lines);
            changed();
        } finally {
            // The machine may have stopped while this ran: follow it, or nothing could be changed.
            shown = (row.IsRunning, row.IsBusy);
            ShowRows();
            // An empty string clears the failure from any earlier change.
            Problem.Text = failure ?? "";
        }
        return failure == null;
    }
}
