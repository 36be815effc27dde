using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DrataFen;

public static class Locale
{
	static readonly string[] Languages = ["zh-Hans", "ja", "de", "fr", "es", "vi"];
	static string? loadedLanguage;
	const string Strings = "/DrataFen;component/DrataFen/Strings/";

	/// <summary>
	/// Puts the strings of the user's language, when Languages lists it, at the top level of the
	/// application's resources, where Localized looks; English otherwise. The en-US dictionary
	/// stays merged, where English finds it.
	/// </summary>
	public static void Load()
	{
		ResourceDictionary resources = Application.Current.Resources;
		ResourceDictionary? english = resources.MergedDictionaries.FirstOrDefault(dictionary =>
			dictionary.Source?.OriginalString.EndsWith("en-US.xaml", StringComparison.Ordinal) == true);
		if (english == null)
		{
			english = new ResourceDictionary { Source = new Uri(Strings + "en-US.xaml", UriKind.Relative) };
			resources.MergedDictionaries.Add(english);
		}
		ResourceDictionary chosen = english;
		if (Language(CultureInfo.CurrentUICulture) is { } language)
		{
			// A language with no translation built in is shown in English.
			try
			{
				chosen = new ResourceDictionary { Source = new Uri(Strings + language + ".xaml", UriKind.Relative) };
				loadedLanguage = language;
			}
			catch (IOException) { }
		}
		foreach (object key in chosen.Keys)
			resources[key] = chosen[key];
	}

	/// <summary>
	/// The listed language of the culture or of its nearest parent, for example de for de-AT and
	/// zh-Hans for zh-CN; null for any other (English is the default).
	/// </summary>
	internal static string? Language(CultureInfo culture)
	{
		for (CultureInfo each = culture; each.Name.Length > 0; each = each.Parent)
			if (Languages.FirstOrDefault(language => string.Equals(language, each.Name, StringComparison.OrdinalIgnoreCase)) is { } listed)
				return listed;
		return null;
	}

	/// <summary>
	/// Chinese and Japanese sentences are joined without spaces; empty sentences are dropped in all
	/// languages.
	/// </summary>
	public static string JoinSentences(params string[] sentences) => string.Join(
		loadedLanguage is "zh-Hans" or "ja" ? "" : " ", sentences.Where(sentence => sentence.Length > 0));

	public static string Localized(this string key)
	{
		try
		{
			if (Translated(key) is { } translated)
				return translated;
		}
		catch { }
		return key;
	}

	/// <summary>
	/// Kept apart from Localized so that where WPF is absent, the failure to compile this method
	/// is caught there and the key is the answer.
	/// </summary>
	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	static string? Translated(string key)
	{
		// Contains checks only the top-level dictionary, so a key found just in merged
		// dictionaries is not translated; blank translations fall back to the key.
		if (System.Windows.Application.Current.Resources.Contains(key)
		    && Application.Current.TryFindResource(key) is string translated
		    && !string.IsNullOrWhiteSpace(translated))
			return translated;
		return null;
	}

	public static string English(this string key)
	{
		try
		{
			if (InEnglish(key) is { } value)
				return value;
		}
		catch { }
		return key;
	}

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	static string? InEnglish(string key)
	{
		foreach (ResourceDictionary dictionary in Application.Current.Resources.MergedDictionaries)
			if (dictionary.Source?.OriginalString.EndsWith("en-US.xaml", StringComparison.Ordinal) == true 
			    && dictionary[key] is string value && value.Length > 0)
				return value;
		return null;
	}

	public static T SetLocalizedContent<T>(this T o, string key)
	{
		if (o is ContentControl c)
		{
			// The resource reference keeps the content updated when the language dictionary
			// changes.
			try { c.SetResourceReference(ContentControl.ContentProperty, key); } 
			catch { c.Content = key; }
		}
		return o;
	}
}
