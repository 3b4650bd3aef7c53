using System.Text;
using Dradetor.Internal;

namespace Dradetor;

/// <summary>
/// Wraps a typed query and maps each fetched entity through fnUV, building a fresh query when none
/// is given.
/// </summary>
public class QueryBuilder<U, V>(QueryBuilder<U>? query, Func<U, V> fnUV) : IItemsProvider<V> where U : IEntity
{
	public QueryBuilder<U> Q = query ?? new();

	public Func<U, V> FnMapper = fnUV;

	public int FetchCount(bool iResetCache) => Q.FetchCount(iResetCache);

	public event Action<IList<V>> ItemsFetched;

	protected void RaiseItemFetched(IList<V> listV) => ItemsFetched?.Invoke(listV);

	public virtual IList<V> FetchRange(int offset, int count)
	{
		// Maps the page with FnMapper before raising the event, so handlers see mapped items.
		var lv = Q.FetchRange(offset, count).Select(u => FnMapper(u)).ToList();
		RaiseItemFetched(lv);
		return lv;
	}
}

/// <summary>
/// Build a query with a fluent querybuilder class.
/// To allow IList style paging, this class caches the results using coordinates: offset and count.
/// As a best practice therefore clients must not rely on the order of the items to remain the same for all time. For instance, a sorted query might
/// sort first by status and then by date. If the date of an item were to change *after* it's been loaded, the IList will end up with duplicate items.
/// </summary>
public class QueryBuilder<T> : QueryBuilder, IItemsProvider<T>
		where T : IEntity
{

	/// <summary>
	/// Can be replaced to change how a page of ids is loaded; the default loads from the database.
	/// </summary>
	public Func<IEnumerable<Id>, IList<T>> FetchItemsCB = ids => DB.Fetch<T>(ids);

	public QueryBuilder():
		base(AuType.Get(typeof(T)))
	{

	}

	int mnCount = 0;

	List<Id>? mIds = null;

	/// <summary>
	/// Grows the id batch on each load, so later fetches pull more ids per round trip.
	/// </summary>
	int mnPageLoads = 1;

	public int FetchCount(bool iResetCache = true)
	{
		// With no conditions the count reads only the main table and skips the joins.
		var sql = Wheres.Count == 0 ? $"SELECT Count(*) FROM {Table.Name}" : $"SELECT Count(*) FROM {TABLES} WHERE {CONDITIONS}";
		var val = DB.QueryOne(mParams, sql);
		var nCount = val.IsNull() ? 0 : (int)val;
		// When false the cached ids stay as they are and only the count is returned.
		if (!iResetCache) return nCount;
		mIds = null;
		mnPageLoads = 1;
		// Resets the id cache and growth factor, since the count and the rows may have changed.
		return mnCount = nCount;
	}

	public IList<T> FetchRange(int offset, int count)
	{
		var root = Table.Root;
		var sortcols = SORTCOLUMNS;
		// Without an explicit sort the ids are ordered by ID, so OFFSET paging stays stable.
		if (sortcols.IsBlank())
			sortcols = root.IDColumn.FullName + " ASC";

		if (mIds == null) mIds = [];
		// Keeps fetching ids until the cache covers offset+count or holds all counted rows; a
		// count of 0 means unknown.
		while (mIds.Count <= offset + count  && (mnCount == 0 || mIds.Count < mnCount))
		{
			var n = mIds.Count;
			// Example: count 50 on the third load asks for 50*10*3 = 1500 ids, capped at 50000.
			var idcount = count * 10 * mnPageLoads++;
			if (idcount > 50000) idcount = 50000;
			// The first batch uses TOP; later batches use OFFSET/FETCH, counted from the ids
			// already cached.
			var TOP = n > 0 ? "" : "TOP " + idcount + " ";
			var sql = $"SELECT {TOP}{root.IDColumn} FROM {TABLES}";
			var wheres = CONDITIONS;
			if (!wheres.IsBlank())
				sql += " WHERE " + wheres;
			sql += " ORDER BY " + sortcols;
			if (n > 0) sql += " OFFSET {1} ROWS FETCH NEXT {0} ROWS ONLY";
			var iids = DB.QueryCol<Id>(mParams, sql.Fmt(idcount, n));
			// Stops when the database returns no more ids, even if the count said there were more.
			if (iids.IsBlank())	break;
			mIds.AddRange(iids);
		} 

		if(mIds.IsBlank()) return EmptyArray;
		// Slices the requested page out of the cached id list.
		var pageids = mIds.Skip(offset).Take(count).ToList();

		IList<T> items = FetchItemsCB?.Invoke(pageids);
		if (!items.IsBlank() && root.IDColumn != null)
			items = items.OrderBy(x => pageids.IndexOf((Id)DBHelper.GetValue(root.IDColumn, x))).ToList();
		else
		{
			// if fetched items could not be ordered by pageids, order by mOrderBy
			var orderbys = mOrderBy.Where(x => Columns.Contains(x.Item1)).ToList();
			if (orderbys.Any())
			{
				// The first sort key uses OrderBy; the rest are chained with ThenBy.
				var orderby = orderbys.First();
				var o = orderby.Item2 ? items.OrderByDescending(x => DBHelper.GetValue(orderby.Item1, x)) : items.OrderBy(x => DBHelper.GetValue(orderby.Item1, x));
				foreach (var tup in orderbys.Skip(1))
					o = tup.Item2 ? o.ThenByDescending(x => DBHelper.GetValue(tup.Item1, x)) : o.ThenBy(x => DBHelper.GetValue(tup.Item1, x));
				items = o.ToList();
			}
		}

		ItemsFetched?.Invoke(items);

		return items;
	}

	private static readonly T[] EmptyArray = new T[0];

	public event Action<IList<T>> ItemsFetched;
}

