using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DrataFen.Source.Windows.Library;

/// <summary>
/// A generic default empty state view
/// </summary>
public partial class EmptyStateView
{
    /*
    Constructors
    */
    public EmptyStateView()
    {
        // The named parts only exist after this, so visibility can only be set once it has run.
        InitializeComponent();
        // Brings the parts in line with the default values, since property callbacks only run when
        // a value changes.
        ShowParts();
    }

    /// <summary>
    /// Uses either the symbol or a logo image, and prevents empty lines from being shown
    /// </summary>
    private void ShowParts()
    {
        // Property callbacks can fire while InitializeComponent is still setting values, before
        // the named parts exist, so those calls do nothing; the constructor's call afterwards
        // applies the real state.
        if (LogoImage is null || SecondButton is null || Progress is null) return;
        // Logo and symbol share one 64 by 64 cell, so exactly one of them is visible: the logo
        // whenever one is set, otherwise the symbol.
        LogoImage.Visibility = Logo is null ? Visibility.Collapsed : Visibility.Visible;
        SymbolShape.Visibility = Logo is null ? Visibility.Visible : Visibility.Collapsed;
        // Hiding an empty message also removes its 16 pixel bottom margin, so the layout doesn't
        // keep a blank gap.
        MessageText.Visibility = string.IsNullOrEmpty(Message) ? Visibility.Collapsed : Visibility.Visible;
        // With no label the link is collapsed rather than shown as an empty clickable button.
        SecondButton.Visibility = string.IsNullOrEmpty(SecondButtonTitle) ? Visibility.Collapsed : Visibility.Visible;
        Progress.Visibility = ShowsProgress ? Visibility.Visible : Visibility.Collapsed;
    }
}

public partial class EmptyStateView
{
    /*
    Dependency properties
    */
    /// <summary>
    /// The symbol's picture
    /// </summary>
    public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(nameof(Symbol), typeof(ImageSource), typeof(EmptyStateView));

    /// <summary>
    /// The symbol's picture
    /// </summary>
    public ImageSource Symbol { get => (ImageSource) GetValue(SymbolProperty); set => SetValue(SymbolProperty, value); }

    /// <summary>
    /// The heading's text
    /// </summary>
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(nameof(Title), typeof(string), typeof(EmptyStateView));

    /// <summary>
    /// The heading's text
    /// </summary>
    public string Title { get => (string) GetValue(TitleProperty); set => SetValue(TitleProperty, value); }

    /// <summary>
    /// Replaces the symbol's picture
    /// </summary>
    public static readonly DependencyProperty LogoProperty = DependencyProperty.Register(nameof(Logo), typeof(ImageSource), typeof(EmptyStateView), new PropertyMetadata(null, (view, _) => ((EmptyStateView) view).ShowParts()));

    /// <summary>
    /// Replaces the symbol's picture
    /// </summary>
    public ImageSource Logo { get => (ImageSource) GetValue(LogoProperty); set => SetValue(LogoProperty, value); }

    /// <summary>
    /// The paragraph's text
    /// </summary>
    public static readonly DependencyProperty MessageProperty = DependencyProperty.Register(nameof(Message), typeof(string), typeof(EmptyStateView), new PropertyMetadata(null, (view, _) => ((EmptyStateView) view).ShowParts()));

    /// <summary>
    /// The paragraph's text
    /// </summary>
    public string Message { get => (string) GetValue(MessageProperty); set => SetValue(MessageProperty, value); }

    /// <summary>
    /// The button's label
    /// </summary>
    public static readonly DependencyProperty ButtonTitleProperty = DependencyProperty.Register(nameof(ButtonTitle), typeof(string), typeof(EmptyStateView));

    /// <summary>
    /// The button's label
    /// </summary>
    public string ButtonTitle { get => (string) GetValue(ButtonTitleProperty); set => SetValue(ButtonTitleProperty, value); }

    /// <summary>
    /// Whether the button works
    /// </summary>
    public static readonly DependencyProperty IsButtonEnabledProperty = DependencyProperty.Register(nameof(IsButtonEnabled), typeof(bool), typeof(EmptyStateView), new PropertyMetadata(true));

    /// <summary>
    /// Whether the button works
    /// </summary>
    public bool IsButtonEnabled { get => (bool) GetValue(IsButtonEnabledProperty); set => SetValue(IsButtonEnabledProperty, value); }

    /// <summary>
    /// The tip shown over the button
    /// </summary>
    public static readonly DependencyProperty ButtonToolTipProperty = DependencyProperty.Register(nameof(ButtonToolTip), typeof(object), typeof(EmptyStateView));

    /// <summary>
    /// The tip shown over the button
    /// </summary>
    public object ButtonToolTip { get => GetValue(ButtonToolTipProperty); set => SetValue(ButtonToolTipProperty, value); }

    /// <summary>
    /// The link's label
    /// </summary>
    public static readonly DependencyProperty SecondButtonTitleProperty = DependencyProperty.Register(nameof(SecondButtonTitle), typeof(string), typeof(EmptyStateView), new PropertyMetadata(null, (view, _) => ((EmptyStateView) view).ShowParts()));

    /// <summary>
    /// The link's label
    /// </summary>
    public string SecondButtonTitle { get => (string) GetValue(SecondButtonTitleProperty); set => SetValue(SecondButtonTitleProperty, value); }

    /// <summary>
    /// Whether the spinner shows
    /// </summary>
    public static readonly DependencyProperty ShowsProgressProperty = DependencyProperty.Register(nameof(ShowsProgress), typeof(bool), typeof(EmptyStateView),
        new PropertyMetadata(false, (view, _) => ((EmptyStateView) view).ShowParts()));

    /// <summary>
    /// Whether the spinner shows
    /// </summary>
    public bool ShowsProgress { get => (bool) GetValue(ShowsProgressProperty); set => SetValue(ShowsProgressProperty, value); }
}

public partial class EmptyStateView
{
    /*
    Events
    */
    /// <summary>
    /// When the button is pressed
    /// </summary>
    public event EventHandler? ButtonPressed;

    /// <summary>
    /// When the link is pressed
    /// </summary>
    public event EventHandler? SecondButtonPressed;

    /// <summary>
    /// When clicked
    /// </summary>
    private void PressButton(object sender, RoutedEventArgs e) => ButtonPressed?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// When clicked
    /// </summary>
    private void PressSecondButton(object sender, RoutedEventArgs e) => SecondButtonPressed?.Invoke(this, EventArgs.Empty);
}
