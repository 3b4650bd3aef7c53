/*
 * Exception types: one carrying an enum message code, one whose message lists characters invalid
 * in file names.
 */
using System;

namespace Dradetor
{
	public class PXException<T> : DradetorException where T : Enum
	{
		public T TMessage { get; private set; }
	}

	public class InvalidFilenameException : DradetorException
	{
		public InvalidFilenameException() : base(XLator.XL(Str.InValidFileChars)+" "+string.Join(' ',PX.GetInvalidChars().Item2)) { }
	}
}
