using System;
using System.Linq;
using System.Text;

namespace Cls.SysInfo;

/// <summary>The texts made from a report: the panel's verdict and the support report.</summary>
public static class SysReport
{
	public const string ProblemsTitle = "ПРОБЛЕМЫ";

	/// <summary>"Проблем не найдено" or "Найдено проблем: N", translated.</summary>
	public static string Summary(SysInfoReport report, Func<string, string> translate)
	{
		var count = report.Find(ProblemsTitle)?.Items.Count ?? 0;
		return count == 0 ? translate("Проблем не найдено") : string.Format(translate("Найдено проблем: {0}"), count);
	}

	/// <summary>
	/// The plain-text report for support: header, problems with their hint, fix and guide page,
	/// then every other card item by item.
	/// </summary>
	public static string Build(SysInfoReport report, string? username, Func<string, string> translate, SysDocs.EDocLang lang)
	{
		string Text(string key, object[] args)
		{
			if (string.IsNullOrEmpty(key))
				return "";
			var text = translate(key);
			return args == null || args.Length == 0 ? text : string.Format(text, args);
		}

		var sb = new StringBuilder();
		sb.AppendLine(translate("Отчёт диагностики системы"));
		sb.AppendLine(string.Format(translate("Пользователь: {0}"), username ?? "—"));
		sb.AppendLine(string.Format(translate("Время: {0}"), report.CollectedAt.ToString("yyyy-MM-dd HH:mm:ss")));
		sb.AppendLine(Summary(report, translate));

		var problems = report.Find(ProblemsTitle);
		if (problems != null && problems.Items.Count > 0)
		{
			sb.AppendLine().AppendLine("== " + translate("НАЙДЕННЫЕ ПРОБЛЕМЫ") + " ==");
			foreach (var item in problems.Items)
			{
				sb.AppendLine($"- [{translate(item.State == EItemState.Bad ? "КРИТИЧНО" : "ВНИМАНИЕ")}] {Text(item.Label, item.LabelArgs)}: {Text(item.Value, item.ValueArgs)}");
				if (!string.IsNullOrWhiteSpace(item.Hint))
					sb.AppendLine("  " + Text(item.Hint, item.HintArgs));
				if (item.Fix != null)
					sb.AppendLine("  " + string.Format(translate("Исправление: {0} ({1})"), translate(item.Fix.Caption), item.Fix.Target));
				if (item.Doc.HasValue)
					sb.AppendLine($"  {SysDocs.Title(item.Doc.Value, lang)}: {SysDocs.Url(item.Doc.Value, lang)}");
			}
		}

		foreach (var card in report.Cards.Where(card => card.Layout != ECardLayout.Problems))
		{
			var note = string.IsNullOrWhiteSpace(card.Note) ? "" : " (" + Text(card.Note, card.NoteArgs) + ")";
			sb.AppendLine().AppendLine("== " + translate(card.Title) + note + " ==");
			foreach (var item in card.Items)
			{
				var value = card.RawValues ? item.Value : Text(item.Value, item.ValueArgs);
				var extra = string.IsNullOrWhiteSpace(item.Extra) ? "" : "  |  " + translate(item.Extra);
				sb.AppendLine($"{Text(item.Label, item.LabelArgs)}: {value}{extra}");
			}
		}

		return sb.ToString();
	}
}
