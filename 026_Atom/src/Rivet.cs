/*
 * Evaluates one-line C#-like expressions against live .NET objects. Token.Next turns the input
 * into tokens, and Eval runs a shunting yard over them with two stacks: mStack for operands and
 * mOperatorStack for pending operators. Member access, calls, indexers and new go through
 * reflection with RivetBinder doing argument conversion. Variables live in mLookup as tokens, and
 * the Token accessors read through that table. Exec and the public Eval clear both stacks before
 * each run, so one instance evaluates one expression at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Data;

namespace Atom
{
	public class Rivet
	{
		/// <summary>
		/// Implicit receiver: while it is set, a bare identifier that names neither a variable nor
		/// a type is read as a member of this object.
		/// </summary>
		public object This;
		public int Version = 5;
		/// <summary>
		/// Every assembly already loaded plus those added by LoadAssembly; LookupName searches
		/// these for type names.
		/// </summary>
		HashSet<Assembly> Assemblies = new HashSet<Assembly>();

		public Rivet()
		{
			foreach( var ass in AppDomain.CurrentDomain.GetAssemblies() )
				Assemblies.Add( ass );
		}

		/// <summary>
		/// Shared by nested Eval calls; each call only unwinds the operators it pushed itself,
		/// above its baseOperators mark.
		/// </summary>
		Stack<Token> mOperatorStack = new Stack<Token>();
		/// <summary>
		/// Variable table; values are kept as tokens, so a variable may hold another identifier and
		/// be resolved through it later.
		/// </summary>
		Dictionary<string, Token> mLookup = new Dictionary<string, Token>();
		Stack<Token> mStack = new Stack<Token>();
		HashSet<string> mUsings = new HashSet<string>();
		HashSet<Assembly> mAssemblies = new HashSet<Assembly>();

		public void ResetVars()
		{
			mLookup.Clear();
		}

		public string LoadAssembly( string assyname )
		{
			Assembly ass = Assembly.LoadFile( assyname );
			Assemblies.Add(ass);
			return ass.FullName;
		}

		public void SetVar( string name, object obj )
		{
			// Wrapping in a Raw token lets the Token constructor turn primitive values into Number
			// and strings into String.
			mLookup[name] = new Token( TKind.Raw, obj, this );
		}

		public void AddUsing( string use )
		{
			mUsings.Add( use.Trim() );
		}

		internal Token PeekStack()
		{
			return mStack.Count > 0 ? mStack.Peek() : null;
		}

		/// <summary>
		/// Pops the receiver, reads the member name, then tries a property, then a field, then a
		/// method. An identifier receiver that is not a variable resolves to a Type, and the member
		/// is then accessed statically with a null target.
		/// </summary>
		private void ApplyDot( PStream stm )
		{
			bool type = false;
			object obj;

			var ident = TOS;

			if( ident.Kind == TKind.Identifier )
				obj = LookupName( ident.Identifier, out type, true );
			else
				obj = ident.Value;

			Type t = type ? (Type)obj : obj.GetType();

			var next = Token.Next( stm, this );

			if( next.Kind != TKind.Identifier )
				throw new Exception( "Expecting member name" );

			// property?
			var pi = t.GetProperty( next.Identifier, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic );
			if( pi != null )
			{
				// One token of lookahead decides between a read and an assignment; a non-'=' token
				// is pushed back for the caller.
				var op = Token.Next( stm, this );
				if( op.IsOperator( '=' ) )
				{
					// The assigned value is the rest of the expression up to the next ',', ')' or
					// ']', and it stays on the stack as the result.
					var arg = Eval( stm );
					pi.SetValue( type ? null : obj, arg.Value, BindingFlags.SetProperty, mBinder, null, null );
					mStack.Push( arg );
				}
				else
				{
					Token.Pushback( op );
					mStack.Push( new Token( TKind.Raw, pi.GetValue( type ? null : obj, null ), null ) );
				}
			}
			else
			{
				var fi = t.GetField( next.Identifier, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic );
				if( fi != null )
				{
					var op = Token.Next( stm, this );
					if( op.IsOperator( '=' ) )
					{
						var arg = Eval( stm );
						fi.SetValue( type ? null : obj, arg.Value, BindingFlags.SetField, mBinder, null );
						mStack.Push( arg );
					}
					else
					{
						Token.Pushback( op );
						mStack.Push( new Token( TKind.Raw, fi.GetValue( type ? null : obj ), this ) );
					}
				}
				else
				{
					// Anything that is neither a property nor a field must be followed by an
					// argument list, even an empty one.
					var args = EvalArgs( stm );

					var result = t.InvokeMember( next.Identifier,
						BindingFlags.Instance 
						| BindingFlags.Static 
						| BindingFlags.Public 
						| BindingFlags.NonPublic
						| BindingFlags.FlattenHierarchy
						| BindingFlags.InvokeMethod,
						mBinder, type ? null : obj, args
					);

					mStack.Push( new Token( TKind.Raw, result, this ) );
				}
			}
		}

		/// <summary>
		/// Reads a bracketed, comma-separated list, accepting '(' or '[' to open and ')' or ']' to
		/// close in any pairing. Each Eval call stops at a separator and pushes it back, so the
		/// loop reads the separator itself.
		/// </summary>
		private object[] EvalArgs( PStream stm )
		{
			var args = new List<object>();

			var opentok = Token.Next( stm, this );
			if( ! opentok.IsPunctuation( "([" ) )
				throw new Exception( "Expecting parameter list" );

			var closetok = Token.Next( stm, this );
			// Handles an empty list such as "()" without calling Eval.
			if( closetok.IsPunctuation( ")]" ) )
				return args.ToArray();
			Token.Pushback( closetok );

			while( true )
			{
				var arg = Eval( stm );
				if( arg == null )
					break;
				args.Add( arg.Value );

				closetok = Token.Next( stm, this );

				if( closetok.IsPunctuation( ")]" ) )
					break;
				if( ! closetok.IsPunctuation( ',' ) )
					throw new Exception( "Expecting ," );
			}

			return args.ToArray();
		}

		/// <summary>
		/// Entered with '[' pushed back, so EvalArgs reads the index list; the indexed object is
		/// the operand under it on mStack.
		/// </summary>
		private void HandleIndexer( PStream stm )
		{
			object[] args = EvalArgs(stm);

			var op = Token.Next( stm, this );

			if( op.IsOperator( '=' ) )
			{
				// index assign
				var arg = Eval( stm );
				var ctx = mStack.Pop().Value;
				// The new value goes after the indexes, the order a property setter takes its
				// arguments in; the empty member name selects the type's default member.
				var setargs = args.Concat( new object[] { arg.Value } ).ToArray();
				ctx.GetType().InvokeMember( "", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic
				| BindingFlags.FlattenHierarchy
				| BindingFlags.SetProperty, mBinder, ctx, setargs );
				mStack.Push( arg );
			}
			else
			{
				Token.Pushback( op );
				var ctx = mStack.Pop().Value;
				var result = ctx.GetType().InvokeMember( "", BindingFlags.GetProperty,
					mBinder, ctx, args
				);
				mStack.Push( new Token( TKind.Raw, result, this ) );
			}
		}

		/// <summary>
		/// This the core parser, evaluates an expression.
		/// sorry if this looks scary. but its just a stack and a shunting yard
		/// </summary>

		private Token Eval( PStream stm )
		{
			// Each '(' adds 100 to the precedence of the operators inside it. For (1+2)*3 the '+'
			// gets 110, so it is still above '*' at 20 and is applied first.
			int parencnt = 0;
			// Marks where this call's operators start, so a nested Eval for an argument never
			// applies the caller's pending operators.
			int baseOperators = mOperatorStack.Count;

			while( true )
			{
				var tok = Token.Next( stm, this );
				if( tok.Kind == TKind.EOF )
					break;
				if( tok.IsPunctuation( ',' ) )
				{
					Token.Pushback( tok );
					break;
				}
				// A ')' at depth zero belongs to an enclosing argument list, so it is left for
				// EvalArgs.
				if( tok.IsPunctuation( ')' ) && parencnt == 0 )
				{
					Token.Pushback( tok );
					break;
				}
				if( tok.IsPunctuation( ']' ) )
				{
					Token.Pushback( tok );
					break;
				}

				switch( tok.Kind )
				{
					case TKind.Punctuation:
						switch( tok.Char )
						{
							case '(':
								parencnt += 100;
								break;
							case ')':
								parencnt -= 100;
								break;
							case '[':
								Token.Pushback( tok );
								HandleIndexer( stm );
								break;
							default:
								throw new Exception( String.Format( "Unhandled punctuation {0}", tok.Char ) );
						}
						break;
					case TKind.Operator:
						// heavier
						tok.Precedence += parencnt;
						if( tok.Char == '.' )
							ApplyDot( stm );
						else
						{
							// Operators of equal or higher precedence are applied first, which
							// makes binary operators left-associative: 8-2-1 applies 8-2 before
							// the -1.
							while( mOperatorStack.Count > baseOperators && ! (mOperatorStack.Peek().Precedence < tok.Precedence) )
								ApplyOperator( mOperatorStack.Pop() );
							mOperatorStack.Push( tok );
						}
						break;
					case TKind.Keyword:
						switch( tok.String )
						{
							case "using":
								var sb = new StringBuilder();
								char c;
								// Everything after using, up to the end of input, is taken as the
								// namespace name.
								while( (c=stm.Next()) != '\0' )
									sb.Append( c );
								mUsings.Add( sb.ToString().Trim() );
								break;

							case "new":
								{
									tok = Token.Next(stm,this);
									if( tok.Kind != TKind.Identifier )
										throw new Exception( "Expecting class name after new" );

									bool type;
									var t = LookupName( tok.Identifier, out type, true ) as Type;

									if( t == null )
										throw new Exception( String.Format( "Unknown type {0}", tok.Identifier ) );

									var args = EvalArgs(stm);

									var obj = t.InvokeMember( "", BindingFlags.Instance 
										| BindingFlags.Static 
										| BindingFlags.Public 
										| BindingFlags.NonPublic
										| BindingFlags.FlattenHierarchy
										| BindingFlags.CreateInstance,
										mBinder, null, args
									);

									// A null result pushes nothing, so the expression may then
									// return no value.
									if( obj != null )
										mStack.Push( new Token( TKind.Raw, obj, this ) );

									break;
								}
							case "this":
								mStack.Push( new Token( TKind.Raw, this, this ) );
								break;

							default:
								throw new Exception( String.Format( "Unhandled keyword {0}", tok.String ) );
							
						}
						break;

					case TKind.Identifier:
						// The lookup here does not throw, so an unknown name only becomes an
						// implicit member access when This is set; otherwise the identifier is
						// pushed as is.
						if( This != null )
						{
							bool type = false;
							var obj = LookupName( tok.Identifier, out type, false );
							if( obj == null )
							{
								// push back, this is implicit 'this'
								Token.Pushback( tok );
								mStack.Push( new Token( TKind.Raw, This, this ) );
								ApplyDot( stm );
								break;
							}
						}
						mStack.Push( tok );
						break;

					default:
						mStack.Push( tok );
						break;
				}
			}

			if( parencnt != 0 )
				throw new Exception( "Unbalanced parentheses" );

			// Operators still pending at the end of input are applied, highest first, because they
			// come off the stack in reverse order.
			while( mOperatorStack.Count > baseOperators )
				ApplyOperator( mOperatorStack.Pop() );

			if( mStack.Count == 0 )
				return null;

			return mStack.Pop();

		}

		private static Binder mBinder = new RivetBinder();

		/// <summary>
		/// Variables win over types; iType is set true before the assembly search, so any later
		/// result is a Type. Each assembly is checked for the plain name and then for the name
		/// prefixed by each using, e.g. "Text.StringBuilder" under the using "System".
		/// </summary>
		private object LookupName( string s, out bool iType, bool iThrowException )
		{
			iType = false;
			Token tok;
			if( mLookup.TryGetValue( s, out tok ) )
				return tok.Value;

			iType = true;
			foreach( var a in Assemblies )
			{
				var t = a.GetType( s );
				if( t != null )
					return t;
				foreach( var u in mUsings )
				{
					t = a.GetType( u + "." + s );
					if( t != null )
						return t;

				}
			}

			if( iThrowException )
				throw new Exception( String.Format( "Unknown type {0}", s ) );

			return null;
		}

		private string Exec( PStream stm )
		{
			// Clearing This turns off implicit member access for text evaluation.
			This = null;
			try
			{
				mStack.Clear();
				mOperatorStack.Clear();
				var tok = Eval( stm );
				if( tok == null || tok.Kind == TKind.EOF )
					return "";
				return Printable(tok);
			}
			catch( System.Reflection.TargetInvocationException ex )
			{
				var e = ex as Exception;
				// Reflection wraps exceptions thrown by invoked members, so the inner exception is
				// reported instead of the wrapper.
				if( e.InnerException != null )
					e = e.InnerException;

				return "-> " + e.GetType().Name + ": "+e.Message;
			}
			catch( Exception ex )
			{
				return "-> " + ex.GetType().Name + ": "+ex.Message;
			}
		}

		public object Eval( string s, object thisValue )
		{
			This = thisValue;
			mStack.Clear();
			mOperatorStack.Clear();
			using( var pstm = new PStream( new System.IO.StringReader( s ) ) )
			{
				// Unlike EvalText, this returns the .NET value, not a printed string, and lets
				// exceptions propagate.
				return GetRaw( Eval( pstm ) );
			}
		}

		public object Eval( string s )
		{
			return Eval( s, null );
		}

		public string EvalText( string s )
		{
			using( var pstm = new PStream( new System.IO.StringReader( s ) ) )
			{
				return Exec( pstm );
			}
		}


		internal Dictionary<string, Token> Lookup { get { return mLookup; } }

		/// <summary>
		/// Reading TOS pops, so every use in ApplyOperator consumes one operand.
		/// </summary>
		private Token TOS { get { return mStack.Pop(); } }
		private Token Peek { get { return mStack.Peek(); } }

		private static string GetCS( System.Collections.IEnumerable enumerable )
		{
			var sb = new StringBuilder();
			foreach( var o in enumerable )
			{
				if( sb.Length > 0 )
					sb.Append( ',' );
				sb.Append( o.ToString() );
			}
				
			return sb.ToString();
		}

		/// <summary>
		/// A DataTable prints as comma-separated lines: one header line of column names, then one
		/// line per row.
		/// </summary>
		private string PrintRaw( object obj )
		{
			var dt = obj as DataTable;
			if( dt != null )
			{
				var sb = new StringBuilder();

				sb.Append( GetCS( dt.Columns.OfType<DataColumn>().Select( a => a.ColumnName ) ) );
				sb.Append( '\n' );

				foreach( DataRow row in dt.Rows )
				{
					sb.Append( GetCS( row.ItemArray ) );
					sb.Append( '\n' );
				}

				return sb.ToString();

			}

			return  obj == null ? "" : obj.ToString();
		}

		private object GetRaw( Token tok )
		{
			switch( tok.Kind )
			{
				case TKind.Number:
					return tok.Number;
				case TKind.String:
					return tok.String;
				case TKind.Raw:
					return tok.Value;
				case TKind.Identifier:
					// An identifier is resolved through mLookup, so an unknown name throws
					// KeyNotFoundException here.
					return GetRaw( mLookup[tok.Identifier] );
				default:
					return null;
			}
		}

		private string Printable( Token tok )
		{
			Token rtok;

			switch( tok.Kind )
			{
				case TKind.Number:
					return tok.Number.ToString();
				case TKind.String:
					return tok.String;
				case TKind.Raw:
					return PrintRaw(tok.Value);
				case TKind.Identifier:
					if( mLookup.TryGetValue( tok.Identifier, out rtok ) )
						return Printable( rtok );
					throw new Exception( String.Format( "Unknown identifier {0}", tok.Identifier ) );
				default:
					return "";
			}
		}

		/// <summary>
		/// Operands come off in reverse: C# evaluates left to right, so the first TOS read is the
		/// right operand and the second is the left.
		/// </summary>
		private void ApplyOperator( Token tok )
		{
			switch( tok.Char )
			{
				case '+':
					// If the right operand is a string, both operands are concatenated as strings;
					// otherwise both are read as numbers.
					if( Peek.IsString )
					{
						var rhs = TOS;
						mStack.Push( new Token( TOS.String + rhs.String ) );
					}
					else
						mStack.Push( new Token( TOS.Number + TOS.Number ) );
					break;

				case '~':
				{
					bool eq = false;
					var lhs = TOS;
					var rhs = TOS;

					if( lhs.IsString )
						eq = String.Equals( lhs.String, rhs.String, StringComparison.OrdinalIgnoreCase );
					else
						eq = Math.Abs( lhs.Number - rhs.Number ) < 0.000001;
					mStack.Push( new Token( eq ? 1.0 : 0.0 ) );
					break;
				}
				case '#':
				{
					bool eq = false;
					var lhs = TOS;
					if( lhs.IsString )
						eq = String.Equals( lhs.String, TOS.String, StringComparison.OrdinalIgnoreCase );
					else
						eq = Math.Abs( lhs.Number - TOS.Number ) < 0.000001;

					mStack.Push( new Token( eq ? 0.0 : 1.0 ) );
					break;
				}
				case '-':
					// -(rhs - lhs) equals lhs - rhs; for 5-3 the 3 pops first, giving -(3-5) = 2.
					mStack.Push( new Token( -(TOS.Number - TOS.Number)) );
					break;

				case '`':
					// '`' is the unary minus chosen by Token.Next; it takes one operand.
					mStack.Push( new Token( -TOS.Number ) );
					break;

				case '*':
					mStack.Push( new Token( TOS.Number * TOS.Number ) );
					break;

				case '/':
					// 1/(rhs/lhs) equals lhs/rhs; for 6/3 this gives 1/(3/6) = 2.
					mStack.Push( new Token( 1 / (TOS.Number / TOS.Number)) );
					break;

				case '<':
					// Operands are popped in reverse, so ">" on (rhs, lhs) tests lhs < rhs.
					mStack.Push( new Token( TOS.Number > TOS.Number ? 1.0 : 0.0) );
					break;

				case '>':
					mStack.Push( new Token( TOS.Number < TOS.Number ? 1.0 : 0.0) );
					break;

				case '^':
				{
					// The exponent is popped first, so 2^3 computes Math.Pow(2, 3) = 8.
					var exp = TOS.Number;
					mStack.Push( new Token( Math.Pow( TOS.Number, exp ) ) );
					break;
				}

				case '=':
				{
					var rhs = TOS;
					var lhs = TOS;
					// The left side must still be an unresolved Identifier token, which is why
					// identifiers are pushed without being evaluated.
					if( lhs.Kind != TKind.Identifier )
						throw new Exception( "Expecting identifer before =" );
					Token chk = rhs;
					// Follows the chain of identifiers the right side refers to; with b = a
					// stored, a = b finds a in the chain and throws.
					while( chk != null && chk.Kind == TKind.Identifier )
					{
						if( chk.Identifier == lhs.Identifier )
							throw new Exception( String.Format( "Circular assignment to {0}", lhs.Identifier ) );
						mLookup.TryGetValue( chk.Identifier, out chk );
					}
					// The token itself is stored, so assigning one variable to another keeps it as
					// a reference that is resolved on each read.
					mLookup[lhs.Identifier] = rhs;
					mStack.Push( rhs );
					break;
				}
				case '&':
				case '|':
				{
					var rhs = TOS;
					var lhs = TOS;

					// A string counts as true, and a number counts as true only when it is exactly
					// 1.0, e.g. 2 & 1 gives 0.
					bool lb = lhs.IsString || lhs.Number == 1.0;
					bool rb = rhs.IsString || rhs.Number == 1.0;

					var b = tok.Char == '&' ? lb && rb : lb || rb;

					mStack.Push( new Token( b ? 1.0 : 0.0 ) );
					break;
				}

				default:
					throw new NotSupportedException( "Unsupported operator" );
			}

		}
	}

}
