using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Management;

namespace Cls;

/// <summary>
/// Добавляет домены лаунчера в списки исключений запущенного zapret.
/// </summary>
public static class ZapretFix
{
	public enum EState
	{
		/// <summary>winws.exe не запущен, фичу не показываем.</summary>
		NotRunning,

		/// <summary>Запущен, исключения есть, домены лаунчера в них не попали.</summary>
		NeedFix,

		/// <summary>Все домены уже в списке исключений.</summary>
		AlreadyFixed,

		/// <summary>Запущенный экземпляр доменами не лечится (TCP-секция без hostlist-exclude).</summary>
		Unfixable,

		/// <summary>Процесс найден, файлы исключений — нет. Даём ручную инструкцию.</summary>
		FilesNotFound
	}

	public sealed class ZapretState
	{
		public EState State { get; set; } = EState.NotRunning;

		public bool IsRunning => State != EState.NotRunning;

		public bool CanFix => State == EState.NeedFix;

		public List<string> ExcludeFiles { get; } = [];

		public string ListsDirectory { get; set; }

		/// <summary>Удалось ли получить командную строку winws.</summary>
		public bool CommandLineAvailable { get; set; }
	}

	/// <summary>Домены лаунчера для списка исключений.</summary>
	public static readonly string[] Domains =
	{
		"galberia.example",
		"www.galberia.example",
		"api.galberia.example",
		"api.app.galberia.example",
		"api-app.galberia.example",
		"web.app.galberia.example",
		"files.galberia.example",
		"files-eu.galberia.example",
		"r2.galberia.example",
		"static-cdn.galberia.example",
		"app-static-cdn.galberia.example",
		"public.galberia.example"
	};

	public const string MarkerBegin = "# --- galberia.example launcher: не удалять ---";

	public const string MarkerEnd = "# --- end galberia.example ---";

	private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(12);

	private static readonly TimeSpan WriteRetryDelay = TimeSpan.FromMilliseconds(150);

	private static readonly Regex ExcludePathRegex = new("--hostlist-exclude=(?:\"(?<quoted>[^\"]+)\"|(?<plain>[^\\s\"]+))", RegexOptions.IgnoreCase | RegexOptions.Compiled);

	private static readonly Regex ExecutablePathRegex = new("^\\s*(?:\"(?<quoted>[^\"]+)\"|(?<plain>\\S+))", RegexOptions.Compiled);

