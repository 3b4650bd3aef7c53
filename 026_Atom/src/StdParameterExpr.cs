/*
 * A named operand whose payload is the parameter string; it never counts as a value, and maximum
 * precedence keeps writers from parenthesising it.
 */
namespace Atom
{
    public sealed class StdParameterExpr : IOperandExpr
    {
        public StdParameterExpr(string parameter)
        {
            Payload = parameter;
        }

        #region IOperandExpr Members

        public bool IsValue
        {
            get { return false; }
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
