using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
namespace Atom
{
	public class ExpressionEvaluator
	{
		// digits as a string
		const string s_sDigits = "0123456789";

		// operators as they appear in the expression
		static readonly string operators = "+-*/=#|&^<>";

		// functions we'll accept in an expression
		static readonly string[] funcs = { "sin", "cos", "tan", "asin", "acos", "atan", "log", "ln", "exp", "sqrt", "abs", "fix", "sqr", "mm", "in", "inch", "cm", "m" };

		// precedence of the operators and functions
		// (the higher this number is, the more tightly the operator binds)
		static readonly int[] anPrecedence =
						{ 10, 10,	//	+, -
							20, 20,	//	*, /
							5, 5,	//	==, #
							3, 3, 3,	//	|, &, ^
							7, 7,	//  <, >
							30,		//	unary -
							30, 30, 30,	//	sin, cos, tan
							30, 30, 30,	//	asin, acos, atan
							30, 30, 30,	//	log, ln, exp
							30, 30, 30,	//	sqrt, abs, fix
							30, 40, 40, 40, 40, 40 };//sqr, mm, in 

		// the possible states the unit multiplier can be in.
		public enum teUnitType
		{
			eMM,
			eInch,
			eCM,
			eM
		}

		// the different operators we handle
		private enum teOperator
		{
			ePlus,
			eMinus,
			eMultiply,
			eDivide,
			eEquality,
			eInequality,
			eOr,
			eAnd,
			eExclusiveOr,
			eLesser,
			eGreater,
			eUnaryMinus,
			eSin,
			eCos,
			eTan,
			eAsin,
			eAcos,
			eAtan,
			eLog,
			eLn,
			eExp,
			eSqrt,
			eAbs,
			eFix,
			eSqr,
			eMM,
			eIn,
			eInch,
			eCM,
			eM
		}

		// an operator
		private struct Operator
		{
			public teOperator meOp;
			public int mnPrecedence;
		}

		// the different types of tokens we can get from an expression
		enum teTokenType
		{
			eNumber,
			eOperator,
			eFunction,
			eEOF,
			eInvalid,
			ePunctuation,
			eWhitespace,
		}

		// a token in an expression
		class Token
		{
			public teTokenType meType;
			public double mfValue;
			public teOperator meOp;
			public char mchPunct;
			public bool IsNamedValue;

			public Token(teTokenType eType)
			{
				meType = eType;
			}
			public Token(double f)
			{
				meType = teTokenType.eNumber;
				mfValue = f;
			}
			public Token(teOperator op)
			{
				meType = teTokenType.eOperator;
				meOp = op;
			}
			public Token(char chPunct)
			{
				meType = teTokenType.ePunctuation;
				mchPunct = chPunct;
			}
		}

		// the result of a calculation
		public enum teResult
		{
			eOK,
			eSyntaxError,
			eTooManyCloseBrackets,
			eNullInput,
			eMathError
		}

		/// <summary>
		/// A function which can translate a variable name into a value.
		/// You need to supply your own delegate; one is shown in the 
		/// DefaultNamer property.
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		public delegate double teNameLookup(string name);
		/// <summary>
		/// A name lookup delegate that generates unique numbers for variable names. 
		/// </summary>
		public static readonly teNameLookup DefaultNamer = (string name) => Math.Abs((double)Int32.MaxValue / name.GetHashCode());
		public teNameLookup Namer;

		// the operands we encountered in the expression. This is used if we need to build an expression
		public Stack<IExpr> ExpressionOperands;

		/// <summary>
		/// Are we to deal with units of measurement in this expression? 
		/// </summary>
		public bool HandleLengthUnits = false;

		/// <summary>
		/// Allow dots in names? Making this true means that for a token like this.Something.Else
		/// the namer will get called with the whole dotted name
		/// </summary>
		public bool AllowDotInNames = false;

		/// <summary>
		/// Default unit to use if one is not specified in the expression.
		/// </summary>
		teUnitType mDefaultUnit = teUnitType.eMM;
		public teUnitType DefaultUnit
		{
			get { return mDefaultUnit; }
			set { mDefaultUnit = value; }
		}

		/// <summary>
		/// Culture to use for interpretation of strings evaluated
		/// </summary>
		readonly CultureInfo ExprCulture;

		// constructor
		public ExpressionEvaluator() : this(System.Globalization.CultureInfo.CurrentCulture)
		{
		}

		public ExpressionEvaluator(CultureInfo cultureInfo)
		{
			ExprCulture = cultureInfo;
		}

