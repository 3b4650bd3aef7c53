/*
 * Disposable connection that opens, switches database and creates commands for running SQL.
 */
using System;

namespace Valdano.Installation.Component.Wrappers
{
    public interface TiSqlConnection : IDisposable
    {
        void Open();
        TiSqlCommand CreateCommand();
        void ChangeDatabase(string database);
    }
}
