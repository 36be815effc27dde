/*
 * Fills the Rows panel with one grid per saved base image: a title, a line with file size and
 * creation date, and two buttons built by the Button helper. ShowRows empties and rebuilds the
 * panel at construction, when the control turns visible, and after each delete attempt. Delete
 * refuses while a machine is being made and asks for confirmation. It then recycles the image's
 * whole folder and shows any Win32 failure in the Problem text.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace DrataFen.Source.Windows.Library.Machines;

// The saved base OS images, one row each, with buttons to show the file in Explorer or move it
// to the Recycle Bin. The rows are rebuilt whenever the list becomes visible.
public partial class BaseOSList : UserControl
{
    public BaseOSList()
    {
        InitializeComponent();
        // The first fill happens here because IsVisibleChanged fires only on a change, not for the
        // starting state.
        ShowRows();
        IsVisibleChanged += (_, _) => { if (IsVisible) ShowRows(); };
    }

    void ShowRows()
    {
        // Clearing first lets ShowRows run any number of times without duplicating rows.
        Rows.Children.Clear();
        var images = BaseImage.All();

        if (images.Count == 0)
        {
            Rows.Children.Add(new TextBlock { Style = (Style)FindResource("SettingsDetail"),
                Text = Locale.Localized("BaseOSFilesNone") });
            return;
        }

        foreach (var image in images)
        {
            // Only rows after the first get a 12 top gap, since Children.Count is zero just before
            // the first row is added.
            var row = new Grid { Margin = new Thickness(0, Rows.Children.Count == 0 ? 0 : 12, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var facts = new StackPanel();
            facts.Children.Add(new TextBlock { Style = (Style)FindResource("SettingsTitle"), FontSize = 13,
                Text = image.IsLinux ? image.Name : image.Name + " · " + image.Language });
            var size = 0L;
            // If reading the file fails with an IOException, such as a missing file, size stays 0
            // and the row still shows.
            try { size = new System.IO.FileInfo(image.File).Length; } catch (System.IO.IOException) { }
            facts.Children.Add(new TextBlock { Style = (Style)FindResource("SettingsDetail"),
                Text = string.Format(Locale.Localized(image.IsLinux ? "BaseOSFileDetailUbuntu" : "BaseOSFileDetail"),
                    WindowsMedia.Bytes(size), image.CreatedAt.ToLocalTime().ToString("d",
                        System.Globalization.CultureInfo.CurrentCulture)) });
            row.Children.Add(facts);

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(buttons, 1);
            // Explorer's /select opens the folder with the file highlighted; the quotes keep paths
            // with spaces intact.
            buttons.Children.Add(Button("ShowInExplorer", () => Process.Start(
                new ProcessStartInfo("explorer.exe", "/select,\"" + image.File + "\"") { UseShellExecute = true })));
            buttons.Children.Add(Button("MoveToRecycleBin", () => Delete(image)));
            row.Children.Add(buttons);

            Rows.Children.Add(row);
        }
    }

    Button Button(string key, Action action)
    {
        var button = new Button { Margin = new Thickness(8, 0, 0, 0), Style = (Style)FindResource("SmallPushButtonStyle"),
            Content = Locale.Localized(key) };
        button.Click += (_, _) => action();
        return button;
    }

    void Delete(BaseImage image)
    {
        // Any message from an earlier attempt is hidden before this attempt starts.
        Problem.Visibility = Visibility.Collapsed;
        if (MachinesContentView.IsMaking)
        {
            Say(Locale.Localized("BaseOSFileInUse"));
            return;
        }
        if (MessageBox.Show(Window.GetWindow(this), string.Format(Locale.Localized("BaseOSFileDeleteMessage"), image.Name),
            Locale.Localized("BaseOSFiles"), MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;
        // If recycling fails, the error text stays visible, because ShowRows below does not touch
        // Problem.
        try { MachineFolders.Recycle(image.Folder, new WindowInteropHelper(Window.GetWindow(this)).Handle); }
        catch (System.ComponentModel.Win32Exception e) { Say(e.Message); }
        ShowRows();
    }

    void Say(string problem)
    {
        Problem.Text = problem;
        Problem.Visibility = Visibility.Visible;
    }
}