		/// <summary>
		/// Evaluate an expression.
		/// </summary>
		public teResult Evaluate(string text, ref double V)
		{
			// tag on an extra space at the end to signify end of token
			text += " ";

			Stack<double> QValue = new Stack<double>();
			Stack<Operator> QOp = new Stack<Operator>();

			var nCursor = 0;
			var nBrackets = 0;

			V = 0.0;
			// get a token - carry on until no more tokens
			Token Prev = new Token(teTokenType.eEOF);

			if (this.ExpressionOperands != null)
				ExpressionOperands.Clear();
			var bDone = false;
			while (!bDone)
			{
				Token Tok = GetToken(text, ref nCursor);
				// quit if invalid token
				switch (Tok.meType)
				{
					case teTokenType.eInvalid:
						return teResult.eSyntaxError;
					case teTokenType.eEOF:
						bDone = true;
						break;
					case teTokenType.eNumber:
						QValue.Push(Tok.mfValue);
						// Named values already pushed a ParameterExpr in GetToken. Pushing a
						// constant as well would leave an extra node and break the one-node check
						// in GetExpressionTree.
						if (this.ExpressionOperands != null && !Tok.IsNamedValue)
							ExpressionOperands.Push(new ConstantExpr(Tok.mfValue));
						break;
					case teTokenType.ePunctuation:
						if (Tok.mchPunct == '(')
						{
							// Each open bracket lifts the precedence of every operator inside it
							// by 100. The highest base precedence is 40, so an operator one level
							// deeper always outranks any operator outside. In "(1+2)*3" the + gets
							// 110 and the * gets 20, so the + is applied first.
							nBrackets += 100;
						}
						else
						{
							if (nBrackets > 0)
							{
								nBrackets -= 100;
							}
							else
							{
								return teResult.eTooManyCloseBrackets;
							}
						}
						break;
					case teTokenType.eOperator:
						// if minus is found and previous token was not a number,
						// set this token to uminus
						if ((Tok.meOp == teOperator.eMinus) & (Prev.meType != teTokenType.eNumber) && (
									Prev.meOp != teOperator.eMM && Prev.meOp != teOperator.eIn && Prev.meOp != teOperator.eInch &&
									Prev.meOp != teOperator.eCM && Prev.meOp != teOperator.eM &&
								(Prev.meType != teTokenType.ePunctuation || Prev.mchPunct != ')')))
						{
							Tok.meOp = teOperator.eUnaryMinus;
						}
						// implement brackets by increasing precedence
						Operator newOperator = new Operator()
						{
							meOp = Tok.meOp,
							mnPrecedence = anPrecedence[(int)Tok.meOp] + nBrackets
						};

						bool isRightAssociative = IsRightAssociative(newOperator.meOp);
						// Left-associative operators pop stacked operators of equal precedence, so
						// "8-3-2" evaluates as (8-3)-2. Prefix operators count as
						// right-associative and pop only strictly higher ones, so "- sin 30"
						// stacks sin on top of the unary minus instead of applying the minus with
						// no operand.
						while ((QOp.Count > 0) &&
									((!isRightAssociative && (newOperator.mnPrecedence <= QOp.Peek().mnPrecedence)) ||
										(isRightAssociative && (newOperator.mnPrecedence < QOp.Peek().mnPrecedence))))
						{
							// evaluate the stacks
							teResult eResult = ApplyOperator(QOp.Pop().meOp, ref QValue);
							if (eResult != teResult.eOK)
								return eResult;
						}
						// add operator to stack
						QOp.Push(newOperator);
						break;
				}
				Prev = Tok;
			}
			// if there were no tokens, ignore rest of routine
			if (QValue.Count == 0)
				return teResult.eNullInput;
			// evaluate rest of stack
			while (QOp.Count > 0)
			{
				// evaluate the stacks
				teResult eResult = ApplyOperator(QOp.Pop().meOp, ref QValue);
				if (eResult != teResult.eOK)
					return eResult;
			}
			V = QValue.Pop();
			// More than one value left after all operators have run, as in "2 3", means a missing
			// operator.
			if (QValue.Count != 0)
			{
				return teResult.eSyntaxError;
			}
			return teResult.eOK;
		}

		/// <summary>
		/// Maps an operator back to its text. The first eleven operators share their index with the
		/// operators string. Unary minus sits at index 11, and functions start at 12, so eSin (12)
		/// gives funcs[0].
		/// </summary>
		static string GetOperatorRepresentation(teOperator eOp)
		{
			if ((int)eOp < operators.Count())
			{
				// function is an operator
				return operators[(int)eOp].ToString();
			}
			if ((int)eOp == operators.Count())
			{
				// this was a unary -
				return "-";
			}
			else
			{
				var functionRepn = funcs[(int)eOp - operators.Count() - 1];
				// append a space for the prefix operators to allow '2 + -2'
				return IsPrefixOperator(eOp) ? functionRepn + ' ' : functionRepn;
			}
		}

		/// <summary>
		/// Is this operator one which is right-associative?
		/// (Which means that operand placement is defined by rule not by operator precedence)
		/// For expression IO in expression module, we count prefixed operators as right-associative
		/// Therefore, _blah must evaluate to (_blah)
		/// </summary>
		/// <param name="op"></param>
		/// <returns></returns>
		static bool IsRightAssociative(teOperator op)
		{
			// The prefix operators are the contiguous enum range eUnaryMinus..eSqr. Units, which
			// come after eSqr, are postfix and excluded.
			return teOperator.eUnaryMinus <= op && op <= teOperator.eSqr;
		}

		static bool IsPrefixOperator(teOperator op)
		{
			return teOperator.eUnaryMinus <= op && op <= teOperator.eSqr;
		}

