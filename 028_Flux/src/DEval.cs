using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Flux
{
    /// <summary>
    /// A simple, but very capable scientific calculator
    /// Supports the following operators with associated precedence
    /// (oper/prec), all left associative: unary minus/40, ^/39, * and //20,
    /// +, -/10, <, >/7, =, !=/5, ||, &&/3
    /// a straightforward implementation of Dijkstra shunting-yard algorithm
    /// is used with stacks working with floating-point values and operators
    /// desired operator precedence and associativity are achieved by keeping
    /// the stack of operators sorted by precedence. Higher precedence operators are
    /// evaluated before lower precedence operators. Also supports function calls, and
    /// operator unary minus as well as explicitly parenthesized sub-expressions
    /// Functions are: abs,acos,asin,atan,atan2,cos,exp,fix,log,ln,
    /// sin,sqr,sqrt,tan
    /// </summary>
    public class DEval
    {
        #region Constants & Enums
        /// <summary>
        /// Token type constants
        /// </summary>
        public enum EToken { Operator, Number, OpenParen, CloseParen, Nil }

        public enum EOp
        {
            Plus, Minus, Multiply, Divide, Equal, Inequal,
            Or, And, Power, Lesser, Greater, UnaryMinus,
            Sin, Cos, Tan, Asin, Acos, Atan,
            Log, Ln, Exp, Sqrt, Abs, Atan2, Fix, Sqr
        };

        public enum EStatus { OK = 0, SyntaxError = 1, NullInput = 2, MathError = 3 };
        #endregion

        #region Data
        // used for Control return values, errors
        public bool MathError { get; private set; }
        #endregion

        #region embedded classes
        // an operator with precedence and associativity
        private struct Operator
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="Operator"/> struct.
            /// </summary>
            /// <param name="op">The op.</param>
            /// <param name="nBasePrecedence">The n base precedence.</param>
            public Operator(EOp op, int nBasePrecedence)
            {
                Code = op;
                // Both lookup tables are indexed by the EOp value, so their entry order must
                // follow the enum declaration exactly; adding an EOp without a matching entry
                // throws IndexOutOfRange here.
                COperands = sOperands[(int)Code];
                // The bracket offset from Evaluate is added to the table value, so the same
                // operator inside "(...)" outranks any operator outside.
                Precedence = sPrecedence[(int)Code] + nBasePrecedence;
            }

            internal EOp Code;
            internal int Precedence;
            internal int COperands;

            // Lookup tables: each operator pushed on stack is assigned a Priority.
            static int[] sPrecedence = {
            10,10,       // Plus Minus
            20,20,       // Multiply Divide
            5,5,       // Equal Inequal
            3,3,       // Or And
			39,             // Power
			7,7,        // Lesser, Greater
			40,         // unary '-'
            30,30,30,30,30,30,30,30,30,30,30,30,30,30 // Functions and (sin,cos,...)
        };
            // Lookup table for number of operands for each Eop
            // cOperands MUST match the EOp enum
            static int[] sOperands = {
            2,2,    // Plus Minus
            2,2,     // Multiply Divide
            2,2,     // Equal Inequal
            2,2,     // Or And
            2,       // Power
            2,2,     // Lesser, Greater
            1,       // Unary '-'
            1,1,1,1,1,1, // sin,cos,tan,asin,acos,atan
            1,1,1,1,1,   // log,ln,exp,sqrt,abs
            2,           // atan2
            1,1          // fix,sqr
            };
        };

        // A single token in an expression: used when we store the RPN
        public struct Token
        {
            public Token(double val)
            {
                Tok = EToken.Number;
                Op = EOp.Plus;
                Value = val;
            }
            public Token(EOp op)
            {
                Tok = EToken.Operator;
                Op = op;
                Value = 0;
            }
            public Token(EToken tok)
            {
                Tok = tok;
                Op = EOp.Plus;
                Value = 0;
            }
            public readonly EToken Tok;
            public readonly EOp Op;
            public readonly double Value;
            public override string ToString()
            {
                return Tok == EToken.OpenParen ? "(" :
                    Tok == EToken.CloseParen ? ")" :
                    Tok == EToken.Number ? Value.ToString(BA.InvariantCulture) :
                    Tok == EToken.Operator ? Op.ToString() : "Token";
            }
        };

        // A simple tokenizer for the string. Calls either return an actual token, a name (for a functioncall)
        // an error in case something unexpected is found. The tokenizer's job is to
        // separate or give names to the tokens found in the stream.
        private class Tokenizer
        {
            public Tokenizer(string text)
            {
                mText = text;
                mMax = mText.Length;
            }

            // parse next token, return a number or a Name
            public Token GetToken()
            {
                while (mn < mMax)
                {
                    char c = mText[mn++];
                    if (char.IsWhiteSpace(c))
                        continue;
                    switch (c)
                    {
                        case '+': return new Token(EOp.Plus);
                        case '-': return new Token(EOp.Minus);
                        case '*': return new Token(EOp.Multiply);
                        case '/': return new Token(EOp.Divide);
                        case '^': return new Token(EOp.Power);
                        case '<': return new Token(EOp.Lesser);
                        case '>': return new Token(EOp.Greater);
                        case '=': return new Token(EOp.Equal);
                        case '!':
                            if (mn < mMax && mText[mn] == '=') { mn++; return new Token(EOp.Inequal); }
                            break;
                        case '|':
                            if (mn < mMax && mText[mn] == '|') { mn++; return new Token(EOp.Or); }
                            break;
                        case '&':
                            if (mn < mMax && mText[mn] == '&') { mn++; return new Token(EOp.And); }
                            break;
                        case '(': return new Token(EToken.OpenParen);
                        case ')': return new Token(EToken.CloseParen);
                        default:
                            // Is it a floating point number?
                            if (char.IsDigit(c) || c == '.')
                            {
                                // The regex allows a leading sign, but matching starts on the
                                // digit or dot itself, so a sign is always tokenized as a separate
                                // operator.
                                --mn; // Back up and let the regex look at it
                                Match mtch = sNumber.Match(mText, mn);
                                // If the match does not begin exactly at the current position, the
                                // number is rejected and the whole tokenize loop ends.
                                if (!mtch.Success || mtch.Index > mn)
                                    return new Token(EToken.Nil);
                                mn += mtch.Length;
                                if (BA.TryParse(mtch.Value, out double dbl))
                                    return new Token(dbl);
                                return new Token(EToken.Nil);   // Invalid, but previously matched
                            }

                            // Is it an identifier (function call)
                            if (char.IsLetter(c))
                            {
                                --mn; // Back up and let the regex look at it
                                Match mtch = sIdentifier.Match(mText, mn);
                                mn += mtch.Length;
                                // Function names are matched without regard to case, because the
                                // lookup key is lowered first.
                                if (sFunctionMap.TryGetValue(mtch.Value.ToLower(), out EOp func))
                                    return new Token(func);
                                return new Token(EToken.Nil);   // unrecognized identifier
                            }
                            // An unrecognized character leaves the switch and the loop. The while
                            // loop then moves on to the next character, so that character is
                            // skipped rather than ending the input.
                            break;
                    }
                }
                return new Token(EToken.Nil);
            }

            // keep regular expressions static so they don't have to be recompiled every time.
            private static string sDecimal = @"((\d+(\.\d+)?)|(\.(\d+)?))";
            private static Regex sNumber = new Regex(@"(\+|-)?" + sDecimal + "([eE](\\+|-)?\\d+)?", RegexOptions.Compiled | RegexOptions.CultureInvariant);
            private static Regex sIdentifier = new Regex(@"[_a-zA-Z][_a-zA-Z0-9]*", RegexOptions.Compiled | RegexOptions.CultureInvariant);

            // map of function names recognized to EOps
            private static Dictionary<string, EOp> sFunctionMap = new Dictionary<string, EOp>
        {
            { "sin", EOp.Sin },
            { "cos", EOp.Cos },
            { "tan", EOp.Tan },
            { "asin", EOp.Asin },
            { "acos", EOp.Acos },
            { "atan", EOp.Atan },
            { "log", EOp.Log },
            { "ln", EOp.Ln},
            { "exp", EOp.Exp },
            { "sqrt", EOp.Sqrt},
            { "abs", EOp.Abs},
            { "atan2", EOp.Atan2},
            { "fix", EOp.Fix},
            { "sqr", EOp.Sqr},
        };
            #endregion
            #region Data
            private string mText;
            private int mn;
            private int mMax;
            #endregion
        }
        #region Public interface

        /// <summary>
        /// Evaluate the passed expression, using whatever locale is specified.
        /// Evaluates an expression in Reverse Polish notation
        /// </summary>
        /// <returns></returns>
        public EStatus Evaluate(IEnumerable<Token> toks, out double returnValue)
        {
            returnValue = 0;
            MathError = false;
            mOperands.Clear();
            mOperators.Clear();
            mnBasePrecedence = 0;       // Keep track of brace-nesting of precedence
            EToken tokPrevious = EToken.Nil;
            foreach (var tok in toks)
            {
                switch (tok.Tok)
                {
                    case EToken.Number:
                        mOperands.Push(tok.Value);
                        break;
                    case EToken.OpenParen:
                        // Each bracket level adds 100 to every operator inside it, above the
                        // highest table value of 40, so "(1+2)*3" gives Plus 110 against Multiply
                        // 20 and the sum is reduced first.
                        mnBasePrecedence += 100;
                        break;
                    case EToken.CloseParen:
                        mnBasePrecedence -= 100;
                        break;
                    case EToken.Operator:   // push operator onto operator stack after higher priority operators have been flushed
                        EOp op = tok.Op;
                        // A minus counts as binary only after a number or a closing bracket; at
                        // the start, after an operator or after "(" it becomes UnaryMinus, so
                        // "2*-3" gives -6.
                        if (op == EOp.Minus && tokPrevious != EToken.Number && tokPrevious != EToken.CloseParen)
                            op = EOp.UnaryMinus;

                        Operator thisOp = new Operator(op, mnBasePrecedence);
                        // Using <= makes equal precedences reduce first, which gives left
                        // associativity: "8-3-2" applies 8-3 before pushing the second minus,
                        // giving 3. This also applies to Power. Prefix operators (unary minus and
                        // functions) have no operand yet, so they reduce nothing.
                        while (op < EOp.UnaryMinus && mOperators.Count > 0 && thisOp.Precedence <= mOperators.Peek().Precedence)
                        {
                            EStatus status = ApplyOperator(mOperators.Pop());
                            if (status != EStatus.OK)
                                return status;
                        }
                        mOperators.Push(thisOp);
                        break;
                }
                tokPrevious = tok.Tok;
            }

            // empty the remaining operator stack: at the end no higher priority operators are waiting anymore
            if (mOperands.Count == 0)
            {
                return EStatus.NullInput;   // nothing was entered
            }

            while (mOperators.Count > 0)
            {
                EStatus status = ApplyOperator(mOperators.Pop());
                if (status != EStatus.OK)
                    return status;
            }

            // After flushing the operators what remains is the actual result
            returnValue = mOperands.Pop();

            // Leftover operands mean something was never consumed by an operator, for example two
            // numbers side by side as in "2 3".
            if (mOperands.Count > 0)
                return EStatus.SyntaxError; // ops with insufficient args (e.g. 10 +)

            return EStatus.OK;
        }

        public EStatus Evaluate(string text, out double returnValue)
        {
            List<Token> tokens = new List<Token>();
            Tokenizer sc = new Tokenizer(text);
            // Tokenizing stops at the first Nil, so an unknown name or character ends the input
            // there. Any text after it is silently ignored, and evaluation runs on the tokens read
            // so far.
            while (true)
            {
                var t = sc.GetToken();
                if (t.Tok == EToken.Nil)
                    break;
                tokens.Add(t);
            }
            var evalResult = Evaluate(tokens, out returnValue);
            if (evalResult != EStatus.OK)
            {
                // Assume there was a parse error because they used European decimals
                if (text.Contains(','))
                    return Evaluate(text.Replace(',', '.'), out returnValue);
            }
            return evalResult;
        }
        #endregion
        #region Internal
        // applies an operator in the rpn result stack and pushes the result
        EStatus ApplyOperator(Operator op)
        {
            if (mOperands.Count < op.COperands)
                return EStatus.SyntaxError;
            // For binary operators op1 is the right operand and op2 the left, because the right
            // one was pushed last; so "8 - 3" computes op2 - op1 = 5.
            double op1 = mOperands.Pop();
            // Unary operators see op2 equal to op1, so single-operand cases can read op2 like
            // binary ones.
            double op2 = op1;
            if (op.COperands == 2)
                op2 = mOperands.Pop();
            // In degree mode the conversion factor is D2R(1). Trigonometric inputs are multiplied
            // by it, and results of inverse functions are divided by it.
            double dfltUnits = Degrees ? IntExtensions.D2R(1) : 1;
            double result;
            switch (op.Code)
            {
                case EOp.Abs: result = Math.Abs(op2); break;
                case EOp.Asin:
                case EOp.Acos:
                    // When the argument is outside [-1, 1], MathError is set and the argument is
                    // clamped to -1 or 1, so asin(2) still returns a value. The status stays OK.
                    if (Math.Abs(op2) > 1)
                    {
                        // MathError is reset at the start of each Evaluate call, so it reflects
                        // only the current evaluation.
                        MathError = true;
                        op2 = op2 < 0 ? -1 : 1;
                    }
                    result = (op.Code == EOp.Acos ? Math.Acos(op2) : Math.Asin(op2)) / dfltUnits;
                    break;
                case EOp.And: result = op2.IsZero() || op1.IsZero() ? 0 : 1; break;
                case EOp.Atan: result = Math.Atan(op2) / dfltUnits; break;
                case EOp.Atan2: result = Math.Atan2(op2, op1) / dfltUnits; break;
                case EOp.Cos: result = Math.Cos(op2 * dfltUnits); break;
                case EOp.Divide: result = op2 / op1; break;
                case EOp.Equal: result = op2.EQ(op1) ? 1 : 0; break;
                case EOp.Inequal: result = op2.EQ(op1) ? 0 : 1; break;
                case EOp.Exp: result = Math.Exp(op2); break;
                case EOp.Fix:
                {
                    // The value is truncated toward zero through an int cast; magnitudes beyond
                    // the int range do not fit.
                    int nRounded = (int)Math.Abs(op2);
                    if (op2 < 0) nRounded = -nRounded;
                    result = nRounded;
                    break;
                }
                case EOp.Greater: result = op2 > op1 ? 1 : 0; break;
                case EOp.Lesser: result = op2 < op1 ? 1 : 0; break;
                case EOp.Ln: result = Math.Log(op2); break;
                case EOp.Log: result = Math.Log10(op2); break;
                case EOp.Minus: result = op2 - op1; break;
                case EOp.Multiply: result = op2 * op1; break;
                case EOp.Or: result = op2.IsZero() && op1.IsZero() ? 0 : 1; break;
                case EOp.Plus: result = op2 + op1; break;
                case EOp.Power: result = Math.Pow(op2, op1); break;
                case EOp.Sin: result = Math.Sin(op2 * dfltUnits); break;
                case EOp.Sqr: result = op2 * op2; break;
                case EOp.Sqrt:
                    if (op2 < 0)
                    {
                        // For a negative argument, the square root of its absolute value is
                        // returned and MathError is set.
                        MathError = true;
                        op2 = -op2;
                    }
                    result = Math.Sqrt(op2);
                    break;
                case EOp.Tan: result = Math.Tan(op2 * dfltUnits); break;
                case EOp.UnaryMinus: result = -op2; break;
                default:
                    throw new CodingError(1);
            }
            mOperands.Push(result);
            return EStatus.OK;
        }

        /// <summary>
        /// the stacks that are going to be used for processing, both are sorted by priority
        /// </summary>
        private Stack<double> mOperands = new();
        private Stack<Operator> mOperators = new();
        #endregion

        #region Properties
        public bool Degrees { get; set; }
        #endregion

        #region Fields
        /// <summary>Precedence offset added by the current parenthesis nesting.
        /// </summary>
        private int mnBasePrecedence;
        #endregion
    }
}
