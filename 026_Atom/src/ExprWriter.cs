/*
 * Turns an expression tree back into text, adding parentheses from node precedence and formatting
 * numbers in a given culture with trailing zeros removed.
 */
using System;
using System.Globalization;

namespace Atom
{
    public static class ExprWriter
    {
        public static string Rewrite(IExpr expr, CultureInfo cultureInfo, int digits)
        {
            if (expr is IBinaryExpr)
                return Rewrite((IBinaryExpr)expr, cultureInfo, digits);
            else if (expr is IUnaryExpr)
                return Rewrite((IUnaryExpr)expr, cultureInfo, digits);
            else if (expr is IOperandExpr)
                return Rewrite((IOperandExpr)expr, cultureInfo, digits);
            else
                throw new IndexOutOfRangeException();
        }

        #region String Converters

        private static string Rewrite(IBinaryExpr binaryExpr, CultureInfo cultureInfo, int digits)
        {
            string leftString = Rewrite(binaryExpr.Left, cultureInfo, digits);
            string rightString = Rewrite(binaryExpr.Right, cultureInfo, digits);

            // A child with lower precedence than its parent is wrapped, e.g. a node of precedence
            // 10 under a parent of 20 is printed in parentheses.
            if (binaryExpr.Left.Precedence < binaryExpr.Precedence)
                leftString = "(" + leftString + ")";

            if (binaryExpr.Right.Precedence < binaryExpr.Precedence)
                rightString = "(" + rightString + ")";
            else if (binaryExpr.Right.Precedence == binaryExpr.Precedence)
            {
                // Equal precedence on the right is wrapped only for minus and divide, which keeps
                // a - (b - c) distinct from a - b - c.
                if ((string)binaryExpr.Payload == "-" || (string)binaryExpr.Payload == "/")
                    rightString = "(" + rightString + ")";
            }
            
            return string.Format("{0} {2} {1}", leftString, rightString, (string)binaryExpr.Payload);
        }

        private static string Rewrite(IUnaryExpr unaryExpr, CultureInfo cultureInfo, int digits)
        {
            string operandString = Rewrite(unaryExpr.Operand, cultureInfo, digits);
            // A binary operand is always parenthesised next to a unary operator, whatever its
            // precedence.
            if(unaryExpr.Operand is IBinaryExpr)
                operandString = "(" + operandString + ")";

            if (unaryExpr.IsPrefix)
                return ((string)unaryExpr.Payload == "-" ? "-" : (string)unaryExpr.Payload + " ") + operandString;
            else
                return operandString + (string)unaryExpr.Payload;
        }

        private static string Rewrite(IOperandExpr operandExpression, CultureInfo cultureInfo, int digits)
        {            
            if (operandExpression.IsValue)
            {
                return Rewrite((double)operandExpression.Payload, cultureInfo, digits);
            }
            else
                return operandExpression.Payload.ToString();
        }

        public static string Rewrite(double value, CultureInfo cultureInfo, int digits=8)
        {
            // Fixed-point format with the given number of decimals, e.g. 2.5 at 8 digits gives
            // 2.50000000.
            string text = value.ToString("F" + digits.ToString(), cultureInfo);
            // Without a separator, as with 0 digits, the trimming is skipped, which keeps 100 from
            // becoming 1.
            if (text.IndexOf(cultureInfo.NumberFormat.NumberDecimalSeparator, StringComparison.Ordinal) < 0)
                return text;
            // Trims the zeros and then the first character of the separator: 2.50000000 becomes
            // 2.5, and 3.00000000 becomes 3.
            return text.TrimEnd('0').TrimEnd(cultureInfo.NumberFormat.NumberDecimalSeparator[0]);
        }
        #endregion
    }
}
