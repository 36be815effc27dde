using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DrataFen;

public static class Locale
{
	static readonly string[] Languages = ["zh-Hans", "ja", "de", "fr", "es", "vi"];
	static string? loadedLanguage;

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
