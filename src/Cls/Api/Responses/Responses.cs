using System.Collections.Generic;

namespace Cls.Api.Responses;

public class Login : ApiResponse
{
	public string Session { get; set; } = "";
}

public class Registration : ApiResponse
{
	public string Session { get; set; } = "";
}

public class ResetPassword : ApiResponse
{
}

public class ChangeEmail : ApiResponse
{
}

public class ChangePassword : ApiResponse
{
}

public class SetReferralCode : ApiResponse
{
}

public class GetUser : ApiResponse
{
	public User_ User { get; set; }
}

public class GetProducts : ApiResponse
{
	public List<CProduct> Products { get; set; } = new();
}

public class GetPaymentSystems : ApiResponse
{
	public List<CPaymentSystem> PaymentSystems { get; set; } = new();
}

/// <summary>On failure ErrorText is the server's error code (insufficient_balance, price_not_found, …).</summary>
public class Buy : ApiResponse
{
	public BuyResult BuyResult { get; set; }
}

/// <summary>A free order is done; otherwise PaymentUrl is the payment page or the seller's site.</summary>
public class BuyResult
{
	public bool IsFree { get; set; }
	public string PaymentUrl { get; set; } = "";
}

public class ActivateKey : ApiResponse
{
	/// <summary>The product the key gave.</summary>
	public CProduct Product { get; set; }
}

/// <summary>Round trip of the ping request, ms.</summary>
public class CServerPing
{
	public long Ping { get; set; }
}
