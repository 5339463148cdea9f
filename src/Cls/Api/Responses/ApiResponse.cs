namespace Cls.Api.Responses;

/// <summary>
/// What every CApi call answers: Success, or the text to show the user. ErrorText is never null
/// ("" on success).
/// </summary>
public class ApiResponse
{
	public bool Success { get; internal set; }
	public string ErrorText { get; internal set; } = "";
}