	private static readonly Regex TcpFilterRegex = new("--filter-tcp=(?<ports>[^\\s\"]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

	public const string LogPrefix = "[Zapret]";

	private const string ProcessName = "winws";

	private const string ProbeUrl = "https://galberia.example/";

	private const int WriteAttempts = 3;

	/// <summary>
	/// Returns NotRunning if processes cannot be listed or no winws is found. Otherwise Unfixable
	/// outranks FilesNotFound, which outranks the on-disk patch check.
	/// </summary>
	public static ZapretState Detect()
	{
		var state = new ZapretState();
		Log.Add("[Zapret] Detect: старт, права администратора=" + (IsElevated() ? "да" : "нет"));

		Process[] processes;
		try
		{
			processes = Process.GetProcessesByName(ProcessName);
		}
		catch (Exception ex)
		{
			Log.Add("[Zapret] Detect: не удалось перечислить процессы. " + ex.Message, Cls.Enums.ELogType.Error);
			return state;
		}

		if (processes.Length == 0)
		{
			Log.Add("[Zapret] Detect: процесс winws.exe не найден — Zapret не запущен, фичу не показываем");
			return state;
		}

		try
		{
			var commandLines = TryReadCommandLines();
			// True if WMI gave a command line for any winws, not for each process.
			state.CommandLineAvailable = commandLines.Count > 0;

			var excludePaths = new List<string>();
			var hasUnfixableSection = false;
			foreach (var process in processes)
			{
				// A process with no WMI entry falls back to the path of its exe.
				var commandLine = commandLines.GetValueOrDefault(process.Id);
				if (!string.IsNullOrWhiteSpace(commandLine))
				{
					Log.Add($"{LogPrefix} Detect: pid={process.Id} командная строка: {commandLine.Trim()}");
					var paths = ParseExcludeListPaths(commandLine);
					Log.Add($"{LogPrefix} Detect: pid={process.Id} --hostlist-exclude: " + (paths.Count == 0 ? "не найдено" : string.Join(" | ", paths)));
					var exePath = ParseExecutablePath(commandLine);
					foreach (var path in paths)
					{
						var resolved = ResolveExcludePath(path, exePath);
						if (resolved == null)
						{
							Log.Add("[Zapret] Detect: путь " + path + " не удалось привязать к папке zapret — пропускаем", Cls.Enums.ELogType.Warning);
							continue;
						}

						// Rooted paths come back unchanged, so only relative paths that were
						// expanded are logged.
						if (!string.Equals(resolved, path, StringComparison.OrdinalIgnoreCase))
						{
							Log.Add($"{LogPrefix} Detect: относительный путь {path} развёрнут в {resolved}");
						}

						excludePaths.Add(resolved);
					}

					if (HasUnexcludableTcpSection(commandLine))
					{
						hasUnfixableSection = true;
						Log.Add($"{LogPrefix} Detect: pid={process.Id} есть TCP-секция на 443 без hostlist-exclude — стратегия доменами не лечится", Cls.Enums.ELogType.Warning);
					}

					// Once a command line is known, the exe-path fallback is skipped, even if it
					// held no exclude paths.
					continue;
				}

				Log.Add($"{LogPrefix} Detect: pid={process.Id} командная строка недоступна, откат на путь к exe", Cls.Enums.ELogType.Warning);
				var fallback = TryDeriveExcludeFile(process);
				if (fallback != null)
				{
					excludePaths.Add(fallback);
				}
			}

			// Duplicates are removed, and "-user" lists replace all others whenever at least one
			// exists.
			state.ExcludeFiles.AddRange(PreferUserLists(excludePaths));
			if (state.ExcludeFiles.Count > 0)
			{
				// Only the folder of the first file is reported.
				state.ListsDirectory = Path.GetDirectoryName(state.ExcludeFiles[0]);
			}

			// Unfixable is checked first, so it wins even when the exclude files are already
			// patched.
			if (hasUnfixableSection)
			{
				state.State = EState.Unfixable;
			}
			else if (state.ExcludeFiles.Count == 0)
			{
				state.State = EState.FilesNotFound;
			}
			else
			{
				// AlreadyFixed needs every file to hold every domain. A missing or unreadable file
				// counts as unpatched.
				var patched = state.ExcludeFiles.Count(IsAlreadyPatched);
				state.State = patched == state.ExcludeFiles.Count ? EState.AlreadyFixed : EState.NeedFix;
			}

			Log.Add($"{LogPrefix} Detect: итог state={state.State} процессов={processes.Length} файлов={state.ExcludeFiles.Count} cmdline={state.CommandLineAvailable} lists={state.ListsDirectory ?? "нет"}");
			if (state.ExcludeFiles.Count > 0)
			{
				Log.Add("[Zapret] Detect: файлы исключений: " + string.Join(" | ", state.ExcludeFiles));
			}
		}
		catch (Exception ex)
		{
			// Any parsing failure is shown as FilesNotFound, so the user gets the manual
			// instructions.
			Log.Add($"{LogPrefix} Detect: разбор не удался, показываем ручную инструкцию. {ex}", Cls.Enums.ELogType.Error);
			state.State = EState.FilesNotFound;
		}
		finally
		{
			foreach (var process in processes)
			{
				try { process.Dispose(); } catch { }
			}
		}

		return state;
	}

	/// <summary>
	/// Все домены уже есть в файле исключений на диске.
	/// </summary>
	private static bool IsAlreadyPatched(string path)
	{
		try
		{
			if (!File.Exists(path))
			{
				Log.Add($"{LogPrefix} файла исключений нет на диске: {path}", Cls.Enums.ELogType.Warning);
				return false;
			}

			var missingOnDisk = GetMissingDomains(File.ReadAllText(path));
			Log.Add($"{LogPrefix} {path}: не хватает доменов — {(missingOnDisk.Count == 0 ? "ни одного" : string.Join(", ", missingOnDisk))}");
			return missingOnDisk.Count == 0;
		}
		catch (Exception ex)
		{
			Log.Add($"{LogPrefix} не удалось прочитать {path}. {ex.Message}", Cls.Enums.ELogType.Error);
			return false;
		}
	}

	private static bool IsElevated()
	{
		try
		{
			using var identity = WindowsIdentity.GetCurrent();
			return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
		}
		catch
		{
			return false;
		}
	}

	/// <summary>Из всех найденных файлов исключений берём пользовательские, если они есть.</summary>
	private static IEnumerable<string> PreferUserLists(IEnumerable<string> paths)
	{
		// Example: "lists\list-exclude.txt" and "lists\list-exclude-user.txt" give only the
		// second. The check is on the file name without extension and ignores case.
		var distinct = paths
			.Where(p => !string.IsNullOrWhiteSpace(p))
			.Select(p => p.Trim())
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.ToList();

		var userLists = distinct
			.Where(p => Path.GetFileNameWithoutExtension(p).EndsWith("-user", StringComparison.OrdinalIgnoreCase))
			.ToList();

		return userLists.Count > 0 ? userLists : distinct;
	}

	/// <summary>
	/// Запасной вариант: файл исключений ищется на уровень выше каталога winws.exe:
	///   bin\winws.exe -> lists\list-exclude-user.txt
	/// </summary>
	private static string TryDeriveExcludeFile(Process process)
	{
		try
		{
			// MainModule can throw for a process with higher rights. The catch below turns that
			// into null.
			var exePath = process.MainModule?.FileName;
			if (string.IsNullOrWhiteSpace(exePath))
			{
				Log.Add($"{LogPrefix} фолбэк: путь к winws.exe пуст (pid={process.Id})", Cls.Enums.ELogType.Warning);
				return null;
			}

			var directory = Path.GetDirectoryName(exePath);
			var parent = Path.GetDirectoryName(directory);
			if (string.IsNullOrWhiteSpace(parent))
			{
				Log.Add("[Zapret] фолбэк: не удалось подняться на уровень выше " + exePath, Cls.Enums.ELogType.Warning);
				return null;
			}

			// Example: "C:\zapret\bin\winws.exe" gives "C:\zapret\lists\list-exclude-user.txt".
			// Only an existing file is returned.
			var candidate = Path.Combine(parent, "lists", "list-exclude-user.txt");
			var exists = File.Exists(candidate);
			Log.Add($"{LogPrefix} фолбэк по {exePath}: кандидат {candidate} — {(exists ? "есть" : "нет на диске")}");
			return exists ? candidate : null;
		}
		catch (Exception ex)
		{
			Log.Add($"{LogPrefix} фолбэк: путь winws недоступен (pid={process.Id}). {ex.Message}. Нужен запуск лаунчера от администратора", Cls.Enums.ELogType.Warning);
			return null;
		}
	}

	/// <summary>
	/// Командные строки запущенных winws, полученные через WMI.
	/// Ключ словаря — PID процесса.
	/// </summary>
	private static Dictionary<int, string> TryReadCommandLines()
	{
		var result = new Dictionary<int, string>();
		var returned = 0;
		var empty = 0;
		try
		{
			using var searcher = new ManagementObjectSearcher("SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name = 'winws.exe'");
			foreach (ManagementBaseObject item in searcher.Get())
			{
				using (item)
				{
					returned++;
					var commandLine = item["CommandLine"]?.ToString();
					if (string.IsNullOrWhiteSpace(commandLine))
					{
						// An empty command line is counted on its own so the log can report a
						// rights mismatch.
						empty++;
						continue;
					}

					// ProcessId arrives boxed as uint. Any other type is skipped.
					if (item["ProcessId"] is not uint pid)
					{
						continue;
					}

					result[(int)pid] = commandLine;
				}
			}

			Log.Add($"{LogPrefix} WMI: процессов {returned}, командных строк получено {result.Count}" +
				(empty > 0 ? $", пустых {empty} — winws запущен с правами выше, чем лаунчер" : ""),
				empty > 0 ? Cls.Enums.ELogType.Warning : Cls.Enums.ELogType.Message);
		}
		catch (Exception ex)
		{
			Log.Add("[Zapret] WMI недоступен, откат на MainModule. " + ex.Message, Cls.Enums.ELogType.Warning);
		}

		return result;
	}

	/// <summary>
	/// Пути из всех аргументов --hostlist-exclude=, в порядке появления.
	/// Поддерживает пути в кавычках и без.
	/// </summary>
	public static IReadOnlyList<string> ParseExcludeListPaths(string commandLine)
	{
		var result = new List<string>();
		if (string.IsNullOrWhiteSpace(commandLine))
		{
			return result;
		}

		// A quoted value may contain spaces. An unquoted value ends at the first whitespace or
		// quote. Example: --hostlist-exclude="C:\my lists\a.txt" gives C:\my lists\a.txt.
		foreach (Match match in ExcludePathRegex.Matches(commandLine))
		{
			var path = match.Groups["quoted"].Success ? match.Groups["quoted"].Value : match.Groups["plain"].Value;
			if (!string.IsNullOrWhiteSpace(path))
			{
				result.Add(path.Trim());
			}
		}

		return result;
	}

	/// <summary>Первый токен командной строки — путь к исполняемому файлу, в кавычках или без.</summary>
	public static string ParseExecutablePath(string commandLine)
	{
		if (string.IsNullOrWhiteSpace(commandLine))
		{
			return null;
		}

		// Leading whitespace is skipped. An unquoted path is cut at its first whitespace.
		var match = ExecutablePathRegex.Match(commandLine);
		if (!match.Success)
		{
			return null;
		}

		var path = match.Groups["quoted"].Success ? match.Groups["quoted"].Value : match.Groups["plain"].Value;
		return string.IsNullOrWhiteSpace(path) ? null : path;
	}

	/// <summary>
	/// Абсолютный путь как есть.
	/// Относительный — сначала от каталога выше winws.exe, затем от каталога самого winws.exe.
	/// Если ни одна из баз не даёт существующего файла — null, не угадываем.
	/// </summary>
	public static string ResolveExcludePath(string path, string winwsExePath)
	{
		if (string.IsNullOrWhiteSpace(path))
		{
			return null;
		}

		var trimmed = path.Trim();
		// A rooted path is returned without checking that the file exists.
		if (Path.IsPathRooted(trimmed))
		{
			return trimmed;
		}

		var binDirectory = string.IsNullOrWhiteSpace(winwsExePath) ? null : Path.GetDirectoryName(winwsExePath);
		if (string.IsNullOrWhiteSpace(binDirectory))
		{
			return null;
		}

		// Order matters: the folder above bin comes first. Example: bin "C:\zapret\bin" and
		// "lists\x.txt" try "C:\zapret\lists\x.txt", then "C:\zapret\bin\lists\x.txt".
		var bases = new[]
		{
			Path.GetDirectoryName(binDirectory),
			binDirectory
		};
		foreach (var basePath in bases)
		{
			if (string.IsNullOrWhiteSpace(basePath))
			{
				continue;
			}

			string candidate;
			try
			{
				// GetFullPath collapses ".." segments. A path it rejects skips that base only.
				candidate = Path.GetFullPath(Path.Combine(basePath, trimmed));
			}
			catch
			{
				continue;
			}

			if (File.Exists(candidate))
			{
				return candidate;
			}
		}

		return null;
	}

	/// <summary>
	/// Секция с портом 443 по TCP, у которой нет ни hostlist-exclude, ни hostlist, ни ipset.
	/// Доменами её не вылечить.
	/// </summary>
	public static bool HasUnexcludableTcpSection(string commandLine)
	{
		if (string.IsNullOrWhiteSpace(commandLine))
		{
			return false;
		}

		// Each piece between "--new" tokens is treated as one strategy section.
		foreach (var section in commandLine.Split(new[] { "--new" }, StringSplitOptions.None))
		{
			if (!MentionsHttpsPort(section))
			{
				continue;
			}

			// A section limited to hostlists or ipsets only touches listed targets, so launcher
			// domains are not affected by it.
			var limitedByTarget = section.IndexOf("--hostlist=", StringComparison.OrdinalIgnoreCase) >= 0
				|| section.IndexOf("--hostlist-domains=", StringComparison.OrdinalIgnoreCase) >= 0
				|| section.IndexOf("--ipset=", StringComparison.OrdinalIgnoreCase) >= 0;
			if (limitedByTarget)
			{
				continue;
			}

			var hasExclude = section.IndexOf("--hostlist-exclude=", StringComparison.OrdinalIgnoreCase) >= 0;
			if (!hasExclude)
			{
				return true;
			}
		}

		return false;
	}

	private static bool MentionsHttpsPort(string section)
	{
		// Only the first --filter-tcp in a section is examined.
		var match = TcpFilterRegex.Match(section);
		if (!match.Success)
		{
			return false;
		}

		// Ports are a comma list of single ports or "from-to" ranges. Example: "80,443" and
		// "1-1000" match, "4430" does not.
		foreach (var raw in match.Groups["ports"].Value.Split(','))
		{
			var token = raw.Trim();
			if (token == "443")
			{
				return true;
			}

			var range = token.Split('-');
			if (range.Length == 2
				&& int.TryParse(range[0], out var from)
				&& int.TryParse(range[1], out var to)
				&& from <= 443 && 443 <= to)
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>Домены, отсутствующие в содержимом файла, в порядке списка.</summary>
	public static IReadOnlyList<string> GetMissingDomains(string content)
	{
		var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		if (!string.IsNullOrEmpty(content))
		{
			// Trim also strips the "\r" of CRLF lines. Each non-comment line is compared whole and
			// ignores case.
			foreach (var raw in content.Split('\n'))
			{
				var line = raw.Trim();
				if (line.Length == 0 || line.StartsWith("#"))
				{
					continue;
				}

				present.Add(line);
			}
		}

		// Null or empty content reports every domain as missing. The result follows the order of
		// Domains.
		return Domains.Where(domain => !present.Contains(domain)).ToList();
	}

	/// <summary>
	/// Новое содержимое файла, или null, если patch не нужен.
	/// Если блок лаунчера уже есть, недостающие домены дописываются перед его концом,
	/// иначе в конец файла добавляется новый блок с недостающими доменами.
	/// </summary>
	public static string BuildPatchedContent(string existingContent)
	{
		var missing = GetMissingDomains(existingContent);
		// Null tells callers there is nothing to write.
		if (missing.Count == 0)
		{
			return null;
		}

		var content = existingContent ?? string.Empty;
		var sb = new StringBuilder();
		var endIndex = content.IndexOf(MarkerEnd, StringComparison.Ordinal);
		// Both markers must be present. Missing domains go before the first end marker found.
		if (content.IndexOf(MarkerBegin, StringComparison.Ordinal) >= 0 && endIndex >= 0)
		{
			sb.Append(content, 0, endIndex);
			foreach (var domain in missing)
			{
				sb.Append(domain).Append("\r\n");
			}

			sb.Append(content, endIndex, content.Length - endIndex);
			return sb.ToString();
		}

		sb.Append(content);
		// Adds a newline so the begin marker starts on its own line. Example: "a.com" becomes
		// "a.com\r\n" followed by the block.
		if (content.Length > 0 && !content.EndsWith("\n"))
		{
			sb.Append("\r\n");
		}

		sb.Append(MarkerBegin).Append("\r\n");
		foreach (var domain in missing)
		{
			sb.Append(domain).Append("\r\n");
		}

		sb.Append(MarkerEnd).Append("\r\n");
		return sb.ToString();
	}

	/// <summary>
	/// Stops at the first failing file. Files before it stay patched and are listed in
	/// PatchedFiles, while Success stays false.
	/// </summary>
	public static ApplyResult Apply(ZapretState state)
	{
		var result = new ApplyResult();
		if (state.ExcludeFiles.Count == 0)
		{
			result.Error = "Файлы исключений Zapret не найдены";
			Log.Add("[Zapret] Apply: нечего править, файлы исключений не найдены", Cls.Enums.ELogType.Warning);
			return result;
		}

		Log.Add($"{LogPrefix} Apply: старт, файлов {state.ExcludeFiles.Count}");
		foreach (var path in state.ExcludeFiles)
		{
			try
			{
				// Content is re-read from disk, so a file changed since Detect is patched from its
				// current text.
				var existing = File.Exists(path) ? File.ReadAllText(path) : string.Empty;
				var patched = BuildPatchedContent(existing);
				if (patched == null)
				{
					Log.Add("[Zapret] Apply: " + path + " уже содержит все наши домены, пропускаем");
					continue;
				}

				// An existing .bak is never overwritten, so it keeps the text from before the
				// first patch. A failed backup is only logged and the write still goes ahead.
				CreateBackupIfMissing(path);
				WriteWithRetry(path, patched);
				result.Changed = true;
				result.PatchedFiles.Add(path);
				Log.Add("[Zapret] Apply: обновлён " + path);
			}
			catch (Exception ex)
			{
				result.Error = ex.Message;
				Log.Add($"{LogPrefix} Apply: не удалось записать {path}. {ex.Message}", Cls.Enums.ELogType.Error);
				return result;
			}
		}

		result.Success = true;
		Log.Add($"{LogPrefix} Apply: готово, изменено файлов {result.PatchedFiles.Count}");
		return result;
	}

	private static void CreateBackupIfMissing(string path)
	{
		try
		{
			if (!File.Exists(path))
			{
				return;
			}

			var backupPath = path + ".bak";
			if (File.Exists(backupPath))
			{
				return;
			}

			File.Copy(path, backupPath);
		}
		catch (Exception ex)
		{
			Log.Add($"{LogPrefix} бэкап {path} не создан: {ex.Message}", Cls.Enums.ELogType.Warning);
		}
	}

	private static void WriteWithRetry(string path, string content)
	{
		// No byte order mark is written, so the first line starts with its own text.
		var utf8 = new UTF8Encoding(false);
		Exception last = null;
		for (var attempt = 0; attempt < WriteAttempts; attempt++)
		{
			try
			{
				// FileMode.Create truncates the file. FileShare.Read lets readers open it during
				// the write.
				using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
				using var writer = new StreamWriter(stream, utf8);
				writer.Write(content);
				return;
			}
			catch (IOException ex)
			{
				last = ex;
				Thread.Sleep(WriteRetryDelay);
			}
			catch (UnauthorizedAccessException ex)
			{
				last = ex;
				Thread.Sleep(WriteRetryDelay);
			}
		}

		throw last ?? new IOException("Не удалось записать " + path);
	}

	/// <summary>Откат назад: убрать только наш блок, остальное не трогать.</summary>
	public static ApplyResult Revert(ZapretState state)
	{
		var result = new ApplyResult();
		// Backups are not used. Only the launcher block is cut out. Files without it are skipped
		// and not listed.
		foreach (var path in state.ExcludeFiles)
		{
			try
			{
				if (!File.Exists(path))
				{
					continue;
				}

				var reverted = RemoveOurBlock(File.ReadAllText(path));
				if (reverted == null)
				{
					continue;
				}

				WriteWithRetry(path, reverted);
				result.Changed = true;
				result.PatchedFiles.Add(path);
			}
			catch (Exception ex)
			{
				result.Error = ex.Message;
				Log.Add($"{LogPrefix} Revert: не удалось записать {path}. {ex.Message}", Cls.Enums.ELogType.Error);
				return result;
			}
		}

		result.Success = true;
		return result;
	}

	/// <summary>Новое содержимое без блока лаунчера, или null, если блока нет. Текст после блока не трогается.</summary>
	public static string RemoveOurBlock(string content)
	{
		if (string.IsNullOrEmpty(content))
		{
			return null;
		}

		var begin = content.IndexOf(MarkerBegin, StringComparison.Ordinal);
		if (begin < 0)
		{
			return null;
		}

		// The search starts at the begin marker, so an earlier stray end marker is ignored. Only
		// the first block is removed.
		var end = content.IndexOf(MarkerEnd, begin, StringComparison.Ordinal);
		if (end < 0)
		{
			return null;
		}

		var past = end + MarkerEnd.Length;
		// Line breaks right after the end marker are removed too, including blank lines that
		// follow the block.
		while (past < content.Length && (content[past] == '\r' || content[past] == '\n'))
		{
			past++;
		}

		return content.Substring(0, begin) + content.Substring(past);
	}

	/// <summary>
	/// Проверка доступности сайта: любой полученный ответ считается успехом.
	/// Отдельный хендлер без пула соединений и запрос с закрытием соединения,
	/// чтобы не переиспользовать соединение из кэша.
	/// </summary>
	public static async Task<bool> ProbeAsync()
	{
		try
		{
			using var handler = new SocketsHttpHandler
			{
				PooledConnectionLifetime = TimeSpan.Zero,
				AllowAutoRedirect = true,
				MaxAutomaticRedirections = 5
			};
			using var client = new HttpClient(handler) { Timeout = ProbeTimeout };
			using var request = new HttpRequestMessage(HttpMethod.Get, ProbeUrl);
			request.Headers.ConnectionClose = true;
			var started = Stopwatch.StartNew();

			// Only the headers are awaited. The body is never read.
			using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
			Log.Add($"{LogPrefix} Probe: {(int)response.StatusCode} {ProbeUrl} за {started.ElapsedMilliseconds} мс");
			return true;
		}
		catch (Exception ex)
		{
			Log.Add($"{LogPrefix} Probe: соединение не установлено. {ex.GetType().Name}: {ex.Message}", Cls.Enums.ELogType.Warning);
			return false;
		}
	}

	public sealed class ApplyResult
	{
		public bool Success { get; set; }

		public bool Changed { get; set; }

		public List<string> PatchedFiles { get; } = [];

		public string Error { get; set; }
	}
}
