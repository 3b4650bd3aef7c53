/*
 * An immutable binary node holding an operator string as payload, a precedence and two children;
 * visitors build a new node instead of changing an existing one.
 */
namespace Atom
{
    public sealed class StdBinaryExpr : IBinaryExpr
    {
        public StdBinaryExpr(string binaryOp, int precedence, IExpr left, IExpr right)
        {
            Payload = binaryOp;
            Left = left;
            Right = right;
            Precedence = precedence;
        }

        #region IBinaryExpr Members

        public IExpr Left { get; private set; }

        public IExpr Right { get; private set; }

        #endregion

        #region IExpr Members

        public object Payload { get; private set; }

        public int Precedence { get; private set; }

        #endregion
    }
}
