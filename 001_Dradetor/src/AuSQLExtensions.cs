/*
 * Extension helpers that turn column metadata and search terms into SQL fragments: whether a
 * column is numeric, which way it sorts by default, what expression to ORDER BY, and how a term
 * wrapped in % is escaped.
 */
namespace Dradetor;

public static class AuSQLExtensions
	{
	public static bool IsNumeric(this AuColumn col)
		{
		if (col == null) return false;
		// A column backed by a field is judged by that field's .NET type; only columns without one
		// fall back to the SQL type name.
		if (col.Field != null)
			return col.Field.FI.FieldType.IsNumeric(true);
		// Contains does a substring test on this list, so any SQLType appearing in it, such as
		// "int" or "real", counts as numeric.
		return "integer,float,smallint,bigint,tinyint,bit,single,double,real,int,decimal,numeric"
			.Contains(col.SQLType);
		}

	public static SortOrder DefaultSortOrder(this AuColumn col)
		{
		if (col == null) return SortOrder.None;
		// Size and timestamp columns default to descending, so the largest or newest values come
		// first; every other column sorts ascending.
		switch (col.Semantics)
			{
			case ESemantics.FlatSize:
			case ESemantics.ModelSize:
			case ESemantics.TStamp:
				return SortOrder.Desc;
			default:
				return SortOrder.Asc;
			}
		}
	public static bool IsDescending(this SortOrder val)
		{
		return (val == SortOrder.Desc);
		}

	public static string OrderbySQL(this AuColumn col)
		{
		// This addresses the issue of sorting by fields that have
		// a nonlinear sort order (e.g. size of Dradetor.XY)
		switch (col.Semantics)
			{
			// Size columns sort by the product of their _X and _Y parts (and _Z for model sizes),
			// because the parts alone give no linear order.
			case ESemantics.FlatSize:
				return "({0}_X*{0}_Y)".Fmt(col.FullName);
			case ESemantics.ModelSize:
				return "({0}_X*{0}_Y*{0}_Z)".Fmt(col.FullName);
			default:
				return col.FullName;
			}
		}

	public static string ToSqlText(this string term)
		{
		// If the user searches for a substring using wildcards, we
		// assume they might want to search for "%" or "]" or the like
		// so we give them a chance to "escape" those characters in
		// their search.
		// NOTE: This does not mean that they actually are escaping
		// anything; they only get that chance.

		bool escaping = false;
		// Only terms longer than two characters that both start and end with % are rewritten; e.g.
		// "%a_b%" becomes "%a!_b% ESCAPE '!'", and "%%" is returned unchanged.
		if (term.Length > 2 && term.StartsWith('%') && term.EndsWith('%'))
			{
			string escaped = "";
			foreach (char ch in term[1..^1])
				{
				string str = ch.ToString();
				// Each wildcard or quote character inside the term gets a "!" in front, and any
				// such match sets the ESCAPE clause.
				if ("%[]_?'{}".Contains(ch))
					{
					str = "!" + ch;
					escaping = true;
					}
				escaped += str;
				}
			term = "%" + escaped + "%";

			// These conditional appends prevent oracle from having conniptions
			if (escaping)
				term += " ESCAPE '!'";
			}
		return term;
		}
	}
