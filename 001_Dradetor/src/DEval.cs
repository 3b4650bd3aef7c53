using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Dradetor
{
	public partial class DEval
	{
		/// <summary>
		/// Nil marks the end of input as well as any token the tokenizer cannot recognise.
		/// </summary>
		public enum EToken { Operator,Number,OpenParen,CloseParen,Nil, }
		/// <summary>
		/// The order of EOp must match the sPrecedence and sOperands tables, which are indexed by
		/// (int)EOp.
		/// </summary>
		public enum EOp { Plus,Minus,Multiply,Divide,Equal,Inequal,Or,And,Power,Lesser,Greater,UnaryMinus,Sin,Cos,Tan,Asin,Acos,Atan,Log,Ln,Exp,Sqrt,Abs,Atan2,Fix,Sqr }
		public enum EStatus { OK,SyntaxError,NullInput,MathError }

		public struct Token
		{
			public readonly EToken Tok;
			public readonly EOp Op;
			public readonly double Value;

			public Token(double val) { Tok = EToken.Number; Op = EOp.Plus; Value = val; }
			public Token(EOp op) { Tok = EToken.Operator; Op = op; Value = 0; }
			public Token(EToken tok) { Tok = tok; Op = EOp.Plus; Value = 0; }

			public override string ToString()
			{
				switch (Tok) {
				case EToken.OpenParen: return "(";
				case EToken.CloseParen: return ")";
				case EToken.Number: return Value.ToString(BA.InvariantCulture);
				case EToken.Operator: return Op.ToString();
				default: return "Token";
				}
			}
		}

		/// <summary>
		/// This is a precedence-climbing evaluation that uses an operand stack and an operator
		/// stack. Parentheses have no tokens of their own on the stack; they only raise the base
		/// precedence.
		/// </summary>
		public EStatus Evaluate(IEnumerable<Token> toks, out double returnValue)
		{
			returnValue = 0;
			MathError = false;
			mOperands.Clear();
			mOperators.Clear();
			mnBasePrecedence = 0;

			EToken _prev = EToken.Nil;
			foreach (Token tok in toks) {
				switch (tok.Tok) {
				case EToken.Number:
					mOperands.Push(tok.Value);
					break;
				case EToken.OpenParen:
					// Nesting adds 100 per level, so an operator inside parentheses always
					// outranks any operator outside them, since the highest table value is 40.
					mnBasePrecedence += 100;        // Add 100 to precedences basically within parens.
					break;
				case EToken.CloseParen:
					mnBasePrecedence -= 100;
					break;
				case EToken.Operator:
					EOp op = tok.Op;
					// A minus is unary unless it follows a number or a ')'; a minus at the very
					// start is therefore unary.
					if (op == EOp.Minus && _prev != EToken.Number && _prev != EToken.CloseParen)
						op = EOp.UnaryMinus;
					var curop = new Operator(op, mnBasePrecedence);
					// Using <= gives left associativity among equal precedences, so 8-3-2
					// evaluates as (8-3)-2 = 3. Prefix operators (unary minus and functions) have
					// no operand yet, so they reduce nothing.
					while (op < EOp.UnaryMinus && mOperators.Count > 0 && curop.Precedence <= mOperators.Peek().Precedence) {
						EStatus err = ApplyOperator(mOperators.Pop());
						if (err != EStatus.OK)
							return err;
					}
					mOperators.Push(curop);
					break;
				}
				_prev = tok.Tok;
			}

			// Pop operators off stack until empty
			if (mOperands.Count==0)
				return EStatus.NullInput;
			while (mOperators.Count > 0) {
				EStatus err = ApplyOperator(mOperators.Pop());
				if (err != EStatus.OK)
					return err;
			}
			// Any operand left over after the result means there were too few operators, for
			// example "1 2".
			returnValue = mOperands.Pop();
			if (mOperands.Count > 0)
				return EStatus.SyntaxError;
			return EStatus.OK;
		}

		// Evaluate() version 2: guess that input numbers may be in existing culture, but try with '.' as DP.
		//
		public EStatus Evaluate(string text, out double returnValue)
		{
			var toks = new List<Token>();
			var tz = new Tokenizer(text);
			for (;;) {
				Token tok = tz.GetToken();
				if (tok.Tok == EToken.Nil)
					break;
				toks.Add(tok);
			}
			EStatus stat = Evaluate(toks, out returnValue);
			if (stat == EStatus.OK)
				return stat;
			// If the first pass fails, all commas are turned into '.' and the text is evaluated
			// once more; the retry text holds no commas, so it cannot recurse again.
			if ((text.Contains(','))) // Try replacing the ',' with '.' and evaluating
				return Evaluate(text.Replace(',', '.'), out returnValue);
			return stat;
		}

		#region Properties
		public bool MathError { get; private set; }
		public bool Degrees { get; set; }
		#endregion // Properties

		#region Implementation

		#region Token definitions

		private struct Operator
		{
			internal EOp Code;
			internal int Precedence;
			internal int COperands;
			/// <summary>
			/// Power (39) sits just below UnaryMinus (40), so -2^2 applies the negation first and
			/// gives 4.
			/// </summary>
			static int[] sPrecedence = {
				10,10, 20,20,	// Plus, Minus, Multiply, Divide
				5,  5,          // Equal, Inequal
				3,  3,          // Or, And
				39, 7, 7, 40,   // Power, Lesser, Greater, UnaryMinus
				30, 30, 30,     // Sin, Cos, Tan
				30, 30, 30,     // Asin, Acos, Atan
				30, 30, 30,		// Log, Ln, Exp
				30, 30, 30, 30,	// Sqrt, Abs, Atan2, Fix
				30
			};
			static int[] sOperands = {
				2, 2, 2, 2, 	// Plus, Minus, Multiply, Divide
				2, 2,			// Equal, Inequal
				2, 2,			// Or, And
				2, 2, 2, 1,		// Power, Lesser, Greater, UnaryMinus
				1, 1, 1,		// Sin, Cos, Tan
				1, 1, 1,		// Asin, Acos, Atan
				1, 1, 1,		// Log, Ln, Exp
				1, 1, 2, 1,		// Sqrt, Abs, Atan2, Fix
				1
			};
			public Operator(EOp op, int nBasePrecedence)
			{
				Code = op;
				COperands = sOperands[(int)Code];
				Precedence = sPrecedence[(int)Code] + nBasePrecedence;
			}
		}
		#endregion

		#region Tokenizer
		// Class to parse a string and recognize tokens
		private class Tokenizer
		{
			private string mText;
			private int mn;
			private int mMax;
			/// <summary>
			/// This matches either digits with an optional fraction, or a leading '.' followed by
			/// optional digits.
			/// </summary>
			static string sDecimal = @"((\d+(\.\d+)?)|(\.(\d+)?))";
			static Regex sNumber = new Regex(@"(\+|-)?" + sDecimal + "([eE](\\+|-)?\\d+)?",
				RegexOptions.Compiled | RegexOptions.CultureInvariant);

			static Regex sIdentifier = new Regex("[_a-zA-Z][_a-zA-Z0-9]*",
				RegexOptions.Compiled | RegexOptions.CultureInvariant);

			static Dictionary<string, EOp> sFunctionMap = new Dictionary<string, EOp>() {
				["sin"] = EOp.Sin,
				["cos"] = EOp.Cos,
				["tan"] = EOp.Tan,
				["asin"] = EOp.Asin,
				["acos"] = EOp.Acos,
				["atan"] = EOp.Atan,
				["log"] = EOp.Log,
				["ln"] = EOp.Ln,
				["exp"] = EOp.Exp,
				["sqrt"] = EOp.Sqrt,
				["abs"] = EOp.Abs,
				["atan2"] = EOp.Atan2,
				["fix"] = EOp.Fix,
				["sqr"] = EOp.Sqr
			};

			public Tokenizer(string text)
			{
				mText = text;
				mMax = mText.Length;
			}

			public Token GetToken()
			{
				while (mn < mMax) {
					char c = mText[mn++];
					if (!char.IsWhiteSpace(c)) {    // Skip whitespace
						switch (c) {
						case '+':
							return new Token(EOp.Plus);
						case '-':
							return new Token(EOp.Minus);
						case '*':
							return new Token(EOp.Multiply);
						case '/':
							return new Token(EOp.Divide);
						case '^':
							return new Token(EOp.Power);
						case '(':
							return new Token(EToken.OpenParen);
						case ')':
							return new Token(EToken.CloseParen);
						default:
							if (char.IsDigit(c) || c=='.') {    // Assume it is a numeric constant
								--mn;
								Match m = sNumber.Match(mText, mn);
								// The match must start exactly at the current character; a match
								// found later in the text is treated as invalid.
								if (!m.Success || m.Index > mn)
									return new Token(EToken.Nil); // Invalid numeric string
								mn += m.Length;
								if (!BA.TryParse(m.Value, out double val))
									return new Token(EToken.Nil); // Invalid numeric format
								return new Token(val);
							} else if (char.IsLetter(c)) {  // valid identifier always begins with letter, never with '_' or '.'.
								--mn;
								Match m = sIdentifier.Match(mText, mn);
								mn += m.Length;
								// Function names are looked up in lower case, so "SIN" and "Sin"
								// both work; an unknown name ends tokenizing with Nil.
								if (sFunctionMap.TryGetValue(m.Value.ToLower(), out EOp fn))
									return new Token(fn);
								return new Token(EToken.Nil);
							}
							// Any other character is skipped without error.
							break;
						}
					}
				}
				return new Token(EToken.Nil);
			}
		}
		#endregion // Tokenizer

		#region Internal
		private Stack<double> mOperands = new Stack<double>();
		private Stack<Operator> mOperators = new Stack<Operator>();
		private int mnBasePrecedence;
		#endregion // Internal
		#endregion // Implementation
	}

}
