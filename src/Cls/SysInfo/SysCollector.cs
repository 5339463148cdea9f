using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Cls.SysInfo;

/// <summary>
/// Collects the system check of the machine it runs on. It lists processes and reads the
/// registry, so call it off the UI thread.
/// </summary>
public static class SysCollector
{
	public static SysInfoReport Collect()
	{
		var problems = new List<SysItem>();

		var system = new SysCard { Title = "СИСТЕМА", Layout = ECardLayout.KeyValue };
		system.Items.Add(Fact("ОС", "{0}", RuntimeInformation.OSDescription));
		system.Items.Add(Fact("Архитектура", "{0}", RuntimeInformation.OSArchitecture));
		system.Items.Add(Fact("Логические процессоры", "{0}", Environment.ProcessorCount));
		system.Items.Add(Fact("Оперативная память", "{0} ГБ", Math.Round(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1073741824.0, 1)));
		system.Items.Add(Fact("Права администратора", Environment.IsPrivilegedProcess ? "Да" : "Нет"));

		// null: not Windows, the registry cannot answer.
		bool? defender = null, smartScreen = null, uac = null;
		if (OperatingSystem.IsWindows())
		{
			defender = !(Reg(@"SOFTWARE\Policies\Microsoft\Windows Defender\Real-Time Protection", "DisableRealtimeMonitoring") is 1
				|| Reg(@"SOFTWARE\Microsoft\Windows Defender\Real-Time Protection", "DisableRealtimeMonitoring") is 1);
			smartScreen = !(Reg(@"SOFTWARE\Policies\Microsoft\Windows\System", "EnableSmartScreen") is 0
				|| Reg(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer", "SmartScreenEnabled") is "Off");
			uac = Reg(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "EnableLUA") is not 0;
		}

		var security = new SysCard { Title = "БЕЗОПАСНОСТЬ WINDOWS", Layout = ECardLayout.Table, Columns = 1 };
		var realtime = Switch("Защита в реальном времени", defender, EItemState.Bad);
		var smart = Switch("SmartScreen", smartScreen, EItemState.Warn);
		security.Items.Add(realtime);
		security.Items.Add(smart);
		security.Items.Add(Switch("Контроль учётных записей (UAC)", uac, EItemState.Neutral));
		if (defender == true)
			problems.Add(Problem(realtime, "Защитник Windows может удалить или заблокировать файлы софта: отключите защиту в реальном времени",
				"Открыть защиту от вирусов", "windowsdefender://threat", EDocPage.WindowsSecurity));
		if (smartScreen == true)
			problems.Add(Problem(smart, "SmartScreen может заблокировать запуск софта: отключите проверку приложений и файлов",
				"Открыть управление приложениями", "windowsdefender://appbrowser", EDocPage.WindowsSecurity));

		var zapret = ZapretFix.Detect();
		var software = new SysCard { Title = "НЕСОВМЕСТИМЫЕ ПРОГРАММЫ", Layout = ECardLayout.Badges, Columns = 2 };
		var winws = new SysItem { Label = "Zapret", Value = zapret.IsRunning ? "winws.exe" : "OK", State = EItemState.Good, Hint = "Zapret не запущен" };
		software.Items.Add(winws);
		if (zapret.State == ZapretFix.EState.AlreadyFixed)
			winws.Hint = "Zapret запущен, домены лаунчера уже в исключениях";
		else if (zapret.State == ZapretFix.EState.Unfixable)
			problems.Add(Problem(winws, "Стратегия Zapret не поддерживает исключения: закройте Zapret на время работы лаунчера",
				"Открыть диспетчер задач", "taskmgr.exe", EDocPage.IncompatibleSoftware, EItemState.Bad));
		else if (zapret.IsRunning)
			problems.Add(Problem(winws, "Zapret может мешать загрузкам: добавьте домены лаунчера в его исключения или закройте его",
				zapret.ListsDirectory != null ? "Открыть папку списков Zapret" : "Открыть диспетчер задач", zapret.ListsDirectory ?? "taskmgr.exe",
				EDocPage.IncompatibleSoftware, EItemState.Warn));

		var report = new SysInfoReport();
		report.Cards.Add(new SysCard
		{
			Title = SysReport.ProblemsTitle,
			Layout = ECardLayout.Problems,
			Items = problems,
			NoteState = problems.Any(p => p.State == EItemState.Bad) ? EItemState.Bad : problems.Count > 0 ? EItemState.Warn : EItemState.Good
		});
		report.Cards.AddRange([system, security, software]);
		Log.Add($"[SysInfo] проверка системы: проблем {problems.Count}");
		return report;
	}

	private static SysItem Fact(string label, string value, params object[] args)
		=> new() { Label = label, Value = value, ValueArgs = args.Length == 0 ? null : args };

	/// <summary>An on/off setting; on gives onState, off gives Good, no answer gives Unknown.</summary>
	private static SysItem Switch(string label, bool? on, EItemState onState) => on switch
	{
		null => new SysItem { Label = label, Value = "Неизвестно", State = EItemState.Unknown, Hint = "Проверяется только в Windows" },
		true => new SysItem { Label = label, Value = "Вкл.", State = onState },
		false => new SysItem { Label = label, Value = "Выкл.", State = onState == EItemState.Neutral ? EItemState.Neutral : EItemState.Good },
	};

	private static SysItem Problem(SysItem item, string hint, string caption, string target, EDocPage doc, EItemState? state = null)
	{
		item.Hint = hint;
		item.Fix = new SysFix { Caption = caption, Target = target };
		item.Doc = doc;
		item.State = state ?? item.State;
		return item;
	}

	[SupportedOSPlatform("windows")]
	private static object Reg(string key, string name) => Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + key, name, null);
}
