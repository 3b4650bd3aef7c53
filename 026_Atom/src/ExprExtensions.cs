/*
 * Works on expression trees: it parses text into a tree through an evaluator, translates a tree
 * between length units, and scales one number between units with a per-unit factor table.
 */
using System;
using System.Collections.Generic;

namespace Atom
{
    public static class ExprExtensions
    {
        public static IExpr CreateExpressionTree(string expression, ExpressionEvaluator evaluator)
        {
            evaluator.ExpressionOperands = new Stack<IExpr>();
            double result = double.NaN;
            // Evaluate runs against a fresh operand stack, and the result counts as a tree only
            // when it is eOK and exactly one node is left; the stack is reset to null either way.
            ExpressionEvaluator.teResult evalResult = evaluator.Evaluate(expression, ref result);

            if (evalResult != ExpressionEvaluator.teResult.eOK || evaluator.ExpressionOperands.Count != 1) //Single Node
            {
                evaluator.ExpressionOperands = null;
                return null;
            }
            else
            {
                IExpr temp = evaluator.ExpressionOperands.Pop();
                evaluator.ExpressionOperands = null;
                return temp;
            }
        }

        public static IExpr TranslateUnits(this IExpr expr, ExpressionEvaluator.teUnitType sourceUnit, ExpressionEvaluator.teUnitType targetUnit)
        {
            return new ExprUnitTranslator(sourceUnit, targetUnit).Translate(expr);
        }

        readonly static double[] unitValueInMM = { 1, 25.4, 10, 1000 };

        public static double ConvertValue(this double value, ExpressionEvaluator.teUnitType sourceUnit, ExpressionEvaluator.teUnitType targetUnit)
        {
            // Multiplies by the source factor and divides by the target factor, e.g. 2 with
            // factors 25.4 and 1 gives 50.8.
            return value * unitValueInMM[(int)sourceUnit] / unitValueInMM[(int)targetUnit];
        }
    }
}
