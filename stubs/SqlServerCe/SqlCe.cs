// Stands in for SQL Server Compact 4 (System.Data.SqlServerCe), which only runs on Windows.
// The database file named by "Data Source=" is kept by SQLite (Microsoft.Data.Sqlite); statements
// are passed on after the few SQL Server forms SQLite reads differently are rewritten
// (TOP n, @@IDENTITY/SCOPE_IDENTITY(), identity columns, ALTER TABLE .. ADD CONSTRAINT .. UNIQUE as a
// unique index, GETDATE(), ISNULL, LEN, N'..', ROWVERSION filled by triggers). Read values
// come back in the CLR type of the column's declared SQL type, as SQL Server Compact gives them.
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    /// <summary>
    /// An error of the database engine; NativeError carries the SQL Server Compact error number
    /// (25016 duplicate key, 25090 lock timeout) or the SQLite code when there is none.
    /// </summary>
    [Serializable]
    public class SqlCeException : DbException
    {
        public SqlCeException(string message, int nativeError, Exception inner = null) : base(message, inner)
        {
            NativeError = nativeError;
        }

        public int NativeError { get; }

        internal static Exception From(Exception ex)
        {
            if (ex is SqliteException se)
            {
                int native = se.SqliteExtendedErrorCode switch
                {
                    2067 or 1555 => 25016, // SQLITE_CONSTRAINT_UNIQUE / PRIMARYKEY
                    _ => se.SqliteErrorCode switch
                    {
                        5 or 6 => 25090, // SQLITE_BUSY / SQLITE_LOCKED
                        _ => se.SqliteErrorCode,
                    },
                };
                return new SqlCeException(se.Message, native, se);
            }
            return ex;
        }
    }

    internal static class CeConnectionString
    {
        /// <summary>The file named by "Data Source=" in a SQL Server Compact connection string.</summary>
        public static string DataSource(string connstr)
        {
            foreach (var part in (connstr ?? "").Split(';'))
            {
                var kv = part.Split(new[] { '=' }, 2);
                if (kv.Length == 2 && kv[0].Trim().Equals("Data Source", StringComparison.OrdinalIgnoreCase))
                    return kv[1].Trim();
            }
            return "";
        }

        /// <summary>An SQLite connection string to the same file, which must exist.</summary>
        public static string ToSqlite(string connstr)
            => new SqliteConnectionStringBuilder { DataSource = DataSource(connstr), Mode = SqliteOpenMode.ReadWrite, Pooling = false }.ToString();
    }

    /// <summary>
    /// Creates and compacts database files.
    /// </summary>
    public sealed class SqlCeEngine : IDisposable
    {
        public SqlCeEngine(string connectionString)
        {
            LocalConnectionString = connectionString;
        }

        public string LocalConnectionString { get; set; }

        /// <summary>Creates the database file; an existing file is an error.</summary>
        public void CreateDatabase()
        {
            var file = CeConnectionString.DataSource(LocalConnectionString);
            if (File.Exists(file))
                throw new SqlCeException($"The database file already exists: {file}", 25114);
            var dir = Path.GetDirectoryName(Path.GetFullPath(file));
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            var cs = new SqliteConnectionStringBuilder { DataSource = file, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false }.ToString();
            using var c = new SqliteConnection(cs);
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "PRAGMA user_version = 1";
            cmd.ExecuteNonQuery();
        }

        /// <summary>Writes a compacted copy of the database to the file of the given connection string.</summary>
        public void Compact(string destConnectionString)
        {
            var src = CeConnectionString.DataSource(LocalConnectionString);
            var dest = CeConnectionString.DataSource(destConnectionString);
            using var c = new SqliteConnection(CeConnectionString.ToSqlite(LocalConnectionString));
            c.Open();
            using var cmd = c.CreateCommand();
            if (string.IsNullOrEmpty(dest) || Path.GetFullPath(dest) == Path.GetFullPath(src))
                cmd.CommandText = "VACUUM";
            else
            {
                if (File.Exists(dest))
                    File.Delete(dest);
                cmd.CommandText = "VACUUM INTO $dest";
                cmd.Parameters.AddWithValue("$dest", dest);
            }
            cmd.ExecuteNonQuery();
        }

        public void Dispose() { }
    }

    /// <summary>
    /// A connection to a database file.
    /// </summary>
    public sealed class SqlCeConnection : DbConnection
    {
        private readonly SqliteConnection mConn;
        private string mConnectionString;

        public SqlCeConnection(string connectionString)
        {
            mConnectionString = connectionString;
            mConn = new SqliteConnection(CeConnectionString.ToSqlite(connectionString));
        }

        internal SqliteConnection Inner => mConn;

        public override string ConnectionString
        {
            get => mConnectionString;
            set { mConnectionString = value; mConn.ConnectionString = CeConnectionString.ToSqlite(value); }
        }

        public override string Database => Path.GetFileNameWithoutExtension(DataSource);
        public override string DataSource => CeConnectionString.DataSource(mConnectionString);
        public override string ServerVersion => "4.0 (SQLite " + mConn.ServerVersion + ")";
        public override ConnectionState State => mConn.State;

        public override void ChangeDatabase(string databaseName) => throw new NotSupportedException();

        public override void Open()
        {
            try
            {
                mConn.Open();
            }
            catch (Exception ex)
            {
                throw SqlCeException.From(ex);
            }
        }

        public override void Close() => mConn.Close();

        public new SqlCeTransaction BeginTransaction() => (SqlCeTransaction)BeginDbTransaction(IsolationLevel.Unspecified);

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
            => new SqlCeTransaction(this, mConn.BeginTransaction());

        public new SqlCeCommand CreateCommand() => new SqlCeCommand { Connection = this };

        protected override DbCommand CreateDbCommand() => CreateCommand();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                mConn.Dispose();
            base.Dispose(disposing);
        }
    }

    public sealed class SqlCeTransaction : DbTransaction
    {
        private readonly SqlCeConnection mConn;

        internal SqlCeTransaction(SqlCeConnection conn, SqliteTransaction inner)
        {
            mConn = conn;
            Inner = inner;
        }

        internal SqliteTransaction Inner { get; }
        public override IsolationLevel IsolationLevel => Inner.IsolationLevel;
        protected override DbConnection DbConnection => mConn;
        public override void Commit() => Inner.Commit();
        public override void Rollback() => Inner.Rollback();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Inner.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// A statement; its text is rewritten for SQLite when it runs.
    /// </summary>
    public sealed class SqlCeCommand : DbCommand
    {
        private readonly SqliteCommand mCmd = new SqliteCommand();
        private SqlCeConnection mConn;
        private SqlCeTransaction mTrans;

        public override string CommandText { get; set; } = "";
        public override int CommandTimeout { get => mCmd.CommandTimeout; set => mCmd.CommandTimeout = value; }
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }

        protected override DbConnection DbConnection
        {
            get => mConn;
            set => mConn = (SqlCeConnection)value;
        }

        protected override DbParameterCollection DbParameterCollection => mCmd.Parameters;

        protected override DbTransaction DbTransaction
        {
            get => mTrans;
            set => mTrans = (SqlCeTransaction)value;
        }

        public override void Cancel() => mCmd.Cancel();
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() => mCmd.CreateParameter();

        private bool Prepare(out bool identity)
        {
            mCmd.Connection = mConn?.Inner;
            mCmd.Transaction = mTrans?.Inner;
            mCmd.CommandText = SqlDialect.ToSqlite(CommandText, out identity);
            return true;
        }

        public override int ExecuteNonQuery()
        {
            Prepare(out _);
            try { return mCmd.ExecuteNonQuery(); }
            catch (Exception ex) { throw SqlCeException.From(ex); }
        }

        public override object ExecuteScalar()
        {
            Prepare(out bool identity);
            try
            {
                var o = mCmd.ExecuteScalar();
                // SQL Server returns identities as numeric (decimal)
                if (identity && o is long l)
                    return (decimal)l;
                return o;
            }
            catch (Exception ex) { throw SqlCeException.From(ex); }
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            Prepare(out _);
            try { return new SqlCeDataReader(mCmd.ExecuteReader(behavior & ~CommandBehavior.SingleRow)); }
            catch (Exception ex) { throw SqlCeException.From(ex); }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                mCmd.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Rows of a query. SQLite keeps every integer as a 64-bit value and dates and GUIDs as text;
    /// values are handed out in the type of the column's declared SQL type (int, smallint, bit,
    /// datetime, uniqueidentifier, ...), as SQL Server Compact returns them.
    /// </summary>
    public sealed class SqlCeDataReader : DbDataReader
    {
        private readonly SqliteDataReader mR;
        internal SqlCeDataReader(SqliteDataReader r) { mR = r; }

        static Type TypeOf(string declared)
        {
            var t = (declared ?? "").ToLowerInvariant();
            int paren = t.IndexOf('(');
            if (paren >= 0) t = t.Substring(0, paren);
            switch (t.Trim())
            {
                case "int": case "integer": return typeof(int);
                case "smallint": return typeof(short);
                case "tinyint": return typeof(byte);
                case "bigint": return typeof(long);
                case "bit": return typeof(bool);
                case "real": return typeof(float);
                case "float": return typeof(double);
                case "numeric": case "decimal": case "money": return typeof(decimal);
                case "datetime": return typeof(DateTime);
                case "uniqueidentifier": return typeof(Guid);
                default: return null;
            }
        }

        public override Type GetFieldType(int i) => TypeOf(mR.GetDataTypeName(i)) ?? mR.GetFieldType(i);

        public override object GetValue(int i)
        {
            var v = mR.GetValue(i);
            var t = TypeOf(mR.GetDataTypeName(i));
            if (v is DBNull || t == null || t.IsInstanceOfType(v)) return v;
            if (t == typeof(Guid)) return v is byte[] b ? new Guid(b) : new Guid(v.ToString());
            if (t == typeof(DateTime) && v is string d) return DateTime.Parse(d, CultureInfo.InvariantCulture);
            return Convert.ChangeType(v, t, CultureInfo.InvariantCulture);
        }

        public override int GetValues(object[] values)
        {
            int n = Math.Min(values.Length, FieldCount);
            for (int i = 0; i < n; i++) values[i] = GetValue(i);
            return n;
        }

        public override object this[int i] => GetValue(i);
        public override object this[string name] => GetValue(GetOrdinal(name));
        public override bool GetBoolean(int i) => Convert.ToBoolean(GetValue(i));
        public override byte GetByte(int i) => Convert.ToByte(GetValue(i));
        public override short GetInt16(int i) => Convert.ToInt16(GetValue(i));
        public override int GetInt32(int i) => Convert.ToInt32(GetValue(i));
        public override long GetInt64(int i) => Convert.ToInt64(GetValue(i));
        public override float GetFloat(int i) => Convert.ToSingle(GetValue(i));
        public override double GetDouble(int i) => Convert.ToDouble(GetValue(i));
        public override decimal GetDecimal(int i) => Convert.ToDecimal(GetValue(i));
        public override DateTime GetDateTime(int i) => (DateTime)GetValue(i);
        public override Guid GetGuid(int i) => (Guid)GetValue(i);
        public override string GetString(int i) => mR.GetString(i);
        public override char GetChar(int i) => mR.GetChar(i);
        public override long GetBytes(int i, long o, byte[] buf, int bo, int len) => mR.GetBytes(i, o, buf, bo, len);
        public override long GetChars(int i, long o, char[] buf, int bo, int len) => mR.GetChars(i, o, buf, bo, len);
        public override string GetDataTypeName(int i) => mR.GetDataTypeName(i);
        public override string GetName(int i) => mR.GetName(i);
        public override int GetOrdinal(string name) => mR.GetOrdinal(name);
        public override bool IsDBNull(int i) => mR.IsDBNull(i);
        public override DataTable GetSchemaTable() => mR.GetSchemaTable();
        public override Collections.IEnumerator GetEnumerator() => new DbEnumerator(this);
        public override int Depth => mR.Depth;
        public override int FieldCount => mR.FieldCount;
        public override bool HasRows => mR.HasRows;
        public override bool IsClosed => mR.IsClosed;
        public override int RecordsAffected => mR.RecordsAffected;
        public override bool NextResult() => mR.NextResult();
        public override bool Read() => mR.Read();
        public override void Close() => mR.Close();

        protected override void Dispose(bool disposing)
        {
            if (disposing) mR.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Fills DataSets and DataTables from a query.
    /// </summary>
    public sealed class SqlCeDataAdapter : DbDataAdapter
    {
        public SqlCeDataAdapter(string selectCommandText, SqlCeConnection connection)
        {
            var cmd = connection.CreateCommand();
            cmd.CommandText = selectCommandText;
            SelectCommand = cmd;
        }
    }

    /// <summary>
    /// Rewrites the SQL Server forms SQLite reads differently.
    /// </summary>
    internal static class SqlDialect
    {
        static readonly Regex sTop = new Regex(@"^\s*SELECT\s+(DISTINCT\s+)?TOP\s*\(?\s*(\d+)\s*\)?\s+", RegexOptions.IgnoreCase);
        static readonly Regex sIdentityQuery = new Regex(@"@@IDENTITY|SCOPE_IDENTITY\s*\(\s*\)", RegexOptions.IgnoreCase);
        static readonly Regex sIdentityCol = new Regex(@"\s+identity(\s*\(\s*\d+\s*,\s*\d+\s*\))?", RegexOptions.IgnoreCase);
        static readonly Regex sAddUnique = new Regex(@"^\s*ALTER\s+TABLE\s+(\S+)\s+ADD\s+CONSTRAINT\s+(\S+)\s+UNIQUE\s*(\(.*\))", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        public static string ToSqlite(string sql, out bool identity)
        {
            identity = false;
            if (string.IsNullOrEmpty(sql))
                return sql;
            var s = sql;
            if (sIdentityQuery.IsMatch(s))
            {
                identity = true;
                s = sIdentityQuery.Replace(s, "last_insert_rowid()");
            }
            var m = sTop.Match(s);
            if (m.Success)
            {
                s = "SELECT " + m.Groups[1].Value + s.Substring(m.Length);
                s = s.TrimEnd().TrimEnd(';') + " LIMIT " + m.Groups[2].Value;
            }
            if (Regex.IsMatch(s, @"^\s*create\s+table", RegexOptions.IgnoreCase))
                s = sIdentityCol.Replace(s, "");
            // A ROWVERSION column takes the next value of one counter of the database on each insert and update.
            var rv = Regex.Match(s, @"^\s*create\s+table\s+\[?(\w+)\]?.*?\[?(\w+)\]?\s+rowversion", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (rv.Success)
            {
                s += ";CREATE TABLE IF NOT EXISTS RowVersion (RV bigint);INSERT INTO RowVersion SELECT 0 WHERE NOT EXISTS (SELECT * FROM RowVersion)";
                foreach (var op in new[] { "INSERT", "UPDATE" })
                    s += $";CREATE TRIGGER {rv.Groups[1]}_RV_{op} AFTER {op} ON {rv.Groups[1]} BEGIN UPDATE RowVersion SET RV=RV+1; UPDATE {rv.Groups[1]} SET {rv.Groups[2]}=(SELECT RV FROM RowVersion) WHERE rowid=NEW.rowid; END";
            }
            // CAST (RV AS bigint) reads the column itself: SQLite gives a cast no declared type (it would come back as int),
            // and the counter is already a 64-bit integer.
            s = Regex.Replace(s, @"\bCAST\s*\(\s*([\w.\[\]]+)\s+AS\s+bigint\s*\)", "$1", RegexOptions.IgnoreCase);
            s = sAddUnique.Replace(s, "CREATE UNIQUE INDEX $2 ON $1 $3");
            s = Regex.Replace(s, @"\bGETDATE\s*\(\s*\)", "CURRENT_TIMESTAMP", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"\bISNULL\s*\(", "IFNULL(", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"\bLEN\s*\(", "LENGTH(", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"(?<![\w'])N'", "'");
            return s;
        }
    }
}