		// apply the operator eOp to the operands on the stack
		private teResult ApplyOperator(teOperator eOp, ref Stack<double> operands)
		{
			// Operand count for each operator, indexed by teOperator. The order must match that
			// enum exactly.
			int[] anOperands = {
		2, 2,	//	+, -
		2, 2,	//	*, /
		2, 2,	//	==, #
		2, 2, 2,	//	|, &, ^
    	2, 2,	//	>, <
		1,		//	unary -
		1, 1, 1,	//	sin, cos, tan
		1, 1, 1,	//	asin, acos, atan
		1, 1, 1,	//	log, ln, exp
		1, 1, 1,	//	sqrt, abs, fix
    	1,
			1, 1, 1, 1, 1 };

			// unit conversion milimetres
			// inches, centimeters and metres
			double[] adUnitCoefficients = { 1.0, 25.4, 10.0, 1000.0 };
			// Maps eMM, eIn, eInch, eCM, eM (offset from eMM) onto indices of adUnitCoefficients.
			// "in" and "inch" both use 25.4.
			int[] OpToUnit = { 0, 1, 1, 2, 3 };

			// make sure there are operands on the stack
			if (operands.Count < anOperands[(int)eOp])
				return teResult.eSyntaxError;

			double[] X = new double[2];
			const double tolerance = 1e-6;
			// get the operands
			for (var nCount = 0; nCount < anOperands[(int)eOp]; nCount++)
				X[nCount] = operands.Pop();
			double fRes = 0.0;
			var a = (double)X[0];
			var b = (double)X[1];
			// For unary operators only X[0] is filled and X[1] stays 0.0. The logical tests on
			// X[1] are only read by the binary operators |, & and ^.
			var bTestLeftConstant = !Double.Equals(X[0], 0.0);
			var bTestRightConstant = !Double.Equals(X[1], 0.0);
			// do the operation
			switch (eOp)
			{
				case teOperator.ePlus:
					fRes = a + b;
					break;
				case teOperator.eMinus:
					// Operands come off the stack in reverse, so a is the right operand and b is
					// the left one. For "7-2", X[0]=2 and X[1]=7, which gives 5. Every
					// non-commutative case (-, /, <, >, ==) depends on this order.
					fRes = b - a;
					break;
				case teOperator.eMultiply:
					fRes = b * a;
					break;
				case teOperator.eEquality:
					// Values within 1e-6 of each other compare equal, so "0.1+0.2 = 0.3" gives 1.
					fRes = Math.Abs(b - a) < tolerance ? 1 : 0;
					break;
				case teOperator.eInequality:
					fRes = Math.Abs(b - a) >= tolerance ? 1 : 0;
					break;
				case teOperator.eDivide:
					// A divisor whose magnitude is at most 1e-10 gives 0 instead of infinity or
					// NaN.
					fRes = (Math.Abs(a) > 1e-10) ? b / a : 0.0;
					break;
				case teOperator.eSqr:
					fRes = a * a;
					break;
				case teOperator.eAbs:
					fRes = Math.Abs(a);
					break;
				case teOperator.eOr:
					// Logical operators treat any nonzero operand as true and return 1 or 0.
					fRes = (bTestLeftConstant | bTestRightConstant) ? 1.0 : 0.0;
					break;
				case teOperator.eAnd:
					fRes = (bTestLeftConstant & bTestRightConstant) ? 1.0 : 0.0;
					break;
				case teOperator.eLesser:
					fRes = (b < a) ? 1.0 : 0.0;
					break;
				case teOperator.eGreater:
					fRes = (b > a) ? 1.0 : 0.0;
					break;
				case teOperator.eUnaryMinus:
					fRes = -a;
					break;
				case teOperator.eSin:
					// Trigonometric functions take degrees, and the inverse functions return
					// degrees.
					fRes = Math.Sin(a * Math.PI / 180.0);
					break;
				case teOperator.eCos:
					fRes = Math.Cos(a * Math.PI / 180.0);
					break;
				case teOperator.eTan:
					fRes = Math.Tan(a * Math.PI / 180.0);
					break;
				case teOperator.eExp:
					fRes = Math.Exp(a);
					break;
				case teOperator.eExclusiveOr:
					fRes = (bTestLeftConstant ^ bTestRightConstant) ? 1.0 : 0.0;
					break;
				case teOperator.eAsin:
					// Out-of-domain arguments give eMathError, and the expression stops with no
					// result, except while a tree is being built.
					if (Math.Abs(a) > 1.0 && this.ExpressionOperands == null)
						return teResult.eMathError;
					fRes = (180.0 / Math.PI) * Math.Asin(a);
					break;
				case teOperator.eAcos:
					if (Math.Abs(a) > 1.0 && this.ExpressionOperands == null)
						return teResult.eMathError;
					fRes = (180.0 / Math.PI) * Math.Acos(a);
					break;
				case teOperator.eAtan:
					fRes = (180.0 / Math.PI) * Math.Atan(a);
					break;
				case teOperator.eLog:
					if (a <= 0.0 && this.ExpressionOperands == null)
						return teResult.eMathError;
					fRes = Math.Log10(a);
					break;
				case teOperator.eLn:
					if (a <= 0.0 && this.ExpressionOperands == null)
						return teResult.eMathError;
					fRes = Math.Log(a);
					break;
				case teOperator.eSqrt:
					// The square root is taken of the magnitude, so "sqrt -4" gives 2 and never
					// NaN.
					fRes = Math.Sqrt(Math.Abs(a));
					break;
				case teOperator.eFix:
					// Truncates toward zero through an int, so "fix -2.7" gives -2. The magnitude
					// must fit in Int32.
					int value = (int)Math.Abs(a);
					if (a < 0.0)
						value = -value;
					fRes = (double)value;
					break;
				case teOperator.eMM:
				case teOperator.eIn:
				case teOperator.eInch:
				case teOperator.eCM:
				case teOperator.eM:
					// The value is converted into the unit named by the token, then expressed in
					// DefaultUnit. With DefaultUnit mm, "1 inch" gives 1*25.4/1 = 25.4. With
					// DefaultUnit cm, "2 m" gives 2*1000/10 = 200.
					fRes = a * adUnitCoefficients[OpToUnit[(int)eOp - (int)teOperator.eMM]] / adUnitCoefficients[(int)mDefaultUnit];
					break;
			}
			operands.Push(fRes);

			if (this.ExpressionOperands != null)
			{
				// The tree is built in step with evaluation. A unary operator wraps the top node,
				// and a binary one takes its right operand from the top and its left from below
				// it.
				if (anOperands[(int)eOp] == 1)
				{
					var v1 = ExpressionOperands.Pop();
					// "inch" and "in" are stored as the same node, so rewriting always emits "in".
					if (eOp == teOperator.eInch)
						eOp = teOperator.eIn; // coalesce inch -> in
					this.ExpressionOperands.Push(new UnaryExpr(eOp, IsPrefixOperator(eOp), v1));
				}
				else
				{
					var v1 = ExpressionOperands.Pop();
					var v0 = ExpressionOperands.Pop();
					this.ExpressionOperands.Push(new BinaryExpr(eOp, v0, v1));
				}
			}

			return teResult.eOK;
		}

		/// <summary>
		/// A node on an expression abstract syntax tree - IE
		/// an operator applied to we and a lump of ourselves which represents an expression 
		/// </summary>
		abstract class ExprNode : IExpr
		{
			/// <summary>
			/// A null operator marks a leaf, meaning a constant or parameter. A leaf gets the
			/// highest precedence, and reading Operator on it throws because the nullable has no
			/// value.
			/// </summary>
			public ExprNode(teOperator? exprType)
			{
				this._Operator = exprType;
				if(exprType.HasValue) {
					// TrimEnd drops the space appended for prefix operators, so the payload is the
					// bare symbol.
					Payload = GetOperatorRepresentation(exprType.Value).TrimEnd();
					this.Precedence = ExpressionEvaluator.anPrecedence[(int)exprType.Value];
				}
				else
				{
					this.Precedence = Int32.MaxValue;
				}
			}

			teOperator? _Operator;

			/// <summary>
			/// Provide the operator applied to the children for this node
			/// </summary>
			public teOperator Operator { get { return _Operator.Value; } }

			/// <summary>
			/// Provide the "payload" object passed to the operator
			/// </summary>
			public object Payload { get; protected set; }

			/// <summary>
			/// Provide the precedence of this node
			/// </summary>
			public int Precedence { get; private set; }

			/// <summary>
			/// Make a constant
			/// </summary>
			/// <param name="value"></param>
			/// <returns></returns>
			public static ConstantExpr Constant(double value) { return new ConstantExpr(value); }

			/// <summary>
			/// Make a parameter
			/// </summary>
			/// <param name="parameterName"></param>
			/// <returns></returns>
			public static ParameterExpr Parameter(String parameterName) { return new ParameterExpr(parameterName); }
		}

		/// <summary>
		/// Just an operator and two operands (IE only operators that are binary)
		/// </summary>
		class BinaryExpr : ExprNode, IBinaryExpr
		{
			public BinaryExpr(teOperator binaryOperator, IExpr leftOperand, IExpr rightOperand) : base(binaryOperator) { this.Left = leftOperand; this.Right = rightOperand; }

