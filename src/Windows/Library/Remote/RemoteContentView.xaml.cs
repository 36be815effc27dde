/*
 * Shows the computers of a ComputerStore as ComputerRowModel rows in a ListBox and routes clicks,
 * keys and menus to connect, disconnect, edit or remove. Assigning Store moves the collection and
 * state subscriptions to the new store and rebuilds the rows. A change to the computer list
 * rebuilds every row, while a state change updates only the matching row in place. Selection
 * mirrors the ListBox and is carried across rebuilds by Id. Removal closes any connection window,
 * deletes the saved password, then drops the computer from the store.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using DrataFen.Source.Models;
using DrataFen.Source.Service;
using DrataFen.Source.Windows.Remote;

namespace DrataFen.Source.Windows.Library.Remote;

// The Computers page of the library: the saved computers with a Connect button on each row.
// Adding or editing a computer lives in AddComputerWindow.
public partial class RemoteContentView : UserControl
{
    public RemoteContentView()
    {
        InitializeComponent();
        List.ItemsSource = rows;
        // With CanConnect true, the empty-state button is enabled and its tooltip is null; the
        // ComingSoon text applies only when CanConnect is false.
        Empty.IsButtonEnabled = CanConnect;
        Empty.ButtonToolTip = CanConnect ? null : string.Format(
            Locale.Localized("ComingSoon"), Locale.Localized("AddComputer"));
        // This runs on both showing and hiding; FocusList returns early while hidden.
        IsVisibleChanged += (_, _) => FocusList();
    }

    // Whether a connection can be made to a computer.
    public static bool CanConnect => true;

    // The computer the keyboard and the toolbar act on. Null when none is selected.
    public Guid? Selection { get; private set; }

    ComputerStore? store;

    public ComputerStore? Store
    {
        get => store;
        set
        {
            // Detaching from the old store first means reassigning the same store leaves one
            // handler of each, not two.
            if (store != null)
            {
                store.Computers.CollectionChanged -= ComputersChanged;
                store.StateChanged -= StateChanged;
            }

            store = value;
            if (store != null)
            {
                store.Computers.CollectionChanged += ComputersChanged;
                store.StateChanged += StateChanged;
            }

            // A null store also reloads, which empties the list and shows the Empty view.
            Reload();
        }
    }

    readonly ObservableCollection<ComputerRowModel> rows = [];

    void ComputersChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        => Reload();

    void Reload()
    {
        // Selection is saved before Clear, because clearing the rows raises ListSelectionChanged,
        // which sets Selection to null.
        var selected = Selection;
        rows.Clear();
        foreach (var computer in store?.Computers ?? [])
            rows.Add(new ComputerRowModel(computer, store?.StateOf(computer.Id), CanConnect));

        var empty = rows.Count == 0;
        List.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        Fade.Visibility = List.Visibility;
        Empty.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        // The old selection is matched by Id; if that computer is gone, nothing is selected.
        List.SelectedItem = rows.FirstOrDefault(row => row.Id == selected);
        FocusList();
    }

    // Something changed a computer's connection; its row picks up the new state in place.
    void StateChanged(Guid id)
    {
        var computer = store?.Find(id);
        // An id the store no longer knows is ignored, and so is a computer without a row.
        if (computer == null) return;
        rows.FirstOrDefault(row => row.Id == id)?.Update(computer, store!.StateOf(id));
    }

    // The list takes the keyboard so Return and Delete reach it on a click and on a redraw alike.
    void FocusList()
    {
        // Nothing gets focus when the view is hidden or the list is collapsed because it is empty.
        if (!IsVisible || List.Visibility != Visibility.Visible) return;

        // Focus is deferred so that containers for rebuilt rows exist; the selected row's
        // container takes focus, and the list is the fallback.
        Dispatcher.BeginInvoke(() =>
        {
            if (List.SelectedItem is { } selected
                && List.ItemContainerGenerator.ContainerFromItem(selected) is ListBoxItem container)
                container.Focus();
            else
                List.Focus();
        });
    }

    void ListSelectionChanged(object sender, SelectionChangedEventArgs e)
        => Selection = (List.SelectedItem as ComputerRowModel)?.Id;

    static ComputerRowModel? RowOf(object sender) => (sender as FrameworkElement)?.DataContext as ComputerRowModel;

    void Select(ComputerRowModel row) => List.SelectedItem = row;

    void RowDoubleClicked(object sender, MouseButtonEventArgs e)
    {
        // Only a left-button double click opens the connection.
        if (e.ChangedButton != MouseButton.Left) return;
        if (RowOf(sender) is { } row) Open(row);
    }

    void ListKeyDown(object sender, KeyEventArgs e)
    {
        if (List.SelectedItem is not ComputerRowModel row) return;

        switch (e.Key)
        {
            case Key.Enter:
                Open(row);
                e.Handled = true;
                break;
            case Key.Delete:
            // Backspace removes just like Delete, and both go through the confirmation in Remove.
            case Key.Back:
                Remove(row);
                e.Handled = true;
                break;
        }
    }

    // The button at the row's end: Connect while idle, Disconnect while connecting or connected.
    void PressPrimary(object sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is not { } row) return;
        // The pressed row becomes the selection so the keyboard and toolbar act on it too.
        Select(row);
        if (row.IsLinked) Disconnect(row);
        else Open(row);
    }

    // The problem symbol, clicked to show a tooltip holding the reason the connection failed.
    void ShowProblem(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || RowOf(sender) is not { } row) return;
        Select(row);
        // The tooltip is opened directly and closes on the next click outside it because StaysOpen
        // is false.
        new ToolTip
            { Content = row.Why, PlacementTarget = button, Placement = PlacementMode.Bottom,
              StaysOpen = false, IsOpen = true };
    }

    void OpenMenu(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement target || RowOf(sender) is not { } row) return;
        ShowMenu(row, target, PlacementMode.Bottom);
    }

    void RowMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (sender is not FrameworkElement target || RowOf(sender) is not { } row) return;
        // Marking the event handled suppresses any default menu, so the built menu opens at the
        // mouse point instead.
        e.Handled = true;
        ShowMenu(row, target, PlacementMode.MousePoint);
    }

    void ShowMenu(ComputerRowModel row, FrameworkElement target, PlacementMode placement)
    {
        MenuItem Item(string key, Action action)
        {
            // Every menu item, including Edit and Remove, is enabled only when CanConnect is true.
            var item = new MenuItem { Header = Locale.Localized(key), IsEnabled = CanConnect };
            item.Click += (_, _) => action();
            return item;
        }

        Select(row);
        var menu = new ContextMenu { PlacementTarget = target, Placement = placement };
        // Both labels call Open, which connects an idle computer or brings its existing window
        // forward.
        menu.Items.Add(Item(row.IsLinked ? "ShowWindow" : "Connect", () => Open(row)));
        if (row.IsLinked) menu.Items.Add(Item("Disconnect", () => Disconnect(row)));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("EditComputer", () => Edit(row)));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("RemoveComputer", () => Remove(row)));
        menu.IsOpen = true;
    }

    // Opens the connection to a computer, or brings an open one forward.
    void Open(ComputerRowModel row)
    {
        if (store is not null) ComputerWindow.Open(store, row.Id);
    }

    // Closes a computer's connection and its window.
    void Disconnect(ComputerRowModel row) => ComputerWindow.CloseFor(row.Id);

    void Edit(ComputerRowModel row)
    {
        // Nothing happens if the computer has left the store or the view has no host window.
        if (store?.Find(row.Id) is not { } computer || Window.GetWindow(this) is not { } owner) return;
        AddComputerWindow.Edit(owner, store!, computer);
    }

    void Remove(ComputerRowModel row)
    {
        if (store?.Find(row.Id) is not { } computer || Window.GetWindow(this) is not { } owner) return;
        // Cancel is the default button, and any answer other than OK leaves the computer in place.
        if (MessageBox.Show(owner, Locale.Localized("RemoveComputerMessage"),
                string.Format(Locale.Localized("RemoveComputerTitle"), computer.DisplayName),
                MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel)
            != MessageBoxResult.OK) return;
        // The connection window closes before the password and the store entry go.
        ComputerWindow.CloseFor(computer.Id);
        ComputerPasswords.Delete(computer.Id);
        store.Remove(computer.Id);
    }

    // Shows the add window, then selects and connects to whatever it saved.
    public void AddComputer()
    {
        if (store is null || Window.GetWindow(this) is not { } owner) return;
        if (AddComputerWindow.Add(owner, store) is { } added)
        {
            Selection = added;
            List.SelectedItem = rows.FirstOrDefault(row => row.Id == added);
            // A newly saved computer is connected at once, not only listed.
            ComputerWindow.Open(store, added);
        }
    }

    /// <summary>
    /// The empty-state button runs the same add flow as AddComputer.
    /// </summary>
    void EmptyButtonPressed(object sender, EventArgs e) => AddComputer();
}
