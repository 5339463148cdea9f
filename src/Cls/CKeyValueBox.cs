using System.Collections.Generic;
using System.Linq;

namespace Cls;

/// <summary>Key-value details of an error, written to the log as one line.</summary>
public class CKeyValueBox
{
	private readonly List<KeyValuePair<string, string?>> items = [];

	public void Add(string key, string? value)
	{
		items.Add(new(key, value));
	}

	public void SaveToLog()
	{
		Log.Add(string.Join("; ", items.Select(i => i.Key + "=" + (i.Value ?? "null"))), Enums.ELogType.Error);
	}
}
