using System.Windows;
using DrataFen.Source.Windows.Layout;

namespace DrataFen.Source.Windows.Library.Machines;

// A dialog listing the saved base OS images, shown modally over its owner.
public partial class BaseOSWindow : ChromeWindow
{
    BaseOSWindow() => InitializeComponent();

    /// <summary>
    /// Blocks until closed; the constructor is private so this is the only way to show it.
    /// </summary>
    public static void Open(Window owner) => new BaseOSWindow { Owner = owner }.ShowDialog();
}
