/*
 * Disposable SQL command with settable text and timeout, run without returning rows.
 */
using System;

namespace Valdano.Installation.Component.Wrappers
{
    public interface TiSqlCommand : IDisposable
    {
        int CommandTimeout { get; set; }
        string CommandText { get; set; }
        int ExecuteNonQuery();
    }
}
