using System;
using System.Collections.Generic;
using System.Linq;

namespace Valdano.Installation.DependencyResolver.SatSolver
{
	/// <summary>A clause of one literal.</summary>
	internal abstract class SingleLiteralClause : Clause
	{
		protected SingleLiteralClause(int x1) : base(x1) { }

		public override IEnumerable<int> AllLiterals { get { yield return x1; } }

		public override bool ContainsLiteral(int literal) => literal == x1;

		public override int GetMaxVariable() => GetVariable(x1);

		public override string ToString(Func<int, string> variableToString) => "(" + LiteralToString(x1, variableToString) + ")";

		public override string ToString() => ToString(v => v.ToString());
	}

	/// <summary>A literal that must hold; it is forced before the search starts.</summary>
	internal sealed class UnaryClause : SingleLiteralClause
	{
		public UnaryClause(int x1) : base(x1) { }
	}

	/// <summary>~old: an installed package is not replaced by an older version.</summary>
	internal sealed class PreventDowngrade : SingleLiteralClause
	{
		public PreventDowngrade(int x1) : base(x1) { }
	}

	/// <summary>~p: a dependency of p cannot be fulfilled by any known package.</summary>
	internal sealed class MissingDependency : SingleLiteralClause
	{
		public MissingDependency(int x1) : base(x1) { }
	}

	/// <summary>A clause of two literals (x1 | x2).</summary>
	internal abstract class BinaryClause : Clause
	{
		public readonly int x2;

		protected BinaryClause(int x1, int x2) : base(x1)
		{
			this.x2 = x2;
		}

		public override IEnumerable<int> AllLiterals
		{
			get
			{
				yield return x1;
				yield return x2;
			}
		}

		public override bool ContainsLiteral(int literal) => literal == x1 || literal == x2;

		public override int GetMaxVariable() => Math.Max(GetVariable(x1), GetVariable(x2));

		public override string ToString(Func<int, string> variableToString)
			=> "(" + LiteralToString(x1, variableToString) + " | " + LiteralToString(x2, variableToString) + ")";

		public override string ToString() => ToString(v => v.ToString());
	}

	/// <summary>(~a | ~b): a and b cannot both be there; an installed side may be upgraded instead.</summary>
	internal sealed class Conflicts : BinaryClause
	{
		public Conflicts(int x1, int x2) : base(x1, x2) { }
	}

	/// <summary>(~a | ~b): installing one removes the other (other versions of one package, replaced packages).</summary>
	internal sealed class Excludes : BinaryClause
	{
		public Excludes(int x1, int x2) : base(x1, x2) { }
	}

	/// <summary>(~fix | base): a fix goes only with its base package.</summary>
	internal sealed class Fixes : BinaryClause
	{
		public Fixes(int x1, int x2) : base(x1, x2) { }
	}

	/// <summary>A clause the solver learnt after a conflict.</summary>
	internal sealed class LearntClause : BinaryClause
	{
		public LearntClause(int x1, int x2) : base(x1, x2) { }
	}

	/// <summary>
	/// (~p | g1 | g2 ...): p needs one of the candidates. groups[0] holds the candidates to install
	/// (best first), later groups the candidates that are installed already.
	/// </summary>
	internal sealed class Requires : Clause
	{
		public readonly int[][] groups;

		public Requires(int x1, int[][] groups) : base(x1)
		{
			this.groups = groups;
		}

		public override IEnumerable<int> AllLiterals => new[] { x1 }.Concat(groups.SelectMany(g => g));

		public override bool ContainsLiteral(int literal) => AllLiterals.Contains(literal);

		public override int GetMaxVariable() => AllLiterals.Max(l => GetVariable(l));

		public override string ToString(Func<int, string> variableToString)
			=> "(" + string.Join(" | ", AllLiterals.Select(l => LiteralToString(l, variableToString)).ToArray()) + ")";

		public override string ToString() => ToString(v => v.ToString());
	}
}
