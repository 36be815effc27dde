using System;
using System.Windows;
using Microsoft.Win32;

namespace DrataFen;

/// <summary>
/// Gives the app the light or dark theme that Windows uses for apps, and follows it when the user
/// changes it.
/// </summary>
public static class ThemeService
{
	const string Personalize = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
	static bool? applied;

	/// <summary>
	/// Applies the system's theme now and again whenever it changes. The arguments are the app's
	/// own; none of them chooses a theme.
	/// </summary>
	public static void Start(string[] args)
	{
		Apply();
		// The event comes on a system thread, and the resources belong to the window thread.
		SystemEvents.UserPreferenceChanged += (_, e) =>
		{
			if (e.Category == UserPreferenceCategory.General)
				Application.Current?.Dispatcher.InvokeAsync(Apply);
		};
	}

	static void Apply()
	{
		bool dark = IsDark(Registry.GetValue(Personalize, "AppsUseLightTheme", null));
		// The preference event comes for many changes; the theme is rebuilt only when it differs.
		if (applied == dark) return;
		applied = dark;
		var baseline = new ResourceDictionary
		{
			Source = new Uri(dark ? "/DrataFen;component/DrataFen/Theme/Dark.xaml" : "/DrataFen;component/DrataFen/Theme/Light.xaml", UriKind.Relative)
		};
		// ApplyResources also adds the system colours (SystemRedBrush and the others).
		ApplicationTheme.ApplyResources(baseline, dark);
	}

	/// <summary>
	/// Windows writes AppsUseLightTheme as 0 for dark; with no value (older Windows) apps are
	/// light.
	/// </summary>
	internal static bool IsDark(object? appsUseLightTheme) => appsUseLightTheme is int value && value == 0;
}
