/*
 * Drives one update dialog through successive states. Each Show method passes Present a heading,
 * texts, an optional progress bar, up to two choices and the action to run when the window is
 * closed without a choice. Every call replaces the stored choices and dismiss action, so only the
 * latest state's callbacks can fire. Button clicks go through Choose, which either keeps the
 * window for the next state or clears dismiss before closing, so OnClosing runs it only for other
 * kinds of close.
 */
using System;
using System.ComponentModel;
using System.Windows;
using DrataFen.Source.Service;
using static DrataFen.Source.Service.Updates;
using DrataFen.Source.Windows.Layout;

namespace DrataFen.Source.Windows.Settings;

/// <summary>
/// Shows one state of an update and reports the user's choice back.
/// </summary>
public partial class UpdateWindow : ChromeWindow
{
    /// <summary>
    /// A button's label and action; KeepsOpen leaves the window up after the action, for choices
    /// that move the dialog on to another state.
    /// </summary>
    private sealed record Choice(string Title, Action Act, bool KeepsOpen = false);

    private Choice? first, second;

    /// <summary>
    /// Runs when the window is closed other than through a choice. Nulled once a choice
    /// takes the window down, so a closing window cannot run it a second time.
    /// </summary>
    private Action? dismiss;

    public UpdateWindow()
    {
        InitializeComponent();
    }

    internal void ShowChecking(Action stop)
    {
        // Cancel is the only button and is also the dismiss action, so closing the window also
        // stops the check.
        Present(Locale.Localized("CheckingForUpdates"), "", "", double.NaN, "",
                null, new Choice(Locale.Localized("Cancel"), stop), stop);
    }

    internal void ShowUpToDate(string version)
    {
        Present(Locale.Localized("UpdateUpToDate"),
                string.Format(Locale.Localized("UpdateUpToDateDetail"), version),
                "", null, "",
                new Choice(Locale.Localized("OK"), () => { }),
                null, null);
    }

    internal void ShowOffer(Offer offer, bool stopsContainers, Action install, Action later)
    {
        // Later is both the second button and the dismiss action, so closing the window counts as
        // declining, while Install keeps the window open.
        Present(Locale.Localized("UpdateAvailable"),
                string.Format(Locale.Localized("UpdateVersions"), offer.Version, Updates.Version),
                stopsContainers ? Locale.Localized("UpdateInstallNote") + " " + Locale.Localized("UpdateContainersNote")
                                : Locale.Localized("UpdateInstallNote"),
                null, "",
                new Choice(Locale.Localized("UpdateInstall"), install, KeepsOpen: true),
                new Choice(Locale.Localized("UpdateLater"), later),
                later);
    }

    internal void ShowDownloading(Offer offer, ulong received, ulong total, Action cancel)
    {
        string detail = total > 0
            ? string.Format(Locale.Localized("ContainersOf"),
                            ContainersSettingsPane.Bytes((long)received),
                            ContainersSettingsPane.Bytes((long)total))
            : ContainersSettingsPane.Bytes((long)received);
        // The fraction is clamped to 1 and becomes NaN (an indefinite bar) when the total is
        // unknown; for example, 512 of 1024 bytes gives 0.5.
        Present(string.Format(Locale.Localized("UpdateDownloading"), offer.Version),
                "", "",
                total > 0 ? Math.Min(1, (double)received / total) : double.NaN,
                detail,
                null, new Choice(Locale.Localized("Cancel"), cancel), cancel);
    }

    internal void ShowInstalling(Offer offer)
    {
        Present(string.Format(Locale.Localized("UpdateInstalling"), offer.Version),
                "", "", double.NaN, "",
                null, null, null);
    }

    internal void ShowFailure(string message, string detail, Action tryAgain)
    {
        Present(Locale.Localized("UpdateError"), message, detail, null, "",
                new Choice(Locale.Localized("TryAgain"), tryAgain, KeepsOpen: true),
                new Choice(Locale.Localized("OK"), () => { }),
                null);
    }

    /// <summary>
    /// <paramref name="progress"/>: null for no bar, NaN for an indefinite one,
    /// otherwise the determinate fraction.
    /// </summary>
    private void Present(string heading, string message, string note, double? progress,
                         string progressText, Choice? first, Choice? second, Action? dismiss)
    {
        Heading.Text = heading;
        Message.Text = message;
        Message.Visibility = message.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        Note.Text = note;
        Note.Visibility = note.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        ProgressRow.Visibility = progress is null ? Visibility.Collapsed : Visibility.Visible;
        // For NaN the Value is left untouched, so the bar keeps whatever fraction it last showed
        // behind the indefinite animation.
        Progress.IsIndeterminate = progress is not null && double.IsNaN(progress.Value);
        if (progress is { } p && !double.IsNaN(p))
        {
            Progress.Value = p;
        }
        ProgressDetail.Text = progressText;
        ProgressDetail.Visibility = progressText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        this.first = first;
        this.second = second;
        this.dismiss = dismiss;
        FirstButton.Content = first?.Title;
        FirstButton.Visibility = first is null ? Visibility.Collapsed : Visibility.Visible;
        SecondButton.Content = second?.Title;
        SecondButton.Visibility = second is null ? Visibility.Collapsed : Visibility.Visible;
        // Escape goes to the second button when there is one, otherwise to the first.
        SecondButton.IsCancel = second is not null;
        FirstButton.IsCancel = second is null;
    }

    private void ChooseFirst(object sender, RoutedEventArgs e) => Choose(first);

    private void ChooseSecond(object sender, RoutedEventArgs e) => Choose(second);

    private void Choose(Choice? choice)
    {
        if (choice is null)
        {
            return;
        }
        if (!choice.KeepsOpen)
        {
            // Clearing dismiss first keeps OnClosing from also running it; the choice's own action
            // runs after the window has closed.
            dismiss = null;
            Close();
        }
        choice.Act();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // If a handler cancelled the close, the window stays and dismiss is kept for a later
        // close.
        if (e.Cancel)
        {
            return;
        }
        // Taking and clearing the action before invoking it means a close triggered from inside
        // that action cannot run it again.
        Action? act = dismiss;
        dismiss = null;
        act?.Invoke();
    }
}
