/*
 * Runs a small line-based PostScript-like language. Parse splits each line on spaces and pushes
 * numbers, /names, parenthesised strings and {…} blocks onto a PostScriptStack. Every other word
 * goes first to the built-in arithmetic host, then to the supplied host, then to the shared
 * dictionary. Both hosts receive the same dictionary in the constructor, so names defined with def
 * are visible to later lookups and to the recursive Parse calls that run stored blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Atom
{
	public sealed class PostScriptProcessor
	{
		private readonly IPostScriptHost Host;
		private readonly IPostScriptHost DefaultHost;

		public PostScriptStack Stack = new PostScriptStack();
		Dictionary<string, object> Dict = new Dictionary<string, object>();

		public PostScriptProcessor( IPostScriptHost host )
		{
			Host = host;
			DefaultHost = new PostScriptDefaultHost();
			Host.InitializeDictionary( Dict );
			DefaultHost.InitializeDictionary( Dict );
		}

		private IEnumerable<string> GetNextToken( string line )
		{
			// Only spaces separate tokens, so a tab stays inside a token and a string such as (a
			// b) is split into two words.
			foreach( var tok in line.Split( new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries ) )
				yield return tok;
		}

		public void Parse( string script, Dictionary<string, object> useDict )
		{
			if( useDict != null )
				MergeDictionary( useDict );

			using( var rd = new StringReader( script ) )
			{
				for(;;)
				{
					var line = rd.ReadLine();

					if( line == null )
						break;

					// Only a '%' in the first column marks a comment line; a '%' later in the line
					// is read as an ordinary token.
					if( line.StartsWith( "%" ) )
						continue;

					var tokits = GetNextToken( line ).GetEnumerator();

					while( tokits.MoveNext() )
					{
						var tok = tokits.Current;

						if( tok.Length == 0 )
							continue;

						double val = 0;

						// Numbers are tried before names, so a word that parses as a double never
						// reaches the hosts.
						if( Double.TryParse( tok, out val ) )
							Stack.Push( val );
						else if( tok.StartsWith( "/" ) || tok.StartsWith( "(" ) && tok.EndsWith( ")" ) )
						{
							Stack.Push( tok );
						}
						else if( tok == "{" )
						{
							// code block
							var code = new List<string>();
							// The block ends at the first '}' on the same line, so braces do not
							// nest and an unclosed block pushes nothing; e.g. { 2 mul } pushes the
							// string "2 mul".
							while( tokits.MoveNext() )
							{
								tok = tokits.Current;
								if( tok == "}" )
								{
									Stack.Push( String.Join(" ",code.ToArray()) );
									break;
								}
								code.Add( tok );
							}
						}
						else if( ! DefaultHost.Execute( tok, Stack ) && ! Host.Execute( tok, Stack ) )
						{
							try
							{
								// def keeps the leading '/' on keys, so a bare word x is looked up
								// as /x; a stored string is run as code, and any other value is
								// pushed.
								var v = Dict[String.Format( "/{0}", tok )];
								if( v is string )
									Parse( (string)v, null );
								else
									Stack.Push( v );
							}
							catch
							{
								// This catch also wraps failures from the recursive Parse, so an
								// error inside a stored block surfaces as Unknown operator.
								throw new Exception( "Unknown operator" );
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Entries from useDict replace existing entries that have the same key.
		/// </summary>
		private void MergeDictionary( Dictionary<string, object> useDict )
		{
			foreach( var kv in useDict )
			{
				if( Dict.ContainsKey( kv.Key ) )
					Dict[kv.Key] = kv.Value;
				else
					Dict.Add( kv.Key, kv.Value );
			}
		}
	}

	/// <summary>
	/// This provides arithmetic operators for PostScript, all others implemented on a host
	/// </summary>

	sealed class PostScriptDefaultHost:IPostScriptHost
	{
		IDictionary<string, object> Dict;

		public bool Execute( string cmd, PostScriptStack stack )
		{
			switch( cmd )
			{
				case "add":
					// Both operands are unboxed as double, so an int on the stack makes add and
					// mul throw InvalidCastException.
					stack.Push( (double)stack.Pop() + (double)stack.Pop() );
					break;
				case "sub":
					// sub and div use the value below the top as the left operand, e.g. 6 3 div
					// gives 2, and then replace both operands with the result.
					stack.TrimPush( stack.PeekD( 1 ) - stack.PeekD( 0 ), 2 );
					break;
				case "mul":
					stack.Push( (double)stack.Pop() * (double)stack.Pop() );
					break;
				case "div":
					stack.TrimPush( stack.PeekD( 1 ) / stack.PeekD( 0 ), 2 );
					break;
				case "neg":
					var o = stack.Pop();
					if( o is int ) stack.Push( -(int)o );
					else if( o is double ) stack.Push( ((double)o * -1) );
					else throw new Exception( "Improper use of operator neg" );
					break;
				case "get":
					// The key is the popped object's text, so /x get reads the entry stored by /x
					// … def.
					stack.Push( Dict[stack.Pop().ToString()] );
					break;
				case "def":
					// Dict.Add throws when the key is already defined. Keys keep their leading
					// '/', which is why lookups must include it.
					Dict.Add( (string)stack.Peek( 1 ), stack.Peek( 0 ) );
					stack.Trim( 2 );
					break;
				case "gt":
					break;
				case "ge":
					break;
				case "eq":
					break;
				case "ne":
					break;
				case "lt":
					break;
				case "le":
					break;
				case "and":
					break;
				case "not":
					break;
				case "or":
					break;
				case "clear":
					stack.Trim( stack.Depth );
					break;
				case "dup":
					stack.Push( stack.Peek( 0 ) );
					break;
				default:
					return false;
			}

			return true;
		}

		public void InitializeDictionary( IDictionary<string, object> dict )
		{
			Dict = dict;
		}
	}
}
