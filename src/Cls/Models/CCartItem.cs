namespace Cls;

/// <summary>What Buy orders: a price (a product's period) and how many.</summary>
public class CCartItem
{
	public int PriceId { get; set; }
	public int Quantity { get; set; }

	public CCartItem(int priceId, int quantity)
	{
		PriceId = priceId;
		Quantity = quantity;
	}
}
