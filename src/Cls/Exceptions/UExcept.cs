using System;
using Cls.Errors;

namespace Cls.Exceptions;

public class UExcept : Exception
{
	public UError Error { get; set; }
	
	//конструкторы
	public UExcept(Enum errorType, string message) : base(message)
	{
		this.Error = new UError(errorType, message, null);
	}
	/// <summary>
	/// This error is passed on to UError. The other constructor passes null.
	/// </summary>
	public UExcept(Enum errorType, string message, UError error) : base(message)
	{
		this.Error = new UError(errorType, message, error);
	}
}
