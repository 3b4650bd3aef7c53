/*
 * Rewrites an expression tree from a source length unit to a target unit. With ConvertValue set,
 * literal numbers and postfix unit suffixes are replaced by scaled values. This reaches them only
 * through plus, minus and a value-over-value division; other operators are left untouched. With
 * ConvertValue cleared, each reached literal is wrapped in a postfix suffix naming the source
 * unit.
 */
using System;

namespace Atom
{
    class ExprUnitTranslator : ExprVisitorBase
    {
        public ExprUnitTranslator(ExpressionEvaluator.teUnitType sourceUnit, ExpressionEvaluator.teUnitType targetUnit, bool convertValue = true)
        {
            SourceUnit = sourceUnit;
            TargetUnit = targetUnit;
            ConvertValue = convertValue;
        }

        private readonly bool ConvertValue;
        private readonly ExpressionEvaluator.teUnitType SourceUnit;
        private readonly ExpressionEvaluator.teUnitType TargetUnit;

        public IExpr Translate(IExpr expr)
        {
            return Visit(expr);
        }

        protected override IExpr VisitBinary(IBinaryExpr binaryExpr)
        {
            // Only addition and subtraction pass the translation down to both sides, and the node
            // is rebuilt only when a child comes back changed.
            if ((string)binaryExpr.Payload == "+" || (string)binaryExpr.Payload == "-")
            {
                var left = Translate(binaryExpr.Left);
                var right = Translate(binaryExpr.Right);
                if (left != binaryExpr.Left || right != binaryExpr.Right)
                    return new StdBinaryExpr((string)binaryExpr.Payload, binaryExpr.Precedence, left, right);
            }
            else if ((string)binaryExpr.Payload == "/")
            {
                IOperandExpr leftOperand = binaryExpr.Left as IOperandExpr;
                IOperandExpr rightOperad = binaryExpr.Right as IOperandExpr;

                // Only the numerator is scaled, since the divisor is a plain ratio; a division
                // with any non-literal side is returned without visiting it.
                if (leftOperand!=null && rightOperad!=null && leftOperand.IsValue && rightOperad.IsValue)
                    return new StdValueExpr((((double)leftOperand.Payload).ConvertValue(SourceUnit, TargetUnit) / (double)rightOperad.Payload));
            }

            return binaryExpr;
        }

        protected override IExpr VisitUnary(IUnaryExpr unaryExpr)
        {
            // Prefix operators, unary minus included, are returned as they are, so their operands
            // are not translated.
            if (unaryExpr.IsPrefix)
                return unaryExpr;

            if (ConvertValue) // Converts to target unit type
            {
                // Any suffix other than cm, m and in counts as millimetres.
                var sourceUnit = ExpressionEvaluator.teUnitType.eMM;
                if ((string)unaryExpr.Payload == "cm")
                    sourceUnit = ExpressionEvaluator.teUnitType.eCM;
                if ((string)unaryExpr.Payload == "m")
                    sourceUnit = ExpressionEvaluator.teUnitType.eM;
                if ((string)unaryExpr.Payload == "in")
                    sourceUnit = ExpressionEvaluator.teUnitType.eInch;

                if ((string)unaryExpr.Payload == "inch")
                    throw new IndexOutOfRangeException();

                // The suffix is dropped and its operand returned unvisited, so a literal inside
                // keeps its number.
                if (sourceUnit == TargetUnit) // Unit translation is not necessary
                    return unaryExpr.Operand;

                IOperandExpr numerator = unaryExpr.Operand as IOperandExpr;
                if (numerator != null && numerator.IsValue)
                    return new StdValueExpr(1.0.ConvertValue(sourceUnit, TargetUnit) * (double)numerator.Payload);

                return new StdBinaryExpr("*", 20, new StdValueExpr(1.0.ConvertValue(sourceUnit, TargetUnit)), unaryExpr.Operand);
            }

            return unaryExpr;
        }

        protected override IExpr VisitOperand(IOperandExpr operandExpr)
        {
            // Parameters skip both paths and are returned unchanged by the final return.
            if (operandExpr.IsValue)
            {
                if (ConvertValue) 
                {
                    return new StdValueExpr(((double)operandExpr.Payload).ConvertValue(SourceUnit, TargetUnit));
                }

                // Adds the translation
                switch (SourceUnit)
                {
                    case ExpressionEvaluator.teUnitType.eMM:
                        // These suffix strings match the ones VisitUnary recognises, so a tagged
                        // tree can be translated again with ConvertValue set.
                        return new StdUnaryExpr("mm", false, 40, operandExpr);
                    case ExpressionEvaluator.teUnitType.eCM:
                        return new StdUnaryExpr("cm", false, 40, operandExpr);
                    case ExpressionEvaluator.teUnitType.eM:
                        return new StdUnaryExpr("m", false, 40, operandExpr);
                    case ExpressionEvaluator.teUnitType.eInch:
                        return new StdUnaryExpr("in", false, 40, operandExpr);
                    default:
                        throw new IndexOutOfRangeException("Unsupported unit");
                }
            }
            return operandExpr;
        }
    }
}
