namespace Dradetor;

public class IntVars
{

	/// <summary>
	/// Get or set an int val corresponding to this name.
	/// </summary>
	public int? this[string name]
	{
		get => DB.Query<int?>($"SELECT IntVal FROM Vars WHERE Name={{0}}", name);
		set
		{
			// Null becomes the text NULL; the value is passed as an argument, not spliced into the
			// SQL.
			var s = V(value);
			// The update runs first and the insert happens only when no row matched, so an
			// existing name is never duplicated.
			if (0 == DB.DoExec($"UPDATE Vars SET IntVal={{1}} WHERE Name={{0}}", name, s))
			{
				DB.DoExec($"INSERT INTO Vars(Name,IntVal) VALUES ({{0}},{{1}})", name, s);
			}
		}
	}

	///<summary>
	/// Gets the value with given name. If exist == false, sets the input value to the given name and returns the value
	/// If exists == true, return current value in db.
	/// </summary>
	/// <param name="name"> The name of database property </param>
	/// <param name="value"> The value of database property </param>
	/// <returns>Returns teh current value of the given key</returns>
	public int GetOrInit(string name, int value) => this[name] ??= value;

	/// <summary>
	/// Update val to newval ONLY IF its current value is oldval.
	/// </summary>
	/// <param name="key"></param>
	/// <param name="oldval"></param>
	/// <param name="newval"></param>
	/// <returns>True iff the val is updated.</returns>
	public bool SetFrom(string key,  int? oldval,  int? newval)
	{
		// The operator follows oldval: "IS" when it is null, since "= NULL" never matches a row.
		return 0 < DB.DoExec("UPDATE [Vars] SET IntVal={0} WHERE Name={1} AND IntVal " + OP(oldval) + " {2}"
				, V(newval), key, V(oldval));
	}

	/// <summary>
	/// Null maps to the text NULL; other values use their decimal form.
	/// </summary>
	static string V(int? val) => val == null ? "NULL" : $"{val}";

	static string OP(int? val) => val == null ? "IS" : "=";
}

public class StrVars
{

	/// <summary>
	/// Get or set a string val corresponding to this name.
	/// </summary>
	public string this[string name]
	{
		get => DB.Query<string>($"SELECT StrVal FROM Vars WHERE Name={{0}}", name);
		set
		{
			var s = V(value);
			// Updates first and inserts only when zero rows changed, so each name keeps a single
			// row.
			if (0 == DB.DoExec($"UPDATE Vars SET StrVal={{1}} WHERE Name={{0}}", name, s))
			{
				DB.DoExec($"INSERT INTO Vars(Name,StrVal) VALUES ({{0}},{{1}})", name, s);
			}
		}
	}

	/// <summary>
	/// Gets the current value with given name, if it exists.
	/// Otherwise, it uses the provided value to initialize and return it.
	/// </summary>
	/// <param name="name"> The name of database property </param>
	/// <param name="value"> The value of database property </param>
	/// <returns>Return the current value of the given key</returns>
	public string GetOrInit(string name, string value) => this[name] ??= value;

	/// <summary>
	/// Update val to newval ONLY IF its current value is oldval.
	/// </summary>
	/// <param name="key"></param>
	/// <param name="oldval"></param>
	/// <param name="newval"></param>
	/// <returns>True iff the val is updated.</returns>
	public bool SetFrom(string key,  string oldval,  string newval)
	{
		// "IS" is used when oldval is null, because comparing with "= NULL" never matches.
		return 0 < DB.DoExec("UPDATE [Vars] SET StrVal={0} WHERE Name={1} AND StrVal " + OP(oldval) + " {2}"
				, V(newval), key, V(oldval));
	}

	/// <summary>
	/// Null is replaced by the text NULL; any other string passes through unchanged.
	/// </summary>
	static string V(string val) => val ?? "NULL";

	static string OP(string val) => val == null ? "IS" : "=";
}