			/// <summary>
			/// We must always have a left child
			/// </summary>
			public IExpr Left { get; private set; }

			/// <summary>
			/// We must always have a right child
			/// </summary>
			public IExpr Right { get; private set; }
		}

		/// <summary>
		/// Just an operator and an operand (IE only operators that are unary)
		/// </summary>
		class UnaryExpr : ExprNode, IUnaryExpr
		{
			public UnaryExpr(teOperator unaryOperator, bool isPrefix, IExpr operand) : base(unaryOperator) { this.Operand = operand; this.IsPrefix = isPrefix; }

			/// <summary>
			/// A unary expression can be a postfix or prefix operator
			/// </summary>
			public bool IsPrefix { get; private set; }

			/// <summary>
			/// We must always have a child
			/// </summary>
			public IExpr Operand { get; private set; }
		}

		/// <summary>
		/// A parameter to an expression
		/// </summary>
		class ParameterExpr : ExprNode, IOperandExpr
		{
			public readonly String Name;
			public ParameterExpr(String parameterName) : base(null) { this.Payload = Name = parameterName; }
			public bool IsValue { get { return false; } }
		}

		/// <summary>
		/// A constant to an expression - IE a straight number
		/// </summary>
		class ConstantExpr : ExprNode, IOperandExpr
		{
			public readonly double Value;
			public ConstantExpr(double value) : base(null) { this.Value = value; this.Payload = value; }
			public bool IsValue { get { return true; } }
		}

		class ExprCloner : ExprVisitorBase
		{
			public IExpr MakeClone(IExpr expr) { return this.Visit(expr); }
			protected override IExpr VisitBinary(IBinaryExpr binaryExpr)
			{
				return new BinaryExpr(((BinaryExpr)binaryExpr).Operator, MakeClone(binaryExpr.Left), MakeClone(binaryExpr.Right));
			}
			protected override IExpr VisitUnary(IUnaryExpr unaryExpr)
			{
				return new UnaryExpr(((UnaryExpr)unaryExpr).Operator, unaryExpr.IsPrefix, MakeClone(unaryExpr.Operand));
			}
			protected override IExpr VisitOperand(IOperandExpr operandExpr)
			{
				if (operandExpr is ConstantExpr) return new ConstantExpr(((ConstantExpr)operandExpr).Value);
				if (operandExpr is ParameterExpr) return new ParameterExpr(((ParameterExpr)operandExpr).Name);
				// Only constant and parameter leaves exist. Any other operand type throws.
				throw new IndexOutOfRangeException();
			}
			protected override IBinaryExpr CreateBinaryExpr(IBinaryExpr oldExpr, IExpr newLeftChild, IExpr newRightChild)
			{
				return new BinaryExpr(((BinaryExpr)oldExpr).Operator, newLeftChild, newRightChild);
			}
			protected override IUnaryExpr CreateUnaryExpr(IUnaryExpr oldExpr, IExpr newChild)
			{
				return new UnaryExpr(((UnaryExpr)oldExpr).Operator, oldExpr.IsPrefix, newChild);
			}
		}

		/// <summary>
		/// This class does the job of simplifying an abstract syntax tree when multiple constants are introduced
		/// </summary>
		class ExprReducer : ExprVisitorBase
		{
			/// <summary>
			/// Produce a new expression which is reduced
			/// </summary>
			/// <param name="expr"></param>
			/// <returns></returns>
			public IExpr Reduce(IExpr expr) { return Visit(expr); }

			/// <summary>
			/// Here is the smarts
			/// </summary>
			/// <param name="expr"></param>
			/// <returns></returns>
			protected override IExpr VisitBinary(IBinaryExpr _binaryExpr)
			{
				var binaryExpr = (BinaryExpr)_binaryExpr;
				var reducedLeft = (ExprNode)Reduce(binaryExpr.Left);
				var reducedRight = (ExprNode)Reduce(binaryExpr.Right);

				// (c1 * X) * (c2 * Y) -> (c1 * c2) or 
				// (c1 * X) * Y -> 0 or X * (c1 * Y) -> 0

				if (binaryExpr.Operator == teOperator.eMultiply)
				{
					#region Combine multiplications of constants and terms
					// Two constant factors fold to their product. A single zero factor folds the
					// whole product to 0, whatever the other side is.
					var cleft = 0.0; bool left_a_c = TryGetConstant(reducedLeft, out cleft);
					var cright = 0.0; bool right_a_c = TryGetConstant(reducedRight, out cright);
					if (left_a_c & right_a_c)
						return ExprNode.Constant(cleft * cright);

					if (left_a_c ^ right_a_c)
					{
						// 0 * X
						if ((left_a_c ? cleft : cright) == 0)
							return ExprNode.Constant(0.0);
					}

					#endregion
				}
				else if (binaryExpr.Operator == teOperator.eDivide)
				{
					#region Combine divisions of constants and terms
					var cleft = 0.0; bool left_a_c = TryGetConstant(reducedLeft, out cleft);
					var cright = 0.0; bool right_a_c = TryGetConstant(reducedRight, out cright);
					// Two constants fold directly, so a constant zero divisor gives infinity or
					// NaN here, unlike evaluation. A zero numerator gives 0.
					if (left_a_c & right_a_c) return ExprNode.Constant(cleft / cright);
					// 0 / x
					if (left_a_c)
						if (cleft == 0)
							return ExprNode.Constant(0.0);
					#endregion
				}

				// Sums and differences try to merge like terms in k*name form first, then
				// constants. In each pass the left side is searched into the right side and then
				// the other way. "3*x - x" reduces to 2*x, and "x + 1 + 2" reduces to x + 3.
				if (binaryExpr.Operator == teOperator.ePlus || binaryExpr.Operator == teOperator.eMinus)
				{
					#region Simplify parameter expressions
					// Check to see if we can reduce the equation
					double leftCoefficient;
					string leftParameterName;
					if (TryGetParameterCoefficient(reducedLeft, out leftCoefficient, out leftParameterName))
					{
						var res = TryFindExpression(reducedRight, (int)binaryExpr.Operator, leftCoefficient, leftParameterName);
						if (res != null)
							return CreateExpression(binaryExpr.Operator, ExprNode.Constant(0), res);
					}
					double rightCoefficient;
					string rightParameterName;
					if (TryGetParameterCoefficient(reducedRight, out rightCoefficient, out rightParameterName))
					{
						// For subtraction the right term is negated before it is merged into the
						// left side, so its sign is kept.
						if (binaryExpr.Operator == teOperator.eMinus)
							rightCoefficient = -rightCoefficient;
						var lres = TryFindExpression(reducedLeft, 0, rightCoefficient, rightParameterName);
						if (lres != null)
							return CreateExpression(binaryExpr.Operator, lres, ExprNode.Constant(0.0));
					}

					#endregion

					#region Simplify constant expressions
					double lconstant;
					if (TryGetConstant(reducedLeft, out lconstant))
					{
						var res = TryFindExpression(reducedRight, (int)binaryExpr.Operator, lconstant);
						if (res != null)
							return CreateExpression(binaryExpr.Operator, ExprNode.Constant(0), res);
					}
					double rconstant;
					if (TryGetConstant(reducedRight, out rconstant))
					{
						if (binaryExpr.Operator == teOperator.eMinus)
							rconstant = -rconstant;
						var lres = TryFindExpression(reducedLeft, 0, rconstant);
						if (lres != null)
							return CreateExpression(binaryExpr.Operator, lres, ExprNode.Constant(0.0));
					}

					#endregion
				}

				// don't create a new expression if there's no point.
				return reducedLeft == binaryExpr.Left && reducedRight == binaryExpr.Right ? binaryExpr : CreateExpression(binaryExpr.Operator, reducedLeft, reducedRight);
			}
			protected override IExpr VisitUnary(IUnaryExpr _unaryExpr)
			{
				var unaryExpr = (UnaryExpr)_unaryExpr;
				var reducedArg = (ExprNode)Reduce(_unaryExpr.Operand);

				// -(a-b) becomes b-a, and -(-x) becomes x.
				if (unaryExpr.Operator == ExpressionEvaluator.teOperator.eUnaryMinus && reducedArg is BinaryExpr && reducedArg.Operator == ExpressionEvaluator.teOperator.eMinus)
					return new BinaryExpr(ExpressionEvaluator.teOperator.eMinus, ((BinaryExpr)reducedArg).Right, ((BinaryExpr)reducedArg).Left);
				if (unaryExpr.Operator == ExpressionEvaluator.teOperator.eUnaryMinus && reducedArg is UnaryExpr && reducedArg.Operator == ExpressionEvaluator.teOperator.eUnaryMinus)
					return ((UnaryExpr)reducedArg).Operand;

				return (reducedArg == unaryExpr.Operand) ? unaryExpr : new UnaryExpr(unaryExpr.Operator, unaryExpr.IsPrefix, reducedArg);
			}

