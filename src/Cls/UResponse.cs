using Cls.Errors;

namespace Cls;

/// <summary>The result of an operation: success, or the error that stopped it.</summary>
public class UResponse
{
	public bool IsSuccess { get; set; }
	public UError? Error { get; }

	public UResponse()
	{
	}

	public UResponse(UError error)
	{
		Error = error;
	}
}

public class UResponse<T> : UResponse
{
	public T Response { get; }

	public UResponse(T response)
	{
		Response = response;
		IsSuccess = true;
	}

	public UResponse(UError error) : base(error)
	{
	}
}
