using Cls.SysInfo;

namespace Cls.Tests;

public class SysInfoTests
{
	/// <summary>
	/// The report uses the Russian texts as keys, so English output is got through the dictionary.
	/// </summary>
	private static string En(string key) => Dictionary.GetValue(key, Dictionary.ELang.En);

	[Fact]
	public void Collect_ReportsThisMachine()
	{
		var report = SysCollector.Collect();

		var problems = report.Find("ПРОБЛЕМЫ");
		Assert.NotNull(problems);
		Assert.Equal(ECardLayout.Problems, problems.Layout);
		Assert.All(problems.Items, p => Assert.NotNull(p.Fix));
		var others = report.Cards.Where(c => c != problems).ToList();
		// Besides problems there are exactly three cards, with their layouts in this order.
		Assert.Equal([ECardLayout.KeyValue, ECardLayout.Table, ECardLayout.Badges], others.Select(c => c.Layout));
		Assert.All(others, c => Assert.NotEmpty(c.Items));
		Assert.Contains(others[0].Items, i => i.ValueArgs?[0] is int n && n == Environment.ProcessorCount);
		// Off Windows the Windows security card still exists, but none of its items can be judged.
		if (!OperatingSystem.IsWindows())
			Assert.All(report.Find("БЕЗОПАСНОСТЬ WINDOWS")!.Items, i => Assert.Equal(EItemState.Unknown, i.State));
	}

	[Fact]
	public void Build_WritesUserProblemsAndEveryCardInTheChosenLanguage()
	{
		var report = SysCollector.Collect();
		// Adds one problem by hand so the problem output can be checked on any machine.
		report.Find("ПРОБЛЕМЫ")!.Items.Add(new SysItem
		{
			Label = "Защита в реальном времени",
			Value = "Вкл.",
			State = EItemState.Bad,
			Hint = "Защитник Windows может удалить или заблокировать файлы софта: отключите защиту в реальном времени",
			Fix = new SysFix { Caption = "Открыть защиту от вирусов", Target = "windowsdefender://threat" },
			Doc = EDocPage.WindowsSecurity
		});

		var text = SysReport.Build(report, "tester", En, SysDocs.EDocLang.En);

		Assert.Contains("User: tester", text);
		Assert.Contains("Problems found: 1", text);
		// Line endings are normalised so the check holds whatever newline the platform writes.
		Assert.Contains("[CRITICAL] Real-time protection: On\n  Windows Defender may delete", text.ReplaceLineEndings("\n"));
		Assert.Contains("Fix: Open virus protection (windowsdefender://threat)", text);
		Assert.Contains("Windows Security: https://galberia.example/docs/en/windows-security", text);
		foreach (var card in report.Cards.Where(c => c.Layout != ECardLayout.Problems))
			Assert.Contains("== " + En(card.Title) + " ==", text);
		// No Cyrillic may remain, so every Russian key used in the report needs an English text.
		Assert.DoesNotMatch("[А-Яа-яЁё]", text);
		// A null user name prints as a dash.
		Assert.Contains("User: —", SysReport.Build(report, null, En, SysDocs.EDocLang.En));
	}

	[Fact]
	public void Summary_SaysNoProblemsOrCountsThem()
	{
		var report = new SysInfoReport();
		report.Cards.Add(new SysCard { Title = "ПРОБЛЕМЫ", Layout = ECardLayout.Problems });
		Assert.Equal("No problems found", SysReport.Summary(report, En));

		report.Cards[0].Items.Add(new SysItem());
		report.Cards[0].Items.Add(new SysItem());
		Assert.Equal("Problems found: 2", SysReport.Summary(report, En));
	}

	[Fact]
	public void Docs_GiveAUrlAndTitleForEveryPageAndLanguage()
	{
		var urls = new HashSet<string>();
		foreach (var lang in Enum.GetValues<SysDocs.EDocLang>())
		{
			var titles = new HashSet<string>();
			foreach (var page in Enum.GetValues<EDocPage>())
			{
				// URLs must be unique across all languages, titles only within one language.
				Assert.True(urls.Add(SysDocs.Url(page, lang)));
				Assert.True(titles.Add(SysDocs.Title(page, lang)));
			}
		}
		Assert.Equal("https://galberia.example/docs/zh/incompatible-software", SysDocs.Url(EDocPage.IncompatibleSoftware, SysDocs.EDocLang.Zh));
		Assert.Equal("Windows 安全中心", SysDocs.Title(EDocPage.WindowsSecurity, SysDocs.EDocLang.Zh));
	}
}
