/*
 * Fixed sizes for windows, the title bar, caption buttons and list rows. They are exposed both as
 * constants and as GridLength, Thickness and CornerRadius values built from those constants. Each
 * property builds a new value on every read.
 */
using System.Windows;

namespace DrataFen.Theme;

public static class LayoutMetrics
{
    public const double Unit = 8;
    public const double IconSize = 16;
    public const double ControlHeight = 32;
    public const double TitleBarHeight = 54;
    public const double CaptionButtonWidth = 44;
    public const double CaptionButtonHeight = 34;
    /// <summary>
    /// Three caption buttons, 3 × 44 = 132.
    /// </summary>
    public const double CaptionControlsWidth = 3 * CaptionButtonWidth;
    public const double WindowWidth = 540;
    public const double WindowHeight = 600;
    public const double WindowMinWidth = 460;
    public const double WindowMinHeight = 360;
    public const double RowHeight = 48;
    public const double RowGap = 4;
    public const double RowLeading = 16;
    public const double RowTrailing = 14;
    public const double RowSpacing = 12;
    public const double RowIcon = 30;
    public const double RowButton = 22;
    public const double RowMenuButton = 20;
    public const double ListSideInset = 10;
    public const double ListTopGap = RowGap;
    /// <summary>
    /// Twice the row gap, 8.
    /// </summary>
    public const double ListBottomGap = 2 * RowGap;
    public const double RowDot = RowSpacing;
    public const double FadeOpaqueStop = 0.14814814814814814;

    public static GridLength CaptionControlsGridWidth => new(CaptionControlsWidth);
    public static GridLength RowIconGridWidth => new(RowIcon);
    /// <summary>
    /// Half of the 48-unit row height, 24, which gives rows fully rounded ends.
    /// </summary>
    public static CornerRadius RowCornerRadius => new(RowHeight / 2);
    public static Thickness ToolbarInset => new(Unit);
    public static Thickness ToolbarButtonGapRight => new(0, 0, RowGap, 0);
    /// <summary>
    /// The top padding of 54 + 4 = 58 starts the list below the title bar.
    /// </summary>
    public static Thickness ListPadding => new(ListSideInset, TitleBarHeight + ListTopGap, ListSideInset, ListBottomGap);
    public static Thickness RowGapBottom => new(0, 0, 0, RowGap);
    public static Thickness RowContentPadding => new(RowLeading, 0, RowTrailing, 0);
    public static Thickness RowPartGapLeft => new(RowSpacing, 0, 0, 0);
    public static Thickness TitleBarTopInset => new(0, TitleBarHeight, 0, 0);
    /// <summary>
    /// The card sits below the title bar with 8 units on the right and bottom.
    /// </summary>
    public static Thickness PaneCardMargin => new(0, TitleBarHeight, Unit, Unit);
}
