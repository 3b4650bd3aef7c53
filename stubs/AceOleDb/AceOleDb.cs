// Stands in for System.Data.OleDb with the Access database engine provider (Microsoft.ACE.OLEDB.12.0), which is
// Windows-only (and which Mono's System.Data does not implement). It keeps the provider's view of a workbook: one
// table per sheet named "<sheet>$" (quoted when the name holds other than letters, digits and '_'), listed by name
// as the provider lists them; "SELECT * FROM [table]" reads the sheet's used range, the first row as column names
// when HDR=YES (blank names become F1, F2, ...). A column whose cells all hold one kind of value (number, date,
// boolean) keeps that type; any other column is read as text (what IMEX=1 asks; the programs always set it). Workbooks (.xls, .xlsx, .xlsb) are
// read with ExcelDataReader. Only the members the programs call are here.
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ExcelDataReader;

namespace System.Data.OleDb {
	public static class OleDbSchemaGuid {
		public static readonly Guid Tables = new("c8b52229-5cf3-11ce-ade5-00aa0044773d");
	}

	public sealed class OleDbConnection : IDisposable {
		static readonly string[] Providers = { "Microsoft.ACE.OLEDB.12.0", "Microsoft.ACE.OLEDB.16.0" };

		// Sheet name -> its cells (rows of values), read at Open.
		Dictionary<string, List<object[]>> mSheets;
		List<string> mOrder;

		public string ConnectionString { get; set; }
		public ConnectionState State { get; private set; } = ConnectionState.Closed;
		internal bool HasHeader { get; private set; } = true;

		public void Open() {
			var cs = new DbConnectionStringBuilder { ConnectionString = ConnectionString ?? "" };
			var provider = Get(cs, "Provider");
			if(!Providers.Contains(provider, StringComparer.OrdinalIgnoreCase))
				throw new InvalidOperationException($"The '{provider}' provider is not registered on the local machine.");
			var file = Get(cs, "Data Source");
			var ext = Get(cs, "Extended Properties").Split(';').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
			if(ext.Count == 0 || !ext[0].StartsWith("Excel ", StringComparison.OrdinalIgnoreCase))
				throw new InvalidOperationException($"Could not find installable ISAM '{(ext.Count > 0 ? ext[0] : "")}'.");
			foreach(var kv in ext.Skip(1).Select(x => x.Split('=')).Where(x => x.Length == 2)) {
				if(kv[0].Trim().Equals("HDR", StringComparison.OrdinalIgnoreCase))
					HasHeader = kv[1].Trim().Equals("YES", StringComparison.OrdinalIgnoreCase);
			}
			if(!File.Exists(file))
				throw new FileNotFoundException($"Could not find file '{file}'.", file);

			mSheets = new(StringComparer.OrdinalIgnoreCase);
			mOrder = new();
			using(var stream = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
				IExcelDataReader reader;
				try {
					reader = ExcelReaderFactory.CreateReader(stream);
				}
				catch(Exception ex) {
					throw new InvalidOperationException("External table is not in the expected format.", ex);
				}
				using(reader) {
					do {
						var rows = new List<object[]>();
						while(reader.Read()) {
							var row = new object[reader.FieldCount];
							for(int i = 0; i < row.Length; i++)
								row[i] = reader.GetValue(i);
							rows.Add(row);
						}
						mSheets[reader.Name] = rows;
						mOrder.Add(reader.Name);
					} while(reader.NextResult());
				}
			}
			State = ConnectionState.Open;
		}

		static string Get(DbConnectionStringBuilder cs, string key) =>
			cs.TryGetValue(key, out var v) ? Convert.ToString(v, CultureInfo.InvariantCulture).Trim() : "";

