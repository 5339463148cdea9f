using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Cls.Errors;

namespace Cls.Any;

public static class Functions
{
	/// <summary>
	/// Folder of the launcher's own files (settings, log, cache). Tests point it at a temp folder.
	/// </summary>
	public static string PathBase { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Galberia");

	public static string PathCache => Path.Combine(PathBase, "cache");

	/// <summary>Lower-case hex MD5 of the UTF-8 text, as the API stores passwords.</summary>
	public static string Md5(string text)
	{
		var hash = MD5.HashData(Encoding.UTF8.GetBytes(text ?? ""));
		return Convert.ToHexString(hash).ToLowerInvariant();
	}

	/// <summary>The calling method's name, for LogBox traces.</summary>
	public static string GetMethodName([CallerMemberName] string name = "")
	{
		return name;
	}

	public static void Error(Exception ex, string message, LogBox log)
	{
		log.Log($"{message}: {ex.GetType().Name}: {ex.Message}", Enums.ELogType.Error);
	}

	public static void Error(Exception ex, UError error, string message, LogBox log)
	{
		log.Log($"{message} [{error.GetUCode()}]: {ex.GetType().Name}: {ex.Message}", Enums.ELogType.Error);
	}

	/// <summary>
	/// The unit word for a number of days: Russian takes день / дня / дней by the number's ending.
	/// </summary>
	public static string DescribeDays(int days, Dictionary.ELang language)
	{
		if (language != Dictionary.ELang.Ru)
		{
			return Math.Abs(days) == 1 ? "day" : "days";
		}

		var n = Math.Abs(days) % 100;
		if (n >= 11 && n <= 14)
		{
			return "дней";
		}

		return (n % 10) switch
		{
			1 => "день",
			2 or 3 or 4 => "дня",
			_ => "дней"
		};
	}
}
