/*
 * Wraps a SqlConnection behind TiSqlConnection. The connection is created in the constructor but
 * not opened, so Open must be called before commands run or ChangeDatabase is used.
 */
using System;
using System.Data.SqlClient;

namespace Valdano.Installation.Component.Wrappers
{
    public class TcSqlConnection : TiSqlConnection, IDisposable
    {
        private SqlConnection sqlConnection;
        private readonly string sqlConnectionString;

        internal TcSqlConnection(string connectionString)
        {
            sqlConnectionString = connectionString;
            sqlConnection = new SqlConnection(connectionString);
        }

        #region Implementation of TiSqlConnection

        public void Open()
        {
            sqlConnection.Open();
        }

        public TiSqlCommand CreateCommand()
        {
            // The caller owns the returned command and disposes it; the command stays bound to
            // this connection.
            return new TcSqlCommand(sqlConnection.CreateCommand());
        }

        public void ChangeDatabase(string database)
        {
            sqlConnection.ChangeDatabase(database);
        }

        #endregion

        #region IDisposable

        public void Dispose()
        {
            // Repeated Dispose calls do nothing after the first, because the field is cleared.
            if (sqlConnection != null)
            {
                sqlConnection.Dispose();
                sqlConnection = null;
            }
        }

        #endregion
    }
}
