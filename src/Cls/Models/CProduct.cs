using System.Collections.Generic;

namespace Cls;

public class CProduct
{
	public int Id { get; set; }
	public string? NameRu { get; set; }
	public List<CProductPrice>? Prices { get; set; }
	public List<CProductMedia>? Media { get; set; }
	/// <summary>Sold through a reseller: a reseller user buys it on the seller's site.</summary>
	public bool FromReseller { get; set; }
	/// <summary>Markdown.</summary>
	public string? Instruction { get; set; }
}
