/*
 * Base type for solver clauses over integer literals, where a literal's sign marks negation and
 * its absolute value is the variable. Subclasses expose their literals and largest variable, and
 * x1 holds the first literal.
 */
using System;
using System.Collections.Generic;

namespace Valdano.Installation.DependencyResolver.SatSolver
{
	internal abstract class Clause
	{

		public readonly int x1;

		public abstract IEnumerable<int> AllLiterals { get; }
		public abstract bool ContainsLiteral(int literal);

		public abstract string ToString(Func<int, string> variableToString);

		public abstract int GetMaxVariable();

		protected Clause(int x1)
		{
			this.x1 = x1;
		}

		protected static int GetVariable(int i)
		{
			return i >= 0
				? i
				: -i;
		}

		protected static string LiteralToString(int literal, Func<int, string> variableToString)
		{
			if (literal == 0)
				return "NULL";

			return literal >= 0
				? variableToString(literal)
				: ("~" + variableToString(-literal));
		}

	}
}
