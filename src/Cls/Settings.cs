using System;
using System.Collections.Generic;
using System.IO;
using Cls.Any;
using Newtonsoft.Json;

namespace Cls;

/// <summary>The user's settings, kept as JSON under Functions.PathBase.</summary>
public class Settings
{
	private static readonly object sync = new();
	private static Settings? instance;

	public static Settings Instance
	{
		get
		{
			lock (sync)
			{
				return instance ??= Load();
			}
		}
	}

	public static string FilePath => Path.Combine(Functions.PathBase, "settings.json");

	public Dictionary.ELang Language { get; set; } = Dictionary.ELang.Ru;
	public Dictionary.EServer Network { get; set; } = Dictionary.EServer.Global;
	public bool IsSelectedServer { get; set; }
	public string Login { get; set; } = "";
	/// <summary>MD5 hex of the password.</summary>
	public string Password { get; set; } = "";
	public double MediaVolume { get; set; } = 0.5;
	/// <summary>0 means Auto.</summary>
	public double UiScale { get; set; }
	/// <summary>Ids of the notices the user asked not to show again.</summary>
	public List<string> DoNotShowAgain { get; set; } = new();

	/// <summary>Safe from any thread: the file is written whole, then moved over the old one.</summary>
	public void Save()
	{
		lock (sync)
		{
			Directory.CreateDirectory(Functions.PathBase);
			var temp = FilePath + ".tmp";
			File.WriteAllText(temp, JsonConvert.SerializeObject(this, Formatting.Indented));
			File.Move(temp, FilePath, true);
		}
	}

	/// <summary>The saved settings, or the defaults when there is no readable file.</summary>
	internal static Settings Load()
	{
		try
		{
			if (File.Exists(FilePath))
			{
				return JsonConvert.DeserializeObject<Settings>(File.ReadAllText(FilePath)) ?? new Settings();
			}
		}
		catch (Exception ex)
		{
			Log.Add("Settings: не удалось прочитать " + FilePath + ". " + ex.Message, Enums.ELogType.Warning);
		}

		return new Settings();
	}
}
