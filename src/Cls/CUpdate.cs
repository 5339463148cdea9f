using System;
using System.Collections.Generic;

namespace Cls;

public class CUpdate
{
	
	public enum EUpdates
	{
		UpdateDatas
	}
	
	/// <summary>
	/// The first call for a name also stores the current time, so CanUpdate returns false for that
	/// name until the interval has passed.
	/// </summary>
	public void SetUpdate(string name)
	{
		if (!Dictionary.TryGetValue(name, out var info))
		{
			Dictionary.Add(name, new CUpdateObject(name));
			return;
		}
		
		info.LastUpdate = DateTime.UtcNow;
	}
	public bool CanUpdate(string name, double seconds = 10)
	{
		// A name never passed to SetUpdate may update at once.
		if (!Dictionary.TryGetValue(name, out var info))
		{
			return true;
		}
		
		var diff = (DateTime.UtcNow - info.LastUpdate).TotalSeconds;
		if (diff >= seconds)
		{
			return true;
		}
		
		return false;
	}
	
	private Dictionary<string, CUpdateObject> Dictionary { get; set; } = new();
	
	public class CUpdateObject
	{
		public string Name { get; set; } = "";
		public DateTime LastUpdate { get; set; } = DateTime.MinValue;

		public CUpdateObject(string name)
		{
			this.Name = name;
			this.LastUpdate = DateTime.UtcNow;
		}
	}
}
