using System.Windows;
using System.Windows.Input;
using System.Windows.Shell;
using DrataFen.Theme;

namespace DrataFen.Source.Windows.Layout;

/// <summary>The window every screen derives from. It draws its own title bar: the content fills
/// the whole window, the top <see cref="LayoutMetrics.TitleBarHeight"/> drags it, and the caption
/// buttons sit at the top right. Its look is the ChromeWindow style in the theme's styles.</summary>
public class ChromeWindow : Window
{
    public ChromeWindow()
    {
        WindowChrome.SetWindowChrome(this, new WindowChrome
        {
            CaptionHeight = LayoutMetrics.TitleBarHeight,
            GlassFrameThickness = new Thickness(0),
            CornerRadius = new CornerRadius(0),
            UseAeroCaptionButtons = false
        });
        // The style is keyed by this type, so windows that derive from it get it too.
        SetResourceReference(StyleProperty, typeof(ChromeWindow));
        CommandBindings.Add(new CommandBinding(SystemCommands.MinimizeWindowCommand, (_, _) => SystemCommands.MinimizeWindow(this)));
        CommandBindings.Add(new CommandBinding(SystemCommands.MaximizeWindowCommand, (_, _) =>
        {
            if (WindowState == WindowState.Maximized) SystemCommands.RestoreWindow(this);
            else SystemCommands.MaximizeWindow(this);
        }));
        CommandBindings.Add(new CommandBinding(SystemCommands.CloseWindowCommand, (_, _) => SystemCommands.CloseWindow(this)));
    }
}
