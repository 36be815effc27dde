using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DrataFen.Source.Windows.Layout;

/// <summary>A button in an <see cref="AlertWindow"/>.</summary>
public sealed record AlertButton(string Title, System.Action? Action = null, bool IsCancel = false);

/// <summary>A dialog with a title, message, and buttons. Buttons of up to two sit beside each
/// other; more are stacked.</summary>
public partial class AlertWindow : ChromeWindow
{
    AlertButton? chosen;

    AlertWindow(string title, string message, IReadOnlyList<AlertButton> buttons)
    {
        InitializeComponent();
        Heading.Text = title;
        Message.Text = message;
        Message.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;

        // Three or more buttons are stacked full width; one or two sit side by side.
        var stacked = buttons.Count >= 3;
        if (stacked)
        {
            Buttons.Orientation = Orientation.Vertical;
            Buttons.HorizontalAlignment = HorizontalAlignment.Stretch;
        }
        for (int i = 0; i < buttons.Count; i++)
        {
            var spec = buttons[i];
            var button = new Button
            {
                Content = spec.Title,
                Margin = i == 0 ? new Thickness(0) : stacked ? new Thickness(0, 8, 0, 0) : new Thickness(10, 0, 0, 0),
                HorizontalAlignment = stacked ? HorizontalAlignment.Stretch : HorizontalAlignment.Left,
                IsCancel = spec.IsCancel,
                IsDefault = spec.IsCancel
            };
            button.SetResourceReference(FrameworkElement.StyleProperty,
                spec.IsCancel ? "DefaultPushButtonStyle" : "PushButtonStyle");
            // Records the choice and closes; the action runs only after the dialog returns, never
            // while it is still open.
            button.Click += (_, _) => { chosen = spec; Close(); };
            Buttons.Children.Add(button);
        }
    }

    /// <summary>Shows the dialog; the chosen button's <see cref="AlertButton.Action"/> then runs.
    /// Escape takes the cancel-marked button when there is one, otherwise just closes.</summary>
    public static void Show(Window? owner, string title, string message, params AlertButton[] buttons)
    {
        var window = new AlertWindow(title, message, buttons);
        if (owner is not null && owner.IsVisible)
        {
            window.Owner = owner;
        }
        else
        {
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        // Blocks until the dialog closes.
        window.ShowDialog();
        // Closing without a button, by Escape or the close box, counts as the first cancel-marked
        // button; with none, no action runs.
        var choice = window.chosen ?? buttons.FirstOrDefault(button => button.IsCancel);
        choice?.Action?.Invoke();
    }

    /// <summary>A dialog with one OK button.</summary>
    public static void ShowError(Window? owner, string title, string message) =>
        Show(owner, title, message, new AlertButton(Locale.Localized("OK"), null, true));
}
