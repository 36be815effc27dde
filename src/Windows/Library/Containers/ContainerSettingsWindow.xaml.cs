/*
 * Shows one container's image and environment variables in a non-modal window, loaded
 * asynchronously from the shared containers store. A static field keeps at most one such window
 * open: ShowFor brings the existing one forward for the same container, or closes it and opens a
 * new one. When the window loads, Load fetches the container's details and then its image's
 * details. It splits the container's variables into its own and those matching the image's, and
 * ShowVariables renders each list as rows. While open, the window listens for store changes and
 * closes itself once the container is no longer found.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DrataFen.Source.Containers;
using DrataFen.Source.Windows.Layout;

namespace DrataFen.Source.Windows.Library.Containers;

/// Read-only details of one container, for troubleshooting.
public partial class ContainerSettingsWindow : ChromeWindow
{
    /// <summary>
    /// The open window, or null. The Closed handler clears it only while it still refers to that
    /// window, so a late Closed event from an older window cannot clear a newer one.
    /// </summary>
    static ContainerSettingsWindow? shown;

    readonly string containerID;
    readonly ContainersStore store = ContainersStore.Shared;

    private ContainerSettingsWindow(string containerID, double maxHeight)
    {
        this.containerID = containerID;
        InitializeComponent();
        // The floor of 300 keeps the window usable under a short owner; an owner 200 high gives
        // 160, which is raised to 300.
        MaxHeight = Math.Max(maxHeight, 300);
        Title = NameOf();
        NameValue.Text = Title;

        store.Changed += ContainerChanged;
        // Unsubscribing on close drops the shared store's reference to this window and its
        // handler.
        Closed += (_, _) => store.Changed -= ContainerChanged;
        Loaded += async (_, _) => await Load();
    }

    /// <summary>Closes any other settings window and shows this one; a second press from the
    /// same container's menu leaves it open.</summary>
    public static void ShowFor(Window owner, string containerID)
    {
        if (shown is ContainerSettingsWindow existing)
        {
            if (existing.containerID == containerID)
            {
                existing.Activate();
                return;
            }
            existing.Close();
        }
        // The height cap is the owner's height less 40; with no owner it is 640 - 40 = 600.
        var window = new ContainerSettingsWindow(containerID, (owner?.ActualHeight ?? 640) - 40);
        if (owner is not null && owner.IsVisible)
        {
            window.Owner = owner;
        }
        else
        {
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        shown = window;
        window.Closed += (_, _) => { if (shown == window) shown = null; };
        window.Show();
    }

    /// <summary>
    /// Falls back to the short ID once the store no longer lists the container.
    /// </summary>
    string NameOf() => store.Find(containerID)?.Name ?? DockerText.ShortID(containerID);

    void ContainerChanged()
    {
        if (store.Find(containerID) is null)
        {
            Close();
        }
    }

    void Done(object sender, RoutedEventArgs e) => Close();

    async void TryAgain(object sender, RoutedEventArgs e) => await Load();

    async Task Load()
    {
        // Each call first returns to the loading state, so TryAgain can rerun it after a failure.
        Loading.Visibility = Visibility.Visible;
        Failed.Visibility = Visibility.Collapsed;
        Scroll.Visibility = Visibility.Collapsed;
        try
        {
            var details = await store.Details(containerID);
            var imageVariables = new HashSet<string>();
            if (details.Image is { } image)
            {
                // If the image lookup fails or finds nothing, imageVariables stays empty and every
                // variable is listed as the container's own.
                try
                {
                    var imageDetails = await store.ImageDetails(image);
                    if (imageDetails is not null)
                    {
                        imageVariables = new HashSet<string>(
                            imageDetails.Config?.Env ?? Array.Empty<string>());
                    }
                }
                catch (ContainersStore.Failure)
                {
                    // non-essential: just splits the variables into two lists
                }
            }
            var own = new List<(string Name, string Value)>();
            var fromImage = new List<(string Name, string Value)>();
            // Splits at the first '=': "A=b=c" gives name A and value "b=c", and an entry with no
            // '=' gets an empty value. A variable counts as inherited only if the whole entry
            // matches an image entry, so a changed value is listed as the container's own.
            foreach (var entry in details.Config?.Env ?? Array.Empty<string>())
            {
                var separator = entry.IndexOf('=');
                var name = separator < 0 ? entry : entry[..separator];
                var value = separator < 0 ? "" : entry[(separator + 1)..];
                // HOSTNAME is left out when it just repeats the configured hostname.
                if (name == "HOSTNAME" && value == details.Config?.Hostname)
                {
                    continue;
                }
                (imageVariables.Contains(entry) ? fromImage : own).Add((name, value));
            }

            // Prefers the configured image, then the store's listing, then an empty string.
            ImageValue.Text = details.Config?.Image ?? store.Find(containerID)?.Image ?? "";
            ShowVariables(OwnVariables, own, true);
            ShowVariables(ImageVariables, fromImage, false);
            // An empty inherited list hides its whole section, while an empty own list shows a
            // placeholder line instead.
            ImageSection.Visibility = fromImage.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            Scroll.Visibility = Visibility.Visible;
        }
        catch (ContainersStore.Failure failure)
        {
            FailedText.Text = failure.Message;
            Failed.Visibility = Visibility.Visible;
        }
        finally
        {
            Loading.Visibility = Visibility.Collapsed;
        }
    }

    void ShowVariables(StackPanel panel, List<(string Name, string Value)> variables, bool showsNone)
    {
        // Clearing first lets Load rebuild the rows on a retry without duplicates.
        panel.Children.Clear();
        if (variables.Count == 0 && showsNone)
        {
            var none = new TextBlock { Text = Locale.Localized("ContainerNoVariables"), FontSize = 13 };
            none.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
            panel.Children.Add(none);
            return;
        }
        for (int i = 0; i < variables.Count; i++)
        {
            var (name, value) = variables[i];
            var line = new Grid { Margin = new Thickness(0, i == 0 ? 0 : 8, 0, 0) };
            // Columns are name (2 star, capped at 220), "=", value (3 star) and the copy button.
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star), MaxWidth = 220 });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var nameBox = new TextBox { Text = name, FontFamily = new FontFamily("Consolas") };
            nameBox.SetResourceReference(FrameworkElement.StyleProperty, "Value");
            nameBox.SetResourceReference(Control.ForegroundProperty, "PrimaryTextBrush");
            var separator = new TextBlock
            {
                Text = "=",
                Margin = new Thickness(8, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            separator.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
            var valueBox = new TextBox { Text = value, FontFamily = new FontFamily("Consolas") };
            valueBox.SetResourceReference(FrameworkElement.StyleProperty, "Value");
            // The copy button copies only the value, not the name.
            var copy = new CopyIconButton(() => CopyIconButton.CopyHidden(value))
            {
                Margin = new Thickness(6, 0, 0, 0)
            };
            Grid.SetColumn(separator, 1);
            Grid.SetColumn(valueBox, 2);
            Grid.SetColumn(copy, 3);
            line.Children.Add(nameBox);
            line.Children.Add(separator);
            line.Children.Add(valueBox);
            line.Children.Add(copy);
            panel.Children.Add(line);
        }
    }
}
