using System.Text.RegularExpressions;

namespace Cls.SysInfo;

/// <summary>Pages of the system-check guide on the site, in three languages.</summary>
public static class SysDocs
{
	public enum EDocLang
	{
		Ru,
		En,
		Zh
	}

	// Rows follow EDocPage, columns follow EDocLang.
	private static readonly string[,] Titles =
	{
		{ "Начало работы", "Getting started", "入门" },
		{ "Подготовка Windows", "Preparing Windows", "准备 Windows" },
		{ "Безопасность Windows", "Windows Security", "Windows 安全中心" },
		{ "Несовместимые программы", "Incompatible software", "不兼容的软件" },
		{ "Оверлеи", "Overlays", "叠加层" },
		{ "Финальная проверка", "Final check", "最终检查" },
		{ "Решение проблем", "Troubleshooting", "故障排除" },
	};

	/// <summary>For example WindowsSecurity in En: https://galberia.example/docs/en/windows-security.</summary>
	public static string Url(EDocPage page, EDocLang lang)
		=> "https://galberia.example/docs/" + lang.ToString().ToLowerInvariant() + "/" + Regex.Replace(page.ToString(), "(?<!^)(?=[A-Z])", "-").ToLowerInvariant();

	public static string Title(EDocPage page, EDocLang lang) => Titles[(int)page, (int)lang];
}
