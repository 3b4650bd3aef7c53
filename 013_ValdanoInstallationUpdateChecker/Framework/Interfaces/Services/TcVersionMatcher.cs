using System;
using System.Linq;
using Valdano.SemanticVersioning;

namespace Valdano.Installation.Interfaces.Services
{
	public interface TiVersionMatcher
	{
		bool Satisfies(TcSemanticVersion version, string specification);
	}

	/// <summary>
	/// Version specifications: empty or "*" matches every version; otherwise a list of conditions
	/// separated by ',' or blanks, all of which must hold. A condition is an operator
	/// (&gt;=, &lt;=, &gt;, &lt;, =, ==, !=) followed by a version, or a bare version, which must match
	/// exactly. Example: "&gt;=1.2, &lt;2.0".
	/// </summary>
	public class TcVersionMatcher : TiVersionMatcher
	{
		private static readonly string[] operators = { ">=", "<=", "==", "!=", ">", "<", "=" };

		public bool Satisfies(TcSemanticVersion version, string specification)
		{
			return Matches(version, specification);
		}

		public static bool Matches(TcSemanticVersion version, string specification)
		{
			if (string.IsNullOrWhiteSpace(specification) || specification.Trim() == "*")
				return true;

			var tokens = specification.Split(new[] { ',', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
			for (var i = 0; i < tokens.Length; i++)
			{
				var token = tokens[i];
				var op = operators.FirstOrDefault(o => token.StartsWith(o, StringComparison.Ordinal)) ?? "=";
				var text = token.StartsWith(op, StringComparison.Ordinal) ? token.Substring(op.Length) : token;
				// "&gt;= 1.2" is written with a blank after the operator
				if (text.Length == 0 && i + 1 < tokens.Length)
					text = tokens[++i];

				var bound = TcSemanticVersion.Parse(text, false);
				var compare = version.CompareTo(bound);
				bool ok;
				switch (op)
				{
					case ">=": ok = compare >= 0; break;
					case "<=": ok = compare <= 0; break;
					case ">": ok = compare > 0; break;
					case "<": ok = compare < 0; break;
					case "!=": ok = compare != 0; break;
					default: ok = compare == 0; break;
				}
				if (!ok)
					return false;
			}
			return true;
		}
	}
}