			/// <summary>
			/// Return true if we are exactly of the form k * parameterName, or it's a unary of that
			/// </summary>
			/// <param name="expr"></param>
			/// <param name="coeff"></param>
			/// <param name="parameterName"></param>
			/// <returns></returns>
			private static bool TryGetSameParameter(IExpr expr, out double coeff, String parameterName)
			{
				// A bare parameter has coefficient 1 but matches only when the name is the same.
				if (expr is ParameterExpr) { coeff = 1.0; if (parameterName == ((ParameterExpr)expr).Name) return true; }
				if ((expr is BinaryExpr) && ((BinaryExpr)expr).Operator == teOperator.eMultiply)
				{
					var left = ((BinaryExpr)expr).Left;
					var right = ((BinaryExpr)expr).Right;
					double cleft = double.NaN, cright = double.NaN;
					var left_a_c = TryGetConstant(left, out cleft);
					var right_a_c = TryGetConstant(right, out cright);
					// Only a single constant times a single parameter counts as a term. Products
					// such as 2*3*x do not match.
					if (left_a_c ^ right_a_c)
					{
						if ((left is ParameterExpr) ^ (right is ParameterExpr))
						{
							coeff = (right_a_c ? cright : cleft);
							if (parameterName == (right_a_c ? ((ParameterExpr)left).Name : ((ParameterExpr)right).Name))
								return true;
						}
					}
				}

				if ((expr is UnaryExpr) && ((UnaryExpr)expr).Operator == teOperator.eUnaryMinus)
				{
					if (TryGetSameParameter(((UnaryExpr)expr).Operand, out coeff, parameterName))
					{
						coeff = -coeff;
						return true;
					}
				}
				coeff = double.NaN;
				parameterName = null;
				return false;
			}

			/// <summary>
			/// Try and find the expression X that when we apply sign sign, we get back expr [sign,expr] == expr + X
			/// where the passed expression is scoeff * parametername 
			/// </summary>
			/// <param name="expr"></param>
			/// <param name="sign"></param>
			/// <returns></returns>
			private static IExpr TryFindExpression(IExpr expr, int sign, double scoeff, String parametername)
			{

				double coeff;
				if (TryGetSameParameter(expr, out coeff, parametername))
				{
					// The sign argument is a count of minus signs crossed on the way down. Its
					// parity, cast to teOperator, gives ePlus (0) or eMinus (1).
					var sign1 = (teOperator)(sign % 2);
					var newcoeff1 = (sign % 2 == 0) ? (scoeff + coeff) : (scoeff - coeff);
					return CreateExpression(newcoeff1, parametername, sign1);
				}

				BinaryExpr bexpr;
				if (expr is BinaryExpr && ((bexpr = expr as BinaryExpr).Operator == teOperator.eMinus || (expr as BinaryExpr).Operator == teOperator.ePlus))
				{
					if (TryGetSameParameter(bexpr.Left, out coeff, parametername))
					{
						var sign3 = (teOperator)(sign % 2);
						var newcoeff2 = (sign % 2 == 0) ? (scoeff + coeff) : (scoeff - coeff);
						return CreateReducedExpression(bexpr, true, sign3, newcoeff2, parametername);
					}
					if (TryGetSameParameter(bexpr.Right, out coeff, parametername))
					{
						// A term on the right of a minus node has its parity flipped by that
						// node's operator.
						var sign3 = (teOperator)((sign + (int)bexpr.Operator) % 2);
						var newcoeff2 = (sign3 == 0) ? (scoeff + coeff) : (scoeff - coeff);
						return CreateReducedExpression(bexpr, false, sign3, newcoeff2, parametername);
					}

					var TestLeft = TryFindExpression(bexpr.Left, sign, scoeff, parametername);
					// quit if we found it
					if (TestLeft != null)
						return CreateExpression(bexpr.Operator, TestLeft, bexpr.Right);
					var TestRight = TryFindExpression(bexpr.Right, sign + (int)bexpr.Operator, scoeff, parametername);
					// quit if we found it
					if (TestRight != null)
						return CreateExpression(bexpr.Operator, bexpr.Left, TestRight);
				}

				UnaryExpr uexpr;
				if (expr is UnaryExpr && (uexpr = expr as UnaryExpr).Operator == teOperator.eUnaryMinus)
				{
					// Descending through a unary minus flips the parity. The found result is
					// negated again to restore the outer sign.
					var Test = TryFindExpression(uexpr.Operand, sign + 1, scoeff, parametername);
					// quit if we found it
					if (Test != null)
						return Negate(Test);
				}
				return null;
			}

