/*
 * An immutable unary node with an operator string, a flag telling prefix from postfix placement, a
 * precedence and one operand; ExprUnitTranslator uses postfix nodes for unit suffixes such as cm.
 */
namespace Atom
{
    public sealed class StdUnaryExpr : IUnaryExpr
    {
        public StdUnaryExpr(string unaryOp, bool isPrefix, int precedence, IExpr operand)
        {
            Payload = unaryOp;
            IsPrefix = isPrefix;
            Operand = operand;
            Precedence = precedence;
        }

        #region IUnaryExpr Members

        public bool IsPrefix { get; private set; }

        public IExpr Operand {get; private set;}

        #endregion

        #region IExpr Members

        public object Payload { get; private set; }

        public int Precedence { get; private set; }

        #endregion
    }
}
