/*
 * Maps each SystemColor to a fixed opaque colour, with separate dark and light variants. The Light
 * properties read the light variants, and CloseButtonHover is a single fixed colour.
 */
using System.Windows.Media;

namespace DrataFen.Theme;

public static class WindowsSystemColors
{
	public static Color LightRed => System(SystemColor.Red, dark: false);
	public static Color LightOrange => System(SystemColor.Orange, dark: false);
	public static Color LightGreen => System(SystemColor.Green, dark: false);
	public static Color CloseButtonHover => Color.FromRgb(232, 17, 35);

	/// <summary>
	/// Red, Orange, Green and Blue differ by theme. Any other value, Gray included, gets (142, 142,
	/// 147) in both themes.
	/// </summary>
	public static Color System(SystemColor color, bool dark) => color switch
	{
		SystemColor.Red => dark ? Color.FromRgb(255, 66, 69) : Color.FromRgb(255, 56, 60),
		SystemColor.Orange => dark ? Color.FromRgb(255, 146, 48) : Color.FromRgb(255, 141, 40),
		SystemColor.Green => dark ? Color.FromRgb(48, 209, 88) : Color.FromRgb(52, 199, 89),
		SystemColor.Blue => dark ? Color.FromRgb(0, 145, 255) : Color.FromRgb(0, 136, 255),
		_ => Color.FromRgb(142, 142, 147)
	};
}
