/*
 * Wraps a SqlCommand behind TiSqlCommand; the internal constructor means instances are made inside
 * this assembly, as TcSqlConnection.CreateCommand does.
 */
namespace Valdano.Installation.Component.Wrappers
{
    using System;
    using System.Data.SqlClient;

    public class TcSqlCommand : TiSqlCommand, IDisposable
    {
        private SqlCommand sqlCommand;

        internal TcSqlCommand(SqlCommand sqlCommand)
        {
            this.sqlCommand = sqlCommand;
        }

        #region Implementation of TiSqlCommand

        public int CommandTimeout
        {
            get => sqlCommand.CommandTimeout;
            // The timeout is in seconds, as on SqlCommand.
            set => sqlCommand.CommandTimeout = value;
        }

        public string CommandText
        {
            get => sqlCommand.CommandText;
            set => sqlCommand.CommandText = value;
        }

        public int ExecuteNonQuery()
        {
            return sqlCommand.ExecuteNonQuery();
        }

        #endregion

        #region IDisposable

        public void Dispose()
        {
            // Dispose can be called more than once; after the first call the field is null and the
            // other members throw NullReferenceException.
            if (sqlCommand != null)
            {
                sqlCommand.Dispose();
                sqlCommand = null;
            }
        }        
        #endregion
    }
}
