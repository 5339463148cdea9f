namespace Cls;

/// <summary>One period of a product and its price.</summary>
public class CProductPrice
{
	public int Id { get; set; }
	public double Amount { get; set; }
	public string Currency { get; set; } = "";
	/// <summary>Days.</summary>
	public long Duration { get; set; }
}
