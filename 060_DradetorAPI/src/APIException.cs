using System;
using Flux.API;

namespace Dradetor.API
{
	/// <summary>
	/// The Str constructor translates the message through XLator. The DradetorException constructor
	/// keeps the original as the inner exception.
	/// </summary>
	class APIException : Exception
	{
		public APIException(string message) : base (message) { }
		public APIException(string message, Exception inner) : base (message, inner) { }

		internal APIException(Str msg)		: base (XLator.XL(msg)) { }
		internal APIException (DradetorException ex) : base (ex.Message, ex) { }
	}
}