public partial class QueryBuilder
{
	public QueryBuilder()
	{
	}

	/// <summary>
	/// Parameterizes the given SQL straight away; the builder is then a command, not a selection.
	/// </summary>
	public QueryBuilder(string query, params object[] args)
	{
		AppendParams(query, args);
	}

	public QueryBuilder(AuType type)
	{
		// A type-based builder produces SELECT statements from Columns, Tables and Wheres.
		IsSelection = true;
		Type = type;
		Init(this);
	}

	/// <summary>
	/// Whether it produces select or another query. Can specify both select column list of other columns.
	/// </summary>
	internal bool IsSelection { get; private set; }

	public AuType Type;

	public List<string> Wheres = [];

	public HashSet<AuTable> Tables = [];

	public Dictionary<AuTable, (AuColumn, AuColumn)> Joins = [];

	public List<AuColumn> Columns = [];

	public HashSet<AuColumn> OtherColumns = [];

	public List<Tuple<AuColumn, bool>> mOrderBy = [];

	readonly List<OPBlock> mOps = [];

	/// <summary>
	/// Clients can provide a list of queries
	/// </summary>
	public List<KeyValuePair<string, List<KeyValuePair<string, object>>>> Cmds = [];

	public class QCmd
	{
		public string Text;
		public List<KeyValuePair<string, object?>>? Params;
	}

	protected StringBuilder S = new();
	protected List<KeyValuePair<string, object>> mParams = [];

	public override string ToString()
	{
		if (IsSelection)
		{
			var wheres = CONDITIONS;
			var sql = $"SELECT {COLUMNS} FROM {TABLES}";
			if (!wheres.IsBlank()) sql += $" WHERE {wheres}";
			var sortcols = SORTCOLUMNS;
			if (!sortcols.IsBlank()) sql += $" ORDER BY {sortcols}";
			return sql;
		}
		return S.ToString();
	}

	public AuTable? Table => Type?.Table;

	public List<KeyValuePair<string, object>> Params => mParams;


	public string COLUMNS
	{
		get
		{
			var sb = new StringBuilder();
			foreach (var c in Columns)
			{
				if (c is AuCompositeColumn cc)
					cc.Columns.ForEach(sub => sb.Append(sub.FullName + ","));
				else if (c.IsRowVersion())
					sb.Append($"CAST ({c.FullName} AS bigint) AS {c.Name},");
				else sb.Append(c.FullName + ",");
			}
			if (sb.Length > 0)
			{
				// Removes the trailing comma; with no columns the result stays empty.
				sb.Length = sb.Length - 1;//remove trailing comma
			}
			return sb.ToString();
		}
	}

