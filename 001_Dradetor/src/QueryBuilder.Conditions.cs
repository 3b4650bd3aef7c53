namespace Dradetor;

public partial class QueryBuilder
{
	/// <summary>
	/// The WHERE text: the join conditions of the joined tables and then the conditions added,
	/// all required (AND).
	/// </summary>
	public string CONDITIONS => string.Join(" AND ",
		Joins.Select(j => $"{j.Value.Item1.FullName}={j.Value.Item2.FullName}").Concat(Wheres));
}