			/// <summary>
			/// Try to find a value in an expression that when we apply + or -, we get back this expression
			/// </summary>
			/// <param name="expr"></param>
			/// <param name="sign"></param>
			/// <returns></returns>
			private static IExpr TryFindExpression(IExpr expr, int sign, double sconstant)
			{
				double constant;
				if (TryGetConstant(expr, out constant))
				{
					var sign1 = (teOperator)(sign % 2);
					var newconstant1 = (sign % 2 == 0) ? (sconstant + constant) : (sconstant - constant);
					return CreateExpression(newconstant1, sign1);
				}

				BinaryExpr bexpr;
				if (expr is BinaryExpr && ((bexpr = expr as BinaryExpr).Operator == teOperator.eMinus || (expr as BinaryExpr).Operator == teOperator.ePlus))
				{
					if (TryGetConstant(bexpr.Left, out constant))
					{
						var sign3 = (teOperator)(sign % 2);
						var newconstant2 = (sign % 2 == 0) ? (sconstant + constant) : (sconstant - constant);
						return CreateReducedExpression(bexpr, true, sign3, newconstant2);
					}
					if (TryGetConstant(bexpr.Right, out constant))
					{
						var sign3 = (teOperator)((sign + (int)bexpr.Operator) % 2);
						var newconstant2 = (sign3 == 0) ? (sconstant + constant) : (sconstant - constant);
						return CreateReducedExpression(bexpr, false, sign3, newconstant2);
					}

					var TestLeft = TryFindExpression(bexpr.Left, sign, sconstant);
					// quit if we found it
					if (TestLeft != null)
					{
						return CreateExpression(bexpr.Operator, TestLeft, bexpr.Right);
					}

					var TestRight = TryFindExpression(bexpr.Right, sign + (int)bexpr.Operator, sconstant);
					// quit if we found it
					if (TestRight != null)
					{
						return CreateExpression(bexpr.Operator, bexpr.Left, TestRight);
					}
				}

				UnaryExpr uexpr;
				if (expr is UnaryExpr && (uexpr = expr as UnaryExpr).Operator == teOperator.eUnaryMinus)
				{
					var Test = TryFindExpression(uexpr.Operand, sign + 1, sconstant);
					// quit if we found it
					if (Test != null)
						return Negate(Test);
				}
				return null;
			}

			/// <summary>
			/// This creates an expression identical to bexpr, but with one side having 'constant' applied with sign ileft
			/// ileft = true 	if we are to apply the sign to the left
			/// </summary>
			/// <param name="ileft"></param>
			/// <param name="sign"></param>
			/// <param name="constant"></param>
			/// <returns></returns>
			private static IExpr CreateReducedExpression(BinaryExpr bexpr, bool ileft, teOperator sign, double constant)
			{
				Debug.Assert(sign == ExpressionEvaluator.teOperator.eMinus || sign == teOperator.ePlus);
				var TestRight = CreateExpression(constant, sign);
				var ExistingLeft = bexpr.Left;
				var ExistingRight = bexpr.Right;
				if (ileft)
					ExistingLeft = TestRight;
				else
					ExistingRight = TestRight;
				return CreateExpression(bexpr.Operator, ExistingLeft, ExistingRight);
			}

			/// <summary>
			/// For similar reasons, this creates an expression identical to bexpr - but with parametername applied with sign sign
			/// </summary>
			/// <param name="ileft"></param>
			/// <param name="sign"></param>
			/// <param name="constant"></param>
			/// <returns></returns>
			private static IExpr CreateReducedExpression(BinaryExpr bexpr, bool ileft, teOperator sign, double coeff, string parametername)
			{
				Debug.Assert(sign == ExpressionEvaluator.teOperator.eMinus || sign == teOperator.ePlus);
				var TestRight = CreateExpression(coeff, parametername, sign);
				var ExistingLeft = bexpr.Left;
				var ExistingRight = bexpr.Right;
				if (ileft)
					ExistingLeft = TestRight;
				else
					ExistingRight = TestRight;
				return CreateExpression(bexpr.Operator, ExistingLeft, ExistingRight);
			}

			private static IExpr CreateExpression(ExpressionEvaluator.teOperator te, IExpr newLeftChild, IExpr newRightChild)
			{
				if (te == teOperator.ePlus || te == teOperator.eMinus)
				{
					// A zero constant on either side of + or - is dropped, and 0 - y becomes -y. A
					// subtracted negation turns into an addition, so a - (-y) becomes a + y.
					if (newRightChild == null || ((newRightChild is ConstantExpr) && (newRightChild as ConstantExpr).Value == 0))
						return newLeftChild;
					if (newLeftChild == null || ((newLeftChild is ConstantExpr) && (newLeftChild as ConstantExpr).Value == 0))
					{
						if (te == teOperator.eMinus)
							return Negate(newRightChild);
						else
							return newRightChild;
					}
				}
				if (te == teOperator.eMinus && (newRightChild is UnaryExpr) && ((UnaryExpr)newRightChild).Operator == ExpressionEvaluator.teOperator.eUnaryMinus)
					return new BinaryExpr(ExpressionEvaluator.teOperator.ePlus, newLeftChild, ((UnaryExpr)newRightChild).Operand);
				if (te == teOperator.ePlus && (newRightChild is UnaryExpr) && ((UnaryExpr)newRightChild).Operator == ExpressionEvaluator.teOperator.eUnaryMinus)
					return new BinaryExpr(ExpressionEvaluator.teOperator.eMinus, newLeftChild, ((UnaryExpr)newRightChild).Operand);
				return new BinaryExpr(te, newLeftChild, newRightChild);
			}

