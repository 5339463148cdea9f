using System;
using System.Collections.Generic;
using System.Linq;

namespace Cls.SysInfo;

/// <summary>
/// One fact of a card. Label, Value and Hint are Dictionary keys (Russian text), formatted with
/// their Args after translation.
/// </summary>
public class SysItem
{
	public string Label { get; set; }
	public object[]? LabelArgs { get; set; }
	public string Value { get; set; }
	public object[]? ValueArgs { get; set; }
	public string? Hint { get; set; }
	public object[]? HintArgs { get; set; }
	public string? Extra { get; set; }
	public EItemState State { get; set; }
	public SysFix? Fix { get; set; }
	public EDocPage? Doc { get; set; }
}

/// <summary>A button that opens a Windows setting: Caption is a Dictionary key, Target a shell target.</summary>
public class SysFix
{
	public string Caption { get; set; }
	public string Target { get; set; }
}

public class SysCard
{
	public string Title { get; set; }
	public string? Note { get; set; }
	public object[]? NoteArgs { get; set; }
	public EItemState NoteState { get; set; }
	public ECardLayout Layout { get; set; }
	public IList<SysItem> Items { get; set; } = new List<SysItem>();

	/// <summary>Values are shown as they are, not looked up in Dictionary.</summary>
	public bool RawValues { get; set; }

	/// <summary>Above this height the card scrolls; 0 means no limit.</summary>
	public double MaxHeight { get; set; }

	/// <summary>Columns of the Badges and Table layouts.</summary>
	public int Columns { get; set; }
}

public class SysInfoReport
{
	public DateTime CollectedAt { get; set; } = DateTime.Now;
	public List<SysCard> Cards { get; } = new();

	public SysCard? Find(string title) => Cards.FirstOrDefault(card => card.Title == title);
}
