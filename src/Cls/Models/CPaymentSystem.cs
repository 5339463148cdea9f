namespace Cls;

/// <summary>A payment method of the checkout; the member names are the API's.</summary>
public class CPaymentSystem
{
	public int id { get; set; }
	public string name { get; set; } = "";
	public string name_en { get; set; } = "";
}
