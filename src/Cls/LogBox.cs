using System.Collections.Generic;

namespace Cls;

public class LogBox
{
	private List<string> Trace { get; set; } = [ ];
	
	public LogBox(string startTrace)
	{
		this.Trace.Add(startTrace);
	}
	/// <summary>
	/// The trace is copied, so AddTrace on the clone leaves the source unchanged.
	/// </summary>
	public LogBox(LogBox logBox, string addTrace = "")
	{
		this.Trace = [ ];
		this.Trace.AddRange(logBox.Trace);
		
		if (!string.IsNullOrWhiteSpace(addTrace))
		{
			this.Trace.Add(addTrace.Trim());
		}
	}
	
	//методы
	public LogBox AddTrace(string trace)
	{
		if (!string.IsNullOrWhiteSpace(trace))
		{
			this.Trace.Add(trace.Trim());
		}
		
		return this;
	}
	
	public void Log(string message, Enums.ELogType type = Enums.ELogType.Message)
	{
		var trace = string.Join(" -> ", this.Trace);
		// Each line of a multi-line message is logged separately with the full trace prefix, for
		// example "A -> B -> text".
		var messages = message.Split("\n");
		foreach (var line in messages)
		{
			var msg = trace + " -> " + line;
			Cls.Log.Add(msg, type);
		}
	}
	
	//методы
	public LogBox CloneAs(string addTrace = "")
	{
		return new LogBox(this, addTrace);
	}
}
