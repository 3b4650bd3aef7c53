/*
 * Tokens for Rivet's evaluator and the tokenizer that makes them. Next reads characters from a
 * PStream, skips whitespace and builds number, string, identifier, keyword, operator or
 * punctuation tokens, with one static slot of token pushback for lookahead. The constructor gives
 * operators their precedence and turns raw primitive values into numbers. For identifiers, the
 * Value, Number, String and IsString accessors read through the owning Rivet's variable table.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Atom
{
	internal class Token
	{
		public TKind Kind;
		object mValue;
		int mPrecedence;
		Rivet mRivet;
		/// <summary>
		/// A single static slot for all tokenizers: a second Pushback before the next Next replaces
		/// the first token.
		/// </summary>
		static Token mPushedBack;

		private static string[] sKeywords = new String[] { "using", "new", "this" };

		public Token( TKind kind, object value, Rivet rivet )
		{
			Kind = kind;
			mValue = value;
			mRivet = rivet;

			// precedence table for operators
			if( kind == TKind.Operator )
			{
				switch( Char )
				{
					case '+': case '-':
						mPrecedence = 10;
						break;
					case '*': case '/':
						mPrecedence = 20;
						break;
					case '#':  case '<': case '>': case '~':
						mPrecedence = 5;
						break;
					case '&': case '|':
						mPrecedence = 4;
						break;
					case '^':
						mPrecedence = 30;
						break;
					case '.':
						mPrecedence = 70;
						break;
				}
			}
			if( kind == TKind.Raw )
			{
				// numeric values get converted to double
				if( value != null )
				{
					double d;
					var t = value.GetType();
					// A primitive becomes a Number when its text parses as a double, e.g. an int 3
					// becomes 3.0. A bool's text does not parse, so it stays Raw.
					if( t.IsPrimitive
						&& Double.TryParse( value.ToString(), out d ) )
					{
						Kind = TKind.Number;
						mValue = d;
					}
					else if( t == typeof( String ) )
						Kind = TKind.String;
				}
			}
		}

		public bool IsOperator( char ch )
		{
			return Kind == TKind.Operator && Char == ch;
		}

		public bool IsPunctuation( char ch )
		{
			return Kind == TKind.Punctuation && Char == ch;
		}

		// found it easier to special the punct cases than parse them separate
		public bool IsPunctuation( string puncts )
		{
			return Kind == TKind.Punctuation && puncts.Contains( Char );
		}

		public bool IsString
		{
			get
			{
				Token tok = this;
				if( tok.Kind == TKind.Identifier )
					mRivet.Lookup.TryGetValue( Identifier, out tok );
				return tok != null && tok.Kind == TKind.String;
			}
		}

		public int Precedence
		{
			get { return mPrecedence; }
			// Stored as an int, so deep nesting keeps inner operators above outer ones.
			set { mPrecedence = value; }
		}

		public Token( double value )
		{
			Kind = TKind.Number;
			mValue = value;
		}

		public Token( string s )
		{
			Kind = TKind.String;
			mValue = s;
		}

		public object Value
		{
			// An identifier that is a variable yields the stored token's Value, which may itself
			// resolve further; an unknown identifier yields its own name.
			get { return Kind == TKind.Identifier && mRivet.Lookup.ContainsKey( (string)mValue ) ? mRivet.Lookup[(string)mValue].Value : mValue; }
		}

		public double Number
		{
			get
			{
				if( Kind == TKind.Identifier )
				{
					Token var;
					if( mRivet.Lookup.TryGetValue( Identifier, out var ) )
						return var.Number;
					throw new Exception( String.Format( "Unknown variable {0}", Identifier ) );
				}
				return (double)mValue;
			}
		}

		public char Char
		{
			get
			{
				return (char)mValue;
			}
		}

		public string String
		{
			get
			{
				return Kind == TKind.Identifier ? mRivet.Lookup[Identifier].String : (string)mValue;
			}
		}

		public string Identifier 
		{
			get { return (string)mValue; }
		}
	

		public override string ToString()
		{
			switch( Kind )
			{
				case TKind.Number:
					return Number.ToString();
				case TKind.String:
					return "\"" + String + "\"";
				case TKind.Identifier:
					return String;
				case TKind.Operator:
					return Char.ToString();
				default:
					throw new NotImplementedException( String.Format( "Token.ToString() not implemented for {0}", Kind ) );

			}
		}

		private static StringBuilder GatherChars( PStream stm, Predicate<char> pred )
		{
			var sb = new StringBuilder();
			// Stops at end of input or at the first character the predicate rejects, which is
			// pushed back for the next read.
			for(;;){
				var c = stm.Next();
				if( c == 0 )
					break;
				if( pred( c ) )
					sb.Append( c );
				else
				{
					stm.Pushback( c );
					break;
				}
			}
			return sb;
		}

		public static Token Next( PStream stm, Rivet rivet )
		{
			if( mPushedBack != null )
			{
				Token tok = mPushedBack;
				mPushedBack = null;
				return tok;
			}
			while( true ){
				var c = stm.Next();
				// end
				if( c == 0 )
					return new Token( TKind.EOF, null, rivet );
				// unwanted space
				if( Char.IsWhiteSpace( c ) )
					continue;
				// literal number
				if( Char.IsDigit( c ) )
				{
					stm.Pushback( c );
					// Digits and dots are gathered and parsed with the invariant culture, so "1.5"
					// works under any locale and "1.2.3" throws FormatException.
					var sb = GatherChars( stm, a => Char.IsDigit( a ) || a == '.' );
					return new Token( Double.Parse( sb.ToString(), CultureInfo.InvariantCulture ) );
				}
				// quoted string
				if( c == '"' )
				{
					// There are no escapes, so the string runs to the next quote; the extra Next
					// consumes the closing quote.
					var sb = GatherChars( stm, a => a != '"' );
					stm.Next();
					return new Token( sb.ToString() );
				}

				// variable identifier
				if( Char.IsLetter( c ) )
				{
					stm.Pushback( c );
					// An identifier starts with a letter and continues with letters, digits or
					// '_'; the three keywords are checked after the whole word is read.
					string s = GatherChars( stm, a => Char.IsLetterOrDigit( a ) || a == '_' ).ToString();
					return new Token( sKeywords.Contains( s ) ? TKind.Keyword : TKind.Identifier, s, rivet );
				}
				// special char, math op
				if( "+-*/=.<>^~#&|".Contains( c ) )
				{
					if( c == '-' )
					{
						// minus or unary -
						var tok = rivet.PeekStack();
						// '-' is binary only when the top operand is an Identifier, Number or
						// String; otherwise, as at the start of "-5", it becomes the unary
						// operator '`'.
						if( tok == null
							|| ! ( tok.Kind == TKind.Identifier
								|| tok.Kind == TKind.Number
								|| tok.Kind == TKind.String )
						)
						{
							c = '`';
						}
					}
					return new Token( TKind.Operator, c, rivet );
				}
				// any of these things
				if( "(),[]".Contains( c ) )
				{
					return new Token( TKind.Punctuation, c, rivet );
				}

				throw new NotSupportedException( "Syntax error" );
			}
		}

		public static void Pushback( Token tok )
		{
			mPushedBack = tok;
		}
	}
}
