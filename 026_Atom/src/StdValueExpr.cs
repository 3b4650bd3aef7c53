/*
 * A numeric literal node whose payload is a boxed double that readers cast back with (double);
 * maximum precedence means it is never parenthesised.
 */
namespace Atom
{
    public sealed class StdValueExpr : IOperandExpr
    {
        public StdValueExpr(double value)
        {
            Payload = value;
        }

        #region IOperandExpr Members

        public bool IsValue
        {
            get { return true; }
        }

        #endregion

        #region IExpr Members

        public object Payload { get; private set; }

        public int Precedence
        {
            get { return int.MaxValue; }
        }

        #endregion
    }
}