			/// <summary>
			/// Builds the simplest form of coeff*name. A coefficient of 1 gives the bare name, and
			/// a negative one becomes a leading unary minus over abs(coeff)*name. A coefficient of
			/// 0 gives the constant 0.
			/// </summary>
			private static IExpr CreateExpression(double coeff, String parametername, teOperator sign = teOperator.ePlus)
			{
				IExpr res = ExprNode.Constant(0.0);
				if ((coeff == 1.0 && sign == teOperator.ePlus) || (coeff == -1.0 && sign == teOperator.eMinus))
					res = ExprNode.Parameter(parametername);
				else if ((coeff == -1.0 && sign == teOperator.ePlus) || (coeff == 1.0 && sign == teOperator.eMinus))
					res = new UnaryExpr(teOperator.eUnaryMinus, true, ExprNode.Parameter(parametername));
				else if ((coeff < 0.0 && sign == teOperator.ePlus) || (coeff > 0.0 && sign == teOperator.eMinus))
					res = new UnaryExpr(teOperator.eUnaryMinus, true, new BinaryExpr(teOperator.eMultiply, ExprNode.Constant(Math.Abs(coeff)), ExprNode.Parameter(parametername)));
				else if ((coeff < 0.0 && sign == teOperator.eMinus) || (coeff > 0.0 && sign == teOperator.ePlus))
					res = new BinaryExpr(teOperator.eMultiply, ExprNode.Constant(Math.Abs(coeff)), ExprNode.Parameter(parametername));
				return res;
			}

			/// <summary>
			/// Create an expression that actually makes sense
			/// </summary>
			/// <param name="constant"></param>
			/// <param name="sign"></param>
			/// <returns></returns>
			private static IExpr CreateExpression(double constant, teOperator sign = teOperator.ePlus)
			{
				IExpr res = ExprNode.Constant(0.0);
				if ((constant < 0 && sign == teOperator.ePlus) || (constant > 0 && sign == teOperator.eMinus))
					res = new UnaryExpr(teOperator.eUnaryMinus, true, ExprNode.Constant(Math.Abs(constant)));
				else if ((constant < 0 && sign == teOperator.eMinus) || (constant > 0 && sign == teOperator.ePlus))
					res = ExprNode.Constant(Math.Abs(constant));
				return res;
			}

			/// <summary>
			/// Return true if we are exactly of the form k * parameterName, where k is a constant
			/// </summary>
			private static bool TryGetParameterCoefficient(IExpr expr, out double coeff, out String parameterName)
			{
				if (expr is ParameterExpr) { coeff = 1.0; parameterName = ((ParameterExpr)expr).Name; return true; }
				if (expr is BinaryExpr)
				{
					if (((BinaryExpr)expr).Operator == teOperator.eMultiply)
					{
						var left = ((BinaryExpr)expr).Left;
						var right = ((BinaryExpr)expr).Right;
						double cleft = double.NaN, cright = double.NaN;
						var left_a_c = TryGetConstant(left, out cleft);
						var right_a_c = TryGetConstant(right, out cright);
						if (left_a_c ^ right_a_c)
						{
							if ((left is ParameterExpr) ^ (right is ParameterExpr))
							{
								coeff = (right_a_c ? cright : cleft);
								parameterName = right_a_c ? ((ParameterExpr)left).Name : ((ParameterExpr)right).Name;
								return true;
							}
						}
					}
					else if (((BinaryExpr)expr).Operator == teOperator.eDivide)
					{
						var left = ((BinaryExpr)expr).Left;
						var right = ((BinaryExpr)expr).Right;
						double cleft = double.NaN, cright = double.NaN;
						var parname = String.Empty;
						// x/k counts as a term with coefficient 1/k. For "x/4" the coefficient is
						// 0.25.
						if (TryGetParameterCoefficient(left, out cleft, out parname) && TryGetConstant(right, out cright))
						{
							coeff = (cleft / cright);
							parameterName = parname;
							return true;
						}
					}
				}
				if (expr is UnaryExpr && ((UnaryExpr)expr).Operator == teOperator.eUnaryMinus)
				{
					if (TryGetParameterCoefficient(((UnaryExpr)expr).Operand, out coeff, out parameterName))
					{
						coeff = -coeff;
						return true;
					}
				}
				coeff = double.NaN;
				parameterName = null;
				return false;
			}

			/// <summary>
			/// Convert the expression to constant value if valid.
			/// You must first ensure you've executed this.Reduce() on your expression.
			/// </summary>
			/// <param name="expr"></param>
			/// <param name="value"></param>
			/// <returns></returns>
			private static bool TryGetConstant(IExpr expr, out double value)
			{
				// Only a literal or a negated literal is a constant. Anything else, such as 2*3,
				// must already have been folded by Reduce.
				if (expr is ConstantExpr) { value = ((ConstantExpr)expr).Value; return true; }
				if (expr is UnaryExpr && ((UnaryExpr)expr).Operator == teOperator.eUnaryMinus)
					if (TryGetConstant(((UnaryExpr)expr).Operand, out value))
					{
						value = -value;
						return true;
					}
				value = double.NaN;
				return false;
			}

			/// <summary>
			/// Negate an expression
			/// </summary>
			/// <param name="expr"></param>
			/// <returns></returns>
			private static IExpr Negate(IExpr expr)
			{
				// -(-x) = x
				if (expr is UnaryExpr && ((UnaryExpr)expr).Operator == teOperator.eUnaryMinus)
					return ((UnaryExpr)expr).Operand;
				// A constant is negated in place instead of being wrapped in a unary minus.
				if (expr is ConstantExpr) return new ConstantExpr(-((ConstantExpr)expr).Value);
				// -(x - y) = (y - x)
				if (expr is BinaryExpr && ((BinaryExpr)expr).Operator == teOperator.eMinus)
					return CreateExpression(teOperator.eMinus, ((BinaryExpr)expr).Right, ((BinaryExpr)expr).Left);
				// -(-x + y) = (x - y)
				if (expr is BinaryExpr && ((BinaryExpr)expr).Operator == teOperator.ePlus && ((BinaryExpr)expr).Left is UnaryExpr && (((BinaryExpr)expr).Left as UnaryExpr).Operator == teOperator.eUnaryMinus)
					return CreateExpression(teOperator.eMinus, (((BinaryExpr)expr).Left as UnaryExpr).Operand, ((BinaryExpr)expr).Right);
				// -(x) prefix operator
				return new UnaryExpr(teOperator.eUnaryMinus, true, expr);
			}
			protected override IBinaryExpr CreateBinaryExpr(IBinaryExpr oldExpr, IExpr newLeftChild, IExpr newRightChild)
			{
				return new BinaryExpr(((BinaryExpr)oldExpr).Operator, newLeftChild, newRightChild);
			}
			protected override IUnaryExpr CreateUnaryExpr(IUnaryExpr oldExpr, IExpr newChild)
			{
				return new UnaryExpr(((UnaryExpr)oldExpr).Operator, oldExpr.IsPrefix, newChild);
			}
		}

