/*
 * SQL Server implementation of DALBase. Init builds a connection string without a database, and
 * OpenConnection switches to Database whenever it is set. Server-level operations blank Database
 * while opening, so the connection stays on the login's default database, and then restore it.
 * GetErrorCode maps SQL error numbers to EDbError values.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Collections.Concurrent;
using System.Threading;

namespace Dradetor.Internal
{
    internal class SQLStd : DALBase
    {
        string ConnectionString;
        string Database;

        /// <summary>
        /// Clears the connection pools so that connections opened under earlier settings are not
        /// reused. Integrated security or the SQL user and password is chosen by info.SQLLogin.
        /// </summary>
        public override void Init(DbInfo info)
        {
            try { SqlConnection.ClearAllPools(); } catch { }

            if (!info.SQLLogin)
                ConnectionString = String.Format("Data Source={0}; Integrated Security=true;", info.DBServer);
            else
                ConnectionString = String.Format("Data Source={0}; User Id={1}; Password={2};", info.DBServer, info.UserName, info.Password);

            Database = info.DBName;
        }

        public override DbDataAdapter CreateAdapter(string query, DbConnection C)
        {
            return new SqlDataAdapter(query, (SqlConnection)C);
        }

        /// <summary>
        /// Database is restored in the finally block even when opening throws. Returns true only if
        /// a connection was opened, and false on any exception.
        /// </summary>
        public override bool CheckDataServerConnection()
        {
            try
            {
                var save = Database;

                DbConnection C = null;

                try
                {
                    Database = "";
                    C = OpenConnection();
                }
                finally
                {
                    Database = save;
                    C?.Close();
                }

                return C != null;
            }
            catch
            {
            }
            return false;
        }
        /// <summary>
        /// Opens at server level and tries to switch to the target database. If the connection's
        /// current database still differs, ignoring case, the database is created; any "]" in its
        /// name is doubled for bracket quoting, so "a]b" becomes [a]]b]. IsOK is then checked once
        /// and polled up to 15 more times at 1-second intervals. A failure to open the connection
        /// propagates from here.
        /// </summary>
        public override bool CreateDatabase()
        {
            var save = Database;

            DbConnection C;
            try
            {
                Database = "";
                C = OpenConnection();
            }
            finally
            {
                Database = save;
            }

            if (C == null)
                return false;

            try
            {
                C.ChangeDatabase(Database);
            }
            catch
            {
            }

            if (!string.Equals(C.Database, Database, StringComparison.OrdinalIgnoreCase))
                C.CreateCommand("CREATE DATABASE [{0}]".Fmt(Database?.Replace("]", "]]"))).ExecuteNonQuery();

            C?.Close();

            if (IsOK)
                return true;

            Console.Write("Waiting for DB to come online");
            for (int i = 0; i < 15; i++)
            {
                Console.Write(".");
                System.Threading.Thread.Sleep(1000);
                if (IsOK) return true;
            }
            return false;

        }
        /// <summary>
        /// Pools are cleared first, and the connection moves to master before DROP, because a
        /// database cannot be dropped while this connection is using it. Any error returns false.
        /// </summary>
        public override bool DropDatabase()
        {
            try
            {
                try
                {
                    SqlConnection.ClearAllPools();
                }
                catch
                {
                }

                using (var C = OpenConnection())
                {
                    C.ChangeDatabase("master");
                    var cmd = (DbCommand)((SqlConnection)C).CreateCommand();
                    cmd.CommandText = String.Format("DROP DATABASE [{0}]", Database?.Replace("]", "]]"));
                    cmd.ExecuteNonQuery();
                    C.Close();
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        public override DbConnection OpenConnection()
        {
            var C = new SqlConnection(ConnectionString);

            if (C.State == ConnectionState.Closed)
                C.Open();

            if (!Database.IsBlank())
                C.ChangeDatabase(Database);

            return C;
        }

        /// <summary>
        /// A non-SqlException gives Unknown with number 0. Unlisted SQL errors also give Unknown
        /// but still report their number.
        /// </summary>
        protected override EDbError GetErrorCode(Exception ex, out int number)
        {
            EDbError rc = EDbError.Unknown;

            if (!(ex is SqlException e))
            {
                number = 0;
                return rc;
            }

            number = e.Number;
            switch (number)
            {
                case 1222: rc = EDbError.RowLockTimedOut; break;

                case 2601: // 'Index <name>, row <X> contains duplicate keys....'
                case 2627: // 'Violation of UNIQUE KEY constraint 'AK_DateTimeLog_Name'. Cannot insert duplicate key.'
                    rc = EDbError.UniqueKeyViolation;
                    break;

                case 3154:
                    rc = EDbError.BackupDiffersDB;
                    break;

                case 3159:
                    rc = EDbError.LogNotBackedUp;
                    break;

                case 3169:
                    rc = EDbError.IncompatibleBackupVersion;
                    break;

                case 5133:
                    rc = EDbError.DifferntBackupNameOrDir;
                    break;
            }

            return rc;
        }
    }
}
