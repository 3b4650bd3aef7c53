/*
 * Serves as the base for rewriting visitors over expression trees. Visit sends each node to a
 * virtual method, and the default methods recurse into the children. A node is rebuilt only when a
 * child comes back as a different object, so unchanged subtrees are shared by the old and new
 * tree.
 */
using System;

namespace Atom
{
    /// <summary>
    /// Implements a visitor base class that makes use of the visitor pattern.
    /// Choses correct visiting method.
    /// </summary>
    public abstract class ExprVisitorBase
    {
        /// <summary>
        /// Visits the given expression.
        /// </summary>
        protected IExpr Visit(IExpr expr)
        {
            // The checks run binary, unary, then operand, so a node implementing several of these
            // interfaces is treated as the first match; null or any other node throws.
            if (expr is IBinaryExpr)
                return VisitBinary((IBinaryExpr)expr);
            else if (expr is IUnaryExpr)
                return VisitUnary((IUnaryExpr)expr);
            else if (expr is IOperandExpr)
                return VisitOperand((IOperandExpr)expr);
            else
                throw new IndexOutOfRangeException();
        }

        protected virtual IExpr VisitBinary(IBinaryExpr binaryExpr)
        {
            IExpr leftChild = Visit(binaryExpr.Left);
            IExpr rightChild = Visit(binaryExpr.Right);

            if(leftChild != binaryExpr.Left || rightChild != binaryExpr.Right)
                return CreateBinaryExpr(binaryExpr, leftChild, rightChild);

            return binaryExpr;
        }

        protected virtual IExpr VisitUnary(IUnaryExpr unaryExpr)
        {
            IExpr newChild = Visit(unaryExpr.Operand);

            if (newChild != unaryExpr.Operand)
                return CreateUnaryExpr(unaryExpr, newChild);

            return unaryExpr;
        }

        protected virtual IExpr VisitOperand(IOperandExpr operandExpr)
        {
            return operandExpr;
        }

        /// <summary>
        /// Keeps the old node's payload and precedence, and for unary nodes the prefix flag, while
        /// swapping in the new children.
        /// </summary>
        protected virtual IBinaryExpr CreateBinaryExpr(IBinaryExpr oldExpr, IExpr newLeftChild, IExpr newRightChild)
        {
            return new StdBinaryExpr((string)oldExpr.Payload, oldExpr.Precedence, newLeftChild, newRightChild);
        }

        protected virtual IUnaryExpr CreateUnaryExpr(IUnaryExpr oldExpr, IExpr newOperand)
        {
            return new StdUnaryExpr((string)oldExpr.Payload, oldExpr.IsPrefix, oldExpr.Precedence, newOperand);
        }
    }
}
