using System;
using System.Collections.Generic;
using System.IO;

namespace Cls;

/// <summary>
/// Interface texts. A key is the Russian text itself, or a service key such as "ChangeLanguage".
/// The data file (Data/dictionary.tsv) has a line per key: key, tab, English, and for a service
/// key a tab and its Russian text. There is no Chinese data: Zh gets the English.
/// </summary>
public class Dictionary
{
	public enum ELang
	{
		Ru,
		En,
		Zh
	}

	public enum EServer
	{
		Global,
		China,
		GlobalMirror,
		ChinaMirror,
		staging
	}

	private static readonly object sync = new();
	private static Dictionary<string, string>? english;
	private static Dictionary<string, string>? russian;

	/// <summary>Reads the data file once; later calls do nothing.</summary>
	public static void Load()
	{
		lock (sync)
		{
			if (english != null)
			{
				return;
			}

			var en = new Dictionary<string, string>();
			var ru = new Dictionary<string, string>();
			using var stream = typeof(Dictionary).Assembly.GetManifestResourceStream("Cls.dictionary.tsv")!;
			using var reader = new StreamReader(stream);
			while (reader.ReadLine() is { } line)
			{
				var parts = line.Split('\t');
				if (parts.Length < 2 || parts[0].Length == 0)
				{
					continue;
				}

				en[Unescape(parts[0])] = Unescape(parts[1]);
				if (parts.Length > 2)
				{
					ru[Unescape(parts[0])] = Unescape(parts[2]);
				}
			}

			russian = ru;
			english = en;
		}
	}

	/// <summary>The text for the language; an unknown key comes back as it is.</summary>
	public static string GetValue(string key, ELang language)
	{
		Load();
		var table = language == ELang.Ru ? russian! : english!;
		return table.TryGetValue(key, out var value) ? value : key;
	}

	private static string Unescape(string text) => text.Replace("\\n", "\n").Replace("\\t", "\t");
}