	/// <summary>
	/// Lists tables comma-separated; their join conditions are in CONDITIONS.
	/// </summary>
	public string TABLES => string.Join(",", Tables.Select(x => x.Name).Union(Joins.Select(x => x.Key.Name)));

	public string SORTCOLUMNS
	{
		get
		{
			if (mOrderBy.IsBlank()) return "";
			var str = mOrderBy == null ? "" : mOrderBy[0].Item1.OrderbySQL() + (mOrderBy[0].Item2 ? " DESC" : " ASC");
			if (mOrderBy.Count == 1) return str;
			foreach (var _ in mOrderBy.Skip(1))
				str += "," + _.Item1.OrderbySQL() + (_.Item2 ? " DESC" : " ASC");
			return str;
		}
	}

	/// <summary>
	/// Collects conditions while open and, on Dispose, adds them to the query as one parenthesized
	/// OR or AND group.
	/// </summary>
	class OPBlock : IDisposable
	{
		QueryBuilder mQuery;
		readonly string OP = " OR ";
		public List<string> Wheres = [];
		public OPBlock(QueryBuilder qb, bool iOR = true)
		{
			mQuery = qb;
			OP = iOR ? " OR " : " AND ";
		}
		public void Dispose()
		{
			// Blocks must be disposed innermost first, since Dispose removes the last open block.
			mQuery.mOps.RemoveLast();
			if (Wheres.Count > 0)
				mQuery.AppendWhere("(" + string.Join(OP, Wheres) + ")");
		}
	 }

	public IDisposable AndBlock()
	{
		mOps.Add(new OPBlock(this, false));
		return mOps.Last();
	}

	public IDisposable OrBlock()
	{
		mOps.Add(new OPBlock(this, true));
		return mOps.Last();
	}

	/// <summary>
	/// Adds a condition to the innermost open AND/OR block, or to the list of conditions when no block is open.
	/// </summary>
	/// <param name="query"></param>
	/// <returns></returns>
	public QueryBuilder AppendWhere(string query)
	{
		(mOps.Count > 0 ? mOps.Last().Wheres : Wheres).Add(query);
		return this;
	}

	public QueryBuilder AppendWhere(string fmt, params object[] args)
	{
		// Parameter numbering starts at mParams.Count, so names stay unique across calls.
		mParams.AddRange(DB.Parameterize(ref fmt, DB.CleanupArgs(ref fmt, args), mParams.Count));
		(mOps.Count > 0 ? mOps.Last().Wheres : Wheres).Add(fmt);
		return this;
	}

	public QueryBuilder SetOrderBy(string orderby, bool iDesc = false) => SetOrderBy(GetColumn(orderby), iDesc);

	public QueryBuilder SetOrderBy(AuColumn col, bool iDesc = false)
	{
		mOrderBy.Clear();
		// Columns that are neither selected nor joined are ignored, which leaves the sort empty.
		if (col != null && Contains(col))
			mOrderBy.Add(Tuple.Create(col, iDesc));
		return this;
	}

	public QueryBuilder AppendOrderBy(string col, bool iDesc = false) => AppendOrderBy(GetColumn(col), iDesc);

	public QueryBuilder AppendOrderBy(AuColumn col, bool iDesc = false)
	{
		// A column already present keeps its position and only its direction changes.
		var ind = mOrderBy.FindIndex(x => x.Item1 == col);
		if (ind >= 0) mOrderBy[ind] = Tuple.Create(col, iDesc);
		else if (Contains(col))
			mOrderBy.Add(Tuple.Create(col, iDesc));
		return this;
	}

	AuColumn? GetColumn(string name)
	{
		return Columns.FirstOrDefault(x => x.Name.EqualsIC(name) || x.FullName.EqualsIC(name));
	}

	bool Contains(AuColumn col) => Columns.Contains(col) || OtherColumns.Contains(col);

	public QueryBuilder SetOrderBy(IEnumerable<SortField> cols)
	{
		mOrderBy.Clear();
		if (cols != null)
			mOrderBy.AddRange(cols.Select(x => Tuple.Create(x.Column, x.Desc)));
		return this;
	}

