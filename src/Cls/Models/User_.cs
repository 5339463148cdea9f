namespace Cls;

/// <summary>The signed-in user as the API returns it.</summary>
public class User_
{
	public int Id { get; set; }
	public string Username { get; set; } = "";
	/// <summary>"" or null when no e-mail is bound.</summary>
	public string Email { get; set; } = "";
	/// <summary>Bonus balance.</summary>
	public double Balance { get; set; }
	public bool FromReseller { get; set; }
	public string ReferralCode { get; set; } = "";
}
