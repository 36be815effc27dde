/*
 * Shows a small popup card under a control with the trial message and two buttons, one opening the
 * license settings and one opening the pricing page. Only one popup is tracked at a time: showing
 * a new one closes the previous one, and a Closed handler records the close time so a quick repeat
 * on the same control is ignored.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using DrataFen.Source.Service;

namespace DrataFen.Source.Windows.Settings;

internal static class TrialPopup
{
    private const double CardWidth = 240;
    private static Popup? open;
    private static FrameworkElement? openedFrom;
    private static long closedAt;

    public static void Show(FrameworkElement target)
    {
        // StaysOpen is false, so clicking the target closes the popup before this runs again;
        // within 300 ms of that close, the click acts as a toggle off rather than a reopen.
        if (ReferenceEquals(openedFrom, target)
            && Stopwatch.GetElapsedTime(closedAt) < TimeSpan.FromMilliseconds(300))
        {
            return;
        }

        if (open is not null)
        {
            open.IsOpen = false;
        }

        // The horizontal offset is half of the target width minus the card width and 50; for
        // example, a 100-wide target gives (100 - 240 - 50) / 2 = -95.
        Popup popup = new()
        {
            AllowsTransparency = true,
            StaysOpen = false,
            Placement = PlacementMode.Bottom,
            PlacementTarget = target,
            PopupAnimation = PopupAnimation.Fade,
            Focusable = false,
            HorizontalOffset = (target.ActualWidth - CardWidth - 50) / 2,
            VerticalOffset = 4,
        };

        TextBlock message = new()
        {
            Text = Locale.Localized("TrialMessage"),
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            FontSize = 13,
        };
        message.SetResourceReference(TextBlock.ForegroundProperty, "SystemOrangeBrush");

        Grid buttons = new() { Margin = new Thickness(0, 12, 0, 0) };
        buttons.ColumnDefinitions.Add(new ColumnDefinition());
        buttons.ColumnDefinitions.Add(new ColumnDefinition());
        buttons.Children.Add(Button(popup, "ActivateLicense", "SmallPushButtonStyle", 0,
            () => AppSettingsWindow.ShowShared(Application.Current.MainWindow, SettingsPane.License)));
        buttons.Children.Add(Button(popup, "BuyLicense", "SmallAccentPushButtonStyle", 1,
            () => LicensePages.Open("https://licensing.example/pricing")));

        StackPanel stack = new() { Width = CardWidth };
        stack.Children.Add(message);
        stack.Children.Add(buttons);

        Border card = new() { Margin = new Thickness(8, 0, 8, 8), Padding = new Thickness(16), Child = stack };
        card.SetResourceReference(FrameworkElement.StyleProperty, "SettingsCard");
        card.SetResourceReference(Border.BackgroundProperty, "WindowBackgroundBrush");
        popup.Child = card;

        popup.Closed += (_, _) =>
        {
            closedAt = Stopwatch.GetTimestamp();
            // A Closed event from an older popup must not clear the reference to a newer one.
            if (ReferenceEquals(open, popup))
            {
                open = null;
            }
        };
        open = popup;
        openedFrom = target;
        popup.IsOpen = true;
    }

    private static Button Button(Popup popup, string key, string style, int column, Action action)
    {
        Button button = new() { Content = Locale.Localized(key), Focusable = false };
        button.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        // A 4-pixel inner margin on each side leaves an 8-pixel gap between the two columns.
        button.Margin = column == 0 ? new Thickness(0, 0, 4, 0) : new Thickness(4, 0, 0, 0);
        button.SetResourceReference(FrameworkElement.StyleProperty, style);
        Grid.SetColumn(button, column);
        // Each button closes its popup before running its action.
        button.Click += (_, _) => { popup.IsOpen = false; action(); };
        return button;
    }
}
