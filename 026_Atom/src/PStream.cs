/*
 * Wraps a TextReader as a character source with one character of pushback, so the tokenizer can
 * look one character ahead; end of input comes back as '\0'.
 */
using System;

namespace Atom
{
	public class PStream:IDisposable
	{

		System.IO.TextReader mReader;
		char mchPushed;
		bool miPushedBack = false;

		public PStream( System.IO.TextReader reader )
		{
			mReader = reader;
		}

		public char Next()
		{
			if( miPushedBack )
			{
				miPushedBack = false;
				return mchPushed;
			}

			int c = mReader.Read();
			if( c == -1 )
				return '\0';

			return (char)c;
		}

		public void Pushback( char ch )
		{
			miPushedBack = true;
			mchPushed = ch;
		}

		public void Dispose()
		{
			if( mReader != null )
				mReader.Dispose();
		}
	}
}