		private Token GetToken(string text, ref int nCursor)
		{
			// Only the first character of the culture's decimal separator is used. A number is a
			// run of digits and that character, so "1.2.3" is scanned as one run, fails TryParse
			// and becomes an invalid token.
			var chSeparator = ExprCulture.NumberFormat.NumberDecimalSeparator[0];
			var digits = s_sDigits + chSeparator;
			var nLen = text.Length;
			for (; ; )
			{
				var nStart = nCursor;
				// return eof if we've exhausted the expression
				if (nCursor >= nLen)
					return new Token(teTokenType.eEOF);
				var ch = text[nCursor++];

				if (Char.IsWhiteSpace(ch))
					continue;
				// rapid sort of Num
				if (digits.IndexOf(ch) >= 0)
				{
					// get all the characters that we know are num
					for (; ; )
					{
						// Relies on the trailing space that Evaluate appends. Without it, a number
						// at the very end would index past the string.
						if (digits.IndexOf(text[nCursor++]) < 0)
							break;
					}
					// step back onto the first character after the number
					nCursor--;
					double dVal = double.NaN;
					// AllowDecimalPoint admits no sign, exponent or grouping. A leading minus is
					// therefore always an operator token.
					if (Double.TryParse(text.Substring(nStart, nCursor - nStart), NumberStyles.AllowDecimalPoint, ExprCulture, out dVal))
						return new Token(dVal);
					else
						return new Token(teTokenType.eInvalid);
				}
				// operator
				var nPos = operators.IndexOf(ch);
				if (nPos >= 0)
					return new Token((teOperator)nPos);
				// check for brackets
				if (ch == '(' || ch == ')')
					return new Token(ch);
				// string of letters?
				if (Char.IsLetter(ch))
				{
					for (; ; )
					{
						// keep getting letters or digits
						if (!(Char.IsLetterOrDigit(text[nCursor]) || (AllowDotInNames && text[nCursor] == '.')))
							break;
						nCursor++;
					}
					var str = text.Substring(nStart, nCursor - nStart);
					// we know this is a string - see if it is a recognized function
					for (var i = 0; i < (HandleLengthUnits ? 18 : 13); i++)
						if (str == funcs[i])
							return new Token(i + teOperator.eSin);
					// not recognised - but perhaps the name lookup can deal with it - ask it
					var Namer = this.Namer;
					if (Namer != null)
					{
						// The parameter node is pushed before the lookup. In tree-building mode, a
						// named value then has its node already on the operand stack, which is why
						// Evaluate does not push a constant for it.
						if (this.ExpressionOperands != null)
							this.ExpressionOperands.Push(new ParameterExpr(str));
						var value = Namer(str);
						// A NaN from the namer means the name is unknown and makes the whole
						// expression a syntax error.
						if (!Double.IsNaN(value))
							return new Token(value) { IsNamedValue = true };
					}
					// not a valid operator - bail out
					return new Token(teTokenType.eInvalid);
				}
				// unrecognised character
				else break;
			}
			// bail out if we're unable to parse the token
			return new Token(teTokenType.eInvalid);
		}

		/// <summary>
		/// Get an expression tree that represents the expression.
		/// </summary>
		/// <param name="expression"></param>
		/// <returns></returns>
		public IExpr GetExpressionTree(string expression)
		{
			// Setting the stack switches Evaluate into tree-building mode. It is reset to null
			// afterwards so later Evaluate calls do not collect nodes.
			var ExpressionParams = this.ExpressionOperands = new Stack<IExpr>();
			double d = double.NaN;
			var eResult = Evaluate(expression, ref d);
			// stop collecting operands
			this.ExpressionOperands = null;
			// bail out on syntax error
			if (eResult != teResult.eOK || ExpressionParams.Count != 1)
				return null;
			Debug.Assert(eResult == teResult.eOK);
			Debug.Assert(ExpressionParams.Count == 1);

			return ExpressionParams.Pop();
		}

		/// <summary>
		/// Simplify an expression tree - make constants and parameters together if appropriate. We need this for PosOption simplification
		/// </summary>
		/// <param name="expr"></param>
		/// <returns></returns>
		public IExpr DoCompactExpressionTree(IExpr expr) { return new ExprReducer().Reduce(expr); }

		public static string FormatExprForDisplay(string expression, teUnitType toUnit, int digits)
		{
			// Display parses stored text with the invariant culture and mm, then writes in the
			// current culture. Storage does the reverse. Stored text is therefore always in mm and
			// culture-neutral.
			var evaluator = new ExpressionEvaluator(CultureInfo.InvariantCulture) { HandleLengthUnits = true, DefaultUnit = teUnitType.eMM, Namer = DefaultNamer };
			var expr = evaluator.GetExpressionTree(expression);
			// this is rather special case - we always store in mm only
			if (toUnit != ExpressionEvaluator.teUnitType.eMM)
				expr = new ExprUnitTranslator(teUnitType.eMM, toUnit, true).Translate(expr);
			return ExprWriter.Rewrite(expr, CultureInfo.CurrentCulture, digits);
		}

		public static string FormatExprForStorage(string expression, teUnitType fromUnit)
		{
			var evaluator = new ExpressionEvaluator(CultureInfo.CurrentCulture) { HandleLengthUnits = true, DefaultUnit = teUnitType.eMM, Namer = DefaultNamer };
			var expr = evaluator.GetExpressionTree(expression);
			// this is rather special case - we always store in mm only
			if (fromUnit != ExpressionEvaluator.teUnitType.eMM)
				expr = new ExprUnitTranslator(fromUnit, teUnitType.eMM, true).Translate(expr);
			// Storage always keeps 8 digits, whatever the display precision is.
			return ExprWriter.Rewrite(expr, CultureInfo.InvariantCulture, 8);
		}

		/// <summary>
		/// Simplify an expression tree - make constants and parameters together if appropriate. We need this for PosOption simplification
		/// </summary>
		/// <param name="expr"></param>
		/// <returns></returns>
		public string DoCompactExpression(string expression, CultureInfo cultureInfo, int digits)
		{ return ExprWriter.Rewrite(DoCompactExpressionTree(GetExpressionTree(expression)), cultureInfo, digits); }
	}
}
