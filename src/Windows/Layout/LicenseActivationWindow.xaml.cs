using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace DrataFen.Source.Windows.Layout;

/// <summary>A button in a <see cref="LicenseActivationWindow"/>.</summary>
public sealed record LicenseActivationButton(string Title, Action Action);

/// <summary>The window that holds the launch while an admin's licence key is activated: a title,
/// a message, a spinner while busy, and buttons, laid out like <see cref="AlertWindow"/>. The
/// content changes as the activation goes on; closing it by hand quits.</summary>
public partial class LicenseActivationWindow : ChromeWindow
{
    readonly Action quit;
    bool closing;

    public LicenseActivationWindow(Action quit)
    {
        this.quit = quit;
        InitializeComponent();
    }

    /// <summary>Shows the title, the message and the buttons; the spinner shows while busy. A
    /// button runs its action and leaves the window open: the action closes it when it should.</summary>
    public void SetContent(string heading, string message, bool busy, List<LicenseActivationButton> buttons)
    {
        Heading.Text = heading;
        Message.Text = message;
        Message.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
        Busy.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;

        // As in AlertWindow: three or more buttons are stacked full width; one or two sit side by side.
        var stacked = buttons.Count >= 3;
        Buttons.Orientation = stacked ? Orientation.Vertical : Orientation.Horizontal;
        Buttons.HorizontalAlignment = stacked ? HorizontalAlignment.Stretch : HorizontalAlignment.Right;
        Buttons.Children.Clear();
        for (int i = 0; i < buttons.Count; i++)
        {
            var spec = buttons[i];
            var button = new Button
            {
                Content = spec.Title,
                Margin = i == 0 ? new Thickness(0) : stacked ? new Thickness(0, 8, 0, 0) : new Thickness(10, 0, 0, 0),
                HorizontalAlignment = stacked ? HorizontalAlignment.Stretch : HorizontalAlignment.Left
            };
            button.SetResourceReference(FrameworkElement.StyleProperty, "PushButtonStyle");
            button.Click += (_, _) => spec.Action();
            Buttons.Children.Add(button);
        }
    }

    /// <summary>Closes the window without quitting, once the activation no longer holds the launch.</summary>
    public void CloseFromCode()
    {
        if (closing) return;
        closing = true;
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (e.Cancel || closing) return;
        // Closed by hand (the close box, Alt+F4): the launch is given up. Quit may call
        // CloseFromCode, which sees the window already closing.
        closing = true;
        quit();
    }
}
