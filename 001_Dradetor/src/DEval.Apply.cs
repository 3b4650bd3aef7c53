namespace Dradetor
{
	public partial class DEval
	{
		/// <summary>
		/// Takes the operator's operands off the operand stack (the right one on top) and pushes
		/// the result. Comparisons and logic give 1 or 0; trigonometry works in degrees when Degrees
		/// is set. A result that is not a finite number is a math error.
		/// </summary>
		private EStatus ApplyOperator(Operator op)
		{
			if (mOperands.Count < op.COperands)
				return EStatus.SyntaxError;
			double b = mOperands.Pop();
			double a = op.COperands == 2 ? mOperands.Pop() : 0;
			double k = Degrees ? Math.PI / 180 : 1;
			double r;
			switch (op.Code)
			{
				case EOp.Plus: r = a + b; break;
				case EOp.Minus: r = a - b; break;
				case EOp.Multiply: r = a * b; break;
				case EOp.Divide: r = a / b; break;
				case EOp.Equal: r = a == b ? 1 : 0; break;
				case EOp.Inequal: r = a != b ? 1 : 0; break;
				case EOp.Or: r = a != 0 || b != 0 ? 1 : 0; break;
				case EOp.And: r = a != 0 && b != 0 ? 1 : 0; break;
				case EOp.Power: r = Math.Pow(a, b); break;
				case EOp.Lesser: r = a < b ? 1 : 0; break;
				case EOp.Greater: r = a > b ? 1 : 0; break;
				case EOp.UnaryMinus: r = -b; break;
				case EOp.Sin: r = Math.Sin(b * k); break;
				case EOp.Cos: r = Math.Cos(b * k); break;
				case EOp.Tan: r = Math.Tan(b * k); break;
				case EOp.Asin: r = Math.Asin(b) / k; break;
				case EOp.Acos: r = Math.Acos(b) / k; break;
				case EOp.Atan: r = Math.Atan(b) / k; break;
				case EOp.Atan2: r = Math.Atan2(a, b) / k; break;
				case EOp.Log: r = Math.Log10(b); break;
				case EOp.Ln: r = Math.Log(b); break;
				case EOp.Exp: r = Math.Exp(b); break;
				case EOp.Sqrt: r = Math.Sqrt(b); break;
				case EOp.Sqr: r = b * b; break;
				case EOp.Abs: r = Math.Abs(b); break;
				case EOp.Fix: r = Math.Truncate(b); break;
				default: return EStatus.SyntaxError;
			}
			if (double.IsNaN(r) || double.IsInfinity(r))
			{
				MathError = true;
				return EStatus.MathError;
			}
			mOperands.Push(r);
			return EStatus.OK;
		}
	}
}
