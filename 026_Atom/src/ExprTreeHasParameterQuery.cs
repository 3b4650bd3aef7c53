/*
 * Walks an expression tree and reports whether it holds any non-value operand, skipping subtrees
 * under prefix operators other than minus.
 */
namespace Atom
{
    public class ExprTreeHasParameterQuery : ExprVisitorBase
    {
        public static bool HasParameter(IExpr expr)
        {
            return new ExprTreeHasParameterQuery().Execute(expr);
        }

        bool ParameterFound = false;

        private bool Execute(IExpr expr)
        {
            Visit(expr);
            return ParameterFound;
        }

        protected override IExpr VisitUnary(IUnaryExpr unaryExpr)
        {
            // Returning without visiting the operand hides parameters beneath such prefix
            // operators; minus and postfix operators fall through to the base visit.
            if (unaryExpr.IsPrefix && (string)unaryExpr.Payload != "-")
                return unaryExpr;

            return base.VisitUnary(unaryExpr);
        }

        protected override IExpr VisitOperand(IOperandExpr operandExpr)
        {
            if (operandExpr.IsValue == false)
                ParameterFound = true;
            return base.VisitOperand(operandExpr);
        }
    }
}
