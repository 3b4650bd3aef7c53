using System.Globalization;

namespace Dradetor {
	public partial class Filter {
		internal partial class Expression {
			/// <summary>
			/// Reads the filter's typed text: "&gt;5", "&lt;=2.5", "=0", "&lt;&gt;3" compare a number,
			/// "2..8" is a range, anything else is a text match where '*' and '?' are wildcards
			/// (without wildcards the text may stand anywhere in the value).
			/// </summary>
			public static Expression FromText(Filter filter) {
				var expr = new Expression(filter);
				var text = filter.Text.Trim();
				if (text.IsBlank()) return expr;
				foreach (var op in new[] { ">=", "<=", "<>", "=", ">", "<" }) {
					if (text.StartsWith(op) && double.TryParse(text.Substring(op.Length).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) {
						expr.Op = op;
						expr.Value = v;
						return expr;
					}
				}
				var dots = text.IndexOf("..", StringComparison.Ordinal);
				if (dots > 0
					&& double.TryParse(text.Substring(0, dots).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v1)
					&& double.TryParse(text.Substring(dots + 2).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v2)) {
					expr.Op = "BETWEEN";
					expr.Range = new ValueRange(v1, v2);
					return expr;
				}
				expr.Op = "LIKE";
				var term = text.Replace('*', '%').Replace('?', '_');
				if (!term.Contains('%') && !term.Contains('_')) term = "%" + term + "%";
				expr.Term = term;
				return expr;
			}

			/// <summary>
			/// The SQL condition on column col, with {0}, {1} standing for the returned parameters.
			/// </summary>
			internal virtual (string, object[]) ToSQL(string col) {
				switch (Kind) {
					case EKind.TextMatch:
						return ($"{col} LIKE {{0}}", new object[] { Term });
					case EKind.Numeric:
						return ($"{col} {Op} {{0}}", new object[] { Value });
					case EKind.RangeMatch:
						return ($"{col} >= {{0}} AND {col} <= {{1}}", new object[] { Range.Min, Range.Max });
					default:
						return ("", new object[0]);
				}
			}
		}
	}
}