		public DataTable GetOleDbSchemaTable(Guid schema, object[] restrictions) {
			CheckOpen();
			if(schema != OleDbSchemaGuid.Tables)
				throw new ArgumentException($"The schema {schema} is not supported.", nameof(schema));
			var dt = new DataTable("Tables");
			dt.Columns.Add("TABLE_CATALOG");
			dt.Columns.Add("TABLE_SCHEMA");
			dt.Columns.Add("TABLE_NAME");
			dt.Columns.Add("TABLE_TYPE");
			foreach(var name in mOrder.Select(TableName).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
				dt.Rows.Add(null, null, name, "TABLE");
			return dt;
		}

		static string TableName(string sheet) =>
			Regex.IsMatch(sheet, @"^\w+$") ? sheet + "$" : "'" + sheet.Replace("'", "''") + "$'";

		internal List<object[]> GetSheet(string table) {
			CheckOpen();
			var name = table.Trim();
			if(name.Length > 1 && name[0] == '\'' && name[name.Length - 1] == '\'')
				name = name.Substring(1, name.Length - 2).Replace("''", "'");
			if(name.EndsWith("$"))
				name = name.Substring(0, name.Length - 1);
			if(!mSheets.TryGetValue(name, out var rows))
				throw new InvalidOperationException($"The database engine could not find the object '{table}'.");
			return rows;
		}

		void CheckOpen() {
			if(State != ConnectionState.Open)
				throw new InvalidOperationException("The connection is not open.");
		}

		public void Close() {
			mSheets = null;
			mOrder = null;
			State = ConnectionState.Closed;
		}

		public void Dispose() => Close();

		/// <summary>No pooled provider objects are kept, so there is nothing to release.</summary>
		public static void ReleaseObjectPool() { }
	}

	public sealed class OleDbCommand {
		public OleDbCommand(string cmdText, OleDbConnection connection) {
			CommandText = cmdText;
			Connection = connection;
		}

		public string CommandText { get; set; }
		public OleDbConnection Connection { get; set; }
	}

	public sealed class OleDbDataAdapter {
		static readonly Regex SelectAll = new(@"^\s*SELECT\s+\*\s+FROM\s+\[((?:[^\]]|\]\])*)\]\s*;?\s*$", RegexOptions.IgnoreCase);
		readonly OleDbCommand mCmd;

		public OleDbDataAdapter(OleDbCommand selectCommand) => mCmd = selectCommand;

		/// <summary>Fills the table from a "SELECT * FROM [table]" and returns the number of rows added.</summary>
		public int Fill(DataTable dataTable) {
			var m = SelectAll.Match(mCmd.CommandText ?? "");
			if(!m.Success)
				throw new InvalidOperationException($"Syntax not supported: {mCmd.CommandText}");
			var conn = mCmd.Connection;
			var rows = conn.GetSheet(m.Groups[1].Value.Replace("]]", "]"));

			// The used range: from the first to the last row and column that hold a value.
			bool Blank(object v) => v == null || v is DBNull || (v is string s && s.Length == 0);
			int first = rows.FindIndex(r => r.Any(v => !Blank(v)));
			if(first < 0)
				return 0;
			int last = rows.FindLastIndex(r => r.Any(v => !Blank(v)));
			var range = rows.GetRange(first, last - first + 1);
			int c0 = range.Min(r => Array.FindIndex(r, v => !Blank(v)) is var i && i >= 0 ? i : int.MaxValue);
			int c1 = range.Max(r => Array.FindLastIndex(r, v => !Blank(v)));
			int width = c1 - c0 + 1;
			object Cell(object[] r, int c) => c0 + c < r.Length && !Blank(r[c0 + c]) ? r[c0 + c] : null;

			var names = new string[width];
			for(int c = 0; c < width; c++) {
				var n = conn.HasHeader ? Convert.ToString(Cell(range[0], c), CultureInfo.CurrentCulture)?.Trim() : null;
				names[c] = string.IsNullOrEmpty(n) || names.Take(c).Contains(n, StringComparer.OrdinalIgnoreCase) ? "F" + (c + 1) : n;
			}
			var data = conn.HasHeader ? range.Skip(1).ToList() : range;

			var types = new Type[width];
			for(int c = 0; c < width; c++) {
				var kinds = data.Select(r => Cell(r, c)).Where(v => v != null).Select(v => v.GetType()).Distinct().ToList();
				types[c] = kinds.Count == 1 ? kinds[0] : typeof(string);
			}
			var cols = new DataColumn[width];
			for(int c = 0; c < width; c++)
				cols[c] = dataTable.Columns.Contains(names[c]) ? dataTable.Columns[names[c]] : dataTable.Columns.Add(names[c], types[c]);

			foreach(var r in data) {
				var row = dataTable.NewRow();
				for(int c = 0; c < width; c++) {
					var v = Cell(r, c);
					row[cols[c]] = v == null ? DBNull.Value
						: cols[c].DataType == typeof(string) ? Convert.ToString(v, CultureInfo.CurrentCulture) : v;
				}
				dataTable.Rows.Add(row);
			}
			return data.Count;
		}
	}
}