	static void Init(QueryBuilder qb)
	{
		if (qb.Table == null) return;
		var (table,root,tables,columns) = (qb.Table, qb.Table.Root, qb.Tables, qb.Columns);
		var iIDAdded = false;
		foreach (var col in table.AllColumns)
		{
			// Only the first ID column is kept, so inherited tables do not add duplicate ID
			// columns.
			if (iIDAdded && col.IsID()) continue;
			if (col.IsDescendant()) continue;
			if (col.IsID()) iIDAdded = true;
			columns.Add(col);
			// Each table of the hierarchy joins the root table on the item's ID.
			if (tables.Add(col.Table) && col.Table != root) qb.Joins[col.Table] = (root.IDColumn, col.Table.IDColumn);
		}
	}

	/// <summary>
	/// Joins the given table with this.Table along IDColumn
	/// </summary>
	public void Join(AuTable table, AuColumn joinOn) => Join(table, table.IDColumn, joinOn);

	/// <summary>
	/// Joins the given table with this.Table along the columns specified: left = this.table column; right = given table column.
	/// </summary>
	/// <param name="table"></param>
	/// <param name="left"></param>
	/// <param name="right"></param>
	public void Join(AuTable table, AuColumn left, AuColumn right)
	{
		// The first join to a table wins; later calls for the same table are ignored.
		if (Joins.ContainsKey(table)) return;
		Joins[table] = (left, right);
		// Joined columns can then be sorted on without being selected.
		OtherColumns.AddRange(table.AllColumns);
	}

	#region "Writing SQL"

	public int Length { get => S.Length; set => S.Length = value; }

	public QueryBuilder AppendFormat(string fmt, object arg)
	{
		S.AppendFormat(fmt, arg);
		return this;
	}

	public QueryBuilder AppendFormat(string fmt, params object[] args)
	{
		S.AppendFormat(fmt, args);
		return this;
	}

	public QueryBuilder Append(string str)
	{
		S.Append(str);
		return this;
	}

	public QueryBuilder AppendLine()
	{
		S.AppendLine();
		return this;
	}

	/// <summary>
	/// Clients can use this to parameterize additional SQL queries.
	/// </summary>
	/// <param name="fmt"></param>
	/// <param name="args"></param>
	/// <returns></returns>
	public QueryBuilder AppendParams(string fmt, params object[] args)
	{
		mParams.AddRange(DB.Parameterize(ref fmt, DB.CleanupArgs(ref fmt, args), mParams.Count));
		S.Append(fmt);
		return this;
	}

	internal QueryBuilder AppendParam(string fmt, object arg)
	{
		// The parameter name is @p followed by the parameter count, e.g. the third parameter is
		// @p2.
		var k = "@p" + mParams.Count;
		S.AppendFormat(fmt, k);
		mParams.Add(DB.Pair(k, arg));
		return this;
	}

	internal QueryBuilder AppendParam(string fmt, string column, object? value)
	{
		var k = "@p" + mParams.Count;
		S.AppendFormat(fmt, column, k);
		mParams.Add(DB.Pair(k, value));
		return this;
	}

	#endregion "Writing SQL"

	#region Command "Queuing"

	/// <summary>
	/// Adds current command to the list of queries; clears our queue and params list.
	/// </summary>
	/// <returns></returns>
	public QueryBuilder Flush()
	{
		var sql = ToString();
		if (sql.IsBlank()) return this;
		// Non-select text is queued as written; select text gets the pending Wheres joined with
		// AND.
		if (!sql.StartsWithIC("select "))
		{
			Cmds.Add(new(S.ToString(), mParams.ToList()));
		}
		else
		{
			if (!IsSelection && Wheres.Count > 0)
				sql += " WHERE " + string.Join(" AND ", Wheres);
			Cmds.Add(new(sql, mParams.ToList()));
			Wheres.Clear();
		}
		// Clears the buffer and parameters so the next command starts empty.
		S.Clear(); mParams.Clear(); 
		return this;
	}

	/// <summary>
	/// Parameterizes a complete query and adds it to the list of queries.
	/// </summary>
	/// <param name="line"></param>
	/// <param name="args"></param>
	/// <returns></returns>
	public QueryBuilder AppendQuery(string line, params object[] args)
	{
		// Parameter names continue from the current count, but the parameters go only into the
		// queued command.
		var pars = DB.Parameterize(ref line, args, mParams.Count);
		Cmds.Add(new(line, pars));
		return this;
	}

	#endregion
}
