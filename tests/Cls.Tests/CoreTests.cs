using Cls.Any;
using Cls.Enums;
using Cls.Errors;

namespace Cls.Tests;

public class CoreTests
{
	[Fact]
	public void Dictionary_GivesTextPerLanguage_AndUnknownKeyAsIs()
	{
		// Loading twice must still give the same lookups, so a second load may not fail or
		// duplicate entries.
		Dictionary.Load();
		Dictionary.Load();
		Assert.Equal("Пароль", Dictionary.GetValue("Пароль", Dictionary.ELang.Ru));
		Assert.Equal("Password", Dictionary.GetValue("Пароль", Dictionary.ELang.En));
		// Chinese has no own text for this key and is expected to fall back to the English one.
		Assert.Equal("Password", Dictionary.GetValue("Пароль", Dictionary.ELang.Zh));
		Assert.Equal("English", Dictionary.GetValue("ChangeLanguage", Dictionary.ELang.Ru));
		Assert.Equal("Русский", Dictionary.GetValue("ChangeLanguage", Dictionary.ELang.En));
		// A key missing from the dictionary comes back unchanged, whatever the language.
		Assert.Equal("нет такого ключа", Dictionary.GetValue("нет такого ключа", Dictionary.ELang.En));
	}

	[Fact]
	public void Settings_SaveAndReload_AndUnreadableFileGivesDefaults()
	{
		var settings = Settings.Instance;
		settings.Language = Dictionary.ELang.En;
		settings.Network = Dictionary.EServer.China;
		settings.Login = "tester";
		settings.Password = Functions.Md5("secret");
		settings.UiScale = 0.9;
		settings.Save();

		var loaded = Settings.Load();
		Assert.Equal(Dictionary.ELang.En, loaded.Language);
		Assert.Equal(Dictionary.EServer.China, loaded.Network);
		Assert.Equal("tester", loaded.Login);
		Assert.Equal(Functions.Md5("secret"), loaded.Password);
		Assert.Equal(0.9, loaded.UiScale);

		// Corrupt JSON must give default settings with an empty login, not an exception.
		File.WriteAllText(Settings.FilePath, "{ not json");
		Assert.Equal("", Settings.Load().Login);
		// Writes a valid file again so later loads in this test process do not read the broken
		// one.
		settings.Save();
	}

	[Fact]
	public void LogBox_WritesEachLineWithTrace_ToEventAndFile()
	{
		var seen = new List<(string, ELogType)>();
		// The event may be raised from another thread, so the list is locked.
		LoggedObject.NewLogDelegate handler = (message, type) => { lock (seen) seen.Add((message, type)); };
		Log.NewLog += handler;
		try
		{
			var box = new LogBox("Root").CloneAs("Init");
			box.Log("первая\nвторая", ELogType.Warning);
		}
		finally
		{
			// Unsubscribes in finally so the static event keeps no handler after this test, even
			// on failure.
			Log.NewLog -= handler;
		}

		// A multi-line message becomes one entry per line, each prefixed with the whole box chain.
		Assert.Contains(("Root -> Init -> первая", ELogType.Warning), seen);
		Assert.Contains(("Root -> Init -> вторая", ELogType.Warning), seen);
		// ReadWrite sharing because the logger may still hold the file open for writing.
		using var reader = new StreamReader(new FileStream(Log.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
		var text = reader.ReadToEnd();
		Assert.Contains("WARN Root -> Init -> первая", text);
	}

	[Fact]
	public void FunctionsError_LogsCodeChain()
	{
		var seen = new List<string>();
		LoggedObject.NewLogDelegate handler = (message, _) => { lock (seen) seen.Add(message); };
		Log.NewLog += handler;
		try
		{
			var inner = new UError(ERequestErrors.ServerApiError, "inner");
			var error = new UError(ECodeErrors.NegativeIfOperatorCheck, "outer", inner);
			Functions.Error(new InvalidOperationException("boom"), error, "не вышло", new LogBox("T"));
		}
		finally
		{
			Log.NewLog -= handler;
		}

		// Error codes follow the message outer first, joined by " > ", and the exception text is
		// included too.
		Assert.Contains(seen, m => m.StartsWith("T -> не вышло [ECodeErrors.NegativeIfOperatorCheck > ERequestErrors.ServerApiError]") && m.Contains("boom"));
	}

	[Fact]
	public void CUpdate_BlocksANameUntilItsIntervalPasses()
	{
		var update = new CUpdate();
		Assert.True(update.CanUpdate("data"));
		update.SetUpdate("data");
		Assert.False(update.CanUpdate("data", 60));
		// An interval of 0 lets the name through right after SetUpdate. Other names are tracked
		// apart.
		Assert.True(update.CanUpdate("data", 0));
		Assert.True(update.CanUpdate("other", 60));
	}

	[Fact]
	public void Md5_IsLowerHexOfUtf8()
	{
		Assert.Equal("5eb65d433a752f20d1da4eb86c784c8a", Functions.Md5("secret"));
	}

	[Theory]
	[InlineData(1, "день")]
	[InlineData(3, "дня")]
	[InlineData(5, "дней")]
	[InlineData(11, "дней")]
	public void DescribeDays_RussianPluralForms(int days, string expected)
	{
		Assert.Equal(expected, Functions.DescribeDays(days, Dictionary.ELang.Ru));
	}

	[Fact]
	public void DescribeDays_EnglishSingularAndPlural()
	{
		Assert.Equal("day", Functions.DescribeDays(1, Dictionary.ELang.En));
		Assert.Equal("days", Functions.DescribeDays(30, Dictionary.ELang.En));
	}

	[Fact]
	public void UserGroup_TesterHoldsNeitherAdminNorDeveloper()
	{
		Assert.False(UserGroup.Tester.HasFlag(UserGroup.Admin));
		Assert.False(UserGroup.Tester.HasFlag(UserGroup.Developer));
		Assert.True((UserGroup.Developer | UserGroup.Admin).HasFlag(UserGroup.Admin));
	}
}
