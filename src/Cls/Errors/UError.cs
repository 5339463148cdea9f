using System;

namespace Cls.Errors;

/// <summary>An error code with its message, and the error it wraps, if any.</summary>
public class UError
{
	public Enum Code { get; }
	public string Message { get; }
	public UError? Inner { get; }

	public UError(Enum errorType, string message, UError? inner = null)
	{
		Code = errorType;
		Message = message;
		Inner = inner;
	}

	/// <summary>The chain of codes from this error to the innermost, e.g. "EInit.Exception > ERequestErrors.ServerApiError".</summary>
	public string GetUCode()
	{
		var code = Code.GetType().Name + "." + Code;
		return Inner == null ? code : code + " > " + Inner.GetUCode();
	}
}
