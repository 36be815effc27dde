/*
 * Rebuilds the application's themed resources from a baseline dictionary of colours. Each colour
 * named in ColorNames becomes a frozen brush. Hover, pressed, row, scrollbar and system brushes
 * are then derived from those brushes or from fixed system colours. The result replaces the first
 * merged dictionary of the application's resources with one that merges the baseline, clones of
 * its unfrozen shared brushes, and the derived brushes. In WPF the last merged dictionary wins, so
 * the derived brushes override same-named keys in the baseline. The attached properties let markup
 * tell templates which surface a scrollbar or control sits on, and what neutral background a
 * control uses.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using DrataFen.Theme;

namespace DrataFen;

public static class ApplicationTheme
{
    /// <summary>
    /// Inherited down the element tree, with Content as the default, so setting it once on a
    /// container covers everything inside.
    /// </summary>
    public static readonly DependencyProperty ScrollbarSurfaceProperty =
        DependencyProperty.RegisterAttached(
            "ScrollbarSurface",
            typeof(SurfaceRole),
            typeof(ApplicationTheme),
            new FrameworkPropertyMetadata(SurfaceRole.Content, FrameworkPropertyMetadataOptions.Inherits));

    public static SurfaceRole GetScrollbarSurface(DependencyObject element) =>
        (SurfaceRole)element.GetValue(ScrollbarSurfaceProperty);

    public static void SetScrollbarSurface(DependencyObject element, SurfaceRole value) =>
        element.SetValue(ScrollbarSurfaceProperty, value);

    /// <summary>
    /// Also inherited, but it defaults to Window.
    /// </summary>
    public static readonly DependencyProperty ControlSurfaceProperty =
        DependencyProperty.RegisterAttached(
            "ControlSurface",
            typeof(SurfaceRole),
            typeof(ApplicationTheme),
            new FrameworkPropertyMetadata(SurfaceRole.Window, FrameworkPropertyMetadataOptions.Inherits));

    public static SurfaceRole GetControlSurface(DependencyObject element) =>
        (SurfaceRole)element.GetValue(ControlSurfaceProperty);

    public static void SetControlSurface(DependencyObject element, SurfaceRole value) =>
        element.SetValue(ControlSurfaceProperty, value);

    /// <summary>
    /// Registered with no metadata, so it defaults to null and is not inherited.
    /// </summary>
    public static readonly DependencyProperty NeutralControlBackgroundProperty =
        DependencyProperty.RegisterAttached(
            "NeutralControlBackground",
            typeof(Brush),
            typeof(ApplicationTheme));

    public static Brush? GetNeutralControlBackground(DependencyObject element) =>
        (Brush?)element.GetValue(NeutralControlBackgroundProperty);

    public static void SetNeutralControlBackground(DependencyObject element, Brush? value) =>
        element.SetValue(NeutralControlBackgroundProperty, value);

    /// <summary>
    /// Each name must be a Color in the baseline. Its brush is stored under the name plus "Brush",
    /// for example "accentColor" becomes "accentColorBrush".
    /// </summary>
    static readonly string[] ColorNames =
    [
        "windowBackground",
        "commonBackground",
        "textColor",
        "secondaryTextColor",
        "tertiaryTextColor",
        "accentColor",
        "selectionBackground",
        "controlColor",
        "controlBorderColor"
    ];

    /// <summary>
    /// The dictionary loads once, on first use, and only its keys are read.
    /// </summary>
    static readonly Lazy<ResourceDictionary> SharedBrushDefinitions = new(() => new ResourceDictionary
    {
        Source = new Uri("/DrataFen;component/Theme/Brushes/ThemeBrushes.xaml", UriKind.Relative)
    });

    public static void ApplyResources(ResourceDictionary baseline, bool isDark)
    {
        // Without a running Application nothing is changed.
        if (Application.Current is not Application application) return;
        var desired = new Dictionary<string, object>();
        foreach (string name in ColorNames)
            desired[name + "Brush"] = CreateBrush((Color)baseline[name]!);
        // The helpers read the colour brushes built above from desired, so they must run after the
        // loop. Later writes to the same key replace earlier ones.
        ApplyStateResources(desired);
        ApplyRowResources(desired, isDark);
        ApplyScrollbarResources(desired);
        ApplySystemResources(desired, isDark);
        var changed = new ResourceDictionary();
        foreach (var item in desired) changed.Add(item.Key, item.Value);
        var themed = new ResourceDictionary();
        themed.MergedDictionaries.Add(baseline);
        themed.MergedDictionaries.Add(CreateSharedBrushResources(baseline));
        themed.MergedDictionaries.Add(changed);
        // This assumes the application's resources already have at least one merged dictionary,
        // and it replaces the first one whole.
        application.Resources.MergedDictionaries[0] = themed;
    }

    static ResourceDictionary CreateSharedBrushResources(ResourceDictionary baseline)
    {
        var changed = new ResourceDictionary();
        // Only keys whose baseline value is an unfrozen brush are copied, as clones. Frozen
        // brushes and keys holding other values are left out.
        foreach (object key in SharedBrushDefinitions.Value.Keys)
            if (baseline[key] is Brush source && !source.IsFrozen) changed.Add(key, source.Clone());
        return changed;
    }

    static void ApplyStateResources(Dictionary<string, object> desired)
    {
        var window = (SolidColorBrush)desired["windowBackgroundBrush"];
        var control = (SolidColorBrush)desired["controlColorBrush"];
        var accent = (SolidColorBrush)desired["accentColorBrush"];
        // Several keys share one brush object. A white window with 0.08 gives 255 - 255 × 0.08 =
        // 234.6, rounded to 235 per channel.
        SetStateBrushes(desired, CreateStateBrush(window.Color, 0.08), "MouseOverColorBrush", "MenuItemSelectionFill");
        SetStateBrushes(desired, CreateStateBrush(window.Color, 0.16), "ButtonHoverBrush", "MenuItemPressedFill", "SubMenuHoverRepeatButtonBrush");
        SetStateBrushes(desired, CreateStateBrush(control.Color, 0.10), "TitleBarCapsuleIconButtonHoverBackgroundBrush");
        SetStateBrushes(desired, control, "PushButtonBrush");
        SetStateBrushes(desired, CreateStateBrush(control.Color, 0.06), "PushButtonHoverBrush");
        SetStateBrushes(desired, CreateStateBrush(control.Color, 0.12), "PushButtonPressedBrush");
        // The default button hover moves the accent 12% toward white, and pressed moves it 15%
        // toward black, whatever the theme.
        SetStateBrushes(desired, Mix(accent.Color, Colors.White, 0.12), "DefaultButtonHoverBrush");
        SetStateBrushes(desired, Mix(accent.Color, Colors.Black, 0.15), "DefaultButtonPressedBrush");
        Color text = ((SolidColorBrush)desired["textColorBrush"]).Color;
        // The text colour keeps its RGB at 18% of its alpha. An alpha of 255 gives 45.9, rounded
        // to 46.
        desired["SwitchOffBrush"] = CreateBrush(Color.FromArgb((byte)Math.Round(text.A * 0.18), text.R, text.G, text.B));
    }

    static void ApplyRowResources(Dictionary<string, object> desired, bool dark)
    {
        var control = (SolidColorBrush)desired["controlColorBrush"];
        var border = (SolidColorBrush)desired["controlBorderColorBrush"];
        Color text = ((SolidColorBrush)desired["textColorBrush"]).Color;
        // In a dark theme the selected row is a slightly shifted control colour. In a light theme
        // it is the control brush itself.
        desired["RowSelectedBrush"] = dark ? CreateStateBrush(control.Color, 0.07) : control;
        desired["RowSelectedBorderBrush"] = dark ? CreateStateBrush(border.Color, 0.06) : border;
        // The hover tint is the text colour at a fixed alpha of 10 out of 255.
        desired["RowHoverBrush"] = CreateBrush(Color.FromArgb(10, text.R, text.G, text.B));
    }

    static void ApplyScrollbarResources(Dictionary<string, object> desired)
    {
        AddScrollbarResources(desired, "commonBackground", "ScrollBar");
        AddScrollbarResources(desired, "windowBackground", "AppSidebarScrollBar");
        AddScrollbarResources(desired, "controlColor", "AppControlScrollBar");
        AddScrollbarResources(desired, "windowBackground", "AppWindowScrollBar");
    }

    static void AddScrollbarResources(Dictionary<string, object> desired, string surface, string prefix)
    {
        // The surface must be one of ColorNames. Each prefix gets a background and three thumb
        // brushes shifted 35%, 50% and 15% away from it.
        var background = (SolidColorBrush)desired[surface + "Brush"];
        desired[prefix + "BackgroundBrush"] = background;
        desired[prefix + "ForegroundBrush"] = CreateStateBrush(background.Color, 0.35);
        desired[prefix + "HoverForegroundBrush"] = CreateStateBrush(background.Color, 0.50);
        desired[prefix + "DisabledForegroundBrush"] = CreateStateBrush(background.Color, 0.15);
    }

    static void ApplySystemResources(Dictionary<string, object> desired, bool dark)
    {
        // Each system brush uses the dark or light variant of its fixed colour.
        desired["SystemRedBrush"] = CreateBrush(WindowsSystemColors.System(SystemColor.Red, dark));
        desired["SystemOrangeBrush"] = CreateBrush(WindowsSystemColors.System(SystemColor.Orange, dark));
        desired["SystemGreenBrush"] = CreateBrush(WindowsSystemColors.System(SystemColor.Green, dark));
        desired["SystemGrayBrush"] = CreateBrush(WindowsSystemColors.System(SystemColor.Gray, dark));
    }

    static void SetStateBrushes(Dictionary<string, object> desired, SolidColorBrush brush, params string[] names)
    {
        foreach (string key in names) desired[key] = brush;
    }

    static SolidColorBrush CreateStateBrush(Color color, double amount)
    {
        // This is weighted luminance, with weights that sum to 1000, so 128000 is an average
        // channel of 128. Darker colours move toward white and lighter ones toward black. For
        // example (32, 32, 32) gives 32000 and a target of 255, so an amount of 0.08 gives 32 +
        // 223 × 0.08 = 49.84, rounded to 50. Alpha is kept.
        int target = (299 * color.R + 587 * color.G + 114 * color.B) < 128000 ? 255 : 0;
        return CreateBrush(Color.FromArgb(color.A,
            (byte)Math.Round(color.R + (target - color.R) * amount),
            (byte)Math.Round(color.G + (target - color.G) * amount),
            (byte)Math.Round(color.B + (target - color.B) * amount)));
    }

    /// <summary>
    /// Linear interpolation per channel: an amount of 0 returns color, and 1 returns the RGB of
    /// with. Alpha always comes from color.
    /// </summary>
    static SolidColorBrush Mix(Color color, Color with, double amount) =>
        CreateBrush(Color.FromArgb(color.A,
            (byte)Math.Round(color.R + (with.R - color.R) * amount),
            (byte)Math.Round(color.G + (with.G - color.G) * amount),
            (byte)Math.Round(color.B + (with.B - color.B) * amount)));

    static SolidColorBrush CreateBrush(Color color)
    {
        var brush = new SolidColorBrush(color);
        // A frozen brush cannot be changed and can be shared between threads and keys.
        brush.Freeze();
        return brush;
    }
}
