using System;
using System.IO;
using Cls.Any;
using Cls.Enums;
using NLog;
using NLog.Layouts;
using NLog.Targets;

namespace Cls;

/// <summary>
/// The launcher's log: a file under Functions.PathBase, and the NewLog event for whoever else
/// wants the entries (the app hands them to telemetry).
/// </summary>
public static class Log
{
	public static event LoggedObject.NewLogDelegate? NewLog;

	private static readonly Lazy<Logger> logger = new(CreateLogger);

	public static string FilePath => Path.Combine(Functions.PathBase, "logs", "launcher.log");

	/// <summary>Safe from any thread; a failed write or handler never reaches the caller.</summary>
	public static void Add(string message, ELogType type = ELogType.Message)
	{
		try
		{
			logger.Value.Log(ToLevel(type), message);
		}
		catch
		{
		}

		try
		{
			NewLog?.Invoke(message, type);
		}
		catch
		{
		}
	}

	private static Logger CreateLogger()
	{
		var factory = new LogFactory();
		factory.Setup().LoadConfiguration(builder => builder.ForLogger().WriteTo(new FileTarget("file")
		{
			FileName = Layout.FromMethod(_ => FilePath),
			Layout = "${longdate} ${level:uppercase=true} ${message}",
			Encoding = System.Text.Encoding.UTF8
		}));
		return factory.GetLogger("Launcher");
	}

	private static LogLevel ToLevel(ELogType type) => type switch
	{
		ELogType.Warning => LogLevel.Warn,
		ELogType.Error => LogLevel.Error,
		ELogType.Trace => LogLevel.Trace,
		_ => LogLevel.Info
	};
}
